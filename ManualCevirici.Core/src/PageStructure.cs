/*
 * Reads a page's ruling lines and coloured boxes from its drawn paths, and answers the questions
 * the text reader asks about them. All coordinates are PDF points with the origin at the page's
 * top left and y growing downward, as TextSegment, PageRule and PageFill use them.
 */
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace ManualCevirici.Core;

public static class PageStructure
{
    /// <summary>How far a rule may miss an edge and still count as touching it, in points.</summary>
    private const double Tolerance = 1.0;
    /// <summary>A filled rectangle no thicker than this is a ruling bar, not a coloured box.</summary>
    private const double ThinBar = 2.0;

    public static void Read(Page page, PageData data)
    {
        foreach (var path in page.Paths)
        {
            foreach (var subpath in path)
            {
                if (path.IsStroked)
                {
                    PdfPoint start = default, current = default;
                    foreach (var command in subpath.Commands)
                    {
                        if (command is PdfSubpath.Move move) start = current = move.Location;
                        else if (command is PdfSubpath.Line line) { AddRule(line.From, line.To); current = line.To; }
                        else if (command is PdfSubpath.Close) { AddRule(current, start); current = start; }
                        else if (command is PdfSubpath.BezierCurve curve) current = curve.EndPoint;
                    }
                }
                if (path.IsFilled && subpath.Commands.All(c => c is PdfSubpath.Move or PdfSubpath.Close ||
                    c is PdfSubpath.Line l && (Math.Abs(l.From.X - l.To.X) < 0.25 || Math.Abs(l.From.Y - l.To.Y) < 0.25)))
                {
                    var box = subpath.GetBoundingRectangle();
                    if (box is not { } r || r.Width <= 0 || r.Height <= 0) continue;
                    double top = page.Height - r.Top;
                    if (Math.Min(r.Width, r.Height) <= ThinBar)
                    {
                        data.Rules.Add(r.Width < r.Height
                            ? new PageRule(r.Left + r.Width / 2, top, r.Left + r.Width / 2, top + r.Height, r.Width)
                            : new PageRule(r.Left, top + r.Height / 2, r.Right, top + r.Height / 2, r.Height));
                        continue;
                    }
                    var (red, green, blue) = path.FillColor?.ToRGBValues() ?? (0, 0, 0);
                    data.Fills.Add(new PageFill(r.Left, top, r.Width, r.Height,
                        (byte)Math.Round(red * 255), (byte)Math.Round(green * 255), (byte)Math.Round(blue * 255)));
                }
            }

            void AddRule(PdfPoint from, PdfPoint to)
            {
                var rule = new PageRule(from.X, page.Height - from.Y, to.X, page.Height - to.Y, path.LineWidth);
                if (rule.Horizontal != rule.Vertical) data.Rules.Add(rule);
            }
        }
    }

    /// <summary>True when a vertical rule stands between two words across their height.</summary>
    public static bool DividesWords(IReadOnlyList<PageRule> rules, double leftX, double rightX, double top, double bottom) =>
        rules.Any(r => r.Vertical && r.X1 > leftX - Tolerance && r.X1 < rightX + Tolerance && Spans(r, top, bottom));

    /// <summary>True when the segment has a vertical rule on its left and one on its right across its height.</summary>
    public static bool BoundedColumn(IReadOnlyList<PageRule> rules, TextSegment segment) =>
        rules.Any(r => r.Vertical && r.X1 <= segment.X + Tolerance && Spans(r, segment.Y, segment.Y + segment.Height)) &&
        rules.Any(r => r.Vertical && r.X1 >= segment.X + segment.Width - Tolerance && Spans(r, segment.Y, segment.Y + segment.Height));

    /// <summary>True when a vertical rule stands between the right edge of one segment and the left edge of the other.</summary>
    public static bool DifferentColumns(IReadOnlyList<PageRule> rules, TextSegment a, TextSegment b)
    {
        var (left, right) = a.X + a.Width / 2 <= b.X + b.Width / 2 ? (a, b) : (b, a);
        double top = Math.Min(a.Y, b.Y), bottom = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return rules.Any(r => r.Vertical && r.X1 > left.X + left.Width - Tolerance && r.X1 < right.X + Tolerance &&
            Math.Min(r.Y1, r.Y2) < bottom && Math.Max(r.Y1, r.Y2) > top);
    }

    /// <summary>True when a horizontal rule lies between two lines where they overlap horizontally.</summary>
    public static bool Separates(IReadOnlyList<PageRule> rules, TextSegment previous, TextSegment next)
    {
        double left = Math.Max(previous.X, next.X), right = Math.Min(previous.X + previous.Width, next.X + next.Width);
        return rules.Any(r => r.Horizontal && r.Y1 > previous.Y + previous.Height - Tolerance && r.Y1 < next.Y + Tolerance &&
            Math.Min(r.X1, r.X2) < right && Math.Max(r.X1, r.X2) > left);
    }

    private static bool Spans(PageRule rule, double top, double bottom) =>
        Math.Min(rule.Y1, rule.Y2) <= top + Tolerance && Math.Max(rule.Y1, rule.Y2) >= bottom - Tolerance;
}
