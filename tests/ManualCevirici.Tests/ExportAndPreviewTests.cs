/*
 * Exercises PdfComposer on a project whose page 1 has been translated offline and has one line
 * marked to keep its original text. Export writes the translated PDF, a semicolon-separated
 * checklist and a JSON status file. It refuses to write into a folder that already holds its
 * outputs, and it refuses a page range that holds an unfinished page before creating the folder.
 * The preview and layout check work on a loaded page and write the result onto that page's
 * segments.
 */
using ManualCevirici.Core;
using UglyToad.PdfPig;

namespace ManualCevirici.Tests;

public class ExportAndPreviewTests
{
    /// <summary>
    /// One job, built the same way as in the other test classes, is shared by every test here.
    /// </summary>
    private static readonly TranslationJob Job = TestPdf.Job();

    /// <summary>Page 1 translated, with its second line kept as the original; page 2 not read yet.</summary>
    private static async Task<ProjectStore> TranslatedProjectAsync()
    {
        var store = await TestPdf.ProjectAsync(TestPdf.Write(
            TestPdf.Lines(80, "Disconnect connector CN1.", "", "Keep this line as printed."), TestPdf.Lines(80, "Second page.")));
        // The page is extracted before translation so that KeepOriginal can be set and saved
        // first.
        var page = await Job.EnsurePageAsync(store, 1, CancellationToken.None);
        page.Segments.Single(s => s.Source.StartsWith("Keep")).KeepOriginal = true;
        await store.SavePageAsync(page);
        using var translator = new OfflineTranslator(AppContext.BaseDirectory);
        // Only page 1 is translated. Page 2 is left unread, which the range test depends on.
        await Job.RunAsync(store, 1, 1, translator, null, CancellationToken.None);
        return store;
    }

    [Fact]
    public async Task ExportWritesTheTurkishPdfTheChecklistAndTheStatus()
    {
        var store = await TranslatedProjectAsync();
        var folder = Path.Combine(TestPdf.Folder(), "out");

        var outputs = await new PdfComposer().ExportAsync(store, 1, 1, folder, null, CancellationToken.None);

        using (var pdf = PdfDocument.Open(Assert.Single(outputs)))
            Assert.Contains("CN1 konnektörünü ayırın.", pdf.GetPage(1).Text);
        var checklist = File.ReadAllLines(Path.Combine(folder, "KONTROL_LISTESI.csv"));
        Assert.Equal(["Kaynak sayfa;Satır;Durum;Açıklama", "1;2;\"Orijinal korundu\";\"\""], checklist);
        var status = await JsonFiles.ReadAsync<System.Text.Json.JsonElement>(Path.Combine(folder, "CIKTI_DURUMU.json"));
        Assert.Equal("tamamlandi", status.GetProperty("status").GetString());

        // A second export into the same folder throws rather than overwriting the earlier output.
        var again = await Assert.ThrowsAsync<IOException>(() => new PdfComposer().ExportAsync(store, 1, 1, folder, null, CancellationToken.None));
        Assert.Contains("aynı adlı çıktı", again.Message);
    }

    [Fact]
    public async Task ARangeWithAnUnfinishedPageIsRefusedBeforeAnythingIsWritten()
    {
        var store = await TranslatedProjectAsync();
        var folder = Path.Combine(TestPdf.Folder(), "out");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new PdfComposer().ExportAsync(store, 1, 2, folder, null, CancellationToken.None));

        Assert.StartsWith("2. sayfa tamamlanmamış", error.Message);
        // The folder does not exist, so the completeness check runs before anything is written.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task PreviewHoldsTheFittedTranslationAndLayoutMarksTextThatDoesNotFit()
    {
        var store = await TranslatedProjectAsync();
        var page = await store.LoadPageAsync(1);
        var composer = new PdfComposer();
        var preview = Path.Combine(store.PreviewFolder, "translated.pdf");

        composer.CreatePreview(store.SourcePdf, page, preview);
        using (var pdf = PdfDocument.Open(preview))
        {
            Assert.Equal(1, pdf.NumberOfPages);
            Assert.Contains("CN1 konnektörünü ayırın.", pdf.GetPage(1).Text);
        }

        var segment = page.Segments[0];
        // Eight repeats of the phrase make a text far longer than the box of the short source
        // line.
        segment.Translation = string.Concat(Enumerable.Repeat("Konnektörü dikkatlice ayırın ", 8));
        composer.CheckLayout(page);
        Assert.StartsWith("Metin alana sığmıyor", segment.LayoutWarning);
        segment.Translation = "CN1 ayırın.";
        // CheckLayout clears the earlier warning once the text fits again.
        composer.CheckLayout(page);
        Assert.Null(segment.LayoutWarning);
    }
}
