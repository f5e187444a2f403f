/*
 * Moves the seek slider and transport buttons into a fade-in control bar for fullscreen playback,
 * and adds a pop-out volume slider, a title and an exit button. The bar lives in a separate
 * borderless, transparent, topmost window owned by the fullscreen window. An idle timer and
 * mouse-leave call HideFullscreen36 to fade and slide the bar away. Mouse-enter, or a pointer
 * below fullscreenRevealEdge62, calls revealFullscreen62 to bring it back.
 * InstallFullscreenOverlay36 must build fullscreenChrome62 before ShowFullscreenChrome62 can place
 * it, and CloseFullscreenChrome62 detaches the owner's handlers and closes it. The file also
 * builds the monitor show/hide buttons and two async self-checks that drive the player and throw
 * IOException when a result is off.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Markup;
using Path = System.IO.Path;
using Forms = System.Windows.Forms;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
    /// <summary>
    /// Reparents the slider and transport into the overlay and strips tile margins, captions and
    /// frame padding, so the video fills the screen under the bar.
    /// </summary>
    void InstallFullscreenOverlay36(Grid full, StackPanel transport, Slider slider)
    {
        // An element can have only one parent panel, so it is removed from its old panel before
        // the Children.Add calls further down.
        if (slider.Parent is Panel previousSlider) previousSlider.Children.Remove(slider);
        if (transport.Parent is Panel previousTransport) previousTransport.Children.Remove(transport);
        // With no row definitions, every child of full shares one row and covers the whole grid.
        full.RowDefinitions.Clear();
        videoWall.Margin = new Thickness(0);
        foreach (var tile in videoWall.Children.OfType<StackPanel>())
        {
            tile.Margin = new Thickness(0);
            foreach (var caption in tile.Children.OfType<DockPanel>()) caption.Visibility = Visibility.Collapsed;
            foreach (var frame in tile.Children.OfType<MonitorFrame>()) frame.Padding = new Thickness(0);
        }
        // The bar starts visible at .45 opacity; revealFullscreen62 captures lastOpacityTarget62
        // and fades back to that value.
        fullscreenHovered36 = false; fullscreenShown62 = true; double lastOpacityTarget62 = .45;
        var overlay = new Grid { Height = 100, Opacity = .45, VerticalAlignment = VerticalAlignment.Bottom, Background = Brushes.Transparent };
        // With no background element, the ?. in revealFullscreen62 skips the background fade.
        fullscreenControls36 = overlay; fullscreenBackground36 = null;
        var content = new StackPanel();
        var slimSettings = new ResourceDictionary { Source = new Uri("pack://application:,,,/MediaSeek36.xaml") };
        slider.Style = (Style)slimSettings["MediaSeek36"];
        slider.Height = 24;
        slider.Margin = new Thickness(0);
        content.Children.Add(slider);
        var buttonStyle = new Style(typeof(Button), (Style)Application.Current.FindResource("FloatingSettings"));
        // The replacement template draws only a faint grid behind the content, and the non-null
        // background keeps the whole button area clickable.
        buttonStyle.Setters.Add(new Setter(Control.TemplateProperty, (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><Grid Background=\"#04000000\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Grid></ControlTemplate>")));
        foreach (var button in transport.Children.OfType<Button>()) button.Style = buttonStyle;
        // The first transport button is taken as play/pause; First throws if transport has no
        // buttons.
        fullscreenPlay36 = transport.Children.OfType<Button>().First();
        fullscreenPlay36.Content = playing ? "Ⅱ" : "▶";
        fullscreenSpeaker37 = new Button { Content = SpeakerIcon37(), ToolTip = "Volume" };
        fullscreenSpeaker37.Style = buttonStyle;
        fullscreenSpeaker37.Width = 38;
        fullscreenSpeaker37.Margin = new Thickness(0);
        transport.Children.Add(fullscreenSpeaker37);
        // Zero width with ClipToBounds hides the volume slider until the speaker opens it. The
        // open width of 132 equals the slider's 120 plus its 6-pixel margins on each side.
        fullscreenVolumeHost37 = new Grid { Width = 0, Height = 42, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
        fullscreenVolume37 = new Slider { Minimum = 0, Maximum = 1, Value = masterVolume37, Width = 120, Height = 24, Margin = new Thickness(6, 0, 6, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true, SmallChange = .01, LargeChange = .1, ToolTip = "Volume", Style = slider.Style, Focusable = false };
        ContinuousSlider.Attach(fullscreenVolume37);
        // Every change goes through SetMasterVolume37, which clamps the value and forwards it to
        // the audio paths.
        fullscreenVolume37.ValueChanged += (_, e) => SetMasterVolume37(e.NewValue);
        fullscreenVolumeHost37.Children.Add(fullscreenVolume37);
        transport.Children.Add(fullscreenVolumeHost37);
        bool volumeOpen = false;
        fullscreenSpeaker37.Click += (_, _) =>
        {
            volumeOpen = !volumeOpen;
            // Each click flips volumeOpen and eases the host width to 132 or back to 0 over 220
            // ms.
            var animation = new DoubleAnimation(volumeOpen ? 132 : 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            fullscreenVolumeHost37.BeginAnimation(FrameworkElement.WidthProperty, animation);
            if (volumeOpen) fullscreenVolume37.Focus();
        };
        transport.HorizontalAlignment = HorizontalAlignment.Left;
        transport.VerticalAlignment = VerticalAlignment.Center;
        // Column 0 is star-sized and holds the transport at the left; the Auto column 1 holds the
        // title and exit button at the right.
        var header = new Grid { Height = 48 };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(transport);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(actions, 1);
        actions.Children.Add(new TextBlock { Text = "Lanraro", FontSize = 18, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) });
        var exit = new Button { Content = "⛶", ToolTip = "Exit fullscreen · Esc", Width = 44, FontSize = 24 };
        exit.Style = buttonStyle;
        exit.Click += (_, _) => CloseFullscreen();
        actions.Children.Add(exit);
        header.Children.Add(actions);
        content.Children.Add(header);
        overlay.Children.Add(content);
        InstallPointerTimeline(overlay, slider);
        // Being owned by the fullscreen window keeps the bar above it, and ShowActivated false
        // keeps showing it from taking focus. Its height matches the overlay's 100.
        fullscreenChrome62 = new Window { Owner = fullscreenWindow, Content = overlay, AllowsTransparency = true, Background = Brushes.Transparent, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Topmost = true, Height = 100, FontFamily = fullscreenWindow.FontFamily, Foreground = Brushes.White };
        // The message hook needs the native handle, which exists only once SourceInitialized
        // fires.
        fullscreenChrome62.SourceInitialized += (_, _) => { var window = new WindowInteropHelper(fullscreenChrome62); HwndSource.FromHwnd(window.Handle)!.AddHook(ChromeMessages62); };
        overlay.MouseEnter += (_, _) => { fullscreenHovered36 = true; if (!fullscreenShown62) revealFullscreen62?.Invoke(); };
        // Leaving starts the hide at once; while the pointer is over the bar, HideFullscreen36
        // returns early.
        overlay.MouseLeave += (_, _) => { fullscreenHovered36 = false; HideFullscreen36(null, null); };
        // The volume host stays at 132 only if it is already open and the pointer is inside the
        // band near its position. That band is within 96 of the grid's bottom, with x between 300
        // and 520. Any other move collapses it to 0, and from 0 a move never reopens it.
        full.MouseMove += (_, args) => { var point = args.GetPosition(null); fullscreenVolumeHost37.Width = fullscreenVolumeHost37.Width > 0 && point.Y > full.ActualHeight - 96 && point.X > 300 && point.X < 520 ? 132 : 0; };
        // Acts only when hidden: fades opacity back over 320 ms and slides the transform left by
        // the last hide from 82 back to 0.
        revealFullscreen62 = () =>
        {
            if (!fullscreenShown62)
            {
                fullscreenBackground36?.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.72, TimeSpan.FromMilliseconds(180)));
                fullscreenControls36.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(lastOpacityTarget62, TimeSpan.FromMilliseconds(320)));
                if (fullscreenControls36.RenderTransform is TranslateTransform oldTransform)
                    oldTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                fullscreenShown62 = true;
            }
        };
        // Removing before adding leaves exactly one HideFullscreen36 handler on the timer even if
        // the overlay is installed again.
        fullscreenIdle36.Tick -= HideFullscreen36;
        fullscreenIdle36.Tick += HideFullscreen36;
        fullscreenIdle36.Start();
    }
    /// <summary>
    /// For one message on the chrome window, it marks the message handled and returns 3; every
    /// other message falls through with zero.
    /// </summary>
    static nint ChromeMessages62(nint window, int message, nint w, nint l, ref bool handled)
    { if (message == 0x21) { handled = true; return new nint(3); } return nint.Zero; }
    /// <summary>
    /// Screen bounds are physical pixels while WPF Left, Top and Width are device-independent, so
    /// each is divided by the DPI scale. At scale 1.5 on a 1920×1080 monitor at the origin: Left 0,
    /// Width 1280, Top 1080/1.5−100 = 620, reveal edge 1080−165 = 915.
    /// </summary>
    void ShowFullscreenChrome62(Window owner)
    {
        if (fullscreenChrome62 == null) return;
        var bounds = Forms.Screen.FromHandle(new WindowInteropHelper(owner).Handle).Bounds;
        var dpi = VisualTreeHelper.GetDpi(owner);
        // The reveal edge sits 110 scaled units above the bottom, 10 above the bar's 100-unit
        // height, in physical pixels.
        fullscreenRevealEdge62 = bounds.Bottom - 110 * dpi.DpiScaleY;
        fullscreenChrome62.Left = bounds.Left / dpi.DpiScaleX;
        fullscreenChrome62.Top = bounds.Bottom / dpi.DpiScaleY - 100;
        fullscreenChrome62.Width = bounds.Width / dpi.DpiScaleX;
        fullscreenChrome62.Show();
        // Repeats the placement directly in physical pixels: in the 1.5 example, y = 1080−150 =
        // 930 and height 150.
        SetWindowPos(new WindowInteropHelper(fullscreenChrome62).Handle, new IntPtr(-1), bounds.Left, bounds.Bottom - (int)Math.Round(100 * dpi.DpiScaleY), bounds.Width, (int)Math.Round(100 * dpi.DpiScaleY), 0x0050);
        // The handlers are kept in fields so CloseFullscreenChrome62 can detach the same
        // delegates. On reactivation the bar reappears only while this owner is still the
        // fullscreen window and not minimized.
        fullscreenDeactivate62 = (_, _) => fullscreenChrome62?.Hide();
        fullscreenActivate62 = (_, _) =>
        {
            if (fullscreenWindow == owner && owner.WindowState != WindowState.Minimized) fullscreenChrome62?.Show();
        };
        owner.Deactivated += fullscreenDeactivate62; owner.Activated += fullscreenActivate62;
    }
    void NativeFullscreenPointer62(Point screen)
    {
        // The point must be in physical screen pixels to compare against fullscreenRevealEdge62.
        if (fullscreenWindow != null && screen.Y >= fullscreenRevealEdge62) revealFullscreen62?.Invoke();
    }
    void CloseFullscreenChrome62()
    {
        if (fullscreenWindow != null)
        {
            if (fullscreenDeactivate62 != null) fullscreenWindow.Deactivated -= fullscreenDeactivate62;
            if (fullscreenActivate62 != null) fullscreenWindow.Activated -= fullscreenActivate62;
        }
        // Clearing revealFullscreen62 turns any later mouse-enter or pointer reveal into a no-op.
        fullscreenDeactivate62 = fullscreenActivate62 = null; revealFullscreen62 = null;
        fullscreenChrome62?.Close(); fullscreenChrome62 = null;
    }
    /// <summary>
    /// Negative input clamps to zero. For example, 125 s gives 02:05 and 3725 s gives 01:02:05.
    /// </summary>
    static string FullscreenTime37(double seconds) { var t = TimeSpan.FromSeconds(Math.Max(0, seconds)); return t.TotalHours >= 1 ? $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}" : $"{(int)t.TotalMinutes:00}:{t.Seconds:00}"; }
    static FrameworkElement SpeakerIcon37()
    {
        // The icon is not hit-testable, so clicks on it reach the speaker button.
        var icon = new Grid { Width = 20, Height = 20, IsHitTestVisible = false };
        icon.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M 2,7 L 6,7 L 10,3 L 10,17 L 6,13 L 2,13 Z"), Fill = Brushes.White });
        icon.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M 13,6 Q 17,10 13,14 M 16,3 Q 22,10 16,17"), Stroke = Brushes.White, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        return icon;
    }
    void SetMasterVolume37(double value)
    {
        // Out-of-range input is clamped; 1.3 becomes 1 and −0.2 becomes 0.
        masterVolume37 = Math.Clamp(value, 0, 1);
        if (nativeAudio && screens.Count > 0) screens[0].SetMasterVolume37(masterVolume37);
        if (output != null) output.Volume = (float)masterVolume37;
    }
    /// <summary>
    /// Serves as both the idle Tick handler and the mouse-leave handler. Stopping the timer first
    /// makes the idle hide fire once. Each hide sets a fresh TranslateTransform, which
    /// revealFullscreen62 later animates back to 0.
    /// </summary>
    void HideFullscreen36(object sender, EventArgs args)
    {
        fullscreenIdle36.Stop();
        if (fullscreenHovered36 || fullscreenControls36 == null) return;
        fullscreenShown62 = false;
        fullscreenControls36.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.01, TimeSpan.FromMilliseconds(240)));
        var transform = new TranslateTransform();
        fullscreenControls36.RenderTransform = transform;
        transform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(82, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
    }
    /// <summary>
    /// Walks the visual tree depth-first and lazily yields every Button, including buttons nested
    /// inside other buttons.
    /// </summary>
    static IEnumerable<Button> VisualButtons(DependencyObject node)
    {
        if (node is Button button) yield return button;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in VisualButtons(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    /// <summary>
    /// Enters fullscreen, waits 150 ms for the overlay to lay out, then finds buttons by content or
    /// tooltip. Single throws on zero or several matches.
    /// </summary>
    internal async Task<object> VerifyLatestPlayer()
    {
        await VerifyRevision12Transport();
        Seek(clip.Duration / 2);
        ToggleFullscreen();
        await Task.Delay(150);
        var buttons = VisualButtons(fullscreenWindow ?? throw new IOException("Fullscreen missing.")).ToArray();
        var primary = buttons.Single(b => b.Content?.ToString() == "+5s");
        primary.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (seek.Value != clip.Duration) throw new IOException("Forward boundary failed.");
        buttons.Single(b => b.Content?.ToString() == "−5s").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (seek.Value != 0) throw new IOException("Backward boundary failed.");
        var playButton = buttons.Single(b => b.ToolTip?.ToString() == "Play / pause");
        playButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (!playing) throw new IOException("Mouse play failed.");
        playButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (playing) throw new IOException("Mouse pause failed.");
        scrubbing = true; resumeAfterDrag = false; int audioCommits = audioSeekCommits;
        var dragWatch = Stopwatch.StartNew();
        // i % 11 / 10.0 cycles through fractions 0, 0.1 … 1.0, so 100 scrubs sweep the clip about
        // nine times. None of them may add an audio seek commit.
        for (int i = 0; i < 100; i++) ScrubTo(i % 11 / 10.0 * clip.Duration);
        double dragMilliseconds = dragWatch.Elapsed.TotalMilliseconds;
        if (audioSeekCommits != audioCommits) throw new IOException("Dragging restarted audio.");
        EndScrub();
        var exit = buttons.Single(b => b.ToolTip?.ToString() == "Exit fullscreen · Esc");
        exit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Exiting must clear fullscreenWindow and return videoWall to videoStage.
        if (fullscreenWindow != null || videoStage?.Child != videoWall) throw new IOException("Mouse exit failed.");
        return new { ok = true, commands = 100, dragMilliseconds, playing = 0, visibleAfterExit = true };
    }
    void InstallMonitorButtons(string[] names, AdaptiveMonitorWall52 wall)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        for (int i = 0; i < names.Length; i++)
        {
            // A per-iteration copy is needed because the for variable is shared, so every closure
            // would otherwise see names.Length.
            int index = i;
            var icon = new MonitorGlyph(); var label = new TextBlock { Text = names[i], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
            var content = new StackPanel { Orientation = Orientation.Horizontal }; content.Children.Add(icon); content.Children.Add(label);
            var button = new Button { Content = content, ToolTip = "Show / hide " + names[i], MinHeight = 46, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
            monitorButtons.Add(button); row.Children.Add(button);
            button.Click += (_, _) =>
            {
                var tile = (FrameworkElement)wall.Children[index];
                bool nowShown = tile.Visibility != Visibility.Visible;
                tile.Visibility = nowShown ? Visibility.Visible : Visibility.Collapsed;
                // Hiding the last visible tile re-shows another one. With two tiles and index 0
                // hidden, tile 1 appears; with one tile, the same tile comes back.
                if (!wall.Children.OfType<FrameworkElement>().Any(c => c.Visibility == Visibility.Visible))
                {
                    int alternative = wall.Children.Count > 1 ? (index == 0 ? 1 : 0) : index;
                    ((FrameworkElement)wall.Children[alternative]).Visibility = Visibility.Visible;
                }
                // Buttons and wall children are matched by index, so both lists need the same
                // order and count.
                for (int other = 0; other < monitorButtons.Count; other++)
                {
                    bool active = ((FrameworkElement)wall.Children[other]).Visibility == Visibility.Visible;
                    var panel = (StackPanel)monitorButtons[other].Content;
                    ((MonitorGlyph)panel.Children[0]).Enabled = active;
                    ((TextBlock)panel.Children[1]).Foreground = active ? Theme.Ink : Theme.Muted;
                    monitorButtons[other].Opacity = active ? 1 : .5;
                }
                // Re-read because the fallback above may have re-shown this tile.
                nowShown = tile.Visibility == Visibility.Visible;
                icon.Enabled = nowShown;
                label.Foreground = nowShown ? Theme.Ink : Theme.Muted;
                button.Opacity = nowShown ? 1 : .5;
                // Columns equal the visible count clamped to 1..2: three visible tiles give 2
                // columns, and one gives 1.
                wall.Columns = Math.Max(1, Math.Min(2, wall.Children.OfType<FrameworkElement>().Count(c => c.Visibility == Visibility.Visible)));
                ResizeStage(); SyncVideos(PlaybackPosition, false);
            };
        }
        View.Children.Add(row);
        // The preferred monitor name comes from settings.json beside playbackPreferences, or
        // "Monitor 1" when there is no path. A name not in names falls back to index 0.
        string preferred = playbackPreferences == null ? "Monitor 1" : Store.Read(Path.Combine(Path.GetDirectoryName(playbackPreferences), "settings.json"), new Preferences()).PreferredMonitor;
        int preferredIndex = Array.IndexOf(names, preferred);
        if (preferredIndex < 0) preferredIndex = 0;
        for (int i = 0; i < wall.Children.Count; i++)
        {
            bool shown = i == preferredIndex;
            ((FrameworkElement)wall.Children[i]).Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            ((MonitorGlyph)((StackPanel)monitorButtons[i].Content).Children[0]).Enabled = shown;
            monitorButtons[i].Opacity = shown ? 1 : .5;
        }
        wall.Columns = 1;
    }

    internal async Task<object> VerifyNativeCycle(int n)
    {
        Pause();
        // Math.Max keeps the divisor at least 1 for clips of 3 s or less. For n = 3 on a 30 s
        // clip: 51.93 % 28 = 23.93.
        double target = n * 17.31 % Math.Max(1, clip.Duration - 2);
        var watch = Stopwatch.StartNew();
        Seek(target);
        // WaitAsync throws if the visible screens are not prepared within 3 s.
        await Task.WhenAll(screens.Where(s => s.Visibility == Visibility.Visible).Select(s => s.Prepared)).WaitAsync(TimeSpan.FromSeconds(3));
        double seekMs = watch.Elapsed.TotalMilliseconds;
        Play();
        while (preparing && watch.Elapsed.TotalSeconds < 3) await Task.Delay(5);
        if (preparing) throw new IOException("Native playback readiness timed out.");
        await Task.Delay(180);
        double actual = PlaybackPosition;
        // After 180 ms of play, the position may trail the target by at most 0.05 s or lead it by
        // 0.65 s.
        if (actual < target - .05 || actual > target + .65) throw new IOException("Native seek position mismatch.");
        double sync = Math.Abs(screens[0].NativeAvSync);
        if (sync > .10) throw new IOException("Native A/V sync after seek: " + sync);
        Pause();
        // settleMs subtracts the fixed 180 ms wait from the total elapsed time.
        return new { target, seekMs, settleMs = watch.Elapsed.TotalMilliseconds - 180, avSync = sync, actual, backend = "libmpv GPU and WASAPI" };
    }
}
