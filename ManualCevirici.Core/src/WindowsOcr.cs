/*
 * Reads a scanned page with Windows OCR (Windows.Media.Ocr). The page is rendered to a PNG under
 * the preview folder, recognised with the engine of the project's source language, and each
 * recognised line becomes a TextSegment in the page's point coordinates (origin at the top left).
 */
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace ManualCevirici.Core;

public sealed class WindowsOcr(PdfRenderer renderer)
{
    /// <summary>Longer side of the page image handed to the OCR engine, in pixels.</summary>
    private const int ImageSize = 2400;

    public async Task<PageData> ExtractAsync(string pdf, int number, PageData data, string previewFolder,
        string language, CancellationToken token, bool paragraphs)
    {
        var engine = OcrEngine.TryCreateFromLanguage(new Language(language))
            ?? throw new InvalidOperationException($"Bu dil için yazı tanıma paketi yüklü değil ({language}). Windows ayarlarından dilin OCR paketini ekleyin.");
        var image = await renderer.RenderAsync(pdf, number, Path.Combine(previewFolder, "ocr"), token, ImageSize);
        var file = await StorageFile.GetFileFromPathAsync(image);
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync();
        var result = await engine.RecognizeAsync(bitmap);
        token.ThrowIfCancellationRequested();
        double scale = Math.Max(data.Width, data.Height) / ImageSize;
        var lines = new List<ParagraphFlow.Line>();
        foreach (var line in result.Lines)
        {
            if (line.Words.Count == 0 || string.IsNullOrWhiteSpace(line.Text)) continue;
            double left = line.Words.Min(w => w.BoundingRect.X), top = line.Words.Min(w => w.BoundingRect.Y);
            double right = line.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width);
            double bottom = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
            lines.Add(new ParagraphFlow.Line(new TextSegment
            {
                Source = line.Text.Trim(),
                X = left * scale, Y = top * scale, Width = (right - left) * scale, Height = (bottom - top) * scale,
                FontSize = Math.Clamp((bottom - top) * scale, 7, 28)
            }));
        }
        data.Segments = paragraphs
            ? ParagraphFlow.Join(lines, data.Rules)
            : lines.Select(l => l.Segment).OrderBy(s => s.Y).ThenBy(s => s.X).ToList();
        for (int i = 0; i < data.Segments.Count; i++) data.Segments[i].Id = i + 1;
        data.UsedOcr = true;
        data.ReviewNote = "Metin yazı tanıma (OCR) ile okundu. Satırları orijinal sayfayla karşılaştırarak kontrol edin.";
        return data;
    }
}
