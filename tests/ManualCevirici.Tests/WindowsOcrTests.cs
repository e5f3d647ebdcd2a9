/*
 * Builds a scanned page: text is drawn, rendered to a raster, saved as a PNG and placed as the
 * only content of a new PDF, so the page has no text layer. With OCR on, EnsurePageAsync must read
 * the page, keep the segment positions in page points and save the page. For a language that has
 * no OCR engine, it throws, and the page it saves holds the error as its note and still needs OCR.
 */
using ManualCevirici.Core;
using PdfSharp.Drawing;

namespace ManualCevirici.Tests;

public class WindowsOcrTests
{
    /// <summary>A project whose only page is a picture of printed English text, with OCR on.</summary>
    private static async Task<ProjectStore> ScannedProjectAsync(string language)
    {
        var printed = TestPdf.Write(gfx =>
        {
            gfx.DrawString("Disconnect connector CN1.", TestPdf.Font(16), XBrushes.Black, new XPoint(60, 100));
            gfx.DrawString("Check the fuse of the starting switch.", TestPdf.Font(16), XBrushes.Black, new XPoint(60, 130));
        });
        // Rendering at 2000 pixels gives OCR enough resolution for the 16-point text.
        var raster = PdfRenderer.RenderPage(printed, 1, 2000, CancellationToken.None);
        var image = Path.Combine(TestPdf.Folder(), "scan.png");
        PngWriter.WriteBgra(image, raster.Width, raster.Height, raster.Bgra);
        // The image covers the whole A4 page of 595 by 842 points.
        var scanned = TestPdf.Write(gfx => gfx.DrawImage(XImage.FromFile(image), 0, 0, 595, 842));
        var settings = TestPdf.English();
        settings.SourceLanguage = language;
        settings.UseOcr = true;
        return await TestPdf.ProjectAsync(scanned, settings);
    }

    [Fact]
    public async Task ScannedPageIsReadWithOcr()
    {
        var store = await ScannedProjectAsync("en");

        var page = await TestPdf.Job().EnsurePageAsync(store, 1, CancellationToken.None);

        Assert.True(page.UsedOcr);
        Assert.Contains("OCR", page.ReviewNote);
        var first = Assert.Single(page.Segments, s => s.Source.Contains("Disconnect connector CN1"));
        Assert.Equal(1, first.Id);
        // The text was drawn at x 60 with baseline 100, so the OCR box must map back near those
        // page coordinates.
        Assert.InRange(first.X, 55, 65);
        Assert.InRange(first.Y, 85, 100);
        Assert.Contains(page.Segments, s => s.Source.Contains("starting switch"));
        // The OCR flag is also on the stored copy of the page.
        Assert.True((await store.LoadPageAsync(1)).UsedOcr);
    }

    [Fact]
    public async Task ALanguageWithNoOcrEngineIsStoredAsThePageNote()
    {
        var store = await ScannedProjectAsync("la");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => TestPdf.Job().EnsurePageAsync(store, 1, CancellationToken.None));

        var saved = await store.LoadPageAsync(1);
        // The note is written and saved even though the call throws, and it carries the
        // exception's message.
        Assert.Equal("Yazı tanıma tamamlanamadı: " + error.Message, saved.ReviewNote);
        Assert.True(saved.NeedsOcr);
    }
}
