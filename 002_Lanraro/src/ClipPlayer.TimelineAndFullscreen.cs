using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using static System.Math;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
    void PlaceScreenChoice70(bool inToolbar)
    {
        // Nothing to do when there is no toolbar, or when the control is already parented in the
        // requested place. Without this check it would be removed and reinserted on every fit
        // pass.
        if (toolbar70 == null || screenChoice70.Parent != null && inToolbar == screenChoiceInToolbar70) return;
        (screenChoice70.Parent as Panel)?.Children.Remove(screenChoice70);
        screenChoiceInToolbar70 = inToolbar;
        if (inToolbar)
        {
            screenChoice70.Margin = new Thickness(0);
            toolbar70.Children.Insert(0, screenChoice70);
        }
        else
        {
            // Keep it on its own row under the toolbar (and above the
            // transport) rather than jutting into the preview, so the
            // primary Play/seek controls always stay obvious.
            screenChoice70.Margin = new Thickness(0, 6, 0, 0);
            screenChoice70.HorizontalAlignment = HorizontalAlignment.Left;
            // Insert just before the transport row. When the row is not found, IndexOf returns -1,
            // which is clamped to 0 so the control goes first instead of throwing.
            View.Children.Insert(
                Math.Max(0, View.Children.IndexOf(transportRow36)),
                screenChoice70);
        }
        // Moving the control changes the height left for the stage.
        ResizeStage();
    }

    void FitScreenChoice70()
    {
        if (toolbar70 == null || transportRow36.ActualWidth <= 0) return;
        // Space on one side of the centred transport panel, minus a 12 px gap. It is never
        // negative.
        double available = Math.Max(0,
            (transportRow36.ActualWidth - transportPanel.ActualWidth) / 2
            - 12);
        screenChoice70.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double right = toolbar70.Children.OfType<FrameworkElement>()
            .Where(c => c != screenChoice70)
            .Sum(c => { c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return c.DesiredSize.Width; });
        // The control only goes into the toolbar when it fits alongside the toolbar's other
        // children within that side space; otherwise it gets its own row.
        PlaceScreenChoice70(right + screenChoice70.DesiredSize.Width <= available);
    }

    // Expose the few pieces of playback state other views read without
    // widening the whole player type to its public API
    internal IReadOnlyList<SoftwareVideo> Screens70 => screens;
    internal bool Playing70 => playing;

    internal void ToggleFullscreen70() => ToggleFullscreen();

    /// <summary>
    /// A small position threshold (0.03 s) means playback is treated as moving only once the first
    /// screen has really advanced, not merely because it has been started.
    /// </summary>
    internal bool Moving70 => playing && !preparing && screens.Count > 0 && screens[0].Position.TotalSeconds > 0.03;

    // The native child windows the software screens render into
    internal IEnumerable<nint> NativeVideoWindows70 =>
        screens.Select(s => s.NativeWindow70).Where(h => h != IntPtr.Zero);

    internal bool IsFullscreen => fullscreenWindow != null;

    // The slider's own thumb-centre geometry (minus the end padding) can
    // only be inverted by measuring a real Thumb inside its Track the way
    // WPF itself lays it out
    double PositionAt(double x)
    {
        seek.ApplyTemplate();
        if (seek.Template.FindName("PART_Track", seek) is System.Windows.Controls.Primitives.Track track)
        {
            var point = seek.TranslatePoint(new Point(x, 0), track);
            double thumb = track.Thumb.ActualWidth;
            // Map the point into track coordinates and remove half a thumb at each end, since the
            // thumb centre only travels the track width minus one thumb. For example, a 400-wide
            // track with a 20-wide thumb gives x 10 as 0 and x 390 as the full duration. Max(1,
            // ...) keeps a collapsed track from dividing by zero.
            return Math.Clamp((point.X - thumb / 2) / Math.Max(1, track.ActualWidth - thumb), 0, 1) * clip.Duration;
        }
        // Used when the template has no PART_Track; this is a plain fraction of the slider width,
        // clamped to the clip.
        return Math.Clamp(x / Math.Max(1, seek.ActualWidth), 0, 1) * clip.Duration;
    }
    void ScrubAt(double x) => ScrubTo(PositionAt(x));
    void ScrubTo(double seconds)
    {
        lastScrub = seconds;
        seek.Value = seconds;
        if (fullscreenSeek != null) fullscreenSeek.Value = seconds;
        time.Text = PlayerTime58(seconds);
        if (fullscreenTime != null) fullscreenTime.Text = FullscreenTime37(seconds);
        if (scrubbing && !disposed)
        {
            // Real seeks are throttled to one every 50 ms while dragging. Moves in between only
            // restart the trailing timer, so its 60 ms countdown starts again from the latest
            // move.
            if (scrubClock.ElapsedMilliseconds >= 50)
            {
                scrubClock.Restart();
                LiveScrubs70++;
                liveScrubTarget70 = seconds;
                SyncVideos(Clamp(seconds, 0, clip.Duration), true);
            }
            else
            {
                (scrubTrail70 ??= NewScrubTrail70()).Stop();
                scrubTrail70.Start();
            }
        }
    }
    // The trailing edge: when a drag stops inside the throttle window,
    // the DispatcherTimer starts from this moment, so the real release
    // point still lands shortly afterwards without making an endless loop
    DispatcherTimer NewScrubTrail70()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // Nothing is done when the drag has ended, the player is gone, or the last live seek
            // already reached this point (within 1 ms). Without that check the timer would seek
            // the same spot again after every burst of moves.
            if (!scrubbing || disposed || lastScrub < 0 || Math.Abs(lastScrub - liveScrubTarget70) < 0.001) return;
            scrubClock.Restart();
            LiveScrubs70++;
            liveScrubTarget70 = lastScrub;
            SyncVideos(Clamp(lastScrub, 0, clip.Duration), true);
        };
        return t;
    }
    internal void BeginScrub70()
    {
        // Playback pauses for the drag and resumes on release only if it was playing before.
        resumeAfterDrag = playing;
        Pause();
        scrubbing = true;
    }
    internal void ScrubTo70(double seconds) => ScrubTo(seconds);
    internal void EndScrub70() => EndScrub();
    void EndScrub()
    {
        scrubPoster.Visibility = Visibility.Collapsed;
        scrubbing = false;
        bool resume = resumeAfterDrag;
        resumeAfterDrag = false;
        // Take the release point before resetting; -1 marks "no scrub recorded", and then the
        // slider value is used instead.
        double release = lastScrub;
        lastScrub = -1;
        var captured = pointerTarget;
        pointerTarget = null;
        captured?.ReleaseMouseCapture();
        seek.ReleaseMouseCapture();
        // The final seek is exact and unthrottled, so the player rests exactly where the pointer
        // was released.
        Seek(release < 0 ? seek.Value : release);
        if (resume) Play();
    }

    void InstallTimeline()
    {
        using var timer = EntryTrace.Measure("Player.theme");
        var theme = new ResourceDictionary { Source = new Uri("pack://application:,,,/PlayerTheme.xaml") };
        seek.Style = (Style)theme["PrismSeek"];
        var panel = new StackPanel();
        panel.Children.Add(hoverFrame);
        panel.Children.Add(hoverTime);
        previewPopup.Child = new Border
        {
            Child = panel,
            Background = Theme.Yellow, BorderBrush = Theme.Pink,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(8)
        };
        View.Focusable = true;
        View.PreviewMouseWheel += (_, e) =>
        {
            if (PlayerScroll.Scroll(View, e.Delta)) e.Handled = true;
        };

        // Ruler above the filmstrip, tied to the seek slider
        var ruler = new TimelineRuler(clip.Duration, seek) { Height = 18 };
        View.Children.Add(ruler);
        filmstrip.Background = Brushes.Transparent;
        View.Children.Add(filmstrip);
        FilmstripPointer.Attach(filmstrip);
        // Timeline-wide scrubbing from the slider, the filmstrip and the ruler.
        InstallPointerTimeline(View, seek);
        InstallPointerTimeline(View, filmstrip);
        InstallPointerTimeline(View, ruler);

        seek.MouseMove += (_, e) =>
        {
            var p = e.GetPosition(seek);
            double x = Clamp(p.X, 0, seek.ActualWidth);
            // The preview follows the real slider track, not a naive
            // fraction of the track's width
            double hoverTo = PositionAt(x);
            hoverTime.Text = Format(hoverTo);
            if (filmFrames.Count > 0)
                hoverFrame.Source = filmFrames[Min(filmFrames.Count - 1,
                    (int)(hoverTo / Max(.1, clip.Duration) * filmFrames.Count))];
            previewPopup.PlacementTarget = seek;
            // Centre the popup (192 wide) on the pointer, but keep it inside the slider's width.
            previewPopup.HorizontalOffset = Clamp(x - 96, 0, Max(0, seek.ActualWidth - 192));
            previewPopup.VerticalOffset = -145;
            previewPopup.IsOpen = true;
        };
        seek.MouseLeave += (_, _) => previewPopup.IsOpen = false;
        View.SizeChanged += (_, _) => ResizeStage();
        // Filmstrip loading is delayed slightly after load so first layout and playback setup come
        // first. It is skipped if the player was disposed in the meantime.
        View.Loaded += async (_, _) => { ResizeStage(); await Task.Delay(250); if (!disposed) LoadFilmstrip(); };
    }

    async Task LoadFilmstrip()
    {
        string timelineFolder = null;
        string original = null;
        double duration = 0;
        try
        {
            // The filmstrip spans the part of the clip the preferred
            // monitor plays, from that monitor's own start offset
            var track = PreferredCover55.Track(clip,
                playbackPreferences == null ? "Monitor 1"
                : Store.Read(Path.Combine(Path.GetDirectoryName(playbackPreferences), "settings.json"),
                    new Preferences()).PreferredMonitor);
            original = Path.Combine(clip.Folder, track.File);
            // The span runs from the track's start offset to the clip end, and is at least 0.1 s
            // so the frame-rate and spacing divisions stay finite.
            duration = Max(0.1, clip.Duration - track.Start);
            // Key the cache on the source's size and timestamp and the
            // spanned duration, not just the presence of a `timeline` folder
            var fingerprint = $"{new FileInfo(original).Length}:{new FileInfo(original).LastWriteTimeUtc.Ticks}:{Media.Num(duration)}";
            timelineFolder = Path.Combine(clip.Folder, "timeline");
            Directory.CreateDirectory(timelineFolder);
            string marker = Path.Combine(timelineFolder, "source.txt");
            bool cached = File.Exists(marker) && File.ReadAllText(marker) == fingerprint;
            // Frames are rebuilt when the fingerprint differs or any of frame-01..frame-16 is
            // missing, so a partly written cache is never reused.
            if (!cached || Enumerable.Range(1, 16).Any(i =>
                !File.Exists(Path.Combine(timelineFolder, $"frame-{i:00}.jpg"))))
            {
                // Short clips with the favorite preview on get all sixteen
                // frames from one decode pass; everything else takes
                // sixteen bounded seeks so a long clip isn't read whole.
                if (favoritePreview58 && duration <= 30)
                {
                    activeThumbnail = Task.Run(() => Media.Run(
                    [
                        "-y", "-v", "error", "-threads", "2", "-i", original, "-vf",
                        "fps=" + Media.Num(16 / duration) +
                        ",scale=160:90:force_original_aspect_ratio=decrease,pad=160:90:(ow-iw)/2:(oh-ih)/2",
                        "-frames:v", "16", "-threads", "1",
                        Path.Combine(timelineFolder, "frame-%02d.jpg")
                    ], null, 15000, previewCancellation.Token));
                    await activeThumbnail;
                }
                else for (int i = 1; i <= 16; i++)
                {
                    previewCancellation.Token.ThrowIfCancellationRequested();
                    // Hold off while playback runs so preview decoding
                    // doesn't compete with it.
                    while (playing && !disposed) await Task.Delay(100, previewCancellation.Token);
                    // -ss at a whole-file duration seeks past the end
                    // and decodes zero frames, so the last still's own
                    // timestamp gets clamped a hair inside the file
                    double at = Min(Max(0, duration - 0.05), (i - 1) * duration / 16);
                    int frame = i;
                    activeThumbnail = Task.Run(() => Media.Run(
                    [
                        "-y", "-v", "error", "-threads", "1", "-ss", Media.Num(at), "-i", original, "-frames:v", "1",
                        "-vf", "scale=160:90:force_original_aspect_ratio=decrease,pad=160:90:(ow-iw)/2:(oh-ih)/2",
                        "-threads", "1",
                        Path.Combine(timelineFolder, $"frame-{frame:00}.jpg")
                    ], null, 15000, previewCancellation.Token));
                    await activeThumbnail;
                }
            }
            // The player may have been disposed during decoding; touching its visuals afterwards
            // would be wasted work.
            if (disposed) return;
            filmstrip.Children.Clear();
            // The fingerprint is written only after every decode has finished, so an interrupted
            // run is redone next time.
            File.WriteAllText(marker, fingerprint);
            var frames = await Task.Run(() => Directory.EnumerateFiles(timelineFolder, "frame-*.jpg").OrderBy(f => f)
                .Select(file =>
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(file);
                    // Loading fully and freezing lets the bitmaps be built on a worker thread and
                    // then used on the UI thread. It also means the files are not kept open.
                    bitmap.EndInit(); bitmap.Freeze(); return bitmap;
                }).ToArray());
            if (disposed) return;
            foreach (var frame in frames)
            {
                filmFrames.Add(frame);
                filmstrip.Children.Add(new Image { Source = frame, Stretch = Stretch.UniformToFill,
                    Opacity = .65, Margin = new Thickness(1, 0, 1, 0) });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception timelineError) { if (!disposed) Store.Log("Timeline preview: " + timelineError.Message); }
    }

    void InstallPlayerKeys() => View.PreviewKeyDown += (_, e) =>
    {
        // Keys typed into a text box belong to that box, not to the transport.
        if (e.OriginalSource is System.Windows.Controls.TextBox) return;
        switch (e.Key)
        {
            case Key.Space: if (playing) Pause(); else Play(); break;
            case Key.Left: Seek(seek.Value - 5); break;
            case Key.Right: Seek(seek.Value + 5); break;
            case Key.Home: Seek(0); break;
            case Key.End: Seek(clip.Duration); break;
            case Key.F: ToggleFullscreen(); break;
            // Unlisted keys stay unhandled so they keep their normal behaviour.
            default: return;
        }
        e.Handled = true;
    };

    // The transport's buttons, the seek bar's keys and a click on the picture do what Space and
    // the arrow keys do.
    void TogglePlayback() { if (playing) Pause(); else Play(); }
    void MoveSeek(double seconds) => Seek(seek.Value + seconds);

    // --- Fullscreen mode ---
    void ToggleFullscreen()
    {
        if (fullscreenWindow != null) { CloseFullscreen(); return; }
        // Fullscreen needs both video containers and a Grid window root to overlay; otherwise the
        // toggle does nothing.
        if (videoWall == null || videoStage == null || Window.GetWindow(View)?.Content is not Grid root) return;
        audioPopup.IsOpen = false;
        fullscreenWindow = Window.GetWindow(View);
        fullscreenPreviousState = fullscreenWindow.WindowState;
        // Remember exactly where the embedded player's scroll offset
        // was, not just whether we were at the very top
        fullscreenScrollOffset36 = ParentScroll()?.VerticalOffset ?? 0;
        fullscreenRoot = root;
        // Move the same video hosts into an overlay rather than building a
        // second player around the same output.
        videoStage!.Child = null;
        fullscreenLayer = new Grid
        {
            Tag = "FullscreenPlayer52",
            Background = Brushes.Black
        };
        // Span every root row and sit above the rest (z 101) so the overlay covers the whole
        // window.
        Grid.SetRowSpan(fullscreenLayer, Max(1, root.RowDefinitions.Count));
        Panel.SetZIndex(fullscreenLayer, 101);
        // The wall's own transport lives below it. Fullscreen gets a new one.
        fullscreenLayer.RowDefinitions.Add(new RowDefinition());
        fullscreenLayer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        videoWall!.Margin = new Thickness(18);
        videoWall.VerticalAlignment = VerticalAlignment.Center;
        fullscreenLayer.Children.Add(videoWall);
        var back = new Button
        {
            Content = "⤢",
            ToolTip = "Exit fullscreen · Esc",
            Width = 72, Height = 60, FontSize = 32,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(18)
        };
        back.Click += (_, _) => CloseFullscreen();
        var overlayPanel = new StackPanel { Margin = new Thickness(24, 8, 24, 12) };
        Grid.SetRow(overlayPanel, 1);
        fullscreenSeek = new Slider
        {
            Minimum = 0, Maximum = clip.Duration, Value = seek.Value, Height = 48,
            IsMoveToPointEnabled = true, Margin = new Thickness(16, 8, 16, 0),
            Style = (Style)Application.Current.FindResource("LanraroVolume")
        };
        overlayPanel.Children.Add(fullscreenSeek);
        // The fullscreen slider uses the same pointer scrubbing as the embedded timeline.
        InstallPointerTimeline(fullscreenLayer, fullscreenSeek);
        var overlay = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var playOverlay = new Button { Content = "▶ / Ⅱ", ToolTip = "Play / pause",
            MinWidth = 94, Height = 60, FontSize = 27 };
        playOverlay.Click += (_, _) => { if (playing) Pause(); else Play(); };
        overlay.Children.Add(playOverlay);
        fullscreenTime = new TextBlock { FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.SemiBold, FontSize = 18, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 14, 0) };
        fullscreenTime.Text = FullscreenTime37(seek.Value);
        overlay.Children.Add(fullscreenTime);
        overlayPanel.Children.Add(overlay);
        InstallFullscreenOverlay36(fullscreenLayer, overlay, fullscreenSeek); root.Children.Add(fullscreenLayer);
        CoverMonitor36(fullscreenWindow);
        ShowFullscreenChrome62(fullscreenWindow);
        fullscreenKeys = (_, e) =>
        {
            if (e.Key == Key.Escape || e.Key == Key.F) { CloseFullscreen(); e.Handled = true; }
            else if (e.Key == Key.Left || e.Key == Key.Right)
            {
                Seek(seek.Value + (e.Key == Key.Left ? -5 : 5)); e.Handled = true;
            }
            else if (e.Key == Key.Space)
            {
                if (playing) Pause(); else Play();
                e.Handled = true;
            }
        };
        fullscreenWindow.PreviewKeyDown += fullscreenKeys;
        fullscreenLayer.SizeChanged += (_, _) => ResizeStage();
        fullscreenWindow.UpdateLayout();
        ResizeStage();
    }
    void CloseFullscreen()
    {
        if (fullscreenWindow == null) return;
        CloseFullscreenChrome62();
        var owner = fullscreenWindow;
        // The key handler is detached so Esc, F and the arrow keys stop driving a closed overlay.
        if (fullscreenKeys != null) owner.PreviewKeyDown -= fullscreenKeys;
        fullscreenKeys = null;
        // Return the host before removing the overlay layer; otherwise clearing
        // the overlay would clear the embedded player stage too.
        if (fullscreenLayer != null && videoWall != null) fullscreenLayer.Children.Remove(videoWall);
        if (fullscreenLayer != null) fullscreenRoot?.Children.Remove(fullscreenLayer);
        // All fullscreen references are cleared, so IsFullscreen and the ScrubTo updates go back
        // to the embedded controls only.
        fullscreenLayer = null; fullscreenRoot = null; fullscreenWindow = null; fullscreenSeek = null; fullscreenTime = null;
        fullscreenControls36 = null; fullscreenBackground36 = null; fullscreenPlay36 = null;
        fullscreenSpeaker37 = null; fullscreenVolume37 = null; fullscreenVolumeHost37 = null;
        fullscreenHovered36 = false;
        // The wall's embedded margins and alignment are restored after reparenting, replacing the
        // fullscreen values.
        if (videoStage != null) videoStage.Child = videoWall;
        if (videoWall != null)
        {
            videoWall.Margin = new Thickness(0, 0, 0, 8);
            videoWall.VerticalAlignment = VerticalAlignment.Top;
            foreach (var stack in videoWall.Children.OfType<StackPanel>())
            {
                stack.Margin = new Thickness(12, 0, 12, 0);
                // Hide the card bars while the favorite live preview is on
                foreach (var bar in stack.Children.OfType<DockPanel>())
                    bar.Visibility = favoritePreview58 ? Visibility.Collapsed : Visibility.Visible;
                foreach (var screenFrame in stack.Children.OfType<MonitorFrame>()) screenFrame.Padding = new(1);
            }
        }
        RestoreMonitor36(owner);
        ResizeStage();
        // The restored player is not fully measured yet, so the scroll
        // offset is reasserted once layout has run
        owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
        {
            owner.UpdateLayout();
            ResizeStage();
            ParentScroll()?.ScrollToVerticalOffset(fullscreenScrollOffset36);
        }));
    }

    // The tallest visible video host, or a default when none is visible
    double StageHeight() => videoHosts.Where(h => h.IsVisible).Select(h => h.Height)
        .Where(double.IsFinite).DefaultIfEmpty(330).Max();
    double PlayerViewportHeight()
    {
        // The visible band of the scroll viewer the player sits in, in the
        // player's own scale, minus the chrome above the player.
        for (DependencyObject node = View; node != null; node = VisualTreeHelper.GetParent(node)) if (node is ScrollViewer scroll)
        {
            // The vertical scale from the player to the scroll viewer, measured by mapping a
            // one-unit step.
            double viewport = View.TransformToAncestor(scroll).Transform(new(0, 1)).Y -
                              View.TransformToAncestor(scroll).Transform(new(0, 0)).Y;
            double top64 = View.Parent is FrameworkElement parent64
                ? View.TranslatePoint(new(), parent64).Y + parent64.Margin.Top : 60;
            double chrome = top64;
            // The scroll viewer's height, converted into player units, minus the player's offset
            // inside its parent (60 when there is no element parent).
            return scroll.ActualHeight / Max(0.1, viewport) - chrome;
        }
        // Used when there is no enclosing scroll viewer: the window height (800 when it is not
        // known) minus 200.
        return (Window.GetWindow(View)?.ActualHeight ?? 800) - 200;
    }
}
