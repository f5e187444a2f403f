/*
 * Makes a WPF slider jump straight to the value under the pointer and follow the drag, instead of
 * paging by steps. The value comes from the pointer position across the template's track, minus
 * the thumb width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lanraro;

internal static class ContinuousSlider
{
    internal static double ValueAt(Slider slider, double x)
    {
        // The template is applied first so that PART_Track can be found even before the slider's
        // first layout.
        slider.ApplyTemplate();
        if (slider.Template.FindName("PART_Track", slider) is not System.Windows.Controls.Primitives.Track track)
            return slider.Minimum + Math.Clamp(x / Math.Max(1, slider.ActualWidth), 0, 1) * (slider.Maximum - slider.Minimum);
        var point = slider.TranslatePoint(new Point(x, 0), track);
        var thumb = track.Thumb.ActualWidth;
        // Half the thumb is taken off so the thumb centre lands under the pointer. For a track of
        // 200 and a thumb of 20, x = 110 gives (110-10)/180 ≈ 0.56.
        var fraction = (point.X - thumb / 2) / Math.Max(1, track.ActualWidth - thumb);
        return slider.Minimum + Math.Clamp(fraction, 0, 1) * (slider.Maximum - slider.Minimum);
    }

    internal static void Attach(Slider slider)
    {
        // Each attached slider keeps its own drag flag, shared by these handlers.
        bool moving = false;
        // Mouse capture keeps move and up events coming when the pointer leaves the slider.
        // Marking the event handled stops the slider's own click handling.
        slider.PreviewMouseLeftButtonDown += (_, e) => { moving = true; slider.CaptureMouse(); slider.Value = ValueAt(slider, e.GetPosition(slider).X); e.Handled = true; };
        slider.PreviewMouseMove += (_, e) => { if (moving) { slider.Value = ValueAt(slider, e.GetPosition(slider).X); e.Handled = true; } };
        slider.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!moving) return;
            slider.Value = ValueAt(slider, e.GetPosition(slider).X);
            moving = false;
            slider.ReleaseMouseCapture();
            e.Handled = true;
        };
        // If capture is taken away, dragging stops, so later moves no longer change the value.
        slider.LostMouseCapture += (_, _) => moving = false;
    }
}
