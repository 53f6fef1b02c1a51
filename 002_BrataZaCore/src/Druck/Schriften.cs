/*
 * Supplies the two print typefaces to both PDFsharp and PdfSharpCore from TrueType files embedded
 * as assembly resources. Einrichten registers one shared instance as the global font resolver of
 * both libraries and sets PdfSharpCore's ImageSharp image source. ResolveTypeface maps a family
 * name and the bold flag to a face name, and GetFont then loads the bytes for that face name.
 */
using System.Reflection;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharp.Fonts;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace BrataZa.Core.Druck;

/// <summary>
/// Die beiden Schriften für den Druck: IBM Plex Sans und Archivo.
/// PDFsharp findet Schriften nur über einen Schriftsucher; der wird einmal
/// gesetzt.
/// </summary>
public sealed class Schriften : IFontResolver, PdfSharpCore.Fonts.IFontResolver
{
    public const string Text = "IBM Plex Sans";
    public const string Titel = "Archivo";

    private static readonly Lock Sperre = new();

    public static void Einrichten()
    {
        lock (Sperre)
        {
            // Returns early once a Schriften resolver is registered with PDFsharp, so repeated
            // calls leave both resolvers and the image source unchanged.
            if (GlobalFontSettings.FontResolver is Schriften)
            {
                return;
            }
            var schriften = new Schriften();
            GlobalFontSettings.FontResolver = schriften;
            // MigraDocCore renders through PdfSharpCore, which has its own resolver and image loader.
            PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = schriften;
            ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Italic is only ever simulated; bold never is, because bold maps to its own face.
        bool kursiv = isItalic;
        // Only the title family is matched, ignoring case; any other name falls back to the text
        // family. Example: ("archivo", true, false) gives "Archivo-700".
        if (familyName.Equals(Titel, StringComparison.OrdinalIgnoreCase))
        {
            return new FontResolverInfo(isBold ? "Archivo-700" : "Archivo-400", false, kursiv);
        }
        return new FontResolverInfo(isBold ? "IBMPlexSans-600" : "IBMPlexSans-400", false, kursiv);
    }

    PdfSharpCore.Fonts.FontResolverInfo PdfSharpCore.Fonts.IFontResolver.ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var info = ResolveTypeface(familyName, isBold, isItalic);
        // Copies the PDFsharp result field by field into PdfSharpCore's own info type.
        return new PdfSharpCore.Fonts.FontResolverInfo(info.FaceName, info.MustSimulateBold, info.MustSimulateItalic);
    }

    string PdfSharpCore.Fonts.IFontResolver.DefaultFontName => Text;

    /// <summary>
    /// Loads the resource "Schrift." + face name + ".ttf", e.g. "Schrift.IBMPlexSans-600.ttf"; if
    /// no such resource exists, the result is null.
    /// </summary>
    public byte[] GetFont(string faceName)
    {
        using Stream? strom = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Schrift." + faceName + ".ttf");
        if (strom is null)
        {
            return null!;
        }
        using MemoryStream inhalt = new();
        strom.CopyTo(inhalt);
        return inhalt.ToArray();
    }
}
