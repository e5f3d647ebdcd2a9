/*
 * Turns one PDF page into positioned text segments for translation. Words are extracted, grouped
 * into Docstrum blocks and text lines, and each line is cut into cells at wide gaps or ruling
 * lines read from the page structure. Each cell becomes a segment in top-down page coordinates,
 * with a font size and, where the original must be kept, a layout warning. The segments are then
 * merged into paragraphs by ParagraphFlow or sorted by position, and numbered.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace ManualCevirici.Core;

public sealed class PdfExtractor
{
    public PageData Extract(string pdf, int number, bool groupParagraphs = true, bool preserveStructure = true)
    {
        using var document = PdfDocument.Open(pdf);
        var page = document.GetPage(number);
        var result = new PageData { Number = number, Width = page.Width, Height = page.Height };
        if (preserveStructure)
        {
            // This runs before word grouping because the cell split below and ParagraphFlow.Join
            // both read result.Rules; when it is skipped, they see only the Rules that a new
            // PageData starts with.
            PageStructure.Read(page, result);
        }
        var words = page.GetWords(NearestNeighbourWordExtractor.Instance).ToList();
        // A page with no words still returns its size and any structure already read, but no
        // segments.
        if (words.Count == 0)
        {
            return result;
        }

        var lines = new List<ParagraphFlow.Line>();
        int blockIndex = 0;
        foreach (var block in DocstrumBoundingBoxes.Instance.GetBlocks(words))
        {
            // Block numbers start at 1 and tell ParagraphFlow which lines came from the same
            // Docstrum block.
            blockIndex++;
            foreach (var line in block.TextLines)
            {
                // The font size is the average letter size of the line, or 10 when it has no
                // letters, clamped to 7–28, so a line of 5-point letters counts as 7.
                var fontSize = Math.Clamp(line.Words.SelectMany(w => w.Letters).Select(l => l.FontSize).DefaultIfEmpty(10).Average(), 7, 28);
                var cells = new List<List<Word>> { new() };
                Word? previous = null;
                foreach (var word in line.Words.OrderBy(w => w.BoundingBox.Left))
                {
                    // A line is cut into cells only when grouping is on. The rule test gets the
                    // gap between the two words and their combined vertical span, converted to
                    // top-down coordinates.
                    if (groupParagraphs && previous is not null)
                    {
                        bool ruleBetweenWords = PageStructure.DividesWords(result.Rules,
                            previous.BoundingBox.Right,
                            word.BoundingBox.Left,
                            page.Height - Math.Max(previous.BoundingBox.Top, word.BoundingBox.Top),
                            page.Height - Math.Min(previous.BoundingBox.Bottom, word.BoundingBox.Bottom));
                        // A gap wider than the larger of 20 points and 2.5 font sizes starts a new
                        // cell: at font size 10 the limit is 25, and at 7 it is 20.
                        if (word.BoundingBox.Left - previous.BoundingBox.Right > Math.Max(20, fontSize * 2.5) ||
                            ruleBetweenWords)
                        {
                            cells.Add(new());
                        }
                    }
                    cells[^1].Add(word);
                    previous = word;
                }
                foreach (var cell in cells.Where(c => c.Count > 0))
                {
                var bounds = line.BoundingBox;
                // When paragraphs are grouped, use only the ink bounds for
                // the line. PdfPig's visual line box can include table ruling,
                // spacing or previous-cell edges; merging that box into the
                // translated flow makes a PDF cell appear to start/end at the
                // edge of neighbouring cells (agent 409 instead of agent 4090).
                var x0 = groupParagraphs ? cell.Min(w => w.BoundingBox.Left) : bounds.Left;
                var x1 = groupParagraphs ? cell.Max(w => w.BoundingBox.Right) : bounds.Right;
                var topY = groupParagraphs ? cell.Max(w => w.BoundingBox.Top) : bounds.Top;
                var bottomY = groupParagraphs ? cell.Min(w => w.BoundingBox.Bottom) : bounds.Bottom;
                var source = groupParagraphs
                    ? string.Join(" ", cell.Select(w => TechnicalManualLanguage.SeparateAttachedValue(w.Text)))
                    : line.Text;
                // PDF y grows upward, so Y is measured from the page top: on an 842-high page, a
                // top edge at 800 gives Y 42.
                var segment = new TextSegment
                {
                    Source = source, X = x0, Y = page.Height - topY,
                    Width = x1 - x0, Height = topY - bottomY,
                    FontSize = fontSize,
                    PreserveLinePositions = preserveStructure
                };
                // Segments lying wholly outside the page are dropped; those only partly outside
                // are kept and flagged below.
                if (segment.X >= result.Width || segment.Y >= result.Height ||
                    segment.X + segment.Width <= 0 || segment.Y + segment.Height <= 0)
                {
                    continue;
                }
                // Tab, newline and carriage return are allowed; any other control character marks
                // the text as damaged.
                if (segment.Source.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
                {
                    // A damaged text encoding cannot become a reliable text
                    // edit. Preserve the source vectors below; this page is not
                    // translatable as plain text.
                    segment.KeepOriginal = true;
                    segment.LayoutWarning = "Metin kodlaması okunamadı; çizimdeki orijinal işaret korundu.";
                }
                // A line turned more than 2 degrees, or reaching past the page by more than one
                // point, is flagged. This check and the colour checks replace any earlier warning
                // text, while KeepOriginal stays set.
                if (Math.Abs(bounds.Rotation) > 2 ||
                    segment.X < 0 || segment.Y < 0 ||
                    segment.X + segment.Width > result.Width + 1 ||
                    segment.Y + segment.Height > result.Height + 1)
                {
                    segment.LayoutWarning = "Döndürülmüş veya sayfa dışı metin. PDF çıktısında orijinal korunur.";
                }
                try
                {
                    var colors = cell.SelectMany(w => w.Letters).Select(l => l.Color.ToRGBValues()).ToArray();
                    // Each letter's three channels are averaged, then the results are averaged
                    // across letters; grey letters at 0.7 exceed 0.65 and count as light.
                    if (colors.Length > 0 && colors.Average(c => (c.Item1 + c.Item2 + c.Item3) / 3) > 0.65)
                    {
                        segment.LayoutWarning = "Açık renkli metin / renkli zemin. PDF üzerinde orijinal korunur.";
                    }
                }
                catch (NotSupportedException)
                {
                    segment.LayoutWarning = "Metin rengi çözülemedi; PDF üzerinde orijinal korunur.";
                }
                // The flag records whether this text line was split into more than one cell.
                lines.Add(new ParagraphFlow.Line(segment, blockIndex, cells.Count > 1));
                }
            }
        }
        // Grouped lines go to ParagraphFlow together with the page rules; ungrouped ones are
        // simply sorted top to bottom, then left to right.
        result.Segments = groupParagraphs
            ? ParagraphFlow.Join(lines, result.Rules)
            : lines.Select(l => l.Segment).OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
        for (int i = 0; i < result.Segments.Count; i++)
        {
            result.Segments[i].Id = i + 1;
        }
        // On a rotated page, every segment's warning is replaced by the page review note.
        if (page.Rotation.Value != 0)
        {
            result.ReviewNote = "Döndürülmüş sayfa: metin çevirisi listelenir; PDF üzerinde orijinal korunur.";
            foreach (var segment in result.Segments) segment.LayoutWarning = result.ReviewNote;
        }
        return result;
    }
}
