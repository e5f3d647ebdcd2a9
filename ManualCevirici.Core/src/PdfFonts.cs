/*
 * Installs a PDFsharp font resolver that serves Arial files from the operating system's fonts
 * folder. The resolver is only set if none is installed yet.
 */
using PdfSharp.Fonts;

namespace ManualCevirici.Core;

public static class PdfFonts
{
    private static readonly object Gate = new();

    public static void Initialize()
    {
        lock (Gate)
        {
            // The lock keeps concurrent callers from racing on the global setting.
            GlobalFontSettings.FontResolver ??= new WindowsArialResolver();
        }
    }

    private sealed class WindowsArialResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // The family name and italic are ignored, so every request resolves to regular or bold
            // Arial.
            var face = bold ? "Arial-Bold" : "Arial-Regular";
            return new FontResolverInfo(face);
        }

        public byte[] GetFont(string faceName)
        {
            // Any face name other than "Arial-Bold" loads the regular file.
            var fileName = faceName == "Arial-Bold" ? "arialbd.ttf" : "arial.ttf";
            return File.ReadAllBytes(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fileName));
        }
    }
}
