/*
 * Draws a decorative frame across its area, chosen by FrameStyle. A style of 0 or less draws
 * nothing, 1 to 8 are drawn here, 9 to 18 go to ReferenceFrames as 1 to 10, and 19 and up go to
 * ReferenceBorders46 starting from 0. Names follows the same numbering. Output is cached as a
 * bitmap, and setting FrameStyle or OutsideContent does not trigger a redraw by itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace Lanraro
{
    public sealed class ProfileFrame : FrameworkElement
    {
        public static readonly string[] Names;
        public int FrameStyle { get; set; }
        public bool OutsideContent { get; set; }
        public ProfileFrame(int style) { FrameStyle = style; IsHitTestVisible = false; CacheMode = new BitmapCache(); }
        protected override void OnRender(DrawingContext dc)
        {
            // With OutsideContent, excluding the inner rectangle limits drawing to a 32-pixel
            // margin. The size check keeps that rectangle's width and height positive.
            bool wrap = OutsideContent && ActualWidth > 64 && ActualHeight > 64;
            if (wrap) dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)),
                new RectangleGeometry(new Rect(32, 32, ActualWidth - 64, ActualHeight - 64))));
            DrawFrame(dc);
            if (wrap) dc.Pop();
        }
        private void DrawFrame(DrawingContext dc)
        {
            if (FrameStyle >= 19) { ReferenceBorders46.Draw(dc, ActualWidth, ActualHeight, FrameStyle - 19, false); return; }
            if (FrameStyle >= 9) { ReferenceFrames.Draw(dc, ActualWidth, ActualHeight, FrameStyle - 8, false); return; }
            if (FrameStyle <= 0) return;
            double width = ActualWidth, height = ActualHeight; if (width < 20 || height < 20) return;
            var palette = new[] { Colors.Transparent, Color.FromRgb(165, 175, 206), Color.FromRgb(255, 211, 91), Color.FromRgb(232, 65, 94), Color.FromRgb(77, 221, 235), Color.FromRgb(185, 155, 255),
                Color.FromRgb(212, 52, 101), Color.FromRgb(227, 66, 58), Color.FromRgb(151, 224, 183) };
            // Palette slot 0 is never picked because of the clamp.
            Color color = palette[Math.Clamp(FrameStyle, 1, 8)]; var stroke = new Pen(new SolidColorBrush(color), 2);
            // Two strokes trace the same rectangle, inset 4 with corner radius 16: a wide, faint
            // one first, then the 2-pixel line on top.
            dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(80, color.R, color.G, color.B)), 6), new Rect(4, 4, width - 8, height - 8), 16, 16);
            dc.DrawRoundedRectangle(null, stroke, new Rect(4, 4, width - 8, height - 8), 16, 16);
            for (int edge = 0; edge < 2; edge++)
            {
                // Each edge gets twelve ornaments, 9 pixels in from the top and the bottom. The
                // bottom row is rotated 180 degrees about each ornament's centre to mirror the top
                // row.
                double y = edge == 0 ? 9 : height - 9;
                for (int index = 0; index < 12; index++)
                {
                    // Centres are spread evenly from 24 to width minus 24. For a width of 248,
                    // index 0 sits at 24 and index 11 at 224, about 18.2 apart.
                    double x = 24 + (width - 48) * index / 11.0;
                    dc.PushTransform(new RotateTransform(edge == 0 ? 0 : 180, x, y));
                    // Invariant formatting keeps a dot as the decimal separator, so Geometry.Parse
                    // reads the path under any culture. Styles 2 and 8 fall through to the diamond
                    // in the final branch.
                    if (FrameStyle == 1) dc.DrawGeometry(new SolidColorBrush(color), null, Geometry.Parse(FormattableString.Invariant($"M {x - 10},{y} L {x - 5},{y - 5} {x - 3},{y + 2} {x},{y - 7} {x + 3},{y + 2} {x + 5},{y - 5} {x + 10},{y} {x},{y + 6} Z")));
                    else if (FrameStyle == 3) { dc.DrawLine(stroke, new Point(x - 12, y - 6), new Point(x + 12, y + 6)); dc.DrawLine(stroke, new Point(x - 12, y + 6), new Point(x + 12, y - 6)); }
                    else if (FrameStyle == 4) { dc.DrawEllipse(null, stroke, new Point(x, y), 7, 7); dc.DrawEllipse(new SolidColorBrush(color), null, new Point(x, y), 2, 2); }
                    else if (FrameStyle == 5) dc.DrawGeometry(new SolidColorBrush(color), null, Geometry.Parse(FormattableString.Invariant($"M {x + 3},{y - 9} L {x - 6},{y + 1} {x},{y + 1} {x - 3},{y + 9} {x + 7},{y - 2} {x + 1},{y - 2} Z")));
                    else if (FrameStyle == 6) { dc.DrawLine(stroke, new Point(x - 6, y - 5), new Point(x + 6, y + 5)); dc.DrawLine(stroke, new Point(x - 6, y + 5), new Point(x + 6, y - 5)); dc.DrawLine(stroke, new Point(x - 9, y), new Point(x + 9, y)); }
                    else if (FrameStyle == 7) { dc.DrawEllipse(null, stroke, new Point(x, y), 7, 7); for (int orbit = 0; orbit < 3; orbit++) { double angle = orbit * Math.PI * 2 / 3; dc.DrawEllipse(new SolidColorBrush(color), null, new Point(x + Math.Cos(angle) * 4, y + Math.Sin(angle) * 4), 1.7, 2.5); } }
                    else dc.DrawGeometry(new SolidColorBrush(color), null, Geometry.Parse(FormattableString.Invariant($"M {x},{y - 7} L {x + 6},{y} {x},{y + 7} {x - 6},{y} Z")));
                    // Pops this ornament's rotation so that rotations do not build up across
                    // iterations.
                    dc.Pop();
                }
            }
        }
        /// <summary>
        /// Indexes 0 to 18 name the styles drawn here and the ReferenceFrames styles.
        /// </summary>
        static ProfileFrame() { var names = new List<string> { "None", "Night vigil", "Solar crest", "Web lattice", "Arc reactor", "Thunder crown", "Cursed shrine", "Crimson eclipse", "Chaos shards",
            "Obsidian sigil", "Silver fangs", "Prism orbit", "Gothic lace", "Starfall", "Crimson thorns", "Midnight mist", "Retro player", "Rose constellation", "Clockwork" }; names.AddRange(ReferenceBorders46.Names); Names = names.ToArray(); }
    }
}
