/*
 * Supplies PDFsharp with Segoe UI font bytes read from the Windows fonts folder and hands every
 * other family to the platform resolver.
 */
using System.IO;
using PdfSharp.Fonts;

namespace Cyrera.Mep.Services;

public sealed class PdfFontResolver : IFontResolver
{
    private const string Regular = "SegoeUI-Regular";
    private const string Bold = "SegoeUI-Bold";

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // The italic flag is ignored for Segoe UI, so an italic request gets the regular or bold
        // face.
        if (familyName.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase))
            return new FontResolverInfo(isBold ? Bold : Regular);

        return PlatformFontResolver.ResolveTypeface(familyName, isBold, isItalic);
    }

    public byte[]? GetFont(string faceName)
    {
        string fontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        // Only the two face names returned above map to files; any other name yields null.
        string? fileName = faceName switch
        {
            Regular => "segoeui.ttf",
            Bold => "segoeuib.ttf",
            _ => null
        };

        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        string fontPath = Path.Combine(fontsFolder, fileName);
        // A missing font file throws instead of returning null, so PDF output stops with the full
        // path in the message.
        if (!File.Exists(fontPath))
            throw new FileNotFoundException("Не знайдено шрифт PDF: " + fontPath);

        return File.ReadAllBytes(fontPath);
    }
}
