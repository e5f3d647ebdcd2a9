/*
 * Merges positioned text lines into paragraph segments. Lines are sorted into reading order, and
 * each line not yet taken starts a group. The group then grows downward, one nearest following
 * line at a time, while Continues accepts the pair and no other line overlaps the growing box.
 * Each group's text and bounds are merged into its first segment, and the segments are numbered in
 * the order the groups were started.
 */
using System.Text.RegularExpressions;

namespace ManualCevirici.Core;

public static class ParagraphFlow
{
    public sealed record Line(TextSegment Segment, int Block = 0, bool HasColumnGap = false);

    public static List<TextSegment> Join(IReadOnlyList<Line> input,
        IReadOnlyList<PageRule>? rules = null)
    {
        // Reading order is top to bottom, then left to right. Group starts follow this order.
        var lines = input.OrderBy(l => l.Segment.Y).ThenBy(l => l.Segment.X).ToList();
        var used = new HashSet<Line>();
        var result = new List<TextSegment>();
        // Lines that share a baseline with another non-marker line more than 10 units away
        // sideways, or that carry a column gap outside a bounded column, count as table-like. They
        // may start a group but never extend one or join another.
        var boundedRanges = lines.Where(a => a.HasColumnGap &&
            (rules == null || !PageStructure.BoundedColumn(rules, a.Segment))
            || lines.Any(b => a != b && !Marker.IsMatch(b.Segment.Source) &&
            (rules == null || !PageStructure.DifferentColumns(rules, a.Segment, b.Segment)) &&
            Math.Abs(a.Segment.Y - b.Segment.Y) <=
                Math.Min(a.Segment.Height, b.Segment.Height) * 0.4 &&
            (a.Segment.X + a.Segment.Width + 10 < b.Segment.X ||
             b.Segment.X + b.Segment.Width + 10 < a.Segment.X))).ToHashSet();

        foreach (var first in lines)
        {
            if (!used.Add(first)) continue;
            var group = new List<Line> { first };
            var last = first;
            while (!boundedRanges.Contains(last))
            {
                // The candidate must be strictly below the last line by more than 1 unit. Among
                // candidates the topmost wins, and ties go to the line whose X is closest to the
                // group's first line.
                var next = lines
                    .Where(l => !used.Contains(l) && !Marker.IsMatch(l.Segment.Source) &&
                                (l.Block == first.Block ||
                                 (rules != null && PageStructure.BoundedColumn(rules, first.Segment) &&
                                  !PageStructure.DifferentColumns(rules, first.Segment, l.Segment))) &&
                                (rules == null || !PageStructure.DifferentColumns(rules, first.Segment, l.Segment)) &&
                                l.Segment.Y > last.Segment.Y + 1)
                    .OrderBy(l => l.Segment.Y)
                    .ThenBy(l => Math.Abs(l.Segment.X - first.Segment.X))
                    .FirstOrDefault();
                // Any rejection ends this group. The rejected line stays unused and can start its
                // own group later.
                if (next is null || boundedRanges.Contains(next) ||
                    !Continues(last.Segment, next.Segment,
                        rules != null && PageStructure.BoundedColumn(rules, first.Segment)) ||
                    (rules != null && PageStructure.Separates(rules, last.Segment, next.Segment))) break;
                var minX = group.Min(l => l.Segment.X);
                var maxRight = Math.Max(group.Max(l => l.Segment.X + l.Segment.Width),
                    next.Segment.X + next.Segment.Width);
                var bottom = next.Segment.Y + next.Segment.Height;
                // Stops if any outside line intersects the box from the first line's top to the
                // candidate's bottom, so interleaved content such as a side column is never jumped
                // over.
                if (lines.Any(l => !group.Contains(l) && l != next &&
                    l.Segment.X < maxRight && l.Segment.X + l.Segment.Width > minX &&
                    l.Segment.Y < bottom && l.Segment.Y + l.Segment.Height > first.Segment.Y))
                    break;
                group.Add(next);
                used.Add(next);
                last = next;
                // The cap is checked after adding, so a paragraph can pass 1800 characters by one
                // line.
                if (group.Sum(l => l.Segment.Source.Length) > MaximumParagraphLength) break;
            }

            // The first line's TextSegment object is reused and updated in place to hold the
            // merged paragraph.
            var segment = first.Segment;
            segment.SourceLines = group.Select(l => new SourceLine
            {
                Text = l.Segment.Source, X = l.Segment.X, Y = l.Segment.Y,
                Width = l.Segment.Width, Height = l.Segment.Height
            }).ToList();
            segment.Source = TechnicalManualLanguage.SeparateAttachedValue(
                JoinText(segment.SourceLines.Select(l => l.Text)));
            segment.X = segment.SourceLines.Min(l => l.X);
            segment.Y = segment.SourceLines.Min(l => l.Y);
            segment.Width = segment.SourceLines.Max(l => l.X + l.Width) - segment.X;
            segment.Height = segment.SourceLines.Max(l => l.Y + l.Height) - segment.Y;
            result.Add(segment);
        }

        // Ids run 1, 2, 3… in group-start order.
        for (var i = 0; i < result.Count; i++) result[i].Id = i + 1;
        return result;
    }

    private static bool Continues(TextSegment previous, TextSegment next, bool boundedCell)
    {
        if (previous.LayoutWarning != null || next.LayoutWarning != null) return false;
        // A 10pt line allows a size difference of up to 1.2, and an 8pt line allows 0.96.
        if (Math.Abs(previous.FontSize - next.FontSize) >
            Math.Max(0.8, previous.FontSize * 0.12)) return false;
        var joinsWord = EnglishWordWrap.CanJoin(previous.Source.TrimEnd(), next.Source.TrimStart());
        var sameCell = boundedCell &&
            TechnicalManualLanguage.IsKnownTableLabel(previous.Source + " " + next.Source);
        // Left edges must align within max(3, half the font size). Centred lines still pass when
        // they join a broken word or form a known table label.
        if (Math.Abs(previous.X - next.X) > Math.Max(3, previous.FontSize * 0.5)
            && !((joinsWord || sameCell) &&
                 Math.Abs(previous.X + previous.Width / 2 - next.X - next.Width / 2)
                     <= Math.Max(3, previous.FontSize * 0.6)))
            return false;
        var gap = next.Y - previous.Y - previous.Height;
        // The gap runs from the bottom of the previous line to the top of the next. At 10pt it may
        // be at most 7, or 11 inside a table cell. Overlap beyond 0.5 is rejected.
        if (gap < -0.5 || gap > Math.Max(4, previous.FontSize * (sameCell ? 1.1 : 0.7))) return false;
        var p = previous.Source.TrimEnd();
        var n = next.Source.TrimStart();
        if (n.Length == 0) return false;
        // Short previous lines, under 28 characters or under five words, are treated as headings
        // or labels.
        if ((p.Length < 28 || p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 5)
            && !joinsWord && !sameCell) return false;
        if (".!?:;".Contains(p[^1]) || NewItem.IsMatch(n)) return false;
        // A line with no lowercase letters, such as an all-caps title, ends the paragraph.
        if (!p.Any(char.IsLower) && !joinsWord) return false;
        return true;
    }

    private static string JoinText(IEnumerable<string> lines)
    {
        var text = "";
        foreach (var raw in lines)
        {
            var line = Regex.Replace(raw.Trim(), @"\s+", " ");
            // After a soft hyphen, or when CanJoin accepts the pair, the final character of the
            // text is dropped and the line is appended with no space. Otherwise the lines are
            // joined with one space.
            text = text.EndsWith('\u00AD') || EnglishWordWrap.CanJoin(text, line) ? text[..^1] + line :
                text.Length == 0 ? line : text + " " + line;
        }
        return text;
    }
    /// <summary>
    /// Matches a bullet, a dash, an asterisk, a number such as "3." or "(2)", or a letter such as
    /// "a)", followed by whitespace.
    /// </summary>
    private static readonly Regex NewItem = new(@"^\s*(?:[•●▪◦–—*-]|\(?\d+[.)]|[A-Za-z][.)])\s", RegexOptions.Compiled);
    /// <summary>
    /// Matches a line holding only a bullet or a number, which is never taken as a continuation.
    /// </summary>
    private static readonly Regex Marker = new(@"^\s*(?:[•●▪◦]|\d+[.)]?)\s*$", RegexOptions.Compiled);

    private const int MaximumParagraphLength = 1800;
}
