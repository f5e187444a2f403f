/*
 * Gives a WPF element a bitmap cache rendered at the scale it actually reaches on screen,
 * recomputing it on load and on each resize of its window. Loaded and Unloaded attach and detach
 * the resize handler, and every recomputation is deferred to the dispatcher at Loaded priority.
 */
using System.Windows;
using System.Windows.Media;

namespace Lanraro;

/// <summary>Caches an element as a bitmap rendered at its current device
/// scale, and re-evaluates that scale whenever its window resizes.</summary>
internal static class DeviceCache70
{
    /// <summary>
    /// When set, Install does nothing and elements keep their current cache mode.
    /// </summary>
    internal static bool Disabled;

    internal static void Install(FrameworkElement element)
    {
        if (Disabled) return;
        Window? window = null;
        SizeChangedEventHandler resized = (_, _) => Refresh();
        void Refresh() =>
            element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, Apply);
        void Apply()
        {
            if (!element.IsLoaded) return;
            var source = PresentationSource.FromVisual(element);
            if (source?.CompositionTarget == null) return;
            double scale;
            try
            {
                Rect measured = element.TransformToAncestor(source.RootVisual)
                                       .TransformBounds(new Rect(0, 0, 1, 1));
                // A unit square mapped to the root and then to device pixels gives the effective
                // scale: an element scaled by 2 on a 150% display yields 3.
                scale = Math.Max(measured.Width * source.CompositionTarget.TransformToDevice.M11,
                                 measured.Height * source.CompositionTarget.TransformToDevice.M22);
            }
            catch (InvalidOperationException) { return; } // mid-detach/transition
            if (!double.IsFinite(scale) || scale <= 0) return;
            // The scale is clamped to 0.25–4 and rounded to hundredths. A change under 0.02 keeps
            // the existing cache instead of re-rendering it.
            scale = Math.Round(Math.Clamp(scale, 0.25, 4), 2);
            if (element.CacheMode is BitmapCache cache && Math.Abs(cache.RenderAtScale - scale) < 0.02)
                return;
            element.CacheMode = new BitmapCache(scale) { SnapsToDevicePixels = true };
        }
        element.Loaded += (_, _) =>
        {
            window = Window.GetWindow(element);
            if (window != null) window.SizeChanged += resized;
            Refresh();
        };
        // Unloading detaches from the window, so a later Loaded can attach to whichever window
        // then holds the element.
        element.Unloaded += (_, _) => { if (window != null) window.SizeChanged -= resized; window = null; };
    }
}
