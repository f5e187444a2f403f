/*
 * Draws a line icon picked by matching the lowercased Kind text against a fixed chain of keyword
 * tests, in a 24 by 24 design grid that OnRender scales to the element's actual size. The first
 * test that matches wins, so the order of the chain decides which icon a label gets, and text
 * matching no test gets three horizontal lines. Outlines use one pen made per render, and some
 * icons add filled accents drawn with brushes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Lanraro
{
    /// <summary>
    /// An element with no children or layout logic of its own: it paints only in OnRender, so its
    /// size comes from the Width and Height its container gives it.
    /// </summary>
    public sealed class LanraroMenuIcon : FrameworkElement
    {
        /// <summary>
        /// Free text, not a closed set of names. The default "Clips" passes every earlier test and
        /// reaches the "clip" branch, which draws a framed play mark.
        /// </summary>
        public string Kind { get; set; } = "Clips";

        /// <summary>
        /// Runs whenever WPF re-renders the element. Nothing here reacts to a change of Kind by
        /// itself, because Kind is a plain property.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // The width of 1.5 is in grid units, because the scale pushed next also scales the
            // stroke. On a 48 pixel wide icon the line is therefore 3 pixels thick.
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(174, 128, 145)), 1.5);
            // Maps the 24 unit grid onto the element. At 36 by 36 the factor is 1.5, so grid point
            // (12,12) lands at (18,18). A non-square element stretches the icon unevenly. Pop at
            // the end must match this push.
            dc.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
            // Lowercasing makes every test below case-insensitive, so "Music", "MUSIC" and "music"
            // all take the first branch.
            string kind = Kind.ToLowerInvariant();
            // Order matters. "Save clip" starts with "save" and gets the arrow before "clip" is
            // tested, and "Preview clip" gets the play triangle. Text containing "save" without
            // starting with it reaches the later save/export branch, which draws the same arrow.
            if (kind.Contains("music") || kind.Contains("soundtrack"))
            {
                // The stems sit at x 9 and x 21. Each note head has a horizontal radius of 4, so
                // the heads at x 5 and x 17 end exactly on their stems.
                dc.DrawGeometry(null, pen, Geometry.Parse("M 9,18 L 9,5 21,2 21,15 M 9,8 L 21,5"));
                dc.DrawEllipse(null, pen, new Point(5, 18), 4, 3);
                dc.DrawEllipse(null, pen, new Point(17, 15), 4, 3);
            }
            else if (kind.StartsWith("pause"))
            {
                // Two bars 4 wide and 16 tall, spanning x 5 to 9 and x 15 to 19. They lie
                // symmetric about the grid centre at 12.
                dc.DrawRectangle(null, pen, new Rect(5, 4, 4, 16));
                dc.DrawRectangle(null, pen, new Rect(15, 4, 4, 16));
            }
            else if (kind.StartsWith("stop"))
                dc.DrawRoundedRectangle(Theme.Pink, pen, new Rect(5, 5, 14, 14), 2, 2);
            else if (kind.StartsWith("save"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 12,2 L 12,16 M 7,11 L 12,16 17,11 M 4,16 L 4,22 20,22 20,16"));
            else if (kind.Contains("youtube") || kind.Contains("preview") || kind.Contains("play") || kind.Contains("song"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 8,4 L 8,20 21,12 Z"));
            else if (kind.Contains("accept"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,12 L 9,19 22,4"));
            else if (kind.Contains("decline") || kind.Contains("cancel"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 5,5 L 19,19 M 19,5 L 5,19"));
            else if (kind == "apply")
            {
                // Matched only when the whole text equals "apply". "Apply changes" does not reach
                // this branch and falls to later tests.
                dc.DrawEllipse(null, pen, new Point(12, 12), 9, 9);
                dc.DrawGeometry(null, pen, Geometry.Parse("M 6,12 L 10,16 18,8"));
            }
            else if (kind == "×" || kind == "x")
                dc.DrawGeometry(null, pen, Geometry.Parse("M 5,5 L 19,19 M 19,5 L 5,19"));
            else if (kind.Contains("frame"))
            {
                // An 18 unit square with corner radius 9 becomes a circle, so "avatar frame" gets
                // a round frame here. It never reaches the later profile/avatar branch.
                dc.DrawRoundedRectangle(null, pen, new Rect(3, 3, 18, 18), kind.Contains("avatar") ? 9 : 3, kind.Contains("avatar") ? 9 : 3);
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,8 L 3,3 8,3 M 16,3 L 21,3 21,8 M 21,16 L 21,21 16,21 M 8,21 L 3,21 3,16"));
            }
            else if (kind.Contains("rename"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 4,18 L 5,14 16,3 21,8 10,19 4,20 Z M 13,6 L 18,11"));
            else if (kind.Contains("privacy"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 12,2 L 21,6 20,14 Q 18,20 12,23 Q 6,20 4,14 L 3,6 Z M 8,12 L 11,15 16,9"));
            else if (kind.Contains("upload"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 12,17 L 12,3 M 6,9 L 12,3 18,9 M 3,15 L 3,22 21,22 21,15"));
            else if (kind.Contains("display") || kind.Contains("monitor"))
            {
                // A screen outline above a stand: a stem from the bottom edge at y 17 down to a
                // base line.
                dc.DrawRoundedRectangle(null, pen, new Rect(2, 3, 20, 14), 2, 2);
                dc.DrawGeometry(null, pen, Geometry.Parse("M 12,17 L 12,22 M 7,22 L 17,22"));
            }
            else if (kind.Contains("audio"))
            {
                // A speaker body with one curved wave. Labels containing "audio" land here only if
                // no earlier keyword matched.
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,9 L 7,9 12,4 12,20 7,15 3,15 Z M 16,7 Q 23,12 16,17"));
            }
            else if (kind.Contains("interface"))
            {
                // A window outline split by a top bar at y 8 and a left column at x 8.
                dc.DrawRoundedRectangle(null, pen, new Rect(2, 3, 20, 18), 2, 2);
                dc.DrawGeometry(null, pen, Geometry.Parse("M 2,8 L 22,8 M 8,8 L 8,21"));
            }
            else if (kind.Contains("status"))
            {
                // The filled dot at (6,21) lies below the box, whose bottom edge is at y 17.
                dc.DrawRoundedRectangle(null, pen, new Rect(3, 3, 18, 14), 5, 5);
                dc.DrawEllipse(Theme.Pink, null, new Point(6, 21), 2, 2);
            }
            else if (kind.Contains("refresh") || kind.Contains("update"))
            {
                // The arc from (19,7) to (20,16) sets the large-arc flag, so it sweeps most of an
                // 8 unit circle. The two short lines from (19,7) form the arrowhead.
                dc.DrawGeometry(null, pen, Geometry.Parse("M 19,7 A 8,8 0 1 0 20,16 M 19,7 L 19,2 M 19,7 L 14,7"));
                dc.DrawEllipse(Theme.Pink, null, new Point(11, 12), 4, 2);
                dc.DrawEllipse(Theme.Ink, null, new Point(11, 12), 1.2, 1.8);
            }
            else if (kind.Contains("favorite"))
                dc.DrawGeometry(Theme.Pink, pen, Geometry.Parse("M 12,2 L 15,8 22,9 17,14 18,21 12,18 6,21 7,14 2,9 9,8 Z"));
            else if (kind.Contains("select"))
            {
                // A rounded box with a check mark inside, unlike the plain check drawn for
                // "accept".
                dc.DrawRoundedRectangle(null, pen, new Rect(3, 3, 18, 18), 4, 4);
                dc.DrawGeometry(null, pen, Geometry.Parse("M 6,12 L 10,16 18,7"));
            }
            else if (kind.Contains("delete") || kind.Contains("remove"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,6 L 21,6 M 8,6 L 8,3 16,3 16,6 M 6,6 L 7,21 17,21 18,6 M 10,10 L 10,17 M 14,10 L 14,17"));
            else if (kind.Contains("message") || kind.Contains("send"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,3 L 21,3 21,17 10,17 5,22 5,17 3,17 Z M 7,8 L 17,8 M 7,12 L 14,12"));
            else if (kind.Contains("folder") || kind.Contains("browse"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 2,6 L 10,6 12,9 22,9 20,21 2,21 Z M 2,6 L 2,3 9,3 11,6 20,6 20,9"));
            else if (kind.Contains("color"))
            {
                // A ring with four filled dots, each dot using a different theme brush.
                dc.DrawEllipse(null, pen, new Point(12, 12), 9, 9);
                dc.DrawEllipse(Theme.Pink, null, new Point(8, 8), 2, 2);
                dc.DrawEllipse(Theme.Yellow, null, new Point(15, 7), 2, 2);
                dc.DrawEllipse(Theme.Ink, null, new Point(17, 13), 2, 2);
                dc.DrawEllipse(Theme.Muted, null, new Point(9, 16), 2, 2);
            }
            else if (kind.Contains("back") || kind.Contains("previous"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 14,4 L 6,12 14,20 M 6,12 L 22,12"));
            else if (kind.Contains("next"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 10,4 L 18,12 10,20 M 2,12 L 18,12"));
            else if (kind.Contains("save") || kind.Contains("export"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 12,2 L 12,16 M 7,11 L 12,16 17,11 M 4,16 L 4,22 20,22 20,16"));
            else if (kind.Contains("follow"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 5,2 L 19,2 19,22 12,17 5,22 Z"));
            else if (kind.Contains("log out"))
                dc.DrawGeometry(null, pen, Geometry.Parse("M 11,3 L 3,3 3,21 11,21 M 9,12 L 22,12 M 17,7 L 22,12 17,17"));
            else if (kind.Contains("replay"))
            {
                // Built the same way as the refresh arc, with a 9 unit radius, arrowheads at both
                // ends and a filled centre.
                dc.DrawGeometry(null, pen, Geometry.Parse("M 19,5 A 9,9 0 1 0 21,16 M 19,5 L 19,1 M 19,5 L 15,5 M 5,19 L 5,23 M 5,19 L 9,19"));
                // This brush and the one in the record branch are made on every render from fixed
                // RGB values instead of coming from Theme.
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(131, 155, 148)), null, new Point(12, 12), 4, 2.5);
            }
            else if (kind.Contains("record"))
            {
                dc.DrawEllipse(null, pen, new Point(12, 12), 9, 9);
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(191, 112, 141)), null, new Point(12, 12), 5, 5);
            }
            else if (kind.Contains("friend"))
            {
                // A head and shoulders with a plus sign drawn to the right.
                dc.DrawEllipse(null, pen, new Point(9, 7), 3, 3);
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,21 L 3,17 Q 9,10 15,17 L 15,21 M 18,9 L 18,17 M 14,13 L 22,13"));
            }
            else if (kind.Contains("setting") || kind.Contains("hotkey"))
            {
                // Three slider rails. Each knob sits at a different x, and each is filled and then
                // outlined with the pen.
                dc.DrawGeometry(null, pen, Geometry.Parse("M 4,5 L 20,5 M 4,12 L 20,12 M 4,19 L 20,19"));
                dc.DrawEllipse(Theme.Yellow, pen, new Point(8, 5), 2.5, 2.5);
                dc.DrawEllipse(Theme.Yellow, pen, new Point(16, 12), 2.5, 2.5);
                dc.DrawEllipse(Theme.Yellow, pen, new Point(10, 19), 2.5, 2.5);
            }
            else if (kind.Contains("banner") || kind.Contains("image"))
            {
                // A picture frame with a filled sun and a mountain line along the bottom.
                dc.DrawRoundedRectangle(null, pen, new Rect(2, 4, 20, 16), 2, 2);
                dc.DrawEllipse(Theme.Pink, null, new Point(7, 9), 2, 2);
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,18 L 9,12 13,15 17,10 21,15"));
            }
            else if (kind.Contains("profile") || kind.Contains("avatar"))
            {
                // A head circle above a closed shoulder curve.
                dc.DrawEllipse(null, pen, new Point(12, 7), 4, 4);
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,22 Q 3,14 12,14 Q 21,14 21,22 Z"));
            }
            else if (kind == "name")
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,20 L 10,3 13,3 20,20 M 6,14 L 17,14"));
            else if (kind == "about")
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,5 L 21,5 M 3,10 L 21,10 M 3,15 L 21,15 M 3,20 L 14,20"));
            else if (kind == "effects")
                dc.DrawGeometry(null, pen, Geometry.Parse("M 12,2 L 14,9 22,12 14,14 12,22 9,14 2,12 9,9 Z"));
            else if (kind.Contains("clip"))
            {
                // A frame with a filled triangle. This is where the default "Clips" ends up.
                dc.DrawRoundedRectangle(null, pen, new Rect(3, 4, 18, 16), 2, 2);
                dc.DrawGeometry(Theme.Ink, null, Geometry.Parse("M 10,8 L 16,12 10,16 Z"));
            }
            else
                dc.DrawGeometry(null, pen, Geometry.Parse("M 3,5 L 21,5 M 3,12 L 21,12 M 3,19 L 21,19"));
            // Removes the scale pushed at the start. Without it, the transform would stay on the
            // DrawingContext for whatever draws after this element.
            dc.Pop();
        }
    }
}
