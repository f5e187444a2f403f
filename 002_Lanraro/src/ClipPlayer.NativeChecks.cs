using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
    internal async Task VerifySourceColors45(string root)
    {
        Pause();
        Seek(0);
        await Task.WhenAll(screens.Select(s => s.Prepared)).WaitAsync(TimeSpan.FromSeconds(10));
        // A short settle after preparation lets the paused frame be painted before it is read.
        await Task.Delay(350);
        Directory.CreateDirectory(root);
        var results = new List<object>();
        for (int n = 0; n < screens.Count; n++)
        {
            var screen = screens[n];
            WriteableBitmap frame = screen.Frame ?? throw new IOException("Missing video frame");
            string path = Path.Combine(root, $"reference-{n}.png");
            // The reference frame is extracted at the position actually presented, not at the
            // requested seek target, so both images show the same frame.
            await Media.Run(["-y", "-v", "error", "-ss", Media.Num(screen.PresentedPosition), "-i", Path.Combine(clip.Folder, screenTracks[n].File), "-frames:v", "1", path]);
            var reference = new FormatConvertedBitmap(new BitmapImage(new Uri(path)), PixelFormats.Bgr32, null, 0);
            if (reference.PixelWidth != frame.PixelWidth || reference.PixelHeight != frame.PixelHeight)
                throw new IOException("Playback downsizes the original video.");
            var playerBytes = new byte[frame.PixelWidth * frame.PixelHeight * 4];
            var referenceBytes = new byte[playerBytes.Length];
            frame.CopyPixels(playerBytes, frame.PixelWidth * 4, 0);
            reference.CopyPixels(referenceBytes, frame.PixelWidth * 4, 0);
            double brightness = 0, color = 0;
            int count = 0;
            // Samples one pixel per 16x16 block, starting at its center, across the three color
            // channels; a 1920x1080 frame gives 120x67 points and 24120 channel values.
            for (int y = 8; y < frame.PixelHeight; y += 16)
                for (int x = 8; x < frame.PixelWidth; x += 16)
                    for (int c = 0; c < 3; c++)
                    {
                        int i = (y * frame.PixelWidth + x) * 4 + c;
                        // The signed sum shows an overall brightness shift, while the absolute sum
                        // below catches color errors that cancel out in the signed sum.
                        brightness += playerBytes[i] - referenceBytes[i];
                        color += Math.Abs(playerBytes[i] - referenceBytes[i]);
                        count++;
                    }
            // count is never zero here, because the loops start at 8 and any frame taller and
            // wider than 8 pixels yields at least one sample.
            brightness /= count;
            color /= count;
            var captured = new PngBitmapEncoder();
            captured.Frames.Add(BitmapFrame.Create(frame));
            using (var stream = File.Create(Path.Combine(root, $"player-{n}.png"))) captured.Save(stream);
            results.Add(new { monitor = n + 1, frame.PixelWidth, frame.PixelHeight, brightness, color });
            // Results so far are written before the threshold check, so a failing monitor still
            // leaves its numbers and those of earlier monitors on disk.
            Store.Write(Path.Combine(root, "partial.json"), new { pts = screen.PresentedPosition, results });
            if (Math.Abs(brightness) > 2 || color > 6)
                throw new IOException($"Monitor {n + 1} playback differs from source: brightness={brightness}, color={color}.");
        }
        Store.Write(Path.Combine(root, "colors.json"), new { ok = true, results });
    }

    internal static async Task NativeElementClick62(FrameworkElement button)
    {
        var point = button.PointToScreen(new Point(button.ActualWidth / 2, button.ActualHeight / 2));
        SetCursor62((int)point.X, (int)point.Y);
        await Task.Delay(30);
        // The calls are spaced with delays, so the press, release and cursor move each arrive as
        // separate inputs rather than coalescing.
        Mouse62(2, 0, 0, 0, nuint.Zero);
        await Task.Delay(25);
        Mouse62(4, 0, 0, 0, nuint.Zero);
        await Task.Delay(60);
    }

    private static void NativeKey62(byte key)
    {
        KeyEvent62(key, 0, 0, nuint.Zero);
        // The second call repeats the same key with flag 2, which is the key-up that follows the
        // press.
        KeyEvent62(key, 0, 2, nuint.Zero);
    }

    private static async Task NativeSliderDrag62(Slider slider, double first, double last)
    {
        var start = slider.PointToScreen(new Point(slider.ActualWidth * first, slider.ActualHeight / 2));
        var end = slider.PointToScreen(new Point(slider.ActualWidth * last, slider.ActualHeight / 2));
        SetCursor62((int)start.X, (int)start.Y);
        await Task.Delay(50);
        Mouse62(2, 0, 0, 0, nuint.Zero);
        await Task.Delay(50);
        SetCursor62((int)end.X, (int)end.Y);
        await Task.Delay(60);
        Mouse62(4, 0, 0, 0, nuint.Zero);
        await Task.Delay(100);
    }

    private double VerifyTransparentPixels62(string root, string mode, string nativeShot)
    {
        if (fullscreenChrome62 is null) throw new IOException("Transparent fullscreen toolbar window is missing.");
        var bounds = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(fullscreenWindow!).Handle).Bounds;
        var dpi = VisualTreeHelper.GetDpi(fullscreenWindow!);
        int toolHeight = (int)Math.Round(100 * dpi.DpiScaleY);
        using var chromeShot = new System.Drawing.Bitmap(bounds.Width, toolHeight);
        using (var graphics = System.Drawing.Graphics.FromImage(chromeShot))
        {
            var source = ScreenDc62(nint.Zero);
            var destination = graphics.GetHdc();
            try
            {
                // Copies the bottom toolbar strip from the composed desktop rather than rendering
                // the window, so the result includes whatever shows through the transparent area.
                if (!CopyScreen62(destination, 0, 0, bounds.Width, toolHeight, source, bounds.Left, bounds.Bottom - toolHeight, 0x40CC0020)) throw new IOException("Cannot capture the composed fullscreen toolbar.");
            }
            finally
            {
                graphics.ReleaseHdc(destination);
                ReleaseScreenDc62(nint.Zero, source);
            }
        }
        chromeShot.Save(Path.Combine(root, $"composed-fullscreen-{mode}.png"), System.Drawing.Imaging.ImageFormat.Png);
        using var nativeBitmap = new System.Drawing.Bitmap(nativeShot);
        var screen = screens[0];
        var start = screen.PointToScreen(new Point());
        var end = screen.PointToScreen(new Point(screen.ActualWidth, screen.ActualHeight));
        var observed = new List<double>();
        int colored = 0;
        foreach (double fraction in new[] { .37, .47, .57, .67 })
        {
            // The probe row sits 64 scaled pixels into the 100-pixel toolbar strip; x samples at
            // four fractions across the monitor width, e.g. at 1920 wide and 1.5 scale, x = Left +
            // 710 and y = Bottom - 150 + 96.
            int x = bounds.Left + (int)(bounds.Width * fraction), y = bounds.Bottom - toolHeight + (int)(64 * dpi.DpiScaleY);
            if (x < start.X || x >= end.X || y < start.Y || y >= end.Y) continue;
            // Maps the screen point into the native screenshot proportionally, so a snapshot taken
            // at a different resolution than the on-screen element still lines up; the clamp keeps
            // rounding at the right or bottom edge inside the bitmap.
            int nx = Math.Clamp((int)((x - start.X) / (end.X - start.X) * nativeBitmap.Width), 0, nativeBitmap.Width - 1), ny = Math.Clamp((int)((y - start.Y) / (end.Y - start.Y) * nativeBitmap.Height), 0, nativeBitmap.Height - 1);
            var a = nativeBitmap.GetPixel(nx, ny);
            var b = chromeShot.GetPixel(x - bounds.Left, y - (bounds.Bottom - toolHeight));
            // A sample only counts as colored when its channel sum exceeds 60, so a mostly black
            // native frame cannot pass by matching a black toolbar area.
            if (a.R + a.G + a.B > 60) colored++;
            observed.Add((Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B)) / 3.0);
        }
        // With no sample inside the first screen, the difference becomes 255, which always fails
        // the check below.
        double difference = observed.Count == 0 ? 255 : observed.Average();
        Store.Write(Path.Combine(root, $"transparent-pixels-{mode}.json"), new { difference, observed, colored, fullscreenWindows = fullscreenWindow!.OwnedWindows.Count });
        // At least two colored samples and a mean channel difference of 8 or less are both
        // required.
        if (colored < 2 || difference > 8) throw new IOException($"Fullscreen toolbar obscures the native video behind its transparent area: {difference}");
        return difference;
    }

    private async Task<object> VerifySoftwareWake62(string root)
    {
        var video = new SoftwareVideo(Path.Combine(clip.Folder, clip.Videos[0].File), null, directSurface: false) { Width = 320, Height = 180 };
        View.Children.Add(video);
        try
        {
            await video.Prepared.WaitAsync(TimeSpan.FromSeconds(10));
            var initialSettle = Stopwatch.StartNew();
            while (video.RenderingActive62 && initialSettle.Elapsed.TotalSeconds < 3) await Task.Delay(20);
            Store.Write(Path.Combine(root, "software-initial.json"), video.DiagnosticState62);
            if (video.Source is null || video.PresentedFrames == 0 || video.RenderingActive62) throw new IOException("Software fallback did not paint its initial paused frame and settle.");
            int frames = video.PresentedFrames;
            // A seek target of at most 1.5 s and at most a third of the clip keeps short clips in
            // range; a 3 s clip seeks to 1 s.
            double target = Math.Min(1.5, clip.Duration / 3);
            video.Position = TimeSpan.FromSeconds(target);
            var seekClock = Stopwatch.StartNew();
            try
            {
                await video.Prepared.WaitAsync(TimeSpan.FromSeconds(8));
                while (video.RenderingActive62 && seekClock.Elapsed.TotalSeconds < 3) await Task.Delay(20);
            }
            finally
            {
                // The seek state is saved in finally, so it exists even when the wait times out.
                Store.Write(Path.Combine(root, "software-seek.json"), new { elapsedMilliseconds = seekClock.Elapsed.TotalMilliseconds, state = video.DiagnosticState62 });
            }
            // The seek must paint at least one new frame within 50 ms of the target and then go
            // idle again; a paused decoder that stays asleep fails this check.
            if (video.PresentedFrames <= frames || Math.Abs(video.PresentedPosition - target) > .05 || video.RenderingActive62) throw new IOException("Software fallback did not wake for a paused seek and settle again.");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)video.Source));
            using (var stream = File.Create(Path.Combine(root, "software-paused-seek.png"))) encoder.Save(stream);
            return new { initialSource = true, repeatedSeekFrame = true, settled = true, target, observed = video.PresentedPosition };
        }
        finally
        {
            video.Dispose();
            View.Children.Remove(video);
            var cleanup = Stopwatch.StartNew();
            while (SoftwareVideo.PendingCleanup > 0 && cleanup.Elapsed.TotalSeconds < 8) await Task.Delay(20);
            if (SoftwareVideo.PendingCleanup != 0 || video.Source is not null) throw new IOException("Native decoder or owned bitmap references remained after disposal.");
        }
    }

    internal async Task<object> VerifyNativeRenderer(double seconds, string folder)
    {
        Pause();
        Seek(10);
        Play();
        var startup = Stopwatch.StartNew();
        while (preparing && startup.Elapsed.TotalSeconds < 10) await Task.Delay(10);
        if (preparing) throw new IOException("Native playback did not start.");
        // Counters are read after a 300 ms delay, so drops during startup are not counted against
        // the run.
        await Task.Delay(300);
        int first = screens[0].PresentedFrames;
        int drop = screens[0].NativeDroppedFrames;
        int decodeDrop = screens[0].NativeDecoderDrops;
        double maxAv = 0;
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            await Task.Delay(20);
            maxAv = Math.Max(maxAv, Math.Abs(screens[0].NativeAvSync));
        }
        int dropped = screens[0].NativeDroppedFrames - drop;
        int decoderDropped = screens[0].NativeDecoderDrops - decodeDrop;
        // Allows at most 2 output drops, no decoder drops and a worst A/V offset of 80 ms during
        // the measured window.
        if (dropped > 2 || decoderDropped > 0 || maxAv > .08) throw new IOException($"Native renderer: VO drops={dropped}, decoder drops={decoderDropped}, A/V={maxAv}");
        Pause();
        string shot = await screens[0].Snapshot(Path.Combine(folder, "native-video.png"));
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file at once, so the snapshot file is not held open afterward.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(shot);
        bmp.EndInit();
        var native = new FormatConvertedBitmap(bmp, PixelFormats.Bgr32, null, 0);
        var corner = new byte[native.PixelWidth * 4];
        for (int part = 0; part < 2; part++)
        {
            // Checks one full row at a quarter and one at three quarters of the height, so a
            // single black top or bottom half fails; a row summing under 10000 counts as black.
            native.CopyPixels(new Int32Rect(0, native.PixelHeight * (part == 0 ? 1 : 3) / 4, native.PixelWidth, 1), corner, corner.Length, 0);
            long brightness = 0;
            for (int i = 0; i < corner.Length; i += 4) brightness += corner[i] + corner[i + 1] + corner[i + 2];
            if (brightness < 10000) throw new IOException("Native GPU output has a black half.");
        }
        ToggleFullscreen();
        await Task.Delay(250);
        ToggleFullscreen();
        await Task.Delay(250);
        Seek(40);
        Play();
        await Task.Delay(400);
        // After a fullscreen round trip and a seek to 40 s, playback must be running again within
        // 400 ms.
        if (preparing || !playing) throw new IOException("Native surface did not survive fullscreen.");
        Pause();
        return new { seconds = watch.Elapsed.TotalSeconds, maxAv, dropped, decoderDropped, presented = screens[0].PresentedFrames - first, nativeVideo = true, nativeFullscreen = true, note = "GPU renderer drop counters and native audio/video sync, native window screenshot; position notifications are not a physical display FPS measurement." };
    }

    internal async Task<object> ProbeClock()
    {
        Pause();
        Seek(0);
        Play();
        var wait = Stopwatch.StartNew();
        while (preparing && wait.Elapsed.TotalSeconds < 20) await Task.Delay(10);
        var rows = new List<object>();
        // Samples 80 rows at about 25 ms intervals, roughly two seconds of clock, audio and
        // per-screen state.
        for (int i = 0; i < 80; i++)
        {
            await Task.Delay(25);
            rows.Add(new
            {
                now = wait.Elapsed.TotalSeconds,
                clock = PlaybackPosition,
                audio = output?.GetPosition(),
                origin = audioOrigin,
                preparing,
                playing,
                screens = screens.Select((s, n) => new
                {
                    screenTracks[n].Start,
                    s.PresentedPosition,
                    s.PresentedFrames,
                    Visibility = s.Visibility.ToString(),
                    s.DecoderStarts
                }).ToArray()
            });
        }
        Pause();
        return new { rows };
    }

#if LEFT_OUT // a second copy of View and ExportTools; ClipPlayer.Constructor.cs declares the one built
    public StackPanel View { get; }

    public WrapPanel ExportTools { get; }

#endif
    public event Action<Clip>? CutSaved;

    public event Action<string>? Notice;

    private void DeletePreview()
    {
        // Removing the preview is best effort; a locked or denied folder is left in place.
        try
        {
            if (Directory.Exists(previewFolder)) Directory.Delete(previewFolder, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
