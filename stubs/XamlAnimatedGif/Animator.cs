// Stand-in for XamlAnimatedGif's Animator (the package is not served on NuGet): only the members Lanraro uses, with
// the counters and clock settings of the patched build it was written against. It decodes the GIF with WPF's own
// GifBitmapDecoder, composes each frame onto one Bgra32 canvas (frame offsets, transparency, disposal), passes the
// canvas through PixelFilter and shows it on the Image as a WriteableBitmap, on the GIF's own frame delays.
// Frames are decoded from the file bytes as they are due; CacheFramesInMemory keeps each composed canvas instead.
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace XamlAnimatedGif;

public sealed class Animator : IDisposable
{
    /// <summary>How often playing animators look for a due frame.</summary>
    public static TimeSpan PresentInterval70 = TimeSpan.FromMilliseconds(1000.0 / 60);
    /// <summary>True: one timer serves every playing animator; false: each runs its own timer.</summary>
    public static bool SharedPresentTick70 = true;
    public static int Created70, Disposed70;
    static readonly List<Animator> playing = [];
    static DispatcherTimer? sharedTimer;

    readonly Image image;
    readonly GifBitmapDecoder decoder;
    readonly (int X, int Y, int Width, int Height, TimeSpan Delay, int Disposal)[] frames;
    readonly byte[]?[]? cache;
    readonly RepeatBehavior repeat;
    readonly TimeSpan loop;
    readonly int width, height;
    readonly byte[] canvas, previous, filtered;
    readonly WriteableBitmap bitmap;
    readonly Stopwatch clock = new();
    DispatcherTimer? ownTimer;
    Action<byte[], int, byte[], int, int>? filter;
    TimeSpan frameEnd;
    int index, loops;
    bool shared, finished, disposed;

    public bool IsPaused => !clock.IsRunning;
    public bool HasPresentedFrame => PresentedFrames63 > 0;
    public long ComposedFrames63 { get; private set; }
    public long PresentedFrames63 { get; private set; }
    /// <summary>Frames composed but never shown because a later one was already due.</summary>
    public long SkippedPresentations63 { get; private set; }
    /// <summary>Gets (source, offset, target, offset, pixel count) over Bgra32 pixels; a new filter redraws the frame.</summary>
    public Action<byte[], int, byte[], int, int>? PixelFilter { get => filter; set { filter = value; Present(); } }

    Animator(Image image, Stream gif)
    {
        this.image = image;
        decoder = new GifBitmapDecoder(gif, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
        frames = decoder.Frames.Select(frame => (Meta: frame.Metadata as BitmapMetadata, frame.PixelWidth, frame.PixelHeight)).Select(f => (Query(f.Meta, "/imgdesc/Left"),
            Query(f.Meta, "/imgdesc/Top"), f.PixelWidth, f.PixelHeight, Delay(f.Meta), Query(f.Meta, "/grctlext/Disposal"))).ToArray();
        loop = frames.Aggregate(TimeSpan.Zero, (sum, frame) => sum + frame.Delay);
        // The logical screen holds every frame; without it the first frame's size stands in.
        BitmapMetadata? screen = null; try { screen = decoder.Metadata; } catch (NotSupportedException) { }
        width = Math.Max(1, Query(screen, "/logscrdesc/Width") is > 0 and var w ? w : frames[0].Width);
        height = Math.Max(1, Query(screen, "/logscrdesc/Height") is > 0 and var h ? h : frames[0].Height);
        canvas = new byte[width * height * 4]; previous = new byte[canvas.Length]; filtered = new byte[canvas.Length];
        cache = (bool)image.GetValue(AnimationBehavior.CacheFramesInMemoryProperty) ? new byte[frames.Length][] : null;
        repeat = (RepeatBehavior)image.GetValue(AnimationBehavior.RepeatBehaviorProperty);
        bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        Created70++;
        Show(0); frameEnd = frames[0].Delay; Present();
        image.Source = bitmap;
    }

    /// <summary>Delays are in hundredths of a second; below 2 they count as 10, as browsers do.</summary>
    static TimeSpan Delay(BitmapMetadata? meta) => TimeSpan.FromMilliseconds(Query(meta, "/grctlext/Delay") is var d && d >= 2 ? d * 10 : 100);

    static int Query(BitmapMetadata? meta, string query)
    {
        try { return meta?.GetQuery(query) is { } value ? Convert.ToInt32(value) : 0; } catch (Exception) { return 0; }
    }

    /// <summary>Ends the animator the image had and, for a new SourceUri, reads the file and starts another.</summary>
    internal static async void Start(Image image)
    {
        AnimationBehavior.GetAnimator(image)?.Dispose();
        if (AnimationBehavior.GetSourceUri(image) is not { } uri) return;
        try
        {
            var bytes = await Task.Run(() => File.ReadAllBytes(uri.LocalPath));
            // The source may have changed while the file was read; a later Start handles the new one.
            if (AnimationBehavior.GetSourceUri(image) != uri) return;
            AnimationBehavior.GetAnimator(image)?.Dispose();
            var animator = new Animator(image, new MemoryStream(bytes));
            AnimationBehavior.SetAnimator(image, animator);
            image.RaiseEvent(new RoutedEventArgs(AnimationBehavior.LoadedEvent, image));
            if ((bool)image.GetValue(AnimationBehavior.AutoStartProperty) && !animator.disposed) animator.Play();
        }
        catch (Exception exception) { image.RaiseEvent(new AnimationErrorEventArgs(image, exception)); }
    }

    public void Play()
    {
        if (disposed || finished || clock.IsRunning) return;
        clock.Start(); Subscribe();
    }

    public void Pause()
    {
        clock.Stop(); Unsubscribe();
    }

    public void Dispose()
    {
        if (disposed) return;
        Pause(); disposed = true; Disposed70++;
        if (AnimationBehavior.GetAnimator(image) == this) AnimationBehavior.SetAnimator(image, null);
        if (image.Source == bitmap) image.ClearValue(Image.SourceProperty);
    }

    void Subscribe()
    {
        shared = SharedPresentTick70;
        if (shared) { playing.Add(this); sharedTimer ??= Timer(image.Dispatcher, (_, _) => { sharedTimer!.Interval = PresentInterval70; foreach (var animator in playing.ToArray()) animator.Beat(); }); sharedTimer.Start(); }
        else { ownTimer ??= Timer(image.Dispatcher, (_, _) => { ownTimer!.Interval = PresentInterval70; Beat(); }); ownTimer.Start(); }
    }

    void Unsubscribe()
    {
        if (playing.Remove(this) && playing.Count == 0) sharedTimer?.Stop();
        ownTimer?.Stop();
    }

    static DispatcherTimer Timer(Dispatcher dispatcher, EventHandler tick)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Render, dispatcher) { Interval = PresentInterval70 };
        timer.Tick += tick; return timer;
    }

    /// <summary>Moves to the other kind of timer when SharedPresentTick70 changed, then shows the frame now due: the
    /// frames passed over on the way are composed (each builds on the last) but not shown.</summary>
    void Beat()
    {
        if (shared != SharedPresentTick70) { Unsubscribe(); Subscribe(); }
        // After a stall of more than a whole loop the clock is not caught up frame by frame.
        if (clock.Elapsed - frameEnd > loop) frameEnd = clock.Elapsed;
        int advanced = 0;
        while (!finished && clock.Elapsed >= frameEnd)
        {
            int next = index + 1;
            if (next == frames.Length)
            {
                // A counted repeat stops on the last frame; Forever (or none given) loops.
                if (repeat.HasCount && ++loops >= repeat.Count) { finished = true; Pause(); break; }
                next = 0;
            }
            Show(next); frameEnd += frames[next].Delay; advanced++;
        }
        if (advanced == 0) return;
        SkippedPresentations63 += advanced - 1; Present();
    }

    /// <summary>Makes the canvas hold frame i: from the cache, or composed on the one before it.</summary>
    void Show(int i)
    {
        index = i;
        if (cache?[i] is { } kept) { Buffer.BlockCopy(kept, 0, canvas, 0, canvas.Length); return; }
        // The previous frame's disposal first: 2 clears its rectangle, 3 puts back what lay under it.
        if (i == 0) Array.Clear(canvas);
        else if (frames[i - 1].Disposal == 2) Fill(frames[i - 1], null);
        else if (frames[i - 1].Disposal == 3) Buffer.BlockCopy(previous, 0, canvas, 0, canvas.Length);
        var frame = frames[i];
        if (frame.Disposal == 3) Buffer.BlockCopy(canvas, 0, previous, 0, canvas.Length);
        var pixels = new byte[frame.Width * frame.Height * 4];
        new FormatConvertedBitmap(decoder.Frames[i], PixelFormats.Bgra32, null, 0).CopyPixels(pixels, frame.Width * 4, 0);
        Fill(frame, pixels);
        ComposedFrames63++;
        if (cache != null) cache[i] = (byte[])canvas.Clone();
    }

    /// <summary>Draws a frame's opaque pixels onto the canvas (GIF transparency is all or nothing), or with no pixels
    /// clears its rectangle; parts outside the logical screen are dropped.</summary>
    void Fill((int X, int Y, int Width, int Height, TimeSpan Delay, int Disposal) frame, byte[]? pixels)
    {
        for (int y = Math.Max(0, -frame.Y); y < frame.Height && frame.Y + y < height; y++)
            for (int x = Math.Max(0, -frame.X); x < frame.Width && frame.X + x < width; x++)
            {
                int from = (y * frame.Width + x) * 4, to = ((frame.Y + y) * width + frame.X + x) * 4;
                if (pixels == null) Array.Clear(canvas, to, 4);
                else if (pixels[from + 3] != 0) Buffer.BlockCopy(pixels, from, canvas, to, 4);
            }
    }

    void Present()
    {
        if (disposed) return;
        if (filter != null) filter(canvas, 0, filtered, 0, width * height);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), filter != null ? filtered : canvas, width * 4, 0);
        PresentedFrames63++;
    }
}
