/*
 * Records one display as video and individual audio endpoints as audio, each into rolling
 * one-second segment files listed in a per-folder segments.csv. A Stopwatch shared by all tracks
 * puts their segment times on one timeline. VideoCapture runs an ffmpeg process and tries its
 * capture paths in order, keeping the first that lists a segment within 8 seconds. AudioCapture
 * writes WAV segments itself, padding or trimming against the clock. CaptureJournal and
 * JournalTrack hold the same names, folders, offsets and sizes so Recovery can rebuild an
 * interrupted recording.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
namespace Lanraro;

/// <summary>
/// A segment file with start and end seconds, as built by Media.ParseSegmentLine from a
/// segments.csv line and the track's Offset.
/// </summary>
public record Segment(string File, double Start, double End);

/// <summary>A buffer's session.json: what Recovery needs to rebuild an interrupted recording.</summary>
public class CaptureJournal
{
    public string ClipFolder { get; set; } = ""; public string Encoder { get; set; } = ""; public Preferences Settings { get; set; } = new(); public double? RecordingStart { get; set; }
    public List<JournalTrack> Videos { get; set; } = []; public List<JournalTrack> Audio { get; set; } = [];
}
/// <summary>
/// Mirrors a track's Name, Folder, Offset, size and FirstFrameStart.
/// </summary>
public record JournalTrack(string Name, string Folder, double Offset, int Width, int Height, double FirstFrameStart);

public class VideoCapture : IDisposable
{
    readonly Stopwatch clock;
    readonly SegmentLedger ledger;
    DesktopFrames58? desktopFrames;
    /// <summary>
    /// Written from the ffmpeg stderr handler on another thread and cleared at the start of each
    /// attempt.
    /// </summary>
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
    /// <summary>
    /// True while ffmpeg runs and the last listed segment ended less than 8 clock seconds ago, e.g.
    /// End 100.0 at clock 107.5 passes, at 108.0 it fails.
    /// </summary>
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
        // Lines that do not parse, or that end before the first frame, are dropped; a read that
        // throws IOException gives an empty list.
        try { return ledger.Read().Select(Parse).Where(s => s != null).Cast<Segment>().ToList(); }
        catch (IOException) { return []; }
    }
    /// <summary>
    /// Clips segments to FirstFrameStart: with 2.4, a segment 2.0–3.0 becomes 2.4–3.0 and one
    /// 1.5–2.4 is dropped.
    /// </summary>
    Segment? Parse(string line)
    {
        var s = Media.ParseSegmentLine(line, Folder, Offset);
        return s != null && s.End <= FirstFrameStart ? null
            : s != null ? s with { Start = Math.Max(s.Start, FirstFrameStart) } : s;
    }
    public async Task Start(int index, Rectangle bounds, string encoder, Preferences p,
        bool preferFallback = false, bool forceSoftware = false)
    {
        (Width, Height) = Dimensions(bounds.Width, bounds.Height, p.Resolution);
        Index = index;
        // A hardware encoder overrides forceSoftware.
        bool preferredHardware = encoder.EndsWith("_nvenc") || encoder.EndsWith("_qsv")
            || encoder.EndsWith("_amf");
        if (preferredHardware) forceSoftware = false;
        // Attempts in order; e.g. a 1920x1080 display with h264_nvenc, GpuCapture72 available and
        // codec H.264 gives (duplication, nvenc, hardware), (duplication, nvenc), (pipe, nvenc),
        // (pipe, libx264). Portrait displays get only the pipe attempts.
        var attempts = new List<(bool Duplication, string Encoder, bool Hardware)>();
        if (!forceSoftware)
            foreach (var duplication in preferFallback ? new[] { false } : CapturePaths(bounds.Width, bounds.Height))
            {
                if (duplication && GpuCapture72.Available(encoder))
                    attempts.Add((true, encoder, true));
                attempts.Add((duplication, encoder, false));
            }
        string backup = p.Codec == "HEVC" ? "libx265" : "libx264";
        // The software backup goes last, unless the chosen encoder already is the backup and
        // software is not forced.
        if (forceSoftware || encoder != backup) attempts.Add((false, backup, false));
        foreach (var (duplication, attemptEncoder, hardware) in attempts)
        {
            EffectiveEncoder = attemptEncoder;
            CaptureMode = duplication ? "Desktop duplication"
                : attemptEncoder == encoder ? "GDI fallback" : "GDI software backup";
            // Unix time in seconds at which the shared clock read zero.
            var started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0
                - clock.Elapsed.TotalSeconds;
            // On frame 0, register 0 stores the gap between input time T and clock time; frames
            // are stamped N/fps plus register 1. When that stamp drifts more than 50 ms from the
            // clock time, register 1 is reset so output snaps back.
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
                // With nvenc the frames stay on the GPU (optionally converted to nv12 by
                // scale_d3d11) and are not scaled; other encoders download them, scale to
                // Width×Height and convert.
                args.AddRange(["-vf", attemptEncoder.EndsWith("_nvenc")
                    ? $"{timing},fps={p.Fps}" + (hardware ? ",scale_d3d11=format=nv12" : "")
                    : $"{timing},fps={p.Fps},hwdownload,format=bgra,scale={captureWidth}:{captureHeight},format=nv12"]);
            }
            else
            {
                int captureHeight = Height, captureWidth = Width;
                // Pipe mode reads matroska from stdin, fed by desktopFrames; the tiny probe
                // settings let ffmpeg start without buffering input.
                args.AddRange(["-f", "matroska", "-probesize", "32",
                    "-analyzeduration", "0", "-i", "pipe:0",
                    "-vf", $"scale={captureWidth}:{captureHeight},format=yuv420p"]);
            }
            // nvenc duplication has no scale step, so it encodes at the display's native size.
            EncodedWidth = duplication && attemptEncoder.EndsWith("_nvenc") ? bounds.Width : Width;
            EncodedHeight = duplication && attemptEncoder.EndsWith("_nvenc") ? bounds.Height : Height;
            var encoding = Media.Encoding(attemptEncoder, p.Quality, p.Fps, p.BitrateMbps,
                EncodedWidth, EncodedHeight).ToList();
            if (attemptEncoder.EndsWith("_nvenc"))
            {
                // Replaces the values after -preset and -tune, which the list from Media.Encoding
                // must contain for nvenc.
                encoding[encoding.IndexOf("-preset") + 1] = "p1";
                encoding[encoding.IndexOf("-tune") + 1] = "ull";
                encoding.AddRange(["-rc-lookahead", "0", "-zerolatency", "1", "-surfaces", "4"]);
            }
            args.AddRange(encoding);
            // A key frame at least once a second lets each one-second MPEG-TS segment begin on
            // one; the live CSV list keeps the last 1024 entries.
            args.AddRange(["-fps_mode", "vfr", "-enc_time_base", "1/1000", "-an",
                "-force_key_frames", "expr:if(isnan(prev_forced_t),1,gte(t,prev_forced_t+1))",
                "-f", "segment", "-segment_time", "1", "-segment_format", "mpegts",
                 "-segment_list", Path.Combine(Folder, "segments.csv"),
                 "-segment_list_type", "csv", "-segment_list_size", "1024",
                 "-segment_list_flags", "+live",
                 "-reset_timestamps", "1", "-flush_packets", "1",
                 Path.Combine(Folder, "v%09d.ts")]);
            Offset = 0;
            FirstFrameStart = Offset;
            duplicationInvalidated = false;
            UsesVideoProcessor = hardware;
            // Hardware attempts run the GpuCapture72 executable.
            Process = Media.Start(args, hardware ? GpuCapture72.Exe : null);
            if (!duplication)
                desktopFrames = new(Process.StandardInput.BaseStream, bounds, p.Fps, clock);
            var duplication_ = duplication;
            // Keeps the last stderr line as Error, which the final failure message reports.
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
            // Above normal only for duplication with a hardware encoder; otherwise below normal. A
            // failure to set it is ignored.
            try { Process.PriorityClass = (duplication && preferredHardware) ? ProcessPriorityClass.AboveNormal
                : ProcessPriorityClass.BelowNormal; } catch { }
            var attemptClock = Stopwatch.StartNew();
            // Polls every 40 ms for up to 8 seconds for the first listed segment.
            while (attemptClock.Elapsed.TotalSeconds < 8 && !Process.HasExited)
            {
                if (Segments().FirstOrDefault() is Segment first)
                {
                    double offset = Offset;
                    // Estimates when the first frame landed: a first segment ending at 1.2 holding
                    // 0.9 s of media gives 0.3, never below Offset.
                    FirstFrameStart = Math.Max(offset,
                        first.End - await Media.Duration(first.File));
                    Store.Log($"{Name}: {CaptureMode}, {attemptEncoder}, {EncodedWidth}x{EncodedHeight} {p.Fps} FPS, " +
                        (hardware ? "D3D11 video processor" : "original conversion"));
                    return;
                }
                await Task.Delay(40);
            }
            // A failed attempt is stopped and its folder emptied, each delete retried up to 10
            // times 100 ms apart while the file stays locked; the tenth IOException propagates.
            await Stop(); ledger.Reset();
            foreach (var file in Directory.EnumerateFiles(Folder))
                for (int i = 0; i < 10; i++)
                    try { File.Delete(file); break; }
                    catch (IOException) when (i < 9) { await Task.Delay(100); }
            // Only the last attempt's failure throws; earlier ones fall through to the next
            // attempt.
            if ((duplication, attemptEncoder, hardware) == attempts[^1])
                throw new IOException($"{Name} could not start capture. {Error}");
        }
    }
    internal static bool[] CapturePaths(int width, int height) =>
        height > width ? [false] : [true, false];
    public bool UsesVideoProcessor { get; private set; }
    /// <summary>
    /// Resolution 0 keeps the size; otherwise shrinks so height ≤ resolution and width ≤
    /// resolution·16/9, never enlarging, then rounds down to even and at least 2. 2560x1440 at 1080
    /// gives 1920x1080; 1365x767 at 0 gives 1364x766.
    /// </summary>
    public static (int Width, int Height) Dimensions(int width, int height, int resolution)
    {
        double factor = resolution == 0 ? 1
            : Math.Min(1, Math.Min(resolution / (double)height, resolution * 16 / 9d / width));
        return (Math.Max(2, (int)(width * factor) / 2 * 2),
            Math.Max(2, (int)(height * factor) / 2 * 2));
    }
    /// <summary>
    /// Pipe mode stops the frame feeder and closes stdin within 2 seconds; otherwise ffmpeg gets
    /// "q". Any exception, including either timeout, kills the whole process tree. Start also calls
    /// this between attempts.
    /// </summary>
    public async Task Stop()
    {
        if (Process == null) return;
        try
        {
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

/// <summary>
/// One WASAPI endpoint (loopback for system audio, capture for a microphone) written as 16-bit PCM
/// WAV segments of about a second, listed in segments.csv as ffmpeg's segment muxer lists them:
/// name, start and end in seconds from Offset.
/// </summary>
public sealed class AudioCapture : IDisposable
{
    /// <summary>
    /// device, clock and ledger are null only when built by the name/role/id constructor, whose
    /// Segments then returns an empty list.
    /// </summary>
    readonly MMDevice? device; readonly bool loopback; readonly Stopwatch? clock; readonly SegmentLedger? ledger;
    /// <summary>
    /// gate serializes writes from the capture callback, the pump timer, FlushThrough and Stop;
    /// listed holds the CSV lines written to segments.csv.
    /// </summary>
    readonly object gate = new(); readonly Queue<string> listed = new();
    WasapiCapture? capture; Timer? pump; WaveFileWriter? writer; WaveFormat format = new(); bool fromFloat;
    /// <summary>
    /// written counts frames since Start, silence included; segmentStart is that count when the
    /// open segment began; MaxValue means no flush is pending.
    /// </summary>
    long written, segmentStart; int counter; double flushThrough = double.MaxValue;
    public string Name { get; } public string Role { get; } public string DeviceId { get; } public string Folder { get; } = "";
    public double Offset { get; private set; }
    /// <summary>Explicitly selected endpoints and the default endpoint of each direction go into the default mix.</summary>
    public bool DefaultMix { get; }
    public bool IsLive => capture is not null && Failure is null;
    public bool Active => capture?.CaptureState == CaptureState.Capturing;
    public string? Failure { get; private set; }
    public float Peak { get; private set; }
    /// <summary>Frames filled with silence because the endpoint delivered nothing while the clock ran on.</summary>
    public long UnderflowFrames { get; private set; }
    public int Discontinuities { get; private set; }
    public AudioCapture(MMDevice device, bool loopback, string folder, Stopwatch clock, bool explicitSelection)
    {
        this.device = device; this.loopback = loopback; Folder = folder; this.clock = clock;
        DeviceId = device.ID; Role = loopback ? "System" : "Microphone"; Name = (loopback ? "PC Audio - " : "") + device.FriendlyName;
        // If the default endpoint cannot be read, only an explicit selection puts this endpoint in
        // the mix.
        try { using var enumerator = new MMDeviceEnumerator(); using var preferred = enumerator.GetDefaultAudioEndpoint(device.DataFlow, NAudio.CoreAudioApi.Role.Multimedia); DefaultMix = explicitSelection || preferred.ID == DeviceId; }
        catch { DefaultMix = explicitSelection; }
        Directory.CreateDirectory(folder); ledger = new(folder);
    }
    public AudioCapture(string name, string role, string deviceId) { Name = name; Role = role; DeviceId = deviceId; }
    public List<Segment> Segments()
    {
        try { return ledger?.Read().Select(line => Media.ParseSegmentLine(line, Folder, Offset)).OfType<Segment>().ToList() ?? []; }
        catch (IOException) { return []; }
    }
    public void Start()
    {
        capture = loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
        var source = capture.WaveFormat;
        // Float sources are converted to 16-bit PCM at the same rate and channel count; other
        // formats are written as delivered.
        fromFloat = source.Encoding == WaveFormatEncoding.IeeeFloat || (source as WaveFormatExtensible)?.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        format = fromFloat ? new WaveFormat(source.SampleRate, 16, source.Channels) : source;
        // Sample n of this track stands at Offset + n / rate on the shared clock.
        Offset = clock!.Elapsed.TotalSeconds;
        capture.DataAvailable += (_, e) => Guard(() => Write(e.Buffer, e.BytesRecorded / source.BlockAlign));
        capture.RecordingStopped += (_, e) => { if (e.Exception is not null) Failure = e.Exception.Message; };
        capture.StartRecording();
        // Loopback delivers nothing while nothing plays, so the pump keeps the timeline running.
        pump = new Timer(_ => Guard(() => Write([], 0)), null, 100, 100);
    }
    /// <summary>
    /// Keeps the first error as Failure and logs each one, so no exception escapes the capture
    /// callback or the timer.
    /// </summary>
    void Guard(Action action) { try { action(); } catch (Exception error) { Failure ??= error.Message; Store.Log(Name + ": " + error); } }
    void Write(byte[] data, int frames)
    {
        lock (gate)
        {
            if (capture is null) return;
            // Sample n stands at Offset + n / rate. Data more than 200 ms behind the clock gets
            // silence in front of it; data more than 200 ms ahead of it loses its head.
            int rate = format.SampleRate, skip = 0; long due = (long)((clock!.Elapsed.TotalSeconds - Offset) * rate), late = due - written - frames;
            if (late > rate / 5) { Put(null, 0, (int)late); UnderflowFrames += late; Discontinuities++; Peak = 0; }
            else if (-late > rate / 5 && frames > 0) { skip = (int)Math.Min(frames, -late - rate / 10); Discontinuities++; }
            if (frames > skip) Put(data, skip, frames - skip);
            // Closes after one second of frames, or once a requested flush point is reached.
            if (written - segmentStart >= rate || (written > segmentStart && Offset + written / (double)rate >= flushThrough)) Close();
        }
    }
    void Put(byte[]? data, int first, int frames)
    {
        // The next numbered file opens lazily on the first write after a close.
        writer ??= new WaveFileWriter(Path.Combine(Folder, $"a{++counter:D9}.wav"), format);
        if (data is null) writer.Write(new byte[frames * format.BlockAlign], 0, frames * format.BlockAlign);
        else if (fromFloat)
        {
            // Reads 4-byte floats from frame first onward, clamps to 16-bit, and sets Peak from
            // this buffer alone.
            var pcm = new byte[frames * format.BlockAlign]; float peak = 0;
            for (int i = 0; i < frames * format.Channels; i++)
            {
                float v = BitConverter.ToSingle(data, (first * format.Channels + i) * 4); peak = Math.Max(peak, Math.Abs(v));
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)Math.Clamp(v * 32767f, -32768f, 32767f));
            }
            Peak = peak; writer.Write(pcm, 0, pcm.Length);
        }
        else writer.Write(data, first * format.BlockAlign, frames * format.BlockAlign);
        written += frames;
    }
    /// <summary>Closes the open segment and lists it; the list keeps its last 1024 lines like ffmpeg's.</summary>
    void Close()
    {
        if (writer is null) return;
        // Each close clears a pending flush point.
        string file = Path.GetFileName(writer.Filename); writer.Dispose(); writer = null; flushThrough = double.MaxValue;
        // A segment with no frames is deleted and not listed.
        if (written == segmentStart) { File.Delete(Path.Combine(Folder, file)); return; }
        // Times are seconds from Offset: at 48 kHz, segmentStart 48000 and written 96000 list the
        // file from 1 to 2.
        listed.Enqueue($"{file},{Media.Num(segmentStart / (double)format.SampleRate)},{Media.Num(written / (double)format.SampleRate)}"); segmentStart = written;
        while (listed.Count > 1024) listed.Dequeue();
        string list = Path.Combine(Folder, "segments.csv"), temp = list + ".tmp";
        // The list is written to a temp file and moved over the old one; if the move throws
        // IOException, the previous list stays until the next close.
        File.WriteAllLines(temp, listed); try { File.Move(temp, list, true); } catch (IOException) { }
    }
    /// <summary>Closes the open segment as soon as it reaches end, so a save need not wait for the full second.</summary>
    public void FlushThrough(double end) { lock (gate) { flushThrough = end; if (writer is not null && Offset + written / (double)format.SampleRate >= end) Close(); } }
    public async Task Stop()
    {
        // The pump goes first so no timer writes follow; waits up to 2 seconds for the device to
        // report stopped, ignoring errors, then closes the last segment under the lock. The null
        // capture makes any later Write return early.
        var current = capture; if (current is null) return;
        pump?.Dispose(); pump = null;
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); current.RecordingStopped += (_, _) => stopped.TrySetResult();
        try { if (current.CaptureState != CaptureState.Stopped) { current.StopRecording(); await stopped.Task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } } catch { }
        lock (gate) { Close(); capture = null; }
        current.Dispose(); device?.Dispose();
    }
    public void Dispose() => Stop().GetAwaiter().GetResult();
}
