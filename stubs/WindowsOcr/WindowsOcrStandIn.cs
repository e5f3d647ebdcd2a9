/*
 * Stand-in for the Windows OCR API (Windows.Media.Ocr and the Windows.Storage / Windows.Graphics
 * types WindowsOcr reaches it through), compiled into Core only where that API does not exist.
 * It holds just the members WindowsOcr calls; recognition is done by Debian's tesseract
 * (tesseract-ocr with its eng, deu or fra data), whose TSV output gives the lines and word boxes.
 */
using System.Diagnostics;
using System.Globalization;

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);
}

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable { }
}

namespace Windows.Storage
{
    using Windows.Storage.Streams;

    public enum FileAccessMode { Read }

    public sealed class StorageFile
    {
        internal string Path { get; }
        private StorageFile(string path) => Path = path;

        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile(path)) : throw new FileNotFoundException(path);

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode mode) =>
            Task.FromResult<IRandomAccessStream>(new FileStreamReference(Path));
    }

    internal sealed class FileStreamReference(string path) : IRandomAccessStream
    {
        public string Path { get; } = path;
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage;
    using Windows.Storage.Streams;

    public sealed class BitmapDecoder
    {
        private readonly string path;
        private BitmapDecoder(string path) => this.path = path;

        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
            Task.FromResult(new BitmapDecoder(((FileStreamReference)stream).Path));

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync() => Task.FromResult(new SoftwareBitmap(path));
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal string ImagePath { get; }
        internal SoftwareBitmap(string imagePath) => ImagePath = imagePath;
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrWord(string text, Rect boundingRect)
    {
        public string Text { get; } = text;
        public Rect BoundingRect { get; } = boundingRect;
    }

    public sealed class OcrLine(IReadOnlyList<OcrWord> words)
    {
        public IReadOnlyList<OcrWord> Words { get; } = words;
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
    {
        public IReadOnlyList<OcrLine> Lines { get; } = lines;
    }

    public sealed class OcrEngine
    {
        private static readonly Dictionary<string, string> TesseractLanguages = new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "eng", ["de"] = "deu", ["fr"] = "fra"
        };
        private readonly string language;
        private OcrEngine(string language) => this.language = language;

        /// <summary>Null when tesseract has no data for the language, as Windows gives null when no OCR pack is installed.</summary>
        public static OcrEngine? TryCreateFromLanguage(Language language)
        {
            if (!TesseractLanguages.TryGetValue(language.LanguageTag.Split('-')[0], out var code)) return null;
            var installed = Run("--list-langs").GetAwaiter().GetResult();
            return installed.Split('\n', StringSplitOptions.TrimEntries).Contains(code) ? new OcrEngine(code) : null;
        }

        /// <summary>
        /// Tesseract's TSV has one row for each word (level 5) with its block, paragraph and line
        /// numbers and its box in pixels; the words of one line become one OcrLine.
        /// </summary>
        public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            var tsv = await Run(bitmap.ImagePath, "stdout", "-l", language, "tsv");
            var lines = tsv.Split('\n').Skip(1).Select(row => row.Split('\t'))
                .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0)
                .GroupBy(c => (c[2], c[3], c[4]))
                .Select(line => new OcrLine(line.Select(c => new OcrWord(c[11].Trim(), new Rect(
                    double.Parse(c[6], CultureInfo.InvariantCulture), double.Parse(c[7], CultureInfo.InvariantCulture),
                    double.Parse(c[8], CultureInfo.InvariantCulture), double.Parse(c[9], CultureInfo.InvariantCulture)))).ToList()))
                .ToList();
            return new OcrResult(lines);
        }

        private static async Task<string> Run(params string[] arguments)
        {
            var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + await error);
            return await output;
        }
    }
}
