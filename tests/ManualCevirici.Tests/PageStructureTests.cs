/*
 * Draws a vector test page with PdfSharp and reads it back with PdfExtractor to check how ruling
 * and fills shape the segments. The page holds a three-row ruled table, two words split by a
 * vertical rule, and a bordered yellow box. The same drawing without the inner rules shows that
 * text joins when no rule separates it. A second test checks that the extractor reports the box as
 * a fill and the lines as rules.
 */
using ManualCevirici.Core;
using PdfSharp.Drawing;

namespace ManualCevirici.Tests;

public class PageStructureTests
{
    private static readonly string[] FirstColumn =
    [
        "the hydraulic pump delivers oil to the main valve",
        "the pilot pressure rises when the control lever moves",
        "the relief valve opens when the circuit pressure is high"
    ];

    /// <summary>
    /// A ruled table of three tight rows, two words with a vertical rule between them, and a
    /// light yellow note box with a border.
    /// </summary>
    private static void DrawPage(XGraphics gfx) => DrawPage(gfx, true);

    /// <summary>
    /// With rowRules false, only rows 0 and 3 (y 100 and 145) are drawn, giving the table's outer
    /// edges, and the rule between the two words is left out.
    /// </summary>
    private static void DrawPage(XGraphics gfx, bool rowRules)
    {
        var pen = new XPen(XColors.Black, 0.8);
        for (int row = 0; row <= 3; row++)
            if (rowRules || row % 3 == 0) gfx.DrawLine(pen, 50, 100 + row * 15, 545, 100 + row * 15);
        // The outer edges and the column split run from y 100 to 145, the full height of the
        // table.
        foreach (var x in new[] { 50, 330, 545 }) gfx.DrawLine(pen, x, 100, x, 145);
        for (int row = 0; row < 3; row++)
        {
            // The baselines at 111, 126 and 141 sit inside the 15-point rows that start at 100,
            // 115 and 130.
            gfx.DrawString(FirstColumn[row], TestPdf.Font(), XBrushes.Black, new XPoint(55, 111 + row * 15));
            gfx.DrawString("Max. " + (row + 1) + " MPa", TestPdf.Font(), XBrushes.Black, new XPoint(335, 111 + row * 15));
        }
        gfx.DrawString("Pump", TestPdf.Font(), XBrushes.Black, new XPoint(60, 220));
        // The rule at x 92 falls between "Pump" at x 60 and "Valve" at x 95.
        if (rowRules) gfx.DrawLine(pen, 92, 205, 92, 225);
        gfx.DrawString("Valve", TestPdf.Font(), XBrushes.Black, new XPoint(95, 220));
        // The box spans x 50 to 350 and y 300 to 360, with a 1-point border.
        gfx.DrawRectangle(new XPen(XColors.Black, 1), new XSolidBrush(XColor.FromArgb(255, 240, 160)), 50, 300, 300, 60);
        gfx.DrawString("Do not loosen the plug.", TestPdf.Font(), XBrushes.Black, new XPoint(60, 330));
    }

    [Fact]
    public void RuledCellsAndRuledWordsStayApart()
    {
        var pdf = TestPdf.Write(DrawPage);

        var page = new PdfExtractor().Extract(pdf, 1);
        var unruled = new PdfExtractor().Extract(TestPdf.Write(gfx => DrawPage(gfx, false)), 1);

        foreach (var sentence in FirstColumn)
            Assert.Contains(page.Segments, s => s.Source == sentence);
        Assert.Contains(page.Segments, s => s.Source == "Pump");
        Assert.Contains(page.Segments, s => s.Source == "Valve");
        // Without the rules between them the same lines run together.
        Assert.Contains(unruled.Segments, s => s.Source.StartsWith(FirstColumn[0] + " " + FirstColumn[1]));
        Assert.Contains(unruled.Segments, s => s.Source == "Pump Valve");
    }

    [Fact]
    public void ColouredBoxIsAFillAndTheRulingIsRules()
    {
        var page = new PdfExtractor().Extract(TestPdf.Write(DrawPage), 1);

        // Only the yellow box is reported as a fill. The table's lines are not fills.
        var fill = Assert.Single(page.Fills);
        Assert.Equal((255, 240, 160), (fill.R, fill.G, fill.B));
        Assert.Equal(300, fill.Y, 1);
        Assert.Equal(60, fill.Height, 1);
        // The row rule at y 115 keeps the 0.8-point pen width.
        Assert.Contains(page.Rules, r => r.Horizontal && Math.Abs(r.Y1 - 115) < 0.5 && r.Thickness == 0.8);
        Assert.Contains(page.Rules, r => r.Vertical && Math.Abs(r.X1 - 330) < 0.5);
        // The box's border is ruling too.
        Assert.Contains(page.Rules, r => r.Vertical && Math.Abs(r.X1 - 350) < 0.5 && r.Thickness == 1);
    }
}
