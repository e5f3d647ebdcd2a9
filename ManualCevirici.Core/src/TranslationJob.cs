/*
 * Translates a page range. Each page is loaded or extracted, with OCR when needed. Pending
 * segments are tried by rule-based translation first, then the disk cache, then batched
 * ITextTranslator calls. Every result is validated, and only warning-free ones are cached, keyed
 * by source text. The page is saved after each batch, so a failure keeps the work already done.
 */
using System.Security.Cryptography;
using System.Text;

namespace ManualCevirici.Core;

public sealed class TranslationJob(PdfExtractor extractor, WindowsOcr ocr, PdfComposer composer)
{
    /// <summary>
    /// RunAsync translates again any segment from a lower revision that still shows problems.
    /// </summary>
    public const int CurrentRevision = 2;

    /// <summary>
    /// Token checks always run. Technical-language checks are added only when
    /// TechnicalLanguageVersion is above zero.
    /// </summary>
    public static List<string> ValidateTranslation(TranslationSettings settings, string source, string translation)
    {
        List<string> warnings = TextProtection.Validate(source, translation);
        if (settings.TechnicalLanguageVersion > 0)
        {
            warnings.AddRange(TechnicalManualLanguage.Validate(source, translation));
        }
        return warnings;
    }

    /// <summary>
    /// TextFlowVersion 2 or more asks the extractor for paragraphs. Version 3 or more adds an
    /// extractor option and keeps the PDF's own text if OCR fails.
    /// </summary>
    public async Task<PageData> EnsurePageAsync(ProjectStore store, int number, CancellationToken token)
    {
        bool existing = store.HasPage(number);
        bool paragraphs = store.Info.Settings.TextFlowVersion >= 2;
        PageData data = existing
            ? await store.LoadPageAsync(number, token)
            : await Task.Run(() => extractor.Extract(store.SourcePdf, number, paragraphs, store.Info.Settings.TextFlowVersion >= 3), token);
        // Reuse an existing page that is complete or has text not awaiting OCR.
        if (existing && (data.Complete || data.Segments.Count > 0 && !data.NeedsOcr)) return data;
        // OCR runs when forced, or when the page has no text and OCR is enabled.
        if (store.Info.Settings.ForceOcr || (data.Segments.Count == 0 && store.Info.Settings.UseOcr))
        {
            try
            {
                data = await ocr.ExtractAsync(store.SourcePdf, number, data, store.PreviewFolder,
                    store.Info.Settings.SourceLanguage, token, paragraphs);
                data.NeedsOcr = false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (data.Segments.Count > 0 && store.Info.Settings.TextFlowVersion >= 3)
                {
                    // The page already has the PDF's own text, so an OCR
                    // failure keeps that text instead of failing the page.
                    data.NeedsOcr = false;
                    data.ReviewNote = "Yazı tanıma kullanılamadı; PDF’nin kendi metni korundu. " + ex.Message;
                    await store.SavePageAsync(data, token);
                    return data;
                }

                // The note is saved with CancellationToken.None so it is stored even if the token
                // is already cancelled, then the error is rethrown.
                data.NeedsOcr = true;
                data.ReviewNote = "Yazı tanıma tamamlanamadı: " + ex.Message;
                await store.SavePageAsync(data, CancellationToken.None);
                throw;
            }
        }
        if (data.Segments.Count == 0)
        {
            data.ReviewNote = "Bu sayfada metin bulunamadı. Görsel sayfalar çıktıda orijinal kalır.";
        }
        await store.SavePageAsync(data, token);
        return data;
    }

    public async Task RunAsync(ProjectStore store, int first, int last, ITextTranslator translator,
        IProgress<JobProgress>? progress, CancellationToken token)
    {
        // Page numbers are 1-based and inclusive: first 3 and last 5 on a 10-page document are
        // valid, but last 11 throws.
        if (first < 1 || last > store.Info.PageCount || first > last) throw new ArgumentOutOfRangeException(nameof(first));
        using var writer = store.AcquireWriteLock();
        await store.VerifySourceAsync(token);
        string cacheFolder = Path.Combine(store.Folder, "cache");
        Directory.CreateDirectory(cacheFolder);
        for (int number = first; number <= last; number++)
        {
            token.ThrowIfCancellationRequested();
            // The second value counts finished pages: on page 4 of range 3 to 5 it is 1 of 3.
            progress?.Report(new JobProgress(number, number - first, last - first + 1, "Sayfa okunuyor"));
            PageData page = await EnsurePageAsync(store, number, token);
            // An empty page stops the whole run unless keeping the original was confirmed.
            if (page.Segments.Count == 0 && !page.OriginalOnlyConfirmed)
            {
                throw new InvalidOperationException($"{number}. sayfada okunabilir metin bulunamadı. Sayfayı kontrol edip orijinali koruyun veya yazı tanımayı etkinleştirerek yeni proje oluşturun.");
            }
            // Retry stored output of an older revision that has warnings,
            // a layout problem or untranslated prose.
            HashSet<int> retryIds = page.Segments
                .Where(s => !s.KeepOriginal
                    && !s.ManuallyEdited
                    && s.Translation != null
                    && s.TranslationRevision < CurrentRevision
                    && (s.Warnings.Count > 0
                    || s.LayoutWarning != null
                    || (store.Info.Settings.TechnicalLanguageVersion > 0
                        && TechnicalManualLanguage.HasUntranslatedProse(s.Source, s.Translation))))
                .Select(s => s.Id)
                .ToHashSet();
            // Clearing the translation returns the segment to the pending list below.
            foreach (var segment in page.Segments.Where(s => retryIds.Contains(s.Id))) segment.Translation = null;
            var pending = page.Segments.Where(s => s.Translation == null && !s.KeepOriginal).ToList();
            foreach (var segment in pending.ToList())
            {
                // Rule-based translations bypass both the cache and the service.
                if (store.Info.Settings.TechnicalLanguageVersion > 0
                    && TechnicalManualLanguage.TryTranslate(segment.Source, store.Info.Settings.Glossary,
                        out string localized))
                {
                    segment.Translation = localized;
                    segment.TranslationRevision = CurrentRevision;
                    segment.Warnings = ValidateTranslation(store.Info.Settings, segment.Source, localized);
                    pending.Remove(segment);
                    continue;
                }
                string cache = CachePath(cacheFolder, segment.Source);
                // Retried segments skip the cache so they reach the service again. A negative
                // revision also skips it.
                if (segment.TranslationRevision >= 0 && !retryIds.Contains(segment.Id) && File.Exists(cache))
                {
                    segment.Translation = await JsonFiles.ReadAsync<string>(cache, token);
                    segment.TranslationRevision = CurrentRevision;
                    segment.Warnings = ValidateTranslation(store.Info.Settings, segment.Source, segment.Translation);
                    pending.Remove(segment);
                }
            }
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var batch = new List<TextSegment>();
                var html = new List<string>();
                int characters = 0;
                // Collects up to 20 segments and 4500 characters, stopping at the first segment
                // that does not fit so order is kept. For sizes 2000, 2000 and 1000, the batch
                // takes two (4000 characters) and the third waits for the next pass.
                foreach (var segment in pending.ToList())
                {
                    bool allowOriginal = store.Info.Settings.Provider == "offline"
                        && store.Info.Settings.TechnicalLanguageVersion > 0
                        && TechnicalManualLanguage.CanUseOriginalContext(segment.Source, store.Info.Settings.Glossary);
                    string next = TextProtection.ToHtml(segment.Source, store.Info.Settings.Glossary, allowOriginal);
                    // An oversized request that may keep its original is
                    // sent as the plain original text only.
                    if (next.Length > 4500 && allowOriginal && segment.Source.Length < 1800)
                    {
                        next = "<div data-manual-original-only=\"true\" data-manual-original=\""
                            + Convert.ToBase64String(Encoding.UTF8.GetBytes(segment.Source)) + "\">"
                            + System.Net.WebUtility.HtmlEncode(segment.Source) + "</div>";
                    }
                    // One fragment over the limit can never fit a batch, so the source is kept as
                    // its translation with a warning.
                    if (next.Length > 4500)
                    {
                        segment.Translation = segment.Source;
                        segment.TranslationRevision = CurrentRevision;
                        segment.Warnings = new() { "Bu paragraf çeviri uzunluk sınırını aşıyor. Metni elle düzenleyin; çıktıda orijinal korunur." };
                        pending.Remove(segment);
                        continue;
                    }
                    if (batch.Count == 20 || characters + next.Length > 4500) break;
                    batch.Add(segment);
                    html.Add(next);
                    characters += next.Length;
                }
                // An empty batch means every remaining segment was over the limit and was removed,
                // so the loop ends.
                if (batch.Count == 0) continue;
                progress?.Report(new JobProgress(number, number - first, last - first + 1, $"{number}. sayfa çevriliyor · {pending.Count} satır kaldı"));
                var translated = await translator.TranslateAsync(html, store.Info.Settings.SourceLanguage, token);
                // Results pair with segments by index, so a count mismatch aborts the run. Batches
                // saved earlier remain.
                if (translated.Count != batch.Count) throw new InvalidDataException("Servis yanıtı satır sayısıyla eşleşmiyor.");
                for (int i = 0; i < batch.Count; i++)
                {
                    TextSegment segment = batch[i];
                    segment.Translation = TextProtection.FromHtml(translated[i]);
                    segment.TranslationRevision = CurrentRevision;
                    // A result carrying the review marker skips refinement and receives an extra
                    // warning instead.
                    if (store.Info.Settings.TechnicalLanguageVersion > 0 && !translated[i].Contains("data-manual-review=", StringComparison.Ordinal))
                    {
                        segment.Translation = TechnicalManualLanguage.RefineModelTranslation(segment.Source, segment.Translation, store.Info.Settings.Glossary);
                    }
                    segment.Warnings = ValidateTranslation(store.Info.Settings, segment.Source, segment.Translation);
                    if (translated[i].Contains("data-manual-review=", StringComparison.Ordinal))
                    {
                        segment.Warnings.Add("Yerel model bu satırın korumasını veya uzunluğunu doğrulayamadı. Elle çevirin; çıktıda orijinal kalır.");
                    }
                    // Only results without warnings are cached, so flagged text is never reused
                    // for the same source.
                    if (segment.Warnings.Count == 0) await JsonFiles.WriteAtomicAsync(CachePath(cacheFolder, segment.Source), segment.Translation);
                    pending.Remove(segment);
                }
                composer.CheckLayout(page);
                await store.SavePageAsync(page);
            }
            // Covers pages whose segments were all resolved without a service call.
            composer.CheckLayout(page);
            await store.SavePageAsync(page);
            progress?.Report(new JobProgress(number, number - first + 1, last - first + 1, "Sayfa kaydedildi"));
        }
    }

    /// <summary>
    /// Identical source text on any page maps to the same file, named by the uppercase hex SHA-256
    /// of its UTF-8 bytes.
    /// </summary>
    private static string CachePath(string folder, string source)
        => Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))) + ".json");
}
