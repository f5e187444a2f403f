using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Lanraro;

public record Segment(string File, double Start, double End);

public class VideoCapture : IDisposable
{
    readonly Stopwatch clock;
    readonly SegmentLedger ledger;
    DesktopFrames? desktopFrames;
    bool duplicationInvalidated;
    public int EncodedWidth { get; private set; }
    public int EncodedHeight { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public string Name { get; }
    public string Folder { get; }
    public string CaptureMode { get; private set; } = "Desktop duplication";
    public string EffectiveEncoder { get; private set; } = "";
    public double Offset { get; private set; }
    public double FirstFrameStart { get; private set; }
    internal int Index { get; private set; }
    public bool HasRecentFrames => IsLive && Segments().LastOrDefault() is { } last
        && clock.Elapsed.TotalSeconds - last.End < 8;
    public Process? Process { get; private set; }
    public bool IsLive => Process is { HasExited: false };
    internal bool DuplicationInvalidated => CaptureMode == "Desktop duplication" && duplicationInvalidated;
    public string Error { get; private set; } = "";
    public VideoCapture(string name, string folder, Stopwatch clock)
    {
        Name = name; Folder = folder; this.clock = clock;
        Directory.CreateDirectory(folder); ledger = new(folder);
    }
    public List<Segment> Segments()
    {
        try { return ledger.Read().Select(Parse).Where(s => s != null).Cast<Segment>().ToList(); }
        catch (IOException) { return []; }
    }
    Segment? Parse(string line)
    {
        var s = Media.ParseSegmentLine(line, Folder, Offset);
        // Segments ending before the first real frame are dropped and the rest are clipped to
        // start no earlier than it.
        return s != null && s.End <= FirstFrameStart ? null
            : s != null ? s with { Start = Math.Max(s.Start, FirstFrameStart) } : s;
    }
    public async Task Start(int index, Rectangle bounds, string encoder, Preferences p,
        bool preferFallback = false, bool forceSoftware = false)
    {
        (Width, Height) = Dimensions(bounds.Width, bounds.Height, p.Resolution);
        Index = index;
        bool preferredHardware = encoder.EndsWith("_nvenc") || encoder.EndsWith("_qsv")
            || encoder.EndsWith("_amf");
        // A hardware encoder request overrides forceSoftware.
        if (preferredHardware) forceSoftware = false;
        var attempts = new List<(bool Duplication, string Encoder, bool Hardware)>();
        if (!forceSoftware)
            foreach (var duplication in preferFallback ? new[] { false } : CapturePaths(bounds.Width, bounds.Height))
            {
                if (duplication && GpuCapture.Available(encoder))
                    attempts.Add((true, encoder, true));
                attempts.Add((duplication, encoder, false));
            }
        string backup = p.Codec == "HEVC" ? "libx265" : "libx264";
        // The software backup is added even when forceSoftware is set, so the list is never empty;
        // it is skipped only when the requested encoder already is the backup.
        if (forceSoftware || encoder != backup) attempts.Add((false, backup, false));
        // Attempts run in order and each failed one is stopped and its files deleted before the
        // next; only failing the last attempt throws.
        foreach (var (duplication, attemptEncoder, hardware) in attempts)
        {
            EffectiveEncoder = attemptEncoder;
            CaptureMode = duplication ? "Desktop duplication"
                : attemptEncoder == encoder ? "GDI fallback" : "GDI software backup";
            var started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0
                - clock.Elapsed.TotalSeconds;
            string fps = Media.Num(p.Fps), startOffset = Media.Num(started),
                timing = $"setpts=if(eq(N\\,0)\\,st(0\\,time(0)-{startOffset}-T)\\,0)*0" +
                    $"+if(gt(abs(N/{fps}+ld(1)-(T+ld(0)))\\,0.05)\\,st(1\\,T+ld(0)-N/{fps})\\,0)*0" +
                    $"+(N/{fps}+ld(1))/TB";
            List<string> args =
            [
                "-y", "-hide_banner", "-loglevel", "warning", "-filter_threads", "2",
                // Preserve the capture clock across timing discontinuities.
                "-copyts",
            ];
            if (duplication)
            {
                args.AddRange(["-f", "lavfi", "-i",
                    DisplayCapture.Source(index, bounds, p.Fps, true)]);
                int captureHeight = Height, captureWidth = Width;
                args.AddRange(["-vf", attemptEncoder.EndsWith("_nvenc")
                    ? $"{timing},fps={p.Fps}" + (hardware ? ",scale_d3d11=format=nv12" : "")
                    : $"{timing},fps={p.Fps},hwdownload,format=bgra,scale={captureWidth}:{captureHeight},format=nv12"]);
            }
            else
            {
                int captureHeight = Height, captureWidth = Width;
                args.AddRange(["-f", "matroska", "-probesize", "32",
                    "-analyzeduration", "0", "-i", "pipe:0",
                    "-vf", $"scale={captureWidth}:{captureHeight},format=yuv420p"]);
            }
            // With NVENC on the duplication path, no scale filter runs, so the encoder sees the
            // full display size rather than the scaled Width and Height.
            EncodedWidth = duplication && attemptEncoder.EndsWith("_nvenc") ? bounds.Width : Width;
            EncodedHeight = duplication && attemptEncoder.EndsWith("_nvenc") ? bounds.Height : Height;
            var encoding = Media.Encoding(attemptEncoder, p.Quality, p.Fps, p.BitrateMbps,
                EncodedWidth, EncodedHeight).ToList();
            if (attemptEncoder.EndsWith("_nvenc"))
            {
                // Assumes Media.Encoding emits -preset and -tune for NVENC; IndexOf returning -1
                // would overwrite the first argument.
                encoding[encoding.IndexOf("-preset") + 1] = "p1";
                encoding[encoding.IndexOf("-tune") + 1] = "ull";
                encoding.AddRange(["-rc-lookahead", "0", "-zerolatency", "1", "-surfaces", "4"]);
            }
            args.AddRange(encoding);
            args.AddRange(["-fps_mode", "vfr", "-enc_time_base", "1/1000", "-an",
                "-force_key_frames", "expr:if(isnan(prev_forced_t),1,gte(t,prev_forced_t+1))",
                "-f", "segment", "-segment_time", "1", "-segment_format", "mpegts",
                 "-segment_list", Path.Combine(Folder, "segments.csv"),
                 "-segment_list_type", "csv", "-segment_list_size", "1024",
                 "-segment_list_flags", "+live",
                 "-reset_timestamps", "1", "-flush_packets", "1",
                 Path.Combine(Folder, "v%09d.ts")]);
            // Offset and FirstFrameStart are reset per attempt so a previous attempt's values
            // never filter the new ledger.
            Offset = 0;
            FirstFrameStart = Offset;
            duplicationInvalidated = false;
            UsesVideoProcessor = hardware;
            Process = Media.Start(args, hardware ? GpuCapture.Exe : null);
            if (!duplication)
                desktopFrames = new(Process.StandardInput.BaseStream, bounds, p.Fps, clock);
            // Copied so the handler keeps this attempt's value rather than the loop variable.
            var duplication_ = duplication;
            Process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                Error = e.Data;
                if (duplication_ && DisplayCapture.Invalidated(e.Data))
                    duplicationInvalidated = true;
                Store.Log($"{Name}: {e.Data}");
            };
            Process.BeginErrorReadLine();
            Process.BeginOutputReadLine();
            // Setting priority can throw if the process has already exited; that is ignored.
            try { Process.PriorityClass = (duplication && preferredHardware) ? ProcessPriorityClass.AboveNormal
                : ProcessPriorityClass.BelowNormal; } catch { }
            var attemptClock = Stopwatch.StartNew();
            // An attempt succeeds once the first segment appears within 8 seconds.
            while (attemptClock.Elapsed.TotalSeconds < 8 && !Process.HasExited)
            {
                if (Segments().FirstOrDefault() is Segment first)
                {
                    double offset = Offset;
                    // The first segment's start is derived from its end minus its real media
                    // duration, e.g. end 12.4 with 1.0 s duration gives 11.4.
                    FirstFrameStart = Math.Max(offset,
                        first.End - await Media.Duration(first.File));
                    Store.Log($"{Name}: {CaptureMode}, {attemptEncoder}, {EncodedWidth}x{EncodedHeight} {p.Fps} FPS, " +
                        (hardware ? "D3D11 video processor" : "original conversion"));
                    return;
                }
                await Task.Delay(40);
            }
            await Stop(); ledger.Reset();
            foreach (var file in Directory.EnumerateFiles(Folder))
                for (int i = 0; i < 10; i++)
                    try { File.Delete(file); break; }
                    catch (IOException) when (i < 9) { await Task.Delay(100); }
            if ((duplication, attemptEncoder, hardware) == attempts[^1])
                throw new IOException($"{Name} could not start capture. {Error}");
        }
    }
    internal static bool[] CapturePaths(int width, int height) =>
        height > width ? [false] : [true, false];
    public bool UsesVideoProcessor { get; private set; }
    public static (int Width, int Height) Dimensions(int width, int height, int resolution)
    {
        // Scales down to fit within resolution lines and a 16:9 width, never up; e.g. 2560x1440 at
        // 1080 gives factor 0.75 and 1920x1080. Sizes are rounded down to even, minimum 2.
        double factor = resolution == 0 ? 1
            : Math.Min(1, Math.Min(resolution / (double)height, resolution * 16 / 9d / width));
        return (Math.Max(2, (int)(width * factor) / 2 * 2),
            Math.Max(2, (int)(height * factor) / 2 * 2));
    }
    public async Task Stop()
    {
        if (Process == null) return;
        try
        {
            // GDI capture ends by closing the frame pipe; duplication capture is asked to quit
            // with "q". Any failure or 5 s timeout falls through to killing the process tree.
            if (!Process.HasExited)
            {
                if (desktopFrames != null)
                {
                    await desktopFrames.Stop().ConfigureAwait(false);
                    // Close the pipe promptly; a wedged stream still falls through to the kill path.
                    await Task.Run(() => Process.StandardInput.Close())
                        .WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
                else
                {
                    await Process.StandardInput.WriteLineAsync("q");
                    await Process.StandardInput.FlushAsync();
                }
                using var wait = new CancellationTokenSource(5000);
                await Process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            try { Process.Kill(entireProcessTree: true); await Process.WaitForExitAsync().ConfigureAwait(false); }
            catch { }
        }
        Process.Dispose(); Process = null;
        desktopFrames?.Dispose(); desktopFrames = null;
    }
    public void Dispose() => Stop().GetAwaiter().GetResult();
}
