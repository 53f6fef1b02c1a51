/*
 * Wraps an article so that its ToString gives a display text of its number and description.
 */
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public sealed record EtikettArtikelEintrag(Artikel Artikel)
{
    public override string ToString()
    {
        // A number that is empty or only whitespace shows the description alone; otherwise the
        // untrimmed number comes first.
        return Artikel.Artikelnummer.Trim() == ""
            ? Artikel.Bezeichnung
            : $"{Artikel.Artikelnummer} · {Artikel.Bezeichnung}";
    }
}
