/*
 * Checks that PdfRenderer writes a PNG whose long side is the requested size, that the raw BGRA
 * raster shows dark ink, and that asking for a page that does not exist throws.
 */
using ManualCevirici.Core;

namespace ManualCevirici.Tests;

public class PdfRendererTests
{
    [Fact]
    public async Task RenderAsyncWritesThePageAsAPngOfTheAskedSize()
    {
        var pdf = TestPdf.Write(TestPdf.Lines(80, "Disconnect connector CN1."));
        var folder = Path.Combine(TestPdf.Folder(), "original");

        var png = await new PdfRenderer(AppContext.BaseDirectory).RenderAsync(pdf, 1, folder, CancellationToken.None, 700);
        var raster = PdfRenderer.RenderPage(pdf, 1, 700, CancellationToken.None);

        Assert.StartsWith(folder, png);
        var header = File.ReadAllBytes(png)[16..24];
        // The PNG IHDR stores width and height as big-endian 32-bit values at bytes 16 and 20. The
        // low two bytes of each are read, and the larger one must be 700.
        Assert.Equal(700, Math.Max(header[3] | header[2] << 8, header[7] | header[6] << 8));
        Assert.Equal(700, raster.Height);
        // In BGRA order p[3] is alpha and p[0] is blue, so an opaque pixel with little blue marks
        // drawn text.
        Assert.Contains(raster.Bgra.Chunk(4), p => p[3] > 0 && p[0] < 128);
        Assert.ThrowsAny<Exception>(() => PdfRenderer.RenderPage(pdf, 2, 700, CancellationToken.None));
    }
}
