/*
 * Draws two timeline strips for clip playback. The first is a ruler of nine evenly spaced time
 * labels, with a marker that follows a seek slider. The second is an audio track bar that
 * highlights a selected range, which a click can move. The ruler repaints itself when the slider
 * value or its size changes. The track bar reads its Range each time it renders.
 */
using System;
using System.Globalization;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WpfImage = System.Windows.Controls.Image;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using System.Windows.Media.TextFormatting;

namespace Lanraro;

/// <summary>Timestamps show directly on the bar, ticking with Minecraft text.</summary>
public sealed class TimelineRuler : FrameworkElement {
    private readonly double duration;
    private readonly Slider seek;
    /// <summary>
    /// Duration is floored at 0.1 so the per-tick time and the cursor division never use zero.
    /// </summary>
    public TimelineRuler(double duration, Slider seek) { this.duration = Math.Max(.1, duration); this.seek = seek; IsHitTestVisible = true; seek.ValueChanged += (_, _) => InvalidateVisual(); SizeChanged += (_, _) => InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc) {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // 8 px of padding on each side: with ActualWidth 416 the usable width is 400, so tick 2
        // sits at x=108 and is labelled with a quarter of the duration.
        var width = Math.Max(1, ActualWidth - 16); var muted = new SolidColorBrush(Color.FromRgb(132, 111, 124));
        for (int i = 0; i <= 8; i++) {
            var x = 8 + width * i / 8; dc.DrawLine(new Pen(muted, .6), new Point(x, 1), new Point(x, 5));
            var label = new FormattedText(ClipPlayer.Format(duration * i / 8), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily(new Uri("pack://application:,,,/"), "./Assets/#Minecraft"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 12, muted, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Each label is centred on its tick, then clamped so the first and last labels stay
            // inside the control.
            dc.DrawText(label, new Point(Math.Clamp(x - label.Width / 2, 0, Math.Max(0, ActualWidth - label.Width)), 9));
        }
        // The cursor maps the slider value linearly onto the same span. With a duration of 120 and
        // a value of 60 at width 400, it lands at x=208.
        var cursor = 8 + width * seek.Value / duration;
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(170, 137, 79)), null, new Point(cursor, 2), 4, 2); dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(105, 165, 170)), null, new Point(cursor, 2), 1.5, 1.5);
    }
}

public sealed class TrackOverview55 : FrameworkElement {
    public AudioRange55 Range;
    public TrackOverview55() {
        Height = 24; Cursor = Cursors.Hand;
        // A click moves the range start to the clicked fraction of the track while keeping the
        // current length. This handler does nothing while Range is null.
        MouseLeftButtonDown += (_, e) => { if (Range is null) return; var start = e.GetPosition(this).X / Math.Max(1, ActualWidth) * Range.Duration; Range.SetRange(start, Range.End - Range.Start); e.Handled = true; };
    }
    protected override void OnRender(DrawingContext dc) {
        var width = ActualWidth;
        // The transparent fill makes the whole strip clickable, not just the drawn lines.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, ActualHeight));
        dc.DrawLine(new Pen(Theme.Muted, 2), new Point(5, 12), new Point(Math.Max(5, width - 5), 12));
        if (Range is null) return;
        // The positions are fractions of the track duration, which is floored at 1. With Duration
        // 200, Start 50, End 100 and width 400, the highlight runs from x=100 to x=200, and a knob
        // marks the start.
        var start = Range.Start / Math.Max(1, Range.Duration) * width; var end = Range.End / Math.Max(1, Range.Duration) * width;
        dc.DrawLine(new Pen(Theme.Yellow, 3), new Point(start, 12), new Point(end, 12));
        dc.DrawEllipse(Theme.Ink, null, new Point(start, 12), 4, 4);
    }
}
