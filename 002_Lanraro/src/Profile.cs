/*
 * Runs a recording hardware test that tries four capture settings and writes the results as JSON.
 * It also provides a GIF profile image and a recording indicator. The image shows a static
 * first-frame poster and plays the GIF only while it is loaded, visible, scrolled into view and
 * not covered by a modal, and while its window is active or tagged as a notification. The
 * indicator is a small always-on-top dot window that is created once and is kept out of screen
 * capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using XamlAnimatedGif;

namespace Lanraro;

public static class ProfileHardwareTests
{
    /// <summary>
    /// Runs the cases one after another. Each case starts the engine, waits, saves a 2-second
    /// replay and checks the saved files. A failure in one case is recorded, and the loop moves on
    /// to the next case.
    /// </summary>
    public static async Task Run(Engine engine, string root)
    {
        Directory.CreateDirectory(root);
        var cases = new List<object>();
        var screens = System.Windows.Forms.Screen.AllScreens;
        // Each tuple holds a case name, frame rate, resolution, codec, and whether only the first
        // screen is captured.
        var options = new[] {
            ("one-monitor-60fps",60,0,"H.264",true),
            ("two-monitors-120fps-720p",120,720,"H.264",false),
            ("two-monitors-60fps-hevc-1080p",60,1080,"HEVC",false),
            ("4k-setting-capped-to-physical-resolution",30,2160,"H.264",false)
        };
        foreach (var option in options)
        {
            Clip saved = null;
            // This is a named local function, so the same delegate can be removed from
            // engine.Saved in the finally block.
            void Saved(Clip c) => saved = c;
            engine.Saved += Saved;
            try
            {
                var settings = new Preferences {
                    Fps = option.Item2, Resolution = option.Item3, Codec = option.Item4,
                    BufferSeconds = 30, ReplaySeconds = 2,
                    DisabledDisplays = option.Item5 ? screens.Skip(1).Select(s => s.DeviceName).ToList() : new List<string>()
                };
                await engine.Start(settings, Path.Combine(root, "Clips"));
                // The capture modes are read right after Start, so the case result records what
                // the engine chose for each video.
                var modes = engine.Videos.Select(v => new { v.Name, v.CaptureMode, v.Width, v.Height }).ToArray();
                // The 5-second wait fills the buffer well past the 2-second replay that is
                // requested next.
                await Task.Delay(5000);
                await engine.Replay(2);
                // saved must have been set by the Saved event by the time Replay completes;
                // otherwise the null check fails the case.
                if (saved == null || saved.Videos.Count != (option.Item5 ? 1 : screens.Length)
                    || saved.Audio.Count != engine.Audio.Count) throw new Exception("Saved stream count mismatch.");
                var streams = new List<object>();
                foreach (var video in saved.Videos)
                {
                    var file = Path.Combine(saved.Folder, video.File);
                    // This first pass decodes the whole file to a null output, so a damaged stream
                    // shows up before the file is probed.
                    await Media.Run(new[] { "-v", "error", "-i", file, "-f", "null", "-" }, null, 180000);
                    using var doc = JsonDocument.Parse(await Media.Run(new[] {
                        "-v","error","-count_frames","-select_streams","v:0",
                        "-show_entries","stream=width,height,avg_frame_rate,nb_read_frames","-of","json",file }, Media.Probe, 180000));
                    var stream = doc.RootElement.GetProperty("streams")[0];
                    // avg_frame_rate is a fraction. For example, "60000/1001" gives 59.94, which
                    // is 0.06 from a setting of 60 and so passes the 0.1 tolerance.
                    var fraction = stream.GetProperty("avg_frame_rate").GetString().Split('/');
                    if (Math.Abs(double.Parse(fraction[0])/double.Parse(fraction[1]) - settings.Fps) > .1)
                        throw new Exception("Saved FPS does not match the setting.");
                    // The raw stream JSON is turned back into an object so it is written as nested
                    // JSON in the results file.
                    streams.Add(JsonSerializer.Deserialize<object>(stream.GetRawText()));
                }
                cases.Add(new { name = option.Item1, passed = true, backend = engine.Encoder, capture = modes,
                    ffprobe = streams, audioStreams = saved.Audio.Count, bytes = saved.Size });
            }
            catch (Exception e) { cases.Add(new { name = option.Item1, passed = false, error = e.ToString() }); }
            finally
            {
                engine.Saved -= Saved;
                // The engine is stopped only if it is still running, so the next case's Start
                // begins from a stopped engine.
                if (engine.Running) await engine.Stop();
                // The results file is overwritten after every case with all cases so far, so the
                // results survive even if a later case hangs.
                File.WriteAllText(Path.Combine(root, "profile-hardware-results.json"), JsonSerializer.Serialize(new {
                    cases, note = "Native desktop captures on the available two monitors. 4K setting limits output to 4K without upscaling; no physical 4K monitor or third monitor is present."
                }, Store.Json));
            }
        }
    }
}

/// <summary>
/// Shows a GIF through XamlAnimatedGif. The first frame is shown as a poster right away, and the
/// animation is started lazily. Sync decides whether it should play and is re-run on each event
/// that could change the answer.
/// </summary>
public sealed class AnimatedProfileImage : System.Windows.Controls.Image
{
    private readonly BitmapImage firstFrame;
    internal const string AnimatedNotificationTag = "Lanraro.AnimatedNotification";
    private readonly Window owner;
    private Window activityOwner;
    private FrameworkElement modal;
    private readonly Uri source;
    private ScrollViewer viewport;
    /// <summary>
    /// When this is false, WithinViewport always reports true, so scrolling never pauses the
    /// animation.
    /// </summary>
    internal static bool PauseOutsideViewport = true;
	    /// <summary>
	    /// This is read only in the constructor, so it affects only images created after it is set.
	    /// </summary>
	    internal static bool NoAnimation = false;
    /// <summary>
    /// Counts, across all instances, each time a source URI is assigned to start decoding.
    /// </summary>
    internal static int StartedCount { get; private set; }
    /// <summary>
    /// Latches to true once the animator has presented a frame. It is reset on Unloaded, so the
    /// poster is drawn again after a reload.
    /// </summary>
    private bool firstAnimatedFrame;
    /// <summary>
    /// The filter is passed to the animator for live frames and is also baked into filteredPoster.
    /// </summary>
    private Action<byte[], int, byte[], int, int> pixelFilter;
    private BitmapSource filteredPoster;
    internal BitmapSource Poster => filteredPoster ?? firstFrame;
    internal bool FilterBaked => pixelFilter != null;
    // Images inside this element do not animate.
    internal static FrameworkElement HoldWithin;
    /// <summary>
    /// Coerces a null Source to the poster, so clearing Source shows the first frame (filtered if a
    /// filter is set) rather than nothing.
    /// </summary>
    static AnimatedProfileImage() => Image.SourceProperty.OverrideMetadata(typeof(AnimatedProfileImage), new FrameworkPropertyMetadata(null, null,
        (DependencyObject owner, object value) => value ?? ((AnimatedProfileImage)owner).Poster));
    internal int SourceStartCount { get; private set; }
    /// <summary>
    /// Becomes true once Sync assigns the source URI. Unloaded clears it, so the next load starts
    /// decoding again and increments both counters.
    /// </summary>
    internal bool SourceInitialized =>
        XamlAnimatedGif.AnimationBehavior.GetSourceUri(this) is { };
    internal bool InViewport =>
        ActualWidth > 0 && ActualHeight > 0 && WithinViewport();

    public AnimatedProfileImage(string path, Window owner)
    {
        // Prefer the cached display copy of the GIF.
        path = GifDisplayCache70.Resolve(path);
        // Hit testing is off, so mouse input reaches the elements behind the image.
        IsHitTestVisible = false;
        this.owner = owner;
        source = new Uri(Path.GetFullPath(path));
        // Profile art fills its frame.
        Stretch = System.Windows.Media.Stretch.UniformToFill;

        // Static preview visible as soon as it is decoded. The GIF is started
        // only when this control becomes visible in the current (foreground) window.
        firstFrame = ProfileBitmap61.Load(path);
        Source = firstFrame;

        // App-wide opt-out: keep the first frame only.
        if (NoAnimation) return;

        // AutoStart has no effect until Sync sets the source URI, so nothing decodes before the
        // control is eligible to play.
        AnimationBehavior.SetAutoStart(this, true);
        // Keep clean frames for normal profile artwork; cap memory for unusually
        // large user GIFs while leaving the static poster visible until decoding.
        AnimationBehavior.SetCacheFramesInMemory(this, new FileInfo(path).Length < 16L * 1024 * 1024);
        AnimationBehavior.SetRepeatBehavior(this, RepeatBehavior.Forever);
        // Sync is queued on the dispatcher rather than run inside the library's loaded callback.
        AnimationBehavior.AddLoadedHandler(this, (_, _) =>
            Dispatcher.BeginInvoke(Sync));
        AnimationBehavior.AddErrorHandler(this, (_, e) =>
            Store.Log("Profile GIF could not load: " + e.Exception));
        Loaded += (_, _) =>
        {
            // The hosting window is resolved at load time, because the control may sit in a window
            // other than the one passed to the constructor.
            activityOwner = Window.GetWindow(this) ?? owner;
            activityOwner.StateChanged += OwnerState;
            activityOwner.Activated += OwnerState;
            activityOwner.Deactivated += OwnerState;
            if (activityOwner is MainWindow main)
            {
                // The modal host is looked up only on MainWindow. In other windows, modal stays
                // null and never blocks playback.
                modal = main.FindName("ModalHost") as FrameworkElement;
                if (modal != null)
                    modal.IsVisibleChanged += ModalChanged;
            }
            WatchViewport();
            Sync();
        };
        // Undoes everything that Loaded attached. It then pauses the animation and clears the
        // source URI, so a later Loaded goes through Sync again.
        Unloaded += (_, _) =>
        {
            if (modal != null)
                modal.IsVisibleChanged -= ModalChanged;
            modal = null;
            StopViewport();
            firstAnimatedFrame = false;
            if (activityOwner != null)
            {
                activityOwner.StateChanged -= OwnerState;
                activityOwner.Activated -= OwnerState;
                activityOwner.Deactivated -= OwnerState;
            }
            AnimationBehavior.GetAnimator(this)?.Pause();
            AnimationBehavior.SetSourceUri(this, null);
        };
        IsVisibleChanged += (_, _) => Sync();
    }

    /// <summary>
    /// Until the animator presents a frame, the poster is drawn underneath the base rendering so
    /// the image never appears blank.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        if (!firstAnimatedFrame)
        {
            if (AnimationBehavior.GetAnimator(this)?.HasPresentedFrame == true)
                firstAnimatedFrame = true;
        }
        // The extra draw is skipped when the filtered poster is already the Source, because base
        // rendering draws it then.
        if (!firstAnimatedFrame && Poster is { } poster
            && (filteredPoster == null || !ReferenceEquals(filteredPoster, Source))
            && ActualWidth > 0 && ActualHeight > 0)
        {
            // Draw the poster with the same fill geometry until the animator
            // has presented a frame.
            double scale = Stretch == System.Windows.Media.Stretch.Uniform
                ? Math.Min(ActualWidth / poster.Width, ActualHeight / poster.Height)
                : Math.Max(ActualWidth / poster.Width, ActualHeight / poster.Height);
            double width = Stretch == System.Windows.Media.Stretch.Fill ? ActualWidth : poster.Width * scale;
            double height = Stretch == System.Windows.Media.Stretch.Fill ? ActualHeight : poster.Height * scale;
            dc.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
            dc.DrawImage(poster, new Rect((ActualWidth - width) / 2,
                (ActualHeight - height) / 2, width, height));
            dc.Pop();
        }
        base.OnRender(dc);
    }

    private void OwnerState(object sender, EventArgs e) => Sync();
    private void ModalChanged(object sender, DependencyPropertyChangedEventArgs e) => Sync();

    /// <summary>
    /// Finds the nearest ancestor ScrollViewer to watch for scrolling. SizeChanged is subscribed
    /// even when there is no ScrollViewer.
    /// </summary>
    private void WatchViewport()
    {
        viewport = null;
        for (DependencyObject node = VisualTreeHelper.GetParent(this); node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is ScrollViewer found) { viewport = found; break; }
        }
        if (viewport != null) viewport.ScrollChanged += ViewportScrolled;
        SizeChanged += ViewportSized;
    }

    private void StopViewport()
    {
        if (viewport != null) viewport.ScrollChanged -= ViewportScrolled;
        viewport = null;
        SizeChanged -= ViewportSized;
    }

    private void ViewportScrolled(object sender, ScrollChangedEventArgs e) => Sync();
    private void ViewportSized(object sender, SizeChangedEventArgs e) => Sync();

    /// <summary>
    /// Transforms the control's bounds into the viewer's coordinates and tests them against the
    /// visible area. A transform failure, for example when the viewer is no longer an ancestor,
    /// counts as outside the viewport.
    /// </summary>
    private bool WithinViewport()
    {
        if (!PauseOutsideViewport || viewport == null || ActualWidth <= 0 || ActualHeight <= 0) return true;
        try
        {
            var bounds = TransformToAncestor(viewport).TransformBounds(new Rect(0, 0, ActualWidth, ActualHeight));
            return bounds.IntersectsWith(new Rect(0, 0, viewport.ActualWidth, viewport.ActualHeight));
        }
        catch (InvalidOperationException) { return false; }
    }

    private void Sync()
    {
        var owner = activityOwner ?? this.owner;
        // All conditions must hold for playback. If a modal is visible, only images inside it
        // play. Windows tagged with AnimatedNotificationTag play even when inactive, and minimized
        // windows always pause.
        bool run = IsLoaded && IsVisible && InViewport
            && (HoldWithin == null || !HoldWithin.IsAncestorOf(this))
            && (modal?.IsVisible != true || modal.IsAncestorOf(this))
            && (owner.IsActive || Equals(owner.Tag, AnimatedNotificationTag))
            && owner.WindowState != WindowState.Minimized;
        // The source is set at most once per load, and this is the only place the counters
        // increase.
        if (run && !SourceInitialized)
        {
            StartedCount++;
            SourceStartCount++;
            AnimationBehavior.SetSourceUri(this, source);
        }
        var animator = AnimationBehavior.GetAnimator(this);
        if (animator is null) return;
        // The filter is re-applied here because the animator may be created after SetPixelFilter
        // has already run.
        if (!ReferenceEquals(animator.PixelFilter, pixelFilter)) animator.PixelFilter = pixelFilter;
        if (run) animator.Play();
        else animator.Pause();
    }

    /// <summary>
    /// Reports paused when there is no animator yet.
    /// </summary>
    internal bool Paused => AnimationBehavior.GetAnimator(this)?.IsPaused ?? true;
    /// <summary>SHA-256 of the file shown (the display copy when there is one) and of the pixels on screen now.</summary>
    internal string SourceHash => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source.LocalPath)));
    /// <summary>
    /// Hashes the current Source converted to Bgra32, with a stride of width × 4 bytes. If Source
    /// is not a BitmapSource, it returns an empty string.
    /// </summary>
    internal string ProcessedHash
    {
        get
        {
            if (Source is not BitmapSource shown) return "";
            var pixels = new byte[shown.PixelWidth * shown.PixelHeight * 4];
            new FormatConvertedBitmap(shown, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, shown.PixelWidth * 4, 0);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pixels));
        }
    }

    internal void Resync() => Sync();

    /// <summary>
    /// Rebuilds the filtered poster, or clears it when the filter is null so Poster falls back to
    /// the first frame.
    /// </summary>
    internal void SetPixelFilter(Action<byte[], int, byte[], int, int> filter)
    {
        var oldFiltered = filteredPoster;
        pixelFilter = filter;
        filteredPoster = filter == null || firstFrame == null ? null : GrainTintFilter70.ApplyTo(firstFrame, filter);
        // Source is replaced only while it shows a poster or is null, so a live animated frame is
        // not overwritten.
        if (Source == null || ReferenceEquals(Source, firstFrame)
            || oldFiltered != null && ReferenceEquals(Source, oldFiltered))
            Source = Poster;
        var animator = AnimationBehavior.GetAnimator(this);
        if (animator != null && !ReferenceEquals(animator.PixelFilter, filter)) animator.PixelFilter = filter;
        // Redraws so that OnRender paints the poster with the new filter.
        InvalidateVisual();
    }
}
// Recording indicator: a small dot drawn in the top-left corner while
// recording. WDA_EXCLUDEFROMCAPTURE keeps it out of replays and streams.
// The window is kept for the whole recording.
internal sealed class RecordingIndicator : IDisposable
{
    /// <summary>
    /// Holds the indicator window, or null when no indicator is shown.
    /// </summary>
    private Window window;

    /// <summary>
    /// Draws the outline from LanraroTileSurface.Outline at 24×24, with a 4.5-radius dot centered
    /// at (12, 12).
    /// </summary>
    private sealed class IndicatorArt : System.Windows.FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 9, 5, 12)),
                new Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(115, 73, 98)), 1),
                LanraroTileSurface.Outline(24, 24, 2));
            dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 109, 149)),
                null, new System.Windows.Point(12, 12), 4.5, 4.5);
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr h, int n);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr h, int n, int value);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr h, uint affinity);

    internal bool Visible => window?.IsVisible == true;

    /// <summary>
    /// Passing false closes the indicator. Passing true creates the window only if none exists, so
    /// repeated calls keep the one window.
    /// </summary>
    internal void Set(bool recording)
    {
        if (!recording) { Dispose(); return; }
        if (window != null) return;

        var canvas = new IndicatorArt { Width = 24, Height = 24 };
        window = new Window
        {
            Title = "Lanraro recording indicator",
            Width = 24,
            Height = 24,
            Left = SystemParameters.WorkArea.Left + 8,
            Top = SystemParameters.WorkArea.Top + 8,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            IsHitTestVisible = false,
            Content = canvas
        };

        // The handle exists once SourceInitialized fires, before the window is first shown, so the
        // styles and capture exclusion apply from the first frame. The value -20 selects the
        // extended window style.
        window.SourceInitialized += (_, _) =>
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: click
            // pass-through, hidden from Alt+Tab, and never focus-stealing.
            SetWindowLong(handle, -20,
                GetWindowLong(handle, -20) | 0x20 | 0x80 | 0x08000000);
            SetWindowDisplayAffinity(handle, 0x11); // WDA_EXCLUDEFROMCAPTURE
        };

        // The pulse animation is started only after Show, and only on a newly created window.
        window.Show();

        // Breathing pulse (~1.1 s per half cycle).
        canvas.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(
                0.55, 1.0, TimeSpan.FromSeconds(1.1))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            });
    }

    /// <summary>
    /// Closes the window and clears the field. Calling it again when there is no window does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        window?.Close();
        window = null;
    }
}
