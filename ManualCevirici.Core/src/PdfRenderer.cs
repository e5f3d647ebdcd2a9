/*
 * Renders PDF pages with PDFium (Docnet.Core). RenderPage gives a page as BGRA pixels whose
 * longer side is the asked size; RenderAsync writes the same page as a PNG into a folder.
 */
using Docnet.Core;
using Docnet.Core.Models;

namespace ManualCevirici.Core;

public sealed record PdfRaster(int Width, int Height, byte[] Bgra);

public sealed class PdfRenderer
{
    /// <summary>Docnet.Core carries PDFium's native library itself, so nothing is loaded from the assets folder.</summary>
    public PdfRenderer(string assetsFolder) { }

    /// <summary>
    /// The page is rendered every time and written over the previous image, so a PDF that was
    /// written again (the Turkish preview) never shows an older picture.
    /// </summary>
    public async Task<string> RenderAsync(string pdf, int page, string folder, CancellationToken token, int size)
    {
        var raster = await Task.Run(() => RenderPage(pdf, page, size, token), token);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{page:D6}.png");
        PngWriter.WriteBgra(path, raster.Width, raster.Height, raster.Bgra);
        return path;
    }

    public static PdfRaster RenderPage(string pdf, int page, int size, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var document = DocLib.Instance.GetDocReader(pdf, new PageDimensions(size, size));
        using var reader = document.GetPageReader(page - 1);
        return new PdfRaster(reader.GetPageWidth(), reader.GetPageHeight(), reader.GetImage());
    }
}
