/*
 * Checks ValidateTranslation and how RunAsync treats segments that already hold translations. A
 * part code, number or unit that differs between source and translation gives the same warning,
 * and whitespace counts as an empty translation. On a rerun, a segment with an older revision and
 * a warning is sent again, while a manually edited one keeps its text. A line cleared for retry is
 * sent to the engine instead of being served from the cache.
 */
using ManualCevirici.Core;

namespace ManualCevirici.Tests;

public class ReviewChecksTests
{
    private static readonly TranslationSettings Settings = new() { SourceLanguage = "en", TechnicalLanguageVersion = 1 };

    [Fact]
    public void ValidateTranslationWarnsOnChangedValuesAndEmptyText()
    {
        const string changed = "Sayı, birim veya parça kodu farklı. Orijinalle karşılaştırın.";
        // The code CN1 appears in both texts, so no warning is given.
        Assert.Empty(TranslationJob.ValidateTranslation(Settings, "Disconnect connector CN1.", "CN1 konnektörünü ayırın."));
        // Each of these three changes one kind of value: CN1 to CN2 is a part code, 34.3 to 34.8 a
        // number, and V to A a unit.
        Assert.Contains(changed, TranslationJob.ValidateTranslation(Settings, "Disconnect connector CN1.", "CN2 konnektörünü ayırın."));
        Assert.Contains(changed, TranslationJob.ValidateTranslation(Settings, "Pressure is 34.3 MPa.", "Basınç 34.8 MPa."));
        Assert.Contains(changed, TranslationJob.ValidateTranslation(Settings, "Supply 24 V.", "24 A besleyin."));
        Assert.Contains("Çeviri boş.", TranslationJob.ValidateTranslation(Settings, "Supply 24 V.", " "));
    }

    [Fact]
    public async Task AnOlderWarnedSegmentIsSentAgainButAManuallyEditedOneIsNot()
    {
        const string warned = "The pump delivers 12 L/min at idle speed.", edited = "The valve opens at 34.3 MPa during travel.";
        var store = await TestPdf.ProjectAsync(TestPdf.Write(TestPdf.Lines(80, warned, "", edited)));
        var job = TestPdf.Job();
        var page = await job.EnsurePageAsync(store, 1, CancellationToken.None);
        // Both segments get revision 1 and the number warning, and only the second is flagged as a
        // manual edit.
        foreach (var segment in page.Segments)
        {
            segment.Translation = "eski çeviri";
            segment.TranslationRevision = 1;
            segment.Warnings = ["Sayı, birim veya parça kodu farklı. Orijinalle karşılaştırın."];
            segment.ManuallyEdited = segment.Source == edited;
        }
        await store.SavePageAsync(page);

        using (var translator = new OfflineTranslator(AppContext.BaseDirectory))
            await job.RunAsync(store, 1, 1, translator, null, CancellationToken.None);

        page = await store.LoadPageAsync(1);
        var again = page.Segments.Single(s => s.Source == warned);
        // The warned segment went through the engine again and now holds the current revision.
        Assert.Equal(warned, again.Translation);
        Assert.Equal(TranslationJob.CurrentRevision, again.TranslationRevision);
        // The manual edit survives even with an old revision and a warning.
        Assert.Equal("eski çeviri", page.Segments.Single(s => s.Source == edited).Translation);
    }

    [Fact]
    public async Task RetryingASelectedLineKeepsTheOldTextAndSkipsTheCache()
    {
        const string line = "The pump delivers 12 L/min at idle speed.";
        var store = await TestPdf.ProjectAsync(TestPdf.Write(TestPdf.Lines(80, line)));
        var job = TestPdf.Job();
        using (var translator = new OfflineTranslator(AppContext.BaseDirectory))
            await job.RunAsync(store, 1, 1, translator, null, CancellationToken.None);
        var page = await store.LoadPageAsync(1);
        var selected = page.Segments.Single();

        // As MainWindow.RetrySelected does it.
        await JsonFiles.WriteAtomicAsync(Path.Combine(store.Folder, "edit-history", "retry-1-1.json"), selected);
        // A null translation with revision -1 makes RunAsync send the line again.
        selected.Translation = null; selected.TranslationRevision = -1; selected.Warnings = [];
        await store.SavePageAsync(page);
        using var missing = new OfflineTranslator(TestPdf.Folder());
        // The line is in the cache from the first run, so the error from the missing engine shows
        // that the cache was skipped.
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => job.RunAsync(store, 1, 1, missing, null, CancellationToken.None));

        Assert.StartsWith("Yerel çeviri motoru bulunamadı", error.Message);
        // The stored copy still holds the translation from before the retry.
        Assert.Equal(line, (await JsonFiles.ReadAsync<TextSegment>(Path.Combine(store.Folder, "edit-history", "retry-1-1.json"))).Translation);
    }
}
