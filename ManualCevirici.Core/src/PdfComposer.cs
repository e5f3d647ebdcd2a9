/*
 * Draws Turkish translations over copies of the original PDF pages after checking that each
 * translation fits its place. FitText picks the largest font size, from the segment's own size
 * down to 6 points, at which the text fits its box without crossing a ruling line. SafeBox trims
 * boxes back from rules and page edges, and Overlay paints the background over the source text and
 * writes the fitted lines on top. CheckLayout runs the same fit on a scratch page to set or clear
 * each segment's layout warning, so CreatePreview and ExportAsync call it before Overlay.
 * ExportAsync writes pages in files of up to 100, plus a semicolon-separated review list and a
 * status manifest.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ManualCevirici.Core;

/// <summary>Doğrulanmış çıktı oluşturur; orijinal içeriği değişmez.</summary>
public sealed class PdfComposer
{
    public PdfComposer() => PdfFonts.Initialize();

    private sealed record PositionedText(string Text, double X, double Y, double Width, double Height);
    private sealed record TextLayout(XFont Font, IReadOnlyList<PositionedText> Lines);

    /// <summary>Arayüzdeki ve dışa aktarımdaki aynı yerleşim denetimi.</summary>
    public void CheckLayout(PageData data)
    {
        // A throwaway one-page document of the page's size supplies an XGraphics for measuring,
        // and nothing drawn on it is kept.
        using var doc = new PdfDocument(); var page = doc.AddPage(); page.Width = XUnit.FromPoint(data.Width); page.Height = XUnit.FromPoint(data.Height);
        using var g = XGraphics.FromPdfPage(page);
        foreach (var s in data.Segments)
        {
            // Only the fit warning set below is cleared, so each run recomputes it, while any
            // other layout warning stays and also skips the fit check.
            if (s.LayoutWarning?.StartsWith("Metin alana") == true) s.LayoutWarning = null;
            if (s.Translation != null && !s.KeepOriginal && s.LayoutWarning == null && FitText(g, s, data) == null)
                s.LayoutWarning = "Metin alana sığmıyor. Kısaltın veya orijinali koruyun; çıktıda orijinal kalır.";
        }
    }

    /// <summary>
    /// Returns null when no size down to 6 points fits. The start size is the smaller of the font
    /// size and 1.1 times the box height, at least 6: for FontSize 10 and Height 8 it tries 8.8,
    /// 8.55, and so on down to 6.05.
    /// </summary>
    private static TextLayout? FitText(XGraphics gfx, TextSegment segment, PageData data)
    {
        if (string.IsNullOrWhiteSpace(segment.Translation)) return null;
        for (var size = Math.Min(segment.FontSize, Math.Max(6, segment.Height * 1.1)); size >= 6; size -= .25)
        {
            var font = new XFont("Arial", size, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            var leading = gfx.MeasureString("Ag", font).Height;
            // With preserved positions each wrapped line sits on its own source line's Y, so this
            // branch either returns or moves to the next size and never falls through to the free
            // layout below.
            if (segment.PreserveLinePositions && segment.SourceLines.Count > 0)
            {
                var lines = Wrap(gfx, segment.Translation, font, segment.Width);
                if (lines == null || lines.Count > segment.SourceLines.Count) continue;
                // Bir çevrilmiş satır, aşağıdaki satırın üzerine taşıyorsa daha küçük puntoyla denenir.
                var positioned = lines.Select((text, i) => new PositionedText(text, segment.X, segment.SourceLines[i].Y - 1, segment.Width, leading)).ToList();
                // SafeBox shrinks a box away from crossing rules and page edges, so a box it no
                // longer contains would overlap a rule or leave the page.
                if (positioned.Any(p => !SafeBox(new XRect(p.X, p.Y, p.Width, p.Height), data).Contains(new XRect(p.X, p.Y, p.Width, p.Height)))) continue;
                // A line's bottom may reach no lower than half a point above the next source
                // line's top.
                if (positioned.Where((p, i) => i + 1 < segment.SourceLines.Count && p.Y + p.Height > segment.SourceLines[i + 1].Y - 0.5).Any()) continue;
                return new(font, positioned);
            }
            // A one-line segment is never wrapped: the whole translation must fit the width, with
            // 0.2 points of slack, or the next smaller size is tried.
            if (segment.SourceLines.Count <= 1 && gfx.MeasureString(segment.Translation, font).Width <= segment.Width + .2)
                return new(font, new[] { new PositionedText(segment.Translation, segment.X, segment.Y - 1, segment.Width, leading) });
            if (segment.SourceLines.Count <= 1) continue;
            var wrapped = Wrap(gfx, segment.Translation, font, segment.Width);
            // Wrapped text may overrun the box height by max(5, 0.4 × font size) plus 1 point: for
            // Height 20 and FontSize 10, up to 26 points of lines fit.
            if (wrapped != null && wrapped.Count * leading <= segment.Height + Math.Max(5, segment.FontSize * .4) + 1)
                return new(font, wrapped.Select((text, i) => new PositionedText(text, segment.X, segment.Y - 1 + i * leading, segment.Width, leading)).ToList());
        }
        return null;
    }

    /// <summary>
    /// Each rule that reaches into the box pushes the nearer edge past it, the side being chosen by
    /// where the rule lies against the original box's middle.
    /// </summary>
    private static XRect SafeBox(XRect box, PageData data)
    {
        var left = Math.Max(0, box.Left); var top = Math.Max(0, box.Top); var right = Math.Min(data.Width, box.Right); var bottom = Math.Min(data.Height, box.Bottom);
        foreach (var r in data.Rules)
        {
            // Half the rule's thickness plus 0.75 points of clearance: a 1-point rule at Y 100
            // above the middle moves the top to 101.25.
            var pad = r.Thickness / 2 + .75;
            if (r.Horizontal && Math.Max(r.X1, r.X2) > left && Math.Min(r.X1, r.X2) < right && r.Y1 + pad > top && r.Y1 - pad < bottom)
            {
                if (r.Y1 < (box.Top + box.Bottom) / 2) top = Math.Max(top, r.Y1 + pad); else bottom = Math.Min(bottom, r.Y1 - pad);
            }
            if (r.Vertical && Math.Max(r.Y1, r.Y2) > top && Math.Min(r.Y1, r.Y2) < bottom && r.X1 + pad > left && r.X1 - pad < right)
            {
                if (r.X1 < (box.Left + box.Right) / 2) left = Math.Max(left, r.X1 + pad); else right = Math.Min(right, r.X1 - pad);
            }
        }
        // Crossing rules can push edges past each other; the size then clamps to zero, which
        // Overlay treats as nothing to cover.
        return new(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    private static XBrush Background(XRect box, PageData data)
    {
        // Takes the last fill in data.Fills that wholly contains the box; a box with no enclosing
        // fill is painted white.
        var fill = data.Fills.LastOrDefault(f => new XRect(f.X, f.Y, f.Width, f.Height).Contains(box));
        return fill == null ? XBrushes.White : new XSolidBrush(XColor.FromArgb(fill.R, fill.G, fill.B));
    }

    /// <summary>
    /// Greedy word wrap for each paragraph split at line feeds after carriage returns are dropped.
    /// Returns null when a single word is wider than the width, since words are never broken; an
    /// empty paragraph yields an empty line.
    /// </summary>
    private static List<string>? Wrap(XGraphics gfx, string text, XFont font, double width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var current = "";
            foreach (var word in paragraph.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (gfx.MeasureString(word, font).Width > width + .2) return null;
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (gfx.MeasureString(candidate, font).Width > width + .2 && current.Length > 0)
                {
                    lines.Add(current); current = word;
                }
                else current = candidate;
            }
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>Yalnız son, geçerli Türkçe yerleştirmeleri üstüne çizer.</summary>
    private static void Overlay(PdfPage page, PageData data)
    {
        using var gfx = XGraphics.FromPdfPage(page);
        foreach (var s in data.Segments)
        {
            // Only a changed translation with no warnings and no layout warning is drawn, so the
            // original text stays visible everywhere else.
            if (s.KeepOriginal || s.Translation == null || s.Translation == s.Source || s.Warnings.Count > 0 || s.LayoutWarning != null) continue;
            if (FitText(gfx, s, data) is not { } layout) continue; // Yayınlama/dışa aktarım denetimi bunu önceden bildirir.
            if (s.PreserveLinePositions && s.SourceLines.Count > 0)
            {
                for (var i = 0; i < s.SourceLines.Count; i++)
                {
                    var line = s.SourceLines[i];
                    // Each source line is covered down to its bottom plus max(3, 0.35 × font
                    // size), but not past 2 points above the next source line, so neighbouring
                    // original lines stay readable.
                    var bottom = line.Y + line.Height + Math.Max(3, s.FontSize * .35);
                    if (i + 1 < s.SourceLines.Count) bottom = Math.Min(bottom, s.SourceLines[i + 1].Y - 2);
                    // Clipping the cover to SafeBox keeps table rules from being painted over.
                    var cover = SafeBox(new XRect(line.X - 1, line.Y - 2, line.Width + 2, Math.Max(0, bottom - line.Y + 2)), data);
                    if (cover.Width <= 0 || cover.Height <= 0) continue;
                    gfx.Save(); gfx.IntersectClip(cover); gfx.DrawRectangle(Background(cover, data), cover); gfx.Restore();
                }
                foreach (var line in layout.Lines)
                {
                    gfx.Save(); gfx.IntersectClip(SafeBox(new XRect(line.X, line.Y, line.Width, line.Height), data));
                    gfx.DrawString(line.Text, layout.Font, XBrushes.Black, new XRect(line.X, line.Y, line.Width, line.Height), XStringFormats.TopLeft);
                    gfx.Restore();
                }
                continue;
            }
            // Free layout: one mask over the segment, extended down by the same overrun FitText
            // allows, is cleared with the background before the lines are drawn inside it.
            gfx.Save(); var mask = new XRect(Math.Max(0, s.X - 1), Math.Max(0, s.Y - 2), s.Width + 2, s.Height + Math.Max(5, s.FontSize * .4) + 2);
            gfx.IntersectClip(mask); gfx.DrawRectangle(Background(mask, data), mask);
            foreach (var line in layout.Lines)
                gfx.DrawString(line.Text, layout.Font, XBrushes.Black, new XRect(line.X, line.Y, line.Width, line.Height), XStringFormats.TopLeft);
            gfx.Restore();
        }
    }

    public void CreatePreview(string original, PageData page, string destination)
    {
        // Refreshes the fit warnings first, so Overlay skips any segment whose translation no
        // longer fits.
        CheckLayout(page);
        using var src = PdfReader.Open(original, PdfDocumentOpenMode.Import);
        using var document = new PdfDocument();
        Overlay(document.AddPage(src.Pages[page.Number - 1]), page);
        document.Info.Title = "Türkçe önizleme - kaynak sayfa " + page.Number;
        SaveAtomic(document, destination);
    }

    private static void SaveAtomic(PdfDocument document, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The save goes to a uniquely named temporary file that is then moved over the
        // destination; the finally removes the temporary file if the move did not happen.
        try { document.Save(temporary); File.Move(temporary, destination, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Gerçekten temizlenmiş aralığın tamamını ve sadece onu doğrular.</summary>
    public static async Task ValidateReadyAsync(ProjectStore store, int first, int last, CancellationToken token)
    {
        // Throws at the first page in the range that has no saved data or is not Complete.
        if (first < 1 || last > store.Info.PageCount || first > last) throw new ArgumentOutOfRangeException(nameof(first));
        for (var number = first; number <= last; number++)
        {
            token.ThrowIfCancellationRequested();
            if (!store.HasPage(number) || !(await store.LoadPageAsync(number, token)).Complete)
                throw new InvalidOperationException($"{number}. sayfa tamamlanmamış. Önce çeviriyi bitirin veya görsel sayfada orijinali koruyun.");
        }
    }

    public async Task<IReadOnlyList<string>> ExportAsync(ProjectStore store, int first, int last, string folder, IProgress<JobProgress>? progress, CancellationToken token)
    {
        await ValidateReadyAsync(store, first, last, token);
        Directory.CreateDirectory(folder);
        var outputs = new List<string>();
        var manifestPath = Path.Combine(folder, "CIKTI_DURUMU.json");
        // The manifest is written as incomplete before any PDF, so an interrupted export leaves
        // the range and the files already finished on record.
        await JsonFiles.WriteAtomicAsync(manifestPath, new { status = "tamamlanmadi", first, last, sourceHash = store.Info.SourceHash, outputs }, token);
        var review = new StringBuilder("Kaynak sayfa;Satır;Durum;Açıklama\n");
        using var source = PdfReader.Open(store.SourcePdf, PdfDocumentOpenMode.Import);
        // Pages go into files of at most 100: pages 1 to 250 give Turkce_00001-00100.pdf,
        // Turkce_00101-00200.pdf and Turkce_00201-00250.pdf.
        for (var chunkStart = first; chunkStart <= last; chunkStart += 100)
        {
            token.ThrowIfCancellationRequested();
            var chunkEnd = Math.Min(last, chunkStart + 99);
            using var result = new PdfDocument();
            result.Info.Title = store.Info.Name + $" - Türkçe {chunkStart}-{chunkEnd}";
            result.Info.Subject = "Makine çevirisi; kontrol listesi yanında verilir. Orijinal görsel ve metin katmanı korunur.";
            for (var number = chunkStart; number <= chunkEnd; number++)
            {
                token.ThrowIfCancellationRequested();
                var page = await store.LoadPageAsync(number, token);
                CheckLayout(page);
                Overlay(result.AddPage(source.Pages[number - 1]), page);
                // Each kept-original or warned segment adds one review row; the page's note gets a
                // row with segment 0.
                foreach (var s in page.Segments.Where(s => s.KeepOriginal || s.Warnings.Count > 0 || s.LayoutWarning != null))
                    review.AppendLine($"{number};{s.Id};{Csv(s.State)};{Csv(s.WarningText)}");
                if (page.ReviewNote != null) review.AppendLine($"{number};0;Sayfa notu;{Csv(page.ReviewNote)}");
                // Saving the page stores the layout warnings CheckLayout just recomputed.
                await store.SavePageAsync(page, token);
                progress?.Report(new(number, number - first + 1, last - first + 1, "Türkçe PDF hazırlanıyor"));
            }
            var output = Path.Combine(folder, $"Turkce_{chunkStart:D5}-{chunkEnd:D5}.pdf");
            // An existing output file is not overwritten; the export stops with an IOException
            // instead.
            if (File.Exists(output)) throw new IOException("Bu klasörde aynı adlı çıktı var. Yeni bir klasör seçin.");
            SaveAtomic(result, output); outputs.Add(output);
            // CancellationToken.None lets a chunk already saved be recorded even after
            // cancellation has been requested.
            await JsonFiles.WriteAtomicAsync(manifestPath, new { status = "tamamlanmadi", first, last, sourceHash = store.Info.SourceHash, outputs }, CancellationToken.None);
        }
        await File.WriteAllTextAsync(Path.Combine(folder, "KONTROL_LISTESI.csv"), review.ToString(), new UTF8Encoding(true), token);
        await JsonFiles.WriteAtomicAsync(manifestPath, new { status = "tamamlandi", first, last, sourceHash = store.Info.SourceHash, outputs }, token);
        return outputs;
    }

    /// <summary>
    /// Quotes the field, doubles inner quotes and turns line breaks into spaces so each row stays
    /// on one line: a"b becomes "a""b".
    /// </summary>
    private static string Csv(string text) => "\"" + text.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
}
