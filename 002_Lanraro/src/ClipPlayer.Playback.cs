using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WPoint = System.Windows.Point;
using NAudio.Wave;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable {
    void RenderPlayhead(object? sender, EventArgs e) {
        if (!playing || scrubbing || screens.Count == 0) return;
        var seconds = Math.Min(clip.Duration, PlaybackPosition);
        // Video panes are resynced to the audio clock at most every 100 ms. Resyncing every
        // rendered frame would cause constant small seeks.
        if (syncClock.ElapsedMilliseconds >= 100) {
            SyncVideos(seconds);
            syncClock.Restart();
        }
        // The updating flag makes Seek ignore the ValueChanged raised by these assignments.
        updating = true;
        seek.Value = seconds;
        if (fullscreenSeek != null) fullscreenSeek.Value = seconds;
        updating = false;
        time.Text = PlayerTime58(seconds);
        if (fullscreenTime != null) fullscreenTime.Text = FullscreenTime37(seconds);
        // Playback stops 0.03 s before the end (trim end or clip end), since the last frame may
        // never be reported exactly.
        if (seconds >= (trimMode ? trimEnd : clip.Duration) - .03) Pause();
    }

    string ExportLocation() {
        if (playbackPreferences != null) {
            // The startup settings file sits next to the playback preferences file. Its clip
            // folder is used only if that folder still exists.
            var startup = Store.Read(Path.Combine(Path.GetDirectoryName(playbackPreferences)!, "settings.json"), new Preferences());
            if (Directory.Exists(startup.ClipFolder))
                return startup.ClipFolder;
        }
        if (!string.IsNullOrEmpty(clip.PublicRoot)) return clip.PublicRoot;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    }

    /// <summary>
    /// Writes an MP4 of the chosen monitor, or of all monitors combined, with the checked audio
    /// tracks at their volumes into ExportLocation(). A trimmed range exports only that span.
    /// </summary>
    async void Export(object sender, RoutedEventArgs e) {
        Pause(); export.IsEnabled = false;
        var audio = clip.Audio.Select((track, i) => (track, gains[i].Value)).Where((_, i) => checks[i].IsChecked == true).ToArray();
        bool combined = monitor.SelectedIndex >= clip.Videos.Count, apart = separate.IsChecked == true;
        var destination = Path.Combine(ExportLocation(), DesktopContext.SafeFolder($"{ClipLibrary.DisplayName(clip)} - {monitor.SelectedItem} {DateTime.Now:yyyy-MM-dd HH-mm-ss}") + ".mp4");
        try {
            if (trimMode) await TrimExport.Run(clip, audio, destination, trimStart, trimEnd, combined ? null : clip.Videos[monitor.SelectedIndex].Name);
            else if (combined) await CombinedExport.Run(clip, audio, destination, apart);
            else await Media.Export(clip, monitor.SelectedIndex, audio, destination, null, apart);
            Notice?.Invoke("Exported to " + destination);
        } catch (Exception exception) { Store.Log("Export: " + exception); Notice?.Invoke("Export failed: " + exception.Message); }
        finally { export.IsEnabled = true; }
    }

    public static string Format(double s) {
        var t = TimeSpan.FromSeconds(Math.Max(0, s));
        // Hours appear only from one hour up. For example, 75 gives "1:15" and 3725 gives
        // "1:02:05". Negative values show as "0:00".
        return t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    internal async Task<object> VerifyPlayback() {
        var wait = Stopwatch.StartNew();
        // Each video gets up to 60 s to report a duration before the check fails.
        while (wait.Elapsed.TotalSeconds < 60 && screens.Any(m => !m.NaturalDuration.HasTimeSpan))
            await Task.Delay(100);
        if (screens.Any(m => !m.NaturalDuration.HasTimeSpan))
            throw new IOException("A monitor video did not open in the native player.");
        Play();
        await Task.Delay(1300);
        var before = screens[0].Position.TotalSeconds;
        if (before < .30) throw new IOException("Native playback did not advance.");
        // Exercise the actual neat UI rather than mutating the persisted
        // track states directly: unchecked mixes are muted, a changed slider
        // remains serialized through the normal mix path, and seeking targets
        // the currently displayed output.
        foreach (var check in checks) check.IsChecked = false;
        foreach (var gain in gains) gain.Value = .5;
        if (checks.Count > 0) checks[0].IsChecked = true;
        if (checks.Count > 1) checks[1].IsChecked = true;
        // The seek target is capped at half the clip, so short clips still seek inside their
        // length. For example, a 3 s clip seeks to 1.5.
        Seek(Math.Min(2, clip.Duration / 2));
        await Task.Delay(600);
        var after = screens[0].Position.TotalSeconds;
        Pause();
        if (after < Math.Min(2, clip.Duration / 2)) throw new IOException("Native seeking did not advance.");
        // Pending mix writes must finish before the file is read back.
        await mixSaveTask;
        var saved = ReadMix(Path.Combine(clip.Folder, "mix.json"));
        if (checks.Count > 0 && (saved.Count != checks.Count || !saved.Values.Any(m =>
            m.Enabled && Math.Abs(m.Volume - .5) < .01)))
            throw new IOException("Audio selection did not persist.");
        if (gainLabels.Any(label => label.Text != "50%"))
            throw new IOException("Audio percentage labels did not follow their sliders.");
        return new { monitors = screens.Count, tracks = readers.Count, before, after,
            visibleMixRevealed = true, labelsUpdated = true };
    }

    /// <summary>
    /// For example, a track with no role named "PC Audio 1" gets the key "System:PC Audio 1". Any
    /// other role-less track is filed under "Microphone".
    /// </summary>
    static string AudioAliasKey(Track track) => (string.IsNullOrEmpty(track.Role)
        ? (track.Name.StartsWith("PC Audio", StringComparison.OrdinalIgnoreCase) ? "System" : "Microphone") : track.Role) + ":" + track.Name;

    static string AudioPreferenceKey(Track track) =>
        // Renderer endpoint identifiers outlive a particular clip and are
        // available on both the native and fallback monitor controls. The
        // older role/name key has no exact equality with every save backend,
        // so retain it as a compatibility alias rather than as the primary key.
        string.IsNullOrEmpty(track.DeviceId) ? AudioAliasKey(track) : track.DeviceId;

    void SaveMix() {
        // Restarting the timer debounces saves, so a dragged slider writes once after it settles.
        if (!disposed) { mixSaveTimer.Stop(); mixSaveTimer.Start(); }
    }

    static Dictionary<string, MixChoice> ReadMix(string file) {
        // The in-memory copy wins over the file, so a read made before a queued write finishes
        // still sees the latest choices. A copy is returned so callers can modify it outside the
        // lock.
        lock (mixLock) return liveMix.TryGetValue(file, out var values)
            ? new Dictionary<string, MixChoice>(values)
            : Store.Read(file, new Dictionary<string, MixChoice>());
    }

    void FlushMix(bool wait = false) {
        // The mix is saved only when there is one checkbox per audio track, because choices are
        // paired with tracks by index.
        if (checks.Count != clip.Audio.Count) return;
        var values = clip.Audio.Select((t, i) => new { Track = t, Choice = new MixChoice {
            Enabled = checks[i].IsChecked == true, Volume = gains[i].Value } }).ToArray();
        var preferencesPath = playbackPreferences;
        var clipPath = Path.Combine(clip.Folder, "mix.json");
        lock (mixLock) {
            // Per-clip choices are keyed by track file. Shared preferences are keyed by device and
            // by role/name alias.
            liveMix[clipPath] = values.ToDictionary(a => a.Track.File, a => a.Choice);
            if (preferencesPath != null) {
                var shared = ReadMix(preferencesPath);
                foreach (var item in values) {
                    shared[AudioPreferenceKey(item.Track)] = item.Choice;
                    // Preserve compatibility with alias choices written by the
                    // first experimental UI-owned monitor controls.
                    shared[AudioAliasKey(item.Track)] = item.Choice;
                }
                liveMix[preferencesPath] = shared;
            }
            // Writes are chained onto the previous save task, so files are written in order and
            // never concurrently. Failures are logged, not thrown.
            mixSaveTask = mixSaveTask.ContinueWith(_ => {
                try {
                    if (preferencesPath != null) Store.Write(preferencesPath, ReadMix(preferencesPath));
                    Store.Write(clipPath, ReadMix(clipPath));
                } catch (Exception exception) { Store.Log("Audio mix save: " + exception.Message); }
            }, TaskScheduler.Default);
        }
        // With wait set, this blocks the caller until every queued write has finished.
        if (wait) mixSaveTask.GetAwaiter().GetResult();
    }

    void SyncVideos(double seconds, bool force = false) {
        // A pane that is hidden between screen switches or audio toggles still
        // reaches the end of its video, so snap it back behind its active slot.
        // Two tracks from the same monitor can sit in adjacent slots; keep each
        // track's full lifetime in its own slot.
        for (var i = 0; i < screens.Count; i++) {
            var video = screens[i];
            var track = screenTracks[i];
            var local = seconds - track.Start;
            var duration = video.NaturalDuration.HasTimeSpan ? video.NaturalDuration.TimeSpan.TotalSeconds : clip.Duration - track.Start;
            // With native audio, the first screen carries the mixed sound, so it must keep its
            // position and play state even while hidden.
            var nativeAudioTrack = nativeAudio && i == 0;
            // A pane counts as visible only once the timeline reaches its track's start. It stays
            // visible past its own end only when no later track shares its name. It also needs its
            // enclosing host to be shown. The .03 s slack keeps a pane from flickering off on its
            // final frame.
            var visible = local >= 0 && (local <= duration + .03 || !screenTracks.Any(other =>
                other.Name == track.Name && other.Start > track.Start))
                && ((FrameworkElement)video.Parent).Parent is FrameworkElement videoHost && videoHost.IsVisible;
            video.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            if (visible || nativeAudioTrack) {
                // A pane that is already playing is left to run, and a paused one is moved only
                // when it drifts more than 0.1 s. A forced sync always repositions. The clamp
                // stops 0.04 s short of the end, so a pane never lands exactly on its last frame
                // and finishes.
                if (force || (!playingScreens.Contains(video)
                    && Math.Abs(video.Position.TotalSeconds - local) > .1))
                    video.Position = TimeSpan.FromSeconds(Math.Clamp(local, 0, Math.Max(0, duration - .04)));
                // playingScreens.Add/Remove return whether the set changed, so Play and Pause are
                // issued once per transition rather than on every sync.
                if (playing) { if (playingScreens.Add(video)) video.Play(); }
                else if (playingScreens.Remove(video) || force) video.Pause();
            }
            else if (playingScreens.Remove(video)) video.Pause();
        }
    }

    /// <summary>
    /// There are three position sources. With native audio, the first screen's clock is shifted by
    /// its track start. With an audio output, bytes played since audioOrigin are turned into
    /// seconds. For example, 3,528,000 bytes at 176,400 bytes/s gives 20 s. Otherwise the stopwatch
    /// is used. While preparing, the position is frozen at positionBase.
    /// </summary>
    double PlaybackPosition => nativeAudio && playing && !preparing
        ? screens[0].Position.TotalSeconds + screenTracks[0].Start
        : positionBase + (playing && !preparing ? output is null
            ? timeline.Elapsed.TotalSeconds
            : Math.Max(0, output.GetPosition() - audioOrigin) / (double)output.OutputWaveFormat.AverageBytesPerSecond
            : 0);

    async void Play() {
        if (disposed || playing) return;
        if (trimMode && (seek.Value < trimStart || seek.Value >= trimEnd - .03))
            Seek(trimStart);
        else if (!trimMode && seek.Value >= clip.Duration - .1) Seek(0);
        // Each Play takes a generation number. Pause and any later Play bump it, so awaits that
        // resume after the user acted bail out instead of starting stale playback.
        var generation = ++playGeneration;
        positionBase = seek.Value;
        preparing = true;
        playing = true;
        SyncVideos(positionBase);
        play.Content = "Ⅱ";
        if (fullscreenPlay36 != null) fullscreenPlay36.Content = "Ⅱ";
        try {
            await Task.WhenAll(audioPreparation);
            // This is rechecked after every await, because the player may have been disposed or
            // paused during the wait.
            if (disposed || generation != playGeneration) return;
            while (playingScreens.Any(m => !m.NaturalDuration.HasTimeSpan) && generation == playGeneration)
                await Task.Delay(20);
            // Each pane gets at most 5 s to report Prepared. The timeout exception falls into the
            // catch below, which pauses and raises a notice.
            await Task.WhenAll(playingScreens.Select(m => m.Prepared)).WaitAsync(TimeSpan.FromSeconds(5));
            if (disposed || generation != playGeneration) return;
            // The output position is captured just before Play, so PlaybackPosition measures only
            // bytes rendered from this resume.
            audioOrigin = output?.GetPosition() ?? 0;
            SoftwareVideo.Mark70("resume");
            foreach (var video in playingScreens) video.ResumeNative();
            preparing = false;
            timeline.Restart();
            output?.Play();
            if (!renderingSubscribed) {
                CompositionTarget.Rendering += RenderPlayhead;
                renderingSubscribed = true;
            }
        } catch (Exception exception) {
            // A failure from a superseded attempt is ignored, so it cannot pause a newer playback.
            if (generation != playGeneration) return;
            Pause();
            Notice?.Invoke("Playback failed: " + exception.Message);
        }
    }

    void Pause() {
        if (disposed) return;
        // Bumping the generation cancels any Play still awaiting preparation.
        playGeneration++;
        // The live position is read before the playing flag is cleared, because PlaybackPosition
        // returns positionBase once playback stops.
        if (playing) { positionBase = Math.Min(clip.Duration, PlaybackPosition); seek.Value = positionBase; }
        playing = false; preparing = false;
        timeline.Reset();
        output?.Stop();
        // The audio readers are realigned to the paused position so the next resume starts from
        // the same point as the video.
        foreach (var r in readers) r.CurrentTime = TimeSpan.FromSeconds(positionBase);
        foreach (var video in screens) { video.Pause(); }
        playingScreens.Clear();
        play.Content = "▶";
        if (fullscreenPlay36 != null) fullscreenPlay36.Content = "▶";
        if (renderingSubscribed) { CompositionTarget.Rendering -= RenderPlayhead; renderingSubscribed = false; }
    }

    internal void PauseForBackground() => Pause();

    void UpdateNativeMix() {
        if (screens.Count == 0 || !nativeAudio) return;
        screens[0].SetAudioMix(checks.Select((check, i) => check.IsChecked == true ? gains[i].Value : 0).ToArray());
        SaveMix();
    }

    void Seek(double seconds) {
        // Seek ignores calls while RenderPlayhead is writing the slider, so programmatic value
        // changes are not treated as user seeks.
        if (disposed || updating) return;
        audioSeekCommits++;
        seconds = Math.Clamp(seconds, 0, clip.Duration);
        bool wasPlaying = playing;
        // Pausing first stops all panes and the output, so repositioning never races running
        // playback. Playback resumes at the end only if it was already running.
        Pause();
        positionBase = seconds;
        foreach (var r in readers) r.CurrentTime = TimeSpan.FromSeconds(seconds);
        seek.Value = seconds;
        if (fullscreenSeek != null) fullscreenSeek.Value = seconds;
        SyncVideos(seconds, true);
        time.Text = PlayerTime58(seconds);
        if (fullscreenTime != null) fullscreenTime.Text = FullscreenTime37(seconds);
        if (wasPlaying) Play();
    }

    public void Dispose() {
        // Pause and FlushMix run before disposed is set, because Pause returns early once disposed
        // is true. FlushMix captures the final slider state here rather than waiting on the
        // debounce timer.
        if (disposed) return;
        mixSaveTimer.Stop();
        Pause();
        FlushMix();
        CloseFullscreen();
        audioPopup.IsOpen = false;
        disposed = true;
        previewPopup.IsOpen = false;
        previewCancellation.Cancel();
        filmFrames.Clear();
        filmstrip.Children.Clear(); hoverFrame.Source = null; scrubPoster.Source = null;
        foreach (var host in videoHosts)
            foreach (var image in host.Children.OfType<System.Windows.Controls.Image>())
                image.Source = null;        output?.Dispose();
        foreach (var r in readers) r.Dispose();
        foreach (var value in screens) { value.Stop(); value.Close(); }
        // Every native presenter and preview has released its decoder by now.
        // The next preview open creates a fresh output surface.
        _ = Task.Run(DeletePreview);
    }

#if LEFT_OUT // a second copy of PopupTools36; ClipPlayer.Constructor.cs declares the one built
    internal StackPanel PopupTools36 { get; } = new();
#endif
    internal System.Windows.Controls.Button ExportButton() {
        var button = new System.Windows.Controls.Button { Content = "Export", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(8, 0, 0, 8) };
        exportPopup = new System.Windows.Controls.Primitives.Popup {
            AllowsTransparency = true, StaysOpen = false, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            PlacementTarget = button, VerticalOffset = 8
        };
        var content = new StackPanel { Width = 410 };
        content.Children.Add(new TextBlock { Text = "Export", FontSize = 22, Margin = new Thickness(0, 0, 0, 14) });
        ExportTools.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        ExportTools.MaxWidth = 410;
        content.Children.Add(ExportTools);
        content.Children.Add(PopupTools36);
        var shell = PopupShell(content);
        exportPopup.Child = shell;
        exportPopup.Opened += (_, _) => AnimatePopup36(shell);
        button.Click += (_, _) => exportPopup.IsOpen = !exportPopup.IsOpen;
        View.Unloaded += (_, _) => exportPopup.IsOpen = false;
        return button;
    }
    static Border PopupShell(UIElement content) => new() {
        Child = content,
        Background = new SolidColorBrush(Color.FromArgb(247, 15, 8, 22)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(170, 101, 177)),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(18)
    };
    void AnimatePopup36(FrameworkElement element) {
        TextElement.SetFontFamily(element, Window.GetWindow(View)?.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI"));
        element.RenderTransformOrigin = new WPoint(.5, 0);
        var transforms = new TransformGroup();
        var scale = new ScaleTransform(.97, .97);
        var drop = new TranslateTransform(0, -8);
        transforms.Children.Add(scale); transforms.Children.Add(drop);
        element.RenderTransform = transforms;
        var time = TimeSpan.FromMilliseconds(210);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        element.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, time));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, time) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1, time) { EasingFunction = ease });
        drop.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(0, time) { EasingFunction = ease });
    }
    ScrollViewer? ParentScroll() {
        for (DependencyObject? value = View; value != null; value = System.Windows.Media.VisualTreeHelper.GetParent(value))
            if (value is ScrollViewer scroll) return scroll;
        return null;
    }
    void ToggleAudioPopup(System.Windows.Controls.Button button) {
        // A popup closed by an outside click on its own anchor would otherwise reopen from that
        // same click. The flag swallows that one click.
        if (suppressAudioReopen) { suppressAudioReopen = false; return; }
        audioAnchor36 = button;
        if (audioPopup.IsOpen) { CloseAudioPopup36(); return; }
        audioPanel.Visibility = Visibility.Visible;
        audioPopupShell ??= PopupShell(audioPanel);
        audioPopup.Child = audioPopupShell;
        audioPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
        audioPopup.PlacementTarget = button;
        audioPopup.HorizontalOffset = 8; audioPopup.VerticalOffset = 0;
        // The handlers are removed before being added so that repeated opens never attach them
        // twice.
        audioPopup.Opened -= AudioOpened36;
        audioPopup.Opened += AudioOpened36;
        audioPopup.Closed -= AudioClosed36;
        audioPopup.Closed += AudioClosed36;
        audioPopup.IsOpen = true;
        button.Content = "Audio tracks ▴";
    }
    void AudioOpened36(object? sender, EventArgs args) {
        if (audioPopupShell != null) AnimatePopup36(audioPopupShell);
    }
    void CloseAudioPopup36() { closingAudio36 = true; audioPopup.IsOpen = false; }
    void AudioClosed36(object? sender, EventArgs args) {
        // A close is treated as caused by the anchor only when it was not requested in code and
        // the pointer is over the button.
        suppressAudioReopen = !closingAudio36 && audioAnchor36 is { IsMouseOver: true };
        closingAudio36 = false;
        audioPanel.Visibility = Visibility.Collapsed;
        if (audioToggle != null) audioToggle.Content = "Audio tracks ▾";
        ResizeStage();
    }
    internal System.Windows.Controls.Button? RotateButton70 { get; private set; }
    internal FrameworkElement? VisibleStage70 => videoHosts.FirstOrDefault(host => host.IsVisible);
    internal FrameworkElement? TransportPanel70 => transportPanel;
    internal FrameworkElement? Toolbar70 => toolbar70;
    internal bool ScreenChoiceInToolbar70 => screenChoiceInToolbar70;
    void CompactChrome70(StackPanel toolbar) {
        toolbar70 = toolbar;
        if (monitorButtons.Count > 0 && monitorButtons[0].Parent is Panel monitorParent) {
            foreach (var button in monitorButtons) {
                monitorParent.Children.Remove(button);
                if (button.Content is StackPanel value && value.Children.Count > 1 && value.Children[1] is TextBlock label) {
                    button.ToolTip = "Show / hide " + label.Text;
                    // Compact labels drop the "Monitor " prefix, while the tooltip keeps the full
                    // name.
                    label.Text = label.Text.Replace("Monitor ", "", StringComparison.Ordinal);
                }
                button.MinHeight = 40; button.Padding = new Thickness(10, 6, 12, 6); button.Margin = new Thickness(0, 0, 8, 0);
                screenChoice70.Children.Add(button);
            }
            View.Children.Remove(monitorParent);
        }
        if (rotateButtons70.Count > 0) {
            RotateButton70 = new System.Windows.Controls.Button {
                Content = "↻",
                ToolTip = "Rotate view 90°", FontSize = 20, MinHeight = 40, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0)
            };
            RotateButton70.Click += (_, _) => {
                // One button rotates every visible host by clicking that host's own rotate button.
                foreach (var (host, button) in rotateButtons70)
                    if (host.Visibility == Visibility.Visible) button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            };
            screenChoice70.Children.Add(RotateButton70);
        }
        // If there are no monitor or rotate buttons, the compact row is not placed or refitted.
        if (screenChoice70.Children.Count == 0) return;
        PlaceScreenChoice70(inToolbar: true);
        transportRow36.SizeChanged += (_, _) => FitScreenChoice70();
        toolbar.SizeChanged += (_, _) => FitScreenChoice70();
    }
}
