/*
 * Draws decorative borders for player labels. NameplateFrame52 keeps a style number in Frame, and
 * on render it asks Decoration52.Draw to outline a rectangle inset 3 units from each edge. Draw
 * strokes a rounded outline in the style's colour. It then adds corner or edge ornaments for
 * styles 1 to 9, sized from a corner measure taken from the rectangle. Frame 0 draws nothing, and
 * values outside 1 to 9 get only the outline. Names holds one label for each Frame value from 0 to
 * 9.
 */
using System.Windows;
using System.Windows.Media;

namespace Lanraro;

/// <summary>Decorative player label treatments.</summary>
public sealed class NameplateFrame52 : FrameworkElement
{
    public static readonly string[] Names = { "None", "Manga tape", "Baroque ink", "Royal scroll", "Phantom stars", "Live studio", "Guitar note", "Gothic lace", "Paw print", "Pixel hearts" };
    public int Frame { get; set; }
    protected override void OnRender(DrawingContext dc)
    {
        if (Frame == 0) return;
        // Max(1, ...) keeps the rectangle at least 1 wide and high when the element is smaller
        // than the 6-unit inset.
        Decoration52.Draw(dc, new Rect(3, 3, Math.Max(1, ActualWidth - 6), Math.Max(1, ActualHeight - 6)), Frame, false);
    }
}

internal static class Decoration52
{
    /// <summary>
    /// Styles 4, 6 and 9 share one colour, style 3 has its own, and every other style uses the
    /// default colour.
    /// </summary>
    public static Brush Ink(int style) => new SolidColorBrush(style is 4 or 6 or 9
        ? Color.FromRgb(231, 91, 109)
        : style == 3 ? Color.FromRgb(220, 203, 170) : Color.FromRgb(224, 218, 230));

    /// <summary>
    /// The star has ten vertices at 36° steps starting straight up. They alternate between the full
    /// radius and 0.43 of it, which gives five points. The figure is closed and filled.
    /// </summary>
    private static void Star(DrawingContext dc, Point center, double r, Brush ink)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
            for (int i = 0; i < 10; i++)
            {
                var a = -Math.PI / 2 + i * Math.PI / 5;
                var d = i % 2 == 0 ? r : r * .43;
                var p = new Point(center.X + Math.Cos(a) * d, center.Y + Math.Sin(a) * d);
                if (i == 0) c.BeginFigure(p, true, true); else c.LineTo(p, true, false);
            }
        dc.DrawGeometry(ink, null, g);
    }

    public static void Draw(DrawingContext dc, Rect r, int style, bool fill)
    {
        var ink = Ink(style);
        var p = new Pen(ink, 1.5);
        double w = r.Width, h = r.Height, x = r.X, y = r.Y;
        Brush? none = null;
        // Style 4 has nearly square corners (radius 1). All other styles use radius 8.
        dc.DrawRoundedRectangle(none, p, r, style == 4 ? 1 : 8, style == 4 ? 1 : 8);
        // m sets ornament size from the rectangle. 200×40 gives min(24, 8) = 8, and the result is
        // kept between 3 and 17.
        var m = Math.Clamp(Math.Min(w * .12, h * .2), 3, 17);
        switch (style)
        {
            case 1:
                // Two strips, 2m wide and 6 high, sit at the top-left and bottom-right. Each is
                // tilted −15° about its own centre, and Pop restores the transform for the next
                // strip.
                foreach (var c in new[] { new Point(x + m, y), new Point(r.Right - m, r.Bottom) })
                {
                    dc.PushTransform(new RotateTransform(-15, c.X, c.Y));
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(187, 181, 192)), new Pen(Brushes.Black, 1), new Rect(c.X - m, c.Y - 3, m * 2, 6));
                    dc.Pop();
                }
                break;
            case 2 or 3:
                foreach (var c in new[] { new Point(x + m, y + m), new Point(r.Right - m, r.Bottom - m) })
                {
                    // At two opposite corners, three horizontal and three vertical ellipses are
                    // offset by 0.55m and crossed by a short line. This forms a knot.
                    for (int i = 0; i < 3; i++)
                    {
                        dc.DrawEllipse(null, p, new Point(c.X + (i - 1) * m * .55, c.Y), m * .6, m * .85);
                        dc.DrawEllipse(null, p, new Point(c.X, c.Y + (i - 1) * m * .55), m * .85, m * .6);
                    }
                    dc.DrawLine(p, new Point(c.X - m, c.Y), new Point(c.X + m, c.Y));
                }

                // Style 3 also gets an inner border inset 6 units and a line just under the top
                // edge.
                if (style == 3)
                {
                    dc.DrawRoundedRectangle(null, p, new Rect(x + 6, y + 6, Math.Max(1, w - 12), Math.Max(1, h - 12)), 3, 3);
                    dc.DrawLine(p, new Point(x + 12, y + 3), new Point(r.Right - 12, y + 3));
                }

                break;
            case 4:
                Star(dc, new Point(x + m, y + m), m, ink);
                Star(dc, new Point(r.Right - m, r.Bottom - m), m, ink);
                // The white inner border is inset 4 units inside the outline.
                dc.DrawRoundedRectangle(null, new Pen(Brushes.White, .9), new Rect(x + 4, y + 4, Math.Max(1, w - 8), Math.Max(1, h - 8)), 1, 1);
                break;
            case 5:
                // Six 4-unit squares, alternating style colour and black, run from 30 units left
                // of the right edge.
                for (int i = 0; i < 6; i++) dc.DrawRectangle(i % 2 == 0 ? ink : Brushes.Black, null, new Rect(r.Right - 30 + i * 4, y + 2, 4, 4));
                Star(dc, new Point(x + 8, y + 7), 6, ink); Star(dc, new Point(r.Right - 8, r.Bottom - 7), 6, ink);
                break;
            case 6:
                Star(dc, new Point(r.Right - m, y + m), m, ink);
                Star(dc, new Point(r.Right - m * 2, r.Bottom - m), m * .65, ink);
                // The note head is an ellipse at the lower left. Its stem is a thick coloured line
                // with a thin white line on top.
                var s = new Point(x + m, r.Bottom - m);
                dc.DrawEllipse(ink, new Pen(Brushes.White, 1), s, m * .65, m);
                dc.DrawLine(new Pen(ink, 3), s, new Point(s.X + m, s.Y - m * 2));
                dc.DrawLine(new Pen(Brushes.White, .7), s, new Point(s.X + m, s.Y - m * 2));
                break;
            case 7:
                // Small ellipses every 12 units run along the top and bottom edges, stopping 5
                // units short of the right side.
                for (double px = x + 9; px < r.Right - 5; px += 12)
                { dc.DrawEllipse(null, p, new Point(px, y + 3), 5, 4); dc.DrawEllipse(null, p, new Point(px, r.Bottom - 3), 5, 4); }
                break;
            case 8:
                foreach (var c in new[] { new Point(x + m, y + m), new Point(r.Right - m, r.Bottom - m) })
                {
                    dc.DrawEllipse(ink, null, c, m * .48, m * .38);
                    // Four toes sit above each pad at offsets from −1.5 to 1.5 times 0.3m.
                    for (int i = 0; i < 4; i++) dc.DrawEllipse(ink, null, new Point(c.X + (i - 1.5) * m * .3, c.Y - m * .6), m * .16, m * .22);
                }

                // Three marks at 40%, 48% and 56% of the width hang from the top edge, each 3
                // units longer than the last.
                for (int i = 0; i < 3; i++) dc.DrawLine(new Pen(ink, 2), new Point(x + w * (.4 + i * .08), y + 3), new Point(x + w * (.4 + i * .08), y + 8 + i * 3));
                break;
            case 9:
                // Three small pixel shapes, 7 units apart, sit near the top-left, and a thick line
                // runs along the bottom.
                for (int i = 0; i < 3; i++) { var px = x + 8 + i * 7; dc.DrawRectangle(ink, null, new Rect(px, y + 4, 5, 4)); dc.DrawRectangle(ink, null, new Rect(px + 2, y + 7, 3, 3)); }
                dc.DrawLine(new Pen(ink, 3), new Point(x + 8, r.Bottom - 5), new Point(r.Right - 8, r.Bottom - 5));
                break;
        }
    }
}
