namespace Lanraro;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

public sealed partial class ClipPlayer : IDisposable
{
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int w, int h, uint flags);
    private double trimStart, trimEnd;
    private bool trimMode;
    private Canvas trimCanvas = null!;
    private TextBlock trimLabel = null!;
    private Button? audioToggle;
    private StackPanel? audioPanel;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly Popup audioPopup;
#endif
    private Rect fullscreenBounds;
    private WindowStyle previousStyle;
    private ResizeMode previousResize;
    private bool previousTopmost;
    private Grid? fullscreenControls36;
    private Border? fullscreenBackground36;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly DispatcherTimer fullscreenIdle36 = new() { Interval = TimeSpan.FromSeconds(2.5) };
#endif
    private bool fullscreenHovered36;
    private Button? fullscreenPlay36;
    private Button? fullscreenSpeaker37;
    private Slider? fullscreenVolume37;
    private Grid? fullscreenVolumeHost37;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private double masterVolume37 = 100;
#endif
    private Window? fullscreenChrome62;
    private Action? revealFullscreen62;
    private double fullscreenRevealEdge62;
    private bool fullscreenShown62;
    private EventHandler? fullscreenDeactivate62, fullscreenActivate62;
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLong62(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLong62(nint window, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursor62(out CursorPoint point);
    [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
    private static extern bool SetCursor62(int x, int y);
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForeground62();
    [DllImport("user32.dll", EntryPoint = "mouse_event")]
    private static extern void Mouse62(uint flags, uint x, uint y, uint data, nuint extra);
    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    private static extern void KeyEvent62(byte key, byte scan, uint flags, nuint extra);
    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern nint ScreenDc62(nint window);
    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseScreenDc62(nint window, nint dc);
    [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
    private static extern bool CopyScreen62(nint destination, int x, int y,
        int width, int height, nint source, int sx, int sy, uint operation);
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly List<Button> monitorButtons = [];
#endif
    private StackPanel transportPanel = null!;
    private Grid transportRow36 = null!;
    private Button fullscreenButton = null!;
    private readonly string playbackPreferences = Path.Combine(Store.Root, "preferences.json");
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly DispatcherTimer mixSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
#endif
    private readonly bool nativeAudio;
    private readonly bool favoritePreview58;
    private readonly Clip clip;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly List<SoftwareVideo> screens = [];
    private readonly List<AudioFileReader> readers = [];
    private readonly List<VolumeSampleProvider> volumes = [];
    private readonly List<Task> audioPreparation = [];
    private readonly List<Track> screenTracks = [];
    private readonly Stopwatch timeline = new();
#endif
    private double positionBase;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly List<Grid> videoHosts = [];
    private readonly List<CheckBox> checks = [];
    private readonly List<Slider> gains = [];
    private readonly List<TextBlock> gainLabels = [];
#endif
    private WaveOutEvent? output;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly Stopwatch syncClock = new();
#endif
    private bool renderingSubscribed;
    private bool autoStarted;
    private readonly Slider seek;
    private readonly TextBlock time;
    private readonly Button play;
    private readonly ComboBox monitor;
    private readonly CheckBox separate;
    private readonly Button export;
    private bool updating;
    private bool playing, disposed;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly HashSet<SoftwareVideo> openedVideos = [];
    private readonly string previewFolder;
    private readonly System.Threading.CancellationTokenSource previewCancellation = new();
#endif
    private bool preparing;
    private int playGeneration;
    private long audioOrigin;
    private int audioSeekCommits;
    private Popup? exportPopup;
    private Border? audioPopupShell;
    private bool suppressAudioReopen;
    private bool closingAudio36;
    private Button? audioAnchor36;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly List<(FrameworkElement Card, Button Button)> rotateButtons70 = [];
#endif
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly StackPanel screenChoice70; private StackPanel? toolbar70;
#else
    private StackPanel? toolbar70;
#endif
    private bool screenChoiceInToolbar70;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private Dictionary<string, int> viewRotations = [];
#endif
    private AdaptiveMonitorWall52? videoWall; private Border? videoStage; private Window? fullscreenWindow;
    private Slider? fullscreenSeek; private TextBlock? fullscreenTime;
    private bool scrubbing, resumeAfterDrag;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly HashSet<SoftwareVideo> playingScreens = [];
    private double lastScrub;
    private readonly Stopwatch scrubClock = new();
    private double liveScrubTarget70; private DispatcherTimer? scrubTrail70; internal int LiveScrubs70;
    private readonly Popup previewPopup; private readonly Image hoverFrame;
    private readonly TextBlock hoverTime; private readonly List<BitmapImage> filmFrames = [];
    private readonly System.Windows.Controls.Primitives.UniformGrid filmstrip;
    private Task? activeThumbnail;
#else
    private DispatcherTimer? scrubTrail70; internal int LiveScrubs70;
#endif
    private Grid? fullscreenLayer; private Grid? fullscreenRoot; private WindowState fullscreenPreviousState;
    private double fullscreenScrollOffset36;
    private KeyEventHandler? fullscreenKeys;
#if LEFT_OUT // a second copy of fields ClipPlayer.Constructor.cs declares; that copy is built
    private readonly Image scrubPoster;
#endif
    private int uiDropBaseline; private FrameworkElement? pointerTarget;

    /// <summary>
    /// True only when exactly one card in the wall is visible and it is the card at the preferred
    /// name's index among the distinct track names. This relies on wall children being in that same
    /// order.
    /// </summary>
    internal bool PreferredVisible55(string preferred)
        => videoWall.Children.OfType<FrameworkElement>().Count(child => child.Visibility == Visibility.Visible) == 1 &&
            Array.IndexOf(screenTracks.Select(t => t.Name).Distinct().ToArray(), preferred) is int index && index >= 0 &&
            videoWall.Children[index] is FrameworkElement card &&
            card.Visibility == Visibility.Visible;

    /// <summary>
    /// Self-test that clicks the screens 12 times alternately to play and pause. For each click it
    /// times how long until the position moves 0.02 s and a new frame appears, or until every
    /// screen reports paused. It then plays for 8 s and checks drift and frame counts. Any check
    /// that fails throws an IOException.
    /// </summary>
    internal async Task<object> VerifyClickLatency47(bool down = false)
    {
        // The test starts paused at 2 s and waits up to 10 s for every screen to be prepared, so
        // the first click measures playback start rather than file opening.
        Pause(); Seek(2); await Task.WhenAll(screens.Select(s => s.Prepared)).WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(100);
        var playTimes = new List<double>(); var pauseTimes = new List<double>();
        foreach (int i in Enumerable.Range(0, 12))
        {
            double start = screens[0].Position.TotalSeconds;
            int frame = screens[0].PresentedFrames;
            var watch = Stopwatch.StartNew();
            // i % screens.Count spreads the clicks over every screen, wrapping when there are
            // fewer than 12.
            await Click(screens[i % screens.Count], down);
            while ((preparing || (screens[0].Position.TotalSeconds < start + .02 || screens[0].PresentedFrames <= frame)) && watch.Elapsed.TotalSeconds < 2) await Task.Delay(2);
            playTimes.Add(watch.Elapsed.TotalMilliseconds);
            // The 2 s loop cap is also treated as a failure, so a timeout cannot pass as a slow
            // success.
            if (!playing || preparing || watch.Elapsed.TotalSeconds >= 2)
                throw new IOException("Click did not start native playback promptly");
            watch.Restart();
            await Click(screens[i % screens.Count], down);
            while (screens.Any(s => !s.Paused47) && watch.Elapsed.TotalSeconds < 2) await Task.Delay(2);
            pauseTimes.Add(watch.Elapsed.TotalMilliseconds);
            if (playing || screens.Any(s => !s.Paused47)) throw new IOException("Click did not pause");
            // A short gap lets the pause settle before the next play click.
            await Task.Delay(50);
        }
        // Exercise the actual playing path and every monitor.
        Play(); while (preparing) await Task.Delay(5);
        int[] firstFrames = [.. screens.Select(s => s.PresentedFrames)];
        double maximumMonitorDrift = 0;
        var smooth = Stopwatch.StartNew();
        while (smooth.Elapsed.TotalSeconds < 8) {
            await Task.Delay(20);
            maximumMonitorDrift = Math.Max(maximumMonitorDrift,
                screens.Max(s => s.Position.TotalSeconds) - screens.Min(s => s.Position.TotalSeconds));
        }
        Pause();
        int[] frames = [.. screens.Select((s, j) => s.PresentedFrames - firstFrames[j])];
        // 120 frames in 8 s is 15 fps per screen. A gap of more than 0.2 s between the fastest and
        // slowest screen at any 20 ms sample also fails the run.
        if (maximumMonitorDrift > .2 || frames.Any(n => n < 120))
            throw new IOException(
                $"Playback stalled or monitors drifted: {maximumMonitorDrift} / {string.Join(',', frames)}");
        return new {
            seconds = 8, maximumMonitorDrift,
            frames, playTimes, pauseTimes, worstPlayMs = playTimes.Max(), worstPauseMs = pauseTimes.Max(),
            clicks = 12, screens = screens.Count,
            side = down ? "mouse-down" : "mouse-up",
            note = "Routed mouse input to native pause state, playback clock movement and next rendered frame"
        };
    }

    /// <summary>
    /// Wraps the seek bar in a grid so the trim canvas can overlay it, and rebuilds the transport
    /// row. The transport row goes into the seek bar's old slot, which moves the wrapped seek bar
    /// below it.
    /// </summary>
    private void InstallTrimming()
    {
        // Trimming starts as the whole clip, from 0 to the clip's duration.
        trimEnd = clip.Duration;
        int slot = View.Children.IndexOf(seek);
        View.Children.Remove(seek);
        var layer = new Grid();
        layer.Children.Add(seek);
        View.Children.Insert(slot, layer);
        trimCanvas = new Canvas { Height = 44, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        layer.Children.Add(trimCanvas);
        var selected = new Border {
            Height = 12, CornerRadius = new(5), Background = new SolidColorBrush(Color.FromArgb(80, 255, 198, 223)),
            BorderBrush = Brushes.HotPink, BorderThickness = new(1), IsHitTestVisible = false
        };
        trimCanvas.Children.Add(selected);
        Thumb start = TrimHandle("Clip starts here"), end = TrimHandle("Clip ends here");
        // Both handles share one delta handler. It is given both thumbs so each drag can be
        // limited by the other handle's position.
        foreach (Thumb handle in new[] { start, end }) {
            handle.DragStarted += TrimDragStarted;
            handle.DragDelta += (_, e) => TrimDragDelta(handle, e, layer, selected, start, end);
            handle.DragCompleted += TrimDragCompleted;
        }
        // Handles are placed in pixels, so they are laid out again whenever the timeline width
        // changes.
        layer.SizeChanged += (_, _) => LayoutTrim(layer, selected, start, end);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 0) };
        var edit = new Button { Content = "✂  Edit clip", ToolTip = "Choose start and end on the timeline" };
        var save = new Button { Content = "Save cut", Visibility = Visibility.Collapsed };
        trimLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 0, 10), Visibility = Visibility.Collapsed };
        edit.Click += (_, _) => ToggleTrim(edit, save, layer, selected, start, end);
        save.Click += (_, _) => SaveTrim(edit, save);
        tools.Children.Add(edit);
        tools.Children.Add(AudioButton());
        tools.Children.Add(save);
        tools.Children.Add(trimLabel);
        foreach (Button button in tools.Children.OfType<Button>()) {
            button.Padding = new(14, 8, 14, 8); button.MinHeight = 40; button.Margin = new(0, 0, 8, 0);
        }
        // Removing the row before inserting it keeps the index valid. The row is then placed at
        // the seek bar's index, above the wrapped seek bar.
        View.Children.Remove(transportRow36);
        transportRow36.Margin = new(0, 6, 0, 0);
        transportPanel.Margin = new(0);
        fullscreenButton.VerticalAlignment = VerticalAlignment.Center;
        View.Children.Insert(slot, transportRow36);
        Grid.SetColumn(tools, 0);
        tools.HorizontalAlignment = HorizontalAlignment.Left; tools.VerticalAlignment = VerticalAlignment.Center; tools.Margin = new(0);
        transportRow36.Children.Add(tools);
        var status = new Grid();
        status.ColumnDefinitions.Add(new());
        status.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Time and the fullscreen button move into their own grid in column 2. The star column
        // lets the time take the free width while the button keeps its natural size on the right.
        transportRow36.Children.Remove(time);
        time.Margin = new(10, 0, 10, 0); time.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(time, 0); status.Children.Add(time);
        Grid.SetColumn(fullscreenButton, 1); fullscreenButton.HorizontalAlignment = HorizontalAlignment.Right;
        status.Children.Add(fullscreenButton);
        Grid.SetColumn(status, 2); transportRow36.Children.Add(status);
        CompactChrome70(tools);
        LayoutTrim(layer, selected, start, end);
    }

    /// <summary>
    /// Converts a track to 48 kHz stereo 16-bit PCM so NAudio can read it, then adds it to the
    /// mixer. Failures are logged and shown on the track's checkbox instead of being thrown, so one
    /// bad track does not stop the others.
    /// </summary>
    private async Task LoadCompatibleAudio(Track track, CheckBox check, Slider slider, MixingSampleProvider mixer)
    {
        try {
            string source = Path.Combine(clip.Folder, track.File);
            var info = new FileInfo(source);
            // The cache key hashes the full path, size and write time, so a changed or replaced
            // source file gets a new cached WAV rather than the stale one.
            string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(info.FullName + info.Length + info.LastWriteTimeUtc.Ticks)));
            string cache = Path.Combine(Store.Root, "audio-preview");
            Directory.CreateDirectory(cache);
            string target = Path.Combine(cache, key + ".wav");
            if (!File.Exists(target)) {
                // The conversion writes into the per-player preview folder first and is moved into
                // the shared cache only when it completes. A cancelled or interrupted run
                // therefore never leaves a partial file under the cache name.
                string pending = Path.Combine(previewFolder, key + ".wav");
                Directory.CreateDirectory(previewFolder);
                await Media.Run(["-y", "-v", "error", "-i", source, "-vn", "-ac", "2", "-ar", "48000", "-c:a", "pcm_s16le", pending],
                    null, 180000, previewCancellation.Token);
                // Disposal can happen during the conversion, which runs for up to 180000 ms. Stop
                // here so no file is published and no reader is opened for a closed player.
                if (disposed) return;
                File.Move(pending, target, true);
            }
            if (disposed) return;
            // The reader starts at the current seek position, so audio that finishes loading late
            // joins in step with the video.
            var reader = new AudioFileReader(target) { CurrentTime = TimeSpan.FromSeconds(seek.Value) };
            readers.Add(reader);
            // An unchecked track stays in the mixer at volume 0 rather than being removed, so
            // checking it again takes effect without reopening the file.
            var volume = new VolumeSampleProvider(reader) { Volume = check.IsChecked == true ? (float)slider.Value : 0f };
            volumes.Add(volume);
            mixer.AddMixerInput(volume);
            check.Checked += (_, _) => { volume.Volume = (float)slider.Value; SaveMix(); };
            check.Unchecked += (_, _) => { volume.Volume = 0f; SaveMix(); };
            slider.ValueChanged += (_, _) => { volume.Volume = check.IsChecked == true ? (float)slider.Value : 0f; SaveMix(); };
        } catch (OperationCanceledException) {
        } catch (Exception e) {
            if (!disposed) {
                Store.Log("Compatible audio: " + e);
                check.ToolTip = "Audio unavailable: " + e.Message;
            }
        }
    }

    /// <summary>
    /// Self-test that waits up to 15 s for every duration to be known and playback to pass 0.2 s.
    /// It then times five pause/resume pairs of native left clicks, each resume allowed up to 600
    /// ms to advance 0.03 s.
    /// </summary>
    internal async Task<object> VerifyLatency53()
    {
        var clock = Stopwatch.StartNew(); while (screens.Any(s => !s.NaturalDuration.HasTimeSpan) || PlaybackPosition < .2) {
            if (clock.Elapsed.TotalSeconds > 15) throw new IOException("Playback startup stalled.");
            await Task.Delay(20);
        } double startup = clock.Elapsed.TotalMilliseconds;
        var times = new List<double>();
        for (int i = 0; i < 5; i++) {
            screens[0].LeftClick53(); await Task.Delay(80);
            if (playing) throw new IOException("Native left click did not pause.");
            double before = screens[0].Position.TotalSeconds; clock.Restart();
            screens[0].LeftClick53(); while (screens[0].Position.TotalSeconds < before + .03) {
                if (clock.ElapsedMilliseconds > 600) throw new IOException("Resume delay exceeded600ms."); await Task.Delay(10);
            } times.Add(clock.Elapsed.TotalMilliseconds);
        } int frames = screens[0].PresentedFrames; await Task.Delay(1000); int cadence = screens[0].PresentedFrames - frames;
        // At least 15 frames must be presented in the one-second window.
        if (cadence < 15) throw new IOException("Playback frame cadence is low: " + cadence);
        // The snapshot is written into the clip folder and replaces any earlier one of the same
        // name.
        string shot = Path.Combine(clip.Folder, "gpu-snapshot.png"); await screens[0].Snapshot(shot); Pause();
        return new { hardware = screens.All(s => s.DirectSurface), startup, times,
            cadence, dropped = screens[0].NativeDroppedFrames, shot };
    }

    /// <summary>
    /// Favourite previews use the short fullscreen format. Otherwise the text shows position and
    /// total, for example "01:05 / 03:20".
    /// </summary>
    private string PlayerTime58(double seconds)
        => favoritePreview58 ? FullscreenTime37(seconds) : $"{Format(seconds)} / {Format(clip.Duration)}";

    /// <summary>
    /// Compact layout with play on the left, time stretching in the middle and fullscreen on the
    /// right, placed above the seek bar.
    /// </summary>
    private void InstallFavoriteTransport58()
    {
        time.Text = "00:00"; transportPanel.Children.Clear(); transportPanel.Children.Add(play); transportPanel.HorizontalAlignment = HorizontalAlignment.Left;
        transportRow36.Children.Clear(); transportRow36.ColumnDefinitions.Clear();
        transportRow36.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        transportRow36.ColumnDefinitions.Add(new());
        transportRow36.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(transportPanel, 0); transportRow36.Children.Add(transportPanel);
        Grid.SetColumn(time, 1); time.Margin = new(12, 0, 0, 0); time.VerticalAlignment = VerticalAlignment.Center;
        transportRow36.Children.Add(time);
        Grid.SetColumn(fullscreenButton, 2); fullscreenButton.HorizontalAlignment = HorizontalAlignment.Right; fullscreenButton.VerticalAlignment = VerticalAlignment.Center;
        transportRow36.Children.Add(fullscreenButton);
        View.Children.Remove(transportRow36);
        // The index is read after the row is removed, so the insert lands directly above the seek
        // bar.
        int slot = View.Children.IndexOf(seek);
        View.Children.Insert(slot, transportRow36);
    }

    internal bool FavoritePreview58 => favoritePreview58;
    internal string DisplayTime58 => time.Text;
    internal void StartFavorite58() => Play();
    internal Task<string> FavoriteSnapshot58(string file) => screens[0].Snapshot(file);

    /// <summary>
    /// Returns the largest per-channel difference, 0 to 255, between each screen's current frame
    /// and the expected bytes at four sample points. It throws if any screen has no frame yet.
    /// </summary>
    internal double VerifyColors44(byte[] expected)
    {
        double worst = 0;
        foreach (SoftwareVideo video in screens) {
            WriteableBitmap frame = video.Frame ?? throw new IOException("No software playback frame.");
            // 921600 bytes is 640 × 360 pixels at 4 bytes each, so the frame is taken to be 640
            // wide and 360 high; a larger frame would not fit this buffer.
            byte[] pixels = new byte[921600];
            // 2560 is the row stride: 640 pixels × 4 bytes.
            frame.CopyPixels(pixels, 2560, 0);
            foreach (int x in new[] { 80, 240, 400, 560 })
                for (int channel = 0; channel < 3; channel++) {
                    // 115200 is 180 × 640, the first pixel of row 180, the middle row. For x = 80
                    // the blue byte sits at (115200 + 80) × 4 = 461120.
                    int index = (115200 + x) * 4 + channel;
                    worst = Math.Max(worst, Math.Abs(pixels[index] - expected[index]));
                }
        }
        return worst;
    }
}
