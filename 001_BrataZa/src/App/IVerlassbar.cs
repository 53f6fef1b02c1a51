namespace BrataZa.App;

/// <summary>Eine Seite, die vor dem Verlassen gefragt wird, ob das jetzt geht.</summary>
public interface IVerlassbar
{
    bool DarfVerlassen();
}
