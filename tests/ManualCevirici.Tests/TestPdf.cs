using ManualCevirici.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ManualCevirici.Tests;

/// <summary>Makes A4 PDFs and temporary folders for the tests.</summary>
public static class TestPdf
{
    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "manual-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Writes one A4 page for each drawing into a new temporary PDF.</summary>
    public static string Write(params Action<XGraphics>[] pages)
    {
        PdfFonts.Initialize();
        var path = Path.Combine(Folder(), "source.pdf");
        using var document = new PdfDocument();
        foreach (var draw in pages)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(595); page.Height = XUnit.FromPoint(842);
            using var gfx = XGraphics.FromPdfPage(page);
            draw(gfx);
        }
        document.Save(path);
        return path;
    }

    public static XFont Font(double size = 11) => new("Arial", size);

    /// <summary>Writes each text on its own line from the given top, 16 points apart.</summary>
    public static Action<XGraphics> Lines(double top, params string[] lines) => gfx =>
    {
        for (int i = 0; i < lines.Length; i++)
            gfx.DrawString(lines[i], Font(), XBrushes.Black, new XPoint(60, top + i * 16));
    };

    /// <summary>The translation job, joined as MainWindow joins it.</summary>
    public static TranslationJob Job() =>
        new(new PdfExtractor(), new WindowsOcr(new PdfRenderer(Path.Combine(AppContext.BaseDirectory, "assets"))), new PdfComposer());

    public static TranslationSettings English() => new() { Provider = "offline", SourceLanguage = "en" };

    public static Task<ProjectStore> ProjectAsync(string pdf, TranslationSettings? settings = null) =>
        ProjectStore.CreateAsync(pdf, Folder(), settings ?? English(), false, CancellationToken.None);
}
