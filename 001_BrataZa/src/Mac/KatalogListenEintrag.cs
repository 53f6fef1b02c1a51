/*
 * Wraps a catalog for a list, showing its title as display text.
 */
using MailKit;
using Microsoft.EntityFrameworkCore;
using BrataZa.Core.Daten;
using BrataZa.Core.Modelle;

namespace BrataZa.Mac;

public sealed record KatalogListenEintrag(Katalog Katalog)
{
    public override string ToString() => Katalog.Titel;
}
