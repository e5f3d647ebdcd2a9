/*
 * Creates and reopens translation project folders. Creation copies the source PDF into a new
 * timestamped folder, hashes the copy, stamps and fingerprints a private copy of the settings, and
 * writes project.json. Opening rejects unknown format or reader versions, settings whose
 * fingerprint no longer matches, and a changed source copy. Page results are kept as one JSON file
 * per page under pages, and AcquireWriteLock opens a lock file that no other open can share.
 */
using System.Security.Cryptography;
using System.Text.Json;
using UglyToad.PdfPig;

namespace ManualCevirici.Core;

public sealed class ProjectStore
{
    public string Folder { get; }
    public string SourcePdf => Path.Combine(Folder, "source.pdf");
    public string PagesFolder => Path.Combine(Folder, "pages");
    public string PreviewFolder => Path.Combine(Folder, "preview");
    public ProjectInfo Info { get; }
    private ProjectStore(string folder, ProjectInfo info) { Folder = folder; Info = info; }

    public static PdfSummary Inspect(string path)
    {
        using var doc = PdfDocument.Open(path);
        return new(doc.NumberOfPages, new FileInfo(path).Length);
    }

    public static async Task<ProjectStore> CreateAsync(
        string source, string root, TranslationSettings settings, bool sample, CancellationToken token)
    {
        // Keep a deep copy: the UI can keep mutating the glossary while work is running.
        settings = JsonSerializer.Deserialize<TranslationSettings>(JsonSerializer.Serialize(settings))!;
        // Stamps the current text reader version; OpenAsync accepts versions 1 to 4.
        settings.TextFlowVersion = 4;
        const int CurrentTechnicalLanguageVersion = TechnicalManualLanguage.Version;
        // Only English sources get the technical vocabulary; OpenAsync accepts just 0 or 1 for
        // this value.
        settings.TechnicalLanguageVersion = settings.SourceLanguage == "en"
            ? CurrentTechnicalLanguageVersion : 0;
        if (settings.TechnicalLanguageVersion > 0)
        {
            TechnicalManualLanguage.AddMissingTerms(settings.Glossary);
        }
        // The match ignores case and surrounding spaces, so an existing entry is not duplicated.
        if (settings.SourceLanguage == "en" &&
            !settings.Glossary.Any(g => string.Equals(g.Source.Trim(), "temperature sensor", StringComparison.OrdinalIgnoreCase)))
        {
            settings.Glossary.Add(new GlossaryEntry { Source = "temperature sensor", Target = "sıcaklık sensörü" });
        }
        // Local time to the second plus eight hex characters of a new GUID, so two projects made
        // in the same second get different folders.
        string folder = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string copied = Path.Combine(folder, "source.pdf");
        // CreateNew makes the copy fail rather than overwrite an existing file.
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
        await using (var output = new FileStream(copied, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, true))
            await input.CopyToAsync(output, token);
        // Page count, size and hash all come from the copy, so they describe the same bytes that
        // VerifySourceAsync later checks.
        var summary = await Task.Run(() => Inspect(copied), token);
        await using var data = File.OpenRead(copied);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(data, token));
        var info = new ProjectInfo
        {
            Name = Path.GetFileNameWithoutExtension(source), PageCount = summary.Pages,
            SourceHash = hash, SourceBytes = summary.Bytes,
            Settings = settings, SettingsFingerprint = settings.Fingerprint(), IsSample = sample
        };
        var store = new ProjectStore(folder, info);
        Directory.CreateDirectory(store.PagesFolder);
        Directory.CreateDirectory(store.PreviewFolder);
        await JsonFiles.WriteAtomicAsync(Path.Combine(folder, "project.json"), info, token);
        return store;
    }

    public static async Task<ProjectStore> OpenAsync(string projectFile, CancellationToken token = default)
    {
        var info = await JsonFiles.ReadAsync<ProjectInfo>(projectFile, token);
        if (info.FormatVersion != 1) throw new InvalidDataException("Bu proje sürümü desteklenmiyor.");
        if (info.Settings.TextFlowVersion is not (1 or 2 or 3 or 4))
            throw new InvalidDataException("Bu metin okuma sürümü desteklenmiyor.");
        if (info.Settings.TechnicalLanguageVersion is not 0 and not 1)
            throw new InvalidDataException("Bu teknik dil sürümü desteklenmiyor.");
        // The project folder is the directory holding project.json, so source.pdf and pages
        // resolve next to it.
        var store = new ProjectStore(Path.GetDirectoryName(Path.GetFullPath(projectFile))!, info);
        // Any edit to the settings stored in project.json changes the fingerprint and stops the
        // open.
        if (info.SettingsFingerprint != info.Settings.Fingerprint())
            throw new InvalidDataException("Proje ayarları dışarıdan değişmiş. Yeni bir proje oluşturun.");
        await store.VerifySourceAsync(token);
        return store;
    }

    public async Task VerifySourceAsync(CancellationToken token)
    {
        await using var file = File.OpenRead(SourcePdf);
        if (Convert.ToHexString(await SHA256.HashDataAsync(file, token)) != Info.SourceHash)
            throw new InvalidDataException("Projenin kaynak PDF kopyası değişmiş. Devam işlemi durduruldu.");
    }

    public FileStream AcquireWriteLock()
    {
        // FileShare.None makes a second open of the lock fail while the returned stream is open;
        // the caller releases the lock by disposing the stream, and the file itself is left in
        // place.
        return new FileStream(Path.Combine(Folder, ".writer.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Six-digit padding, for example page 7 as 000007.json, keeps file names in page order.
    /// </summary>
    public string PagePath(int page) => Path.Combine(PagesFolder, $"{page:D6}.json");
    public Task SavePageAsync(PageData page, CancellationToken token = default) => JsonFiles.WriteAtomicAsync(PagePath(page.Number), page, token);
    public Task<PageData> LoadPageAsync(int page, CancellationToken token = default) => JsonFiles.ReadAsync<PageData>(PagePath(page), token);
    public bool HasPage(int page) => File.Exists(PagePath(page));
    /// <summary>
    /// Reads every saved page file: pages marked Complete are counted, and review counts are summed
    /// over all pages, finished or not.
    /// </summary>
    public async Task<(int Finished, int Review)> GetCountsAsync()
    {
        int finished = 0, review = 0;
        foreach (var file in Directory.EnumerateFiles(PagesFolder, "*.json"))
        {
            var page = await JsonFiles.ReadAsync<PageData>(file);
            if (page.Complete) finished++;
            review += page.ReviewCount;
        }
        return (finished, review);
    }
}
