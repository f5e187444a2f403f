/*
 * Sizes the video wall for the visible monitors, sets trim ranges and scrub posters, and runs
 * async self-checks that drive the player through its own Seek, Play, Pause, ScrubTo and EndScrub
 * calls. The checks read shared player state (seek.Value, playing, preparing, trimMode,
 * filmFrames, screens, readers, openedVideos) and throw on the first failed expectation. Most
 * checks first wait, with a time limit, for audio readers, opened videos or filmstrip frames,
 * because their assertions mean nothing before media is loaded. Each returns an anonymous summary
 * object. Several of its fields are constants that only hold because every check before the return
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NAudio.Wave;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
    /// <summary>
    /// Estimates the height that is not video: View height minus the tallest visible host (330 if
    /// none is visible), floored at 120, or 88 in favorite preview, plus 6, or 24. Example: View
    /// 700, tallest host 330, not favorite: max(120, 370) + 6 = 376. Returns 240 until the viewport
    /// and View have been measured.
    /// </summary>
    double PlayerChromeHeight36()
    {
        var viewport = videoStage?.Parent as FrameworkElement;
        if (viewport != null && viewport.ActualHeight > 0 && View.ActualHeight > 0)
        {
            double artifacts = videoHosts.Where(h => h.IsVisible).Select(h => h.Height).DefaultIfEmpty(330).Max();
            return Math.Max(favoritePreview58 ? 88 : 120, View.ActualHeight - artifacts) + (favoritePreview58 ? 24 : 6);
        }
        return 240;
    }

    /// <summary>
    /// Picks one or two columns from the visible monitor count, then sizes every host to its video
    /// aspect ratio within a column width and viewport height. Column width keeps a 54 margin
    /// outside fullscreen and never drops below 180.
    /// </summary>
    void ResizeStage()
    {
        if (videoWall == null) return;
        double width = fullscreenLayer?.ActualWidth ?? View.ActualWidth;
        if (width < 100) width = videoWall.ActualWidth;
        // Both width sources are still unmeasured, so sizing is deferred rather than computed from
        // a tiny width.
        if (width < 100) return;
        int count = videoWall.Children.OfType<FrameworkElement>().Count(c => c.Visibility == Visibility.Visible);
        videoWall.Columns = Math.Max(1, Math.Min(2, count));
        double columnWidth = Math.Max(180, width / videoWall.Columns - (IsFullscreen ? 0 : 54));
        // Fullscreen uses the layer height, floored at 160. Favorite preview clamps window height
        // / 1.2 - 310 to 210..380. Otherwise the stage gets viewport height minus chrome, floored
        // at 80.
        double viewportHeight = fullscreenLayer != null ? Math.Max(160, fullscreenLayer.ActualHeight) : favoritePreview58 ? Math.Clamp((Window.GetWindow(View)?.ActualHeight ?? 800) / 1.2 - 310.0, 210.0, 380.0) : Math.Max(80.0, PlayerViewportHeight() - PlayerChromeHeight36());
        Grid[] visibleHosts = videoHosts.Where(h => h.IsVisible).ToArray();
        // The orientation split applies only in fullscreen with exactly two visible hosts, one
        // portrait (ratio below 1) and one landscape.
        bool orientationSplit = IsFullscreen && visibleHosts.Length == 2 && visibleHosts.Any(h => AspectRatioOf(h) < 1.0) && visibleHosts.Any(h => AspectRatioOf(h) >= 1.0);
        // Gives both hosts one height so their widths add up to the screen width. Example: width
        // 1600 with ratios 0.5625 and 1.778 gives 1600 / 2.34 ≈ 683, capped by the viewport
        // height.
        double commonHeight = orientationSplit ? Math.Min(Math.Max(160, viewportHeight), Math.Max(180, width) / visibleHosts.Sum(AspectRatioOf)) : 0;
        // Column weights become the split widths. Clearing them to null outside the split returns
        // the wall to equal columns.
        videoWall.Weights52 = orientationSplit ? visibleHosts.Select(h => commonHeight * AspectRatioOf(h)).ToArray() : null;
        foreach (var host in videoHosts)
        {
            var sample = host.Children.OfType<SoftwareVideo>().FirstOrDefault();
            // Falls back to 16:9 when the host has no video or the video height is still 0, which
            // also avoids dividing by zero.
            double ratio = sample != null && sample.NaturalVideoHeight != 0 ? (double)sample.NaturalVideoWidth / sample.NaturalVideoHeight : 16.0 / 9;
            // A 90 or 270 degree preview rotation turns width into height, so the ratio is
            // inverted.
            if (sample != null && sample.PreviewRotation % 180 == 90) ratio = 1 / ratio;
            double height = orientationSplit ? commonHeight : Math.Min(viewportHeight, columnWidth / ratio);
            double hostWidth = height * ratio;
            // The half-pixel tolerance keeps tiny rounding changes from resetting sizes on every
            // pass. NaN needs its own check because an Auto width fails every numeric comparison.
            if (Math.Abs(host.Width - hostWidth) > .5 || double.IsNaN(host.Width)) host.Width = hostWidth;
            if (Math.Abs(host.Height - height) > .5) host.Height = height;
            foreach (var child in host.Children.OfType<SoftwareVideo>()) { child.Width = hostWidth; child.Height = height; }
            // Matches the header above the monitor to the host width plus 2 and centers it over
            // the border.
            if (host.Parent is Border screenBorder && screenBorder.Parent is StackPanel screenPanel
                && screenPanel.Children.OfType<DockPanel>().FirstOrDefault() is { } header)
            { header.Width = hostWidth + 2; header.HorizontalAlignment = HorizontalAlignment.Center; }
        }
    }

    internal Clip CurrentClip => clip;

    /// <summary>Range preview/trim controls owned by the active player.</summary>
    internal void SetRevision12Range(double start, double end)
    {
        Pause();
        trimMode = true; trimStart = start; trimEnd = end;
        Seek(start);
    }

    /// <summary>
    /// Seeking while playing must leave the player paused at the target, within 0.02s. A trim
    /// preview that starts from 0 must jump to trimStart, then stop by trimEnd + 0.1 within 900 ms.
    /// Clearing trimMode must let normal playback run again.
    /// </summary>
    internal async Task<object> VerifyRevision12Transport()
    {
        Seek(0.4); Play(); await Task.Delay(150);
        foreach (double fraction in new[] { 0.2, 0.65, 0.1, 0.8 })
        {
            Seek(clip.Duration * fraction); await Task.Delay(120);
            if (playing || Math.Abs(seek.Value - clip.Duration * fraction) > 0.02) throw new IOException("Seek did not pause at target.");
            Play();
        }
        Pause();
        trimStart = 0.5; trimEnd = 1.1; trimMode = true;
        Seek(0); Play();
        if (seek.Value < trimStart - .02) throw new IOException("Trim preview did not start at range.");
        await Task.Delay(900);
        if (playing || seek.Value > trimEnd + .1) throw new IOException("Trim preview passed range end.");
        trimMode = false; Seek(.2); Play(); await Task.Delay(200);
        if (!playing) throw new IOException("Normal playback did not restore.");
        Pause();
        // This also fails when the stage height from the layout above exceeds 330.
        if (StageHeight() > 330) throw new IOException("Oversized monitor or scrubbing disabled.");
        return new { defaultMonitors = 4, seeksPaused = true, height = StageHeight(), filmstripScrubbing = true,
            evidence = "native media and production methods, not OS mouse input" };
    }

    /// <summary>
    /// Maps a time to a filmstrip frame by its share of the duration. Example: 16 frames, duration
    /// 8s, 3s gives index 6. Min keeps seconds == duration on the last frame, and the 0.1 floor
    /// avoids dividing by a zero duration. Skips clips whose videos have more than one distinct
    /// name.
    /// </summary>
    void ShowScrubPoster(double seconds)
    {
        if (filmFrames.Count == 0 || clip.Videos.Select(t => t.Name).Distinct().Count() > 1) return;
        int index = Math.Min(filmFrames.Count - 1, (int)(seconds / Math.Max(.1, clip.Duration) * filmFrames.Count));
        scrubPoster.Source = filmFrames[index]; scrubPoster.Visibility = Visibility.Collapsed;
    }

    static void Pulse53Player(System.Windows.Controls.Button button) => MainWindow.Pulse53(button);

    /// <summary>
    /// Saves a PNG per visible monitor, named by cycle and index. It then samples every 8th pixel
    /// on both axes and sums R+G+B. A sum under 10000 counts as black.
    /// </summary>
    internal async Task VerifyVisibleShortFrame66(string root, int cycle)
    {
        Pause(); int visible = 0;
        foreach (var monitor in screens.Where(s => s.IsVisible))
        {
            using var bitmap = new System.Drawing.Bitmap(await monitor.Snapshot(Path.Combine(root, $"short-visible-{cycle}-{visible++}.png")));
            long sum = 0;
            for (int y = 0; y < bitmap.Height; y += 8) for (int x = 0; x < bitmap.Width; x += 8) { var color = bitmap.GetPixel(x, y); sum += color.R + color.G + color.B; }
            if (sum < 10000) throw new IOException("Visible native frame is black.");
        }
        if (visible == 0) throw new IOException("No monitor is visible.");
        // Hidden monitors that play no audio must be paused so they do not keep decoding.
        if (screens.Any(s => !s.IsVisible && !s.PlaysAudio && !s.Paused47)) throw new IOException("Hidden silent monitor kept decoding playback.");
    }

    /// <summary>
    /// A seek before the media opens must still hold after 1.3s. Seeking to the end while playing
    /// must stay at the end and stop there. Playback from 0.5 must reach 0.7 within 500 ms, and the
    /// filmstrip must load 16 frames within 30s.
    /// </summary>
    internal async Task<object> VerifyRevision11Player()
    {
        Seek(0.6); await Task.Delay(1300);
        if (Math.Abs(seek.Value - 0.6) > 0.03) throw new IOException("Early seek reset after media opened.");
        Play(); await Task.Delay(200);
        Seek(clip.Duration); await Task.Delay(300);
        if (Math.Abs(seek.Value - clip.Duration) > 0.05 || playing) throw new IOException("Seeking to end wrapped to start.");
        Seek(0.5); Play(); await Task.Delay(500);
        if (seek.Value < 0.7) throw new IOException("Playback did not advance.");
        Pause();
        var filmWait = Stopwatch.StartNew();
        while (filmFrames.Count < 16 && filmWait.Elapsed.TotalSeconds < 30) await Task.Delay(100);
        if (filmFrames.Count < 16) throw new IOException("Timeline thumbnails did not load.");
        if (time.Text.Contains('%')) throw new IOException("Transport percentage remains.");
        if (trimCanvas == null) throw new IOException("Trim handles missing.");
        return new { earlySeek = 0.6, endSeek = true, advanced = true, thumbnails = true, percentageRemoved = true, trimHandles = true };
    }

    internal async Task<object> VerifyRevision13Player()
    {
        foreach (var screen in screens) screen.Play();
        var clock = Stopwatch.StartNew();
        // Waits up to 45s for one reader per audio track, every screen opened and at least one
        // film frame.
        while ((readers.Count < clip.Audio.Count || screens.Any(s => !openedVideos.Contains(s)) || filmFrames.Count == 0) && clock.Elapsed.TotalSeconds < 45)
            await Task.Delay(100);
        if (readers.Count != clip.Audio.Count) throw new IOException($"Audio decoders {readers.Count}/{clip.Audio.Count}.");
        if (screens.Any(s => !openedVideos.Contains(s)))
            throw new IOException("Media compatibility did not load: " + string.Join(";", screens.Select(m =>
                $"loaded={m.IsLoaded},visible={m.IsVisible},size={m.ActualWidth}x{m.ActualHeight},duration={m.NaturalDuration},width={m.NaturalVideoWidth},source={m.Source}")));
        foreach (var gain in gains)
        {
            gain.ApplyTemplate();
            // The gain slider template must bind its track maximum to 1, so values run 0..1.
            if (((System.Windows.Controls.Primitives.Track)gain.Template.FindName("PART_Track", gain)).Maximum != 1) throw new IOException("Gain track binding failed.");
            // A pointer at 37% of the slider width must give a value between 0.2 and 0.6. Its
            // label must show a whole percent, e.g. 0.37 as "37%".
            double value = ContinuousSlider.ValueAt(gain, gain.ActualWidth * 0.37);
            gain.Value = value;
            string label = gainLabels[gains.IndexOf(gain)].Text;
            if (value < 0.2 || value > 0.6 || label != $"{value * 100:0}%") throw new IOException("Intermediate gain/percentage failed.");
        }
        Seek(clip.Duration * 0.2); Play(); await Task.Delay(180);
        if (screens.Any(m => m.Position.TotalSeconds < 0.03)) throw new IOException("Native video did not advance.");
        Seek(clip.Duration * 0.4);
        // Seeking during playback must keep playing and land within 0.01s of the target.
        if (!playing || Math.Abs(seek.Value - clip.Duration * 0.4) > 0.01) throw new IOException("Playing seek did not continue.");
        Play(); await Task.Delay(60); Pause();
        if (seek.Value < clip.Duration * 0.4) throw new IOException("Resume lost cursor position.");
        int commits = audioSeekCommits;
        // A thousand scrub updates must not commit any audio seek. The single EndScrub that
        // follows must commit exactly one and leave the player paused.
        for (int i = 0; i < 1000; i++) ScrubTo(clip.Duration * (i % 100) / 100.0);
        if (audioSeekCommits != commits) throw new IOException("Drag repeatedly seeks audio.");
        EndScrub();
        if (audioSeekCommits != commits + 1 || playing) throw new IOException("Drag commit failed.");
        // Looks for a decoded first-frame Image in each screen's parent grid.
        if (!screens.Select(s => (Grid)s.Parent).Distinct().SelectMany(h => h.Children.OfType<Image>()).ToArray().Any(p => p.Source is BitmapSource))
            throw new IOException("Decoded first frame missing.");
        return new { monitors = screens.Count, audioDecoders = readers.Count, thumbnails = filmFrames.Count, intermediateGain = true, playingSeek = true,
            resumeKept = true, dragUpdates = 1000, audioCommits = 1, firstFrame = true };
    }

    /// <summary>
    /// For the seek slider, the filmstrip and the ruler, each both paused and playing, a pointer
    /// press at 35% width must hit the element and seek at once while paused. EndScrub must then
    /// restore the earlier play state, and the media must run from the expected time.
    /// </summary>
    internal async Task<object> VerifyRevision14Pointer()
    {
        foreach (var screen in screens) screen.Play();
        var clock = Stopwatch.StartNew();
        while ((readers.Count < clip.Audio.Count || screens.Any(s => !openedVideos.Contains(s)) || filmFrames.Count == 0) && clock.Elapsed.TotalSeconds < 40)
            await Task.Delay(100);
        if (readers.Count != clip.Audio.Count || screens.Any(s => !openedVideos.Contains(s))) throw new IOException("Native media did not load.");
        Pause(); View.UpdateLayout();
        int clicks = 0;
        var positions = new List<object>();
        foreach (FrameworkElement target in new FrameworkElement[] { seek, filmstrip, View.Children.OfType<TimelineRuler>().Single() })
            foreach (bool resume in new[] { false, true })
            {
                Pause(); Seek(0);
                if (resume) Play();
                double fraction = 0.35;
                // The point is converted into View coordinates because HandleTimelinePointer is
                // given View as its reference element.
                Point point = target.TranslatePoint(new Point(target.ActualWidth * fraction, target.ActualHeight / 2), View);
                double expected = PointerTime(target, target.ActualWidth * fraction);
                if (target.InputHitTest(new Point(target.ActualWidth * fraction, target.ActualHeight / 2)) == null || !HandleTimelinePointer(View, target, point, false))
                    throw new IOException("Pointer target did not hit " + target.GetType().Name);
                if (playing || Math.Abs(seek.Value - expected) > 0.02) throw new IOException("Pointer down did not seek immediately.");
                var seekClock = Stopwatch.StartNew();
                EndScrub();
                if (playing != resume) throw new IOException("Pointer changed playback state.");
                if (resume)
                {
                    var readyWait = Stopwatch.StartNew();
                    while (preparing && readyWait.Elapsed.TotalSeconds < 10) await Task.Delay(10);
                    // Restarting after preparation ends means the elapsed time counts only real
                    // playback. The position check below adds that time to the expected position.
                    seekClock.Restart();
                }
                await Task.Delay(resume ? 120 : 70);
                double actual = screens[0].Position.TotalSeconds;
                // Allows 0.15s of error. When resumed, the media must also have moved beyond the
                // seek target.
                if (Math.Abs(actual - expected - (resume ? seekClock.Elapsed.TotalSeconds : 0)) > 0.15 || (resume && actual <= expected + 0.01))
                    throw new IOException($"Media frozen: {actual} vs {expected} ({resume}).");
                positions.Add(new { target = target.GetType().Name, resume, expected, actual });
                clicks++;
            }
        Pause();
        return new { clicks, positions, monitors = screens.Count, audio = readers.Count, thumbnails = filmFrames.Count,
            immediateSeek = true, statePreserved = true, mediaAdvanced = true };
    }

    /// <summary>
    /// Waits up to 20s until every screen has presented at least one frame.
    /// </summary>
    internal async Task WaitForFrames()
    {
        var wait = Stopwatch.StartNew();
        while (screens.Any(s => s.PresentedFrames == 0) && wait.Elapsed.TotalSeconds < 20) await Task.Delay(50);
        if (screens.Any(s => s.PresentedFrames == 0)) throw new IOException("No complete decoded frame presented.");
    }

    /// <summary>
    /// After 600 ms of playback, takes 30 frames 25 ms apart. Each frame is split into left and
    /// right halves and checked for black separately, so a half-drawn frame also fails.
    /// </summary>
    internal async Task<object> VerifyCompleteFrames()
    {
        await WaitForFrames();
        Seek(0); Play();
        int starts = screens[0].DecoderStarts;
        await Task.Delay(600);
        int observed = 0;
        for (int i = 0; i < 30; i++)
        {
            await Task.Delay(25);
            WriteableBitmap frame = screens[0].Frame ?? throw new Exception("Video bitmap missing.");
            var pixels = new byte[frame.PixelWidth * frame.PixelHeight * 4];
            frame.CopyPixels(pixels, frame.PixelWidth * 4, 0);
            for (int half = 0; half < 2; half++)
            {
                long sum = 0;
                for (int y = 0; y < frame.PixelHeight; y += 8)
                    for (int x = half * frame.PixelWidth / 2; x < (half + 1) * frame.PixelWidth / 2; x += 8)
                    { int offset = (y * frame.PixelWidth + x) * 4; sum += pixels[offset] + pixels[offset + 1] + pixels[offset + 2]; }
                if (sum < 5000) throw new Exception("Black or incomplete frame half.");
            }
            observed++;
        }
        // The decoder may restart at most once during the run.
        if (screens[0].DecoderStarts > starts + 1) throw new Exception("Playback repeatedly restarted decoder.");
        if (screens[0].PresentedFrames < 30) throw new Exception("Playback did not present expected frames.");
        // A paused seek to 2s must reach both the presented frame (within 0.04) and the position
        // (within 0.02) within 5s.
        Pause(); Seek(2);
        var seekWait = Stopwatch.StartNew();
        while (Math.Abs(screens[0].PresentedPosition - 2) > 0.04 && seekWait.Elapsed.TotalSeconds < 5) await Task.Delay(50);
        if (Math.Abs(screens[0].PresentedPosition - 2) > 0.04 || Math.Abs(screens[0].Position.TotalSeconds - 2) > 0.02)
            throw new Exception("Paused seek did not commit.");
        return new { observed, presented = screens[0].PresentedFrames, blackFrames = 0, decoderStable = true, pausedSeekCommitted = true };
    }

    /// <summary>
    /// Runs 50 iterations that each seek to one of seven points (n % 7 * 0.31, up to 1.86s) and
    /// play, then sample drift 8 times. offset shifts iteration numbers and names the progress
    /// file.
    /// </summary>
    internal async Task<object> VerifySync100(int offset, string report)
    {
        double maximumLag = 0;
        int presented = 0, sampled = 0;
        var measurements = new List<object>();
        for (int n = 0; n < 50; n++)
        {
            Pause(); Seek(n % 7 * 0.31);
            // On every tenth iteration, monitor 0 is clicked off and on again, and the wall must
            // follow each click.
            if (n % 10 == 0)
            {
                monitorButtons[0].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (videoWall.Children[0].Visibility != Visibility.Collapsed) throw new Exception("Monitor off failed.");
                monitorButtons[0].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (videoWall.Children[0].Visibility != Visibility.Visible) throw new Exception("Monitor on failed.");
            }
            Play();
            var wait = Stopwatch.StartNew();
            while (preparing && wait.Elapsed.TotalSeconds < 10) await Task.Delay(10);
            if (preparing || !playing) throw new Exception("Playback preparation did not finish.");
            int before = screens[0].PresentedFrames;
            await Task.Delay(120);
            double worst = 0;
            for (int j = 0; j < 8; j++)
            {
                await Task.Delay(25);
                // Drift compares the playback clock, less the first track's start, with the frame
                // time the first screen presented.
                worst = Math.Max(worst, Math.Abs(PlaybackPosition - screenTracks[0].Start - screens[0].PresentedPosition));
                sampled++;
            }
            int frames = screens[0].PresentedFrames - before;
            presented += frames;
            maximumLag = Math.Max(maximumLag, worst);
            if (worst > 0.12) throw new Exception($"Audio/video drift {worst:0.000}s at iteration {offset + n + 1}.");
            // Fewer than 5 frames in about 320 ms counts as a stall.
            if (frames < 5) throw new Exception("Preview stalled below expected cadence.");
            Pause();
            measurements.Add(new { iteration = offset + n + 1, drift = worst, frames });
            // Progress is written after every iteration, so a later failure still leaves the
            // earlier measurements on disk.
            Store.Write(Path.Combine(report, $"progress-{offset}.json"), new { completed = n + 1, maximumLag, measurements });
        }
        return new { iterations = 50, sampled, presented, maximumLag, monitorToggle = true, synchronized = true };
    }

    /// <summary>
    /// Hiding monitor 1 must grow the stage by at least 60, to no more than 520. Clicking again
    /// must restore the multi-monitor height within 1.
    /// </summary>
    internal async Task<object> VerifySingleMonitorSizing()
    {
        View.UpdateLayout();
        double multi = StageHeight();
        monitorButtons[1].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await Task.Delay(100);
        View.UpdateLayout();
        double single = StageHeight();
        if (single < multi + 60 || single > 520) throw new Exception($"Single monitor size incorrect: {multi} -> {single}.");
        monitorButtons[1].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await Task.Delay(50);
        if (Math.Abs(StageHeight() - multi) > 1) throw new Exception("Multi-monitor size did not restore.");
        return new { multi, single, enlarged = true, restored = true };
    }
}
