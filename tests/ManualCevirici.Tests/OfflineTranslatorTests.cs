/*
 * Runs offline translation over a two-page project whose lines take different routes. The
 * connector line matches a rule, the pump line goes to the local engine, and the line with a
 * glossary term goes through the engine with the custom term applied. A second run on page 2,
 * using a translator whose folder has no engine, can only succeed from the cache that the first
 * run filled. A Unix-only test swaps in a shell engine that alters numbers and checks that such
 * results are rejected, flagged and not cached.
 */
using ManualCevirici.Core;

namespace ManualCevirici.Tests;

public class OfflineTranslatorTests
{
    private const string RuleBased = "Disconnect connector CN1.";
    private const string ModelLine = "The pump delivers 12 L/min at idle speed.";
    /// <summary>
    /// The custom glossary entry for "travel alarm" keeps this line from coming back unchanged as
    /// the original text.
    /// </summary>
    private const string CustomTermLine = "The travel alarm sounds at 12 V.";

    private static readonly TranslationJob Job = TestPdf.Job();

    /// <summary>A project whose glossary has one custom term, which keeps its line off the original-text path.</summary>
    private static Task<ProjectStore> ProjectAsync()
    {
        var settings = TestPdf.English();
        settings.Glossary.Add(new GlossaryEntry { Source = "travel alarm", Target = "yürüyüş alarmı" });
        return TestPdf.ProjectAsync(TestPdf.Write(
            TestPdf.Lines(80, RuleBased, "", ModelLine, "", CustomTermLine), TestPdf.Lines(80, ModelLine)), settings);
    }

    [Fact]
    public async Task RunTranslatesByRulesThenThroughTheEngineThenFromTheCache()
    {
        var store = await ProjectAsync();

        using (var translator = new OfflineTranslator(AppContext.BaseDirectory))
            await Job.RunAsync(store, 1, 1, translator, null, CancellationToken.None);
        // No engine lies in this folder: page 2 can only be served by the cache.
        using (var missing = new OfflineTranslator(TestPdf.Folder()))
            await Job.RunAsync(store, 2, 2, missing, null, CancellationToken.None);

        var page = await store.LoadPageAsync(1);
        Assert.Equal("CN1 konnektörünü ayırın.", page.Segments.Single(s => s.Source == RuleBased).Translation);
        var model = page.Segments.Single(s => s.Source == ModelLine);
        // The engine from the base directory returns this line with the same text and no warnings.
        Assert.Equal(ModelLine, model.Translation);
        Assert.Empty(model.Warnings);
        Assert.Equal(TranslationJob.CurrentRevision, model.TranslationRevision);
        Assert.Contains("yürüyüş alarmı", page.Segments.Single(s => s.Source == CustomTermLine).Translation);
        Assert.True(page.Complete);
        Assert.Equal(ModelLine, (await store.LoadPageAsync(2)).Segments.Single().Translation);
    }

    /// <summary>
    /// The fake engine is a shell script made executable with Unix file modes, so the test is
    /// marked unsupported on Windows.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task AResultThatChangesANumberComesBackAsTheOriginalForReview()
    {
        var store = await ProjectAsync();
        var assets = TestPdf.Folder();
        var engine = Path.Combine(assets, "offline", "translate");
        Directory.CreateDirectory(Path.GetDirectoryName(engine)!);
        // sed -u works line by line without buffering and turns every 12 into 13. Both model-bound
        // lines contain 12 ("12 L/min" and "12 V").
        File.WriteAllText(engine, "#!/bin/sh\nexec sed -u 's/12/13/g'\n");
        File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using (var translator = new OfflineTranslator(assets))
            await Job.RunAsync(store, 1, 1, translator, null, CancellationToken.None);

        var page = await store.LoadPageAsync(1);
        // Each altered result fails the number check, so the line keeps no 13 and carries the
        // warning about the local model.
        foreach (var source in new[] { ModelLine, CustomTermLine })
        {
            var segment = page.Segments.Single(s => s.Source == source);
            Assert.DoesNotContain("13", segment.Translation);
            Assert.Contains(segment.Warnings, w => w.StartsWith("Yerel model bu satırın korumasını"));
        }
        Assert.Equal(ModelLine, page.Segments.Single(s => s.Source == ModelLine).Translation);
        // Rejected results are not written to the cache.
        Assert.Empty(Directory.GetFiles(Path.Combine(store.Folder, "cache")));
    }
}
