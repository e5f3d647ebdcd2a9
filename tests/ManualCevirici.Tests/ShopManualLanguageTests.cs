/*
 * Checks the rule-based shop-manual sentences and the handling of model replies against the
 * default glossary of a new English project. Rule results must pass ValidateTranslation. A model
 * reply with the wrong connector term is flagged, refined into glossary wording, and then passes.
 * A translation that drops a negation is flagged. The bundled sample PDF opens as a project marked
 * as a sample, with a hyphen-wrapped word joined again.
 */
using ManualCevirici.Core;

namespace ManualCevirici.Tests;

public class ShopManualLanguageTests
{
    /// <summary>The glossary of a new English project: the shop-manual terms and the temperature sensor.</summary>
    private static async Task<TranslationSettings> EnglishProjectSettingsAsync() =>
        (await TestPdf.ProjectAsync(TestPdf.Write(TestPdf.Lines(80, "Page.")))).Info.Settings;

    [Fact]
    public async Task RuleBasedSentencesUseTheShopManualTerms()
    {
        var settings = await EnglishProjectSettingsAsync();

        foreach (var (source, expected) in new[]
        {
            ("Disconnect the wiring harness.", "Kablo demetini ayırın."),
            ("Check the resistance of the temperature sensor.", "Sıcaklık sensörünün direncini kontrol edin."),
            ("Release the hydraulic pressure before removing the hose.", "Hortumu sökmeden önce hidrolik basıncı tahliye edin."),
            ("Defective engine controller", "Arızalı motor kontrolörü"),
            ("OFF position", "OFF (KAPALI) konumu")
        })
        {
            // The source sentence doubles as the failure message, so a failed case names itself.
            Assert.True(TechnicalManualLanguage.TryTranslate(source, settings.Glossary, out var translated), source);
            Assert.Equal(expected, translated);
            // Rule output must also pass the same checks applied to model replies.
            Assert.Empty(TranslationJob.ValidateTranslation(settings, source, translated));
        }
        // A verb and object pair with no matching rule gives false rather than a partial
        // translation.
        Assert.False(TechnicalManualLanguage.TryTranslate("Release the wiring harness.", settings.Glossary, out _));
    }

    [Fact]
    public async Task ModelRepliesGetTheShopManualTermsAndWrongOnesAreFlagged()
    {
        var settings = await EnglishProjectSettingsAsync();
        const string source = "Perform troubleshooting if the female connector is defective.";
        const string reply = "Kadın konektör hatalı ise sorun giderme yapın.";

        Assert.Contains("Konnektörün dişi/erkek türü yanlış çevrilmiş görünüyor.", TranslationJob.ValidateTranslation(settings, source, reply));
        // Refinement changes the connector term, "hatalı" and "sorun giderme" into the glossary
        // wording shown in the expected text.
        var refined = TechnicalManualLanguage.RefineModelTranslation(source, reply, settings.Glossary);

        Assert.Equal("dişi konnektör arızalı ise arıza teşhisi yapın.", refined);
        Assert.Empty(TranslationJob.ValidateTranslation(settings, source, refined));
        // The source says "Do not" but the Turkish has no negation, so it is flagged.
        Assert.Contains("Olumsuz talimat Türkçede doğrulanamadı. İşlem anlamını kontrol edin.",
            TranslationJob.ValidateTranslation(settings, "Do not disconnect the battery cable.", "Akü kablosunu ayırın."));
    }

    [Fact]
    public async Task TheSampleDocumentOpensAsASyntheticProjectWithItsWrappedWordRejoined()
    {
        var sample = Path.Combine(AppContext.BaseDirectory, "assets", "Ornek_Teknik_Manual.pdf");
        // Passing true here is what sets IsSample. TestPdf.ProjectAsync passes false.
        var store = await ProjectStore.CreateAsync(sample, TestPdf.Folder(), TestPdf.English(), true, CancellationToken.None);
        var job = TestPdf.Job();

        var page = await job.EnsurePageAsync(store, 1, CancellationToken.None);

        Assert.True(store.Info.IsSample);
        Assert.Contains(page.Segments, s => s.Source.Contains("it corrects the temperature value with"));
        // No segment keeps the hyphenated fragment, because the wrapped word was joined back
        // together.
        Assert.DoesNotContain(page.Segments, s => s.Source.Contains("tempera-"));
        Assert.Contains(page.Segments, s => s.Source == "Detail of failure");
    }
}
