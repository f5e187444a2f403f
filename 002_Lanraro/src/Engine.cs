/*
 * Keeps a rolling buffer of desktop video and audio and turns time ranges from it into saved
 * clips. Start launches one VideoCapture per enabled monitor and one AudioCapture per selected
 * endpoint; all write segment files into a per-session folder and share one Stopwatch as their
 * timeline. The transition semaphore serializes Start, Stop, device refresh and disposal, and
 * export keeps refresh and teardown from overlapping a save. Two timers watch display bounds and
 * prune old segments, and either can queue a coalesced refresh on the WPF dispatcher. Replay and
 * ToggleRecording hand a range to SaveRange, which runs ffmpeg jobs in a scratch folder and
 * publishes the result through ClipLibrary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Forms = System.Windows.Forms;
using System.Drawing;
using NAudio.CoreAudioApi;

namespace Lanraro;

public sealed class Engine : IAsyncDisposable
{
    public Preferences Settings { get; private set; } = new();
    public string Encoder { get; private set; } = "";
    public bool Running { get; private set; }
    public event Action<string>? Notice;
    public event Action<Clip>? Saved;
    public bool Recording => recordStart is not null;
    /// <summary>
    /// Measured on the shared capture clock from the moment recording began, and clamped so it
    /// never goes negative.
    /// </summary>
    public double RecordingSeconds => recordStart is null ? 0 : Math.Max(0, CaptureSeconds44 - recordStart.Value);
    /// <summary>
    /// For each monitor name, the earliest FirstFrameStart among its captures is taken, and then
    /// the latest of those values is used. Example: Monitor 1 captures started at 2 s and 40 s
    /// (giving 2), Monitor 2 started at 10 s; at 100 s elapsed that gives 90, which is then capped
    /// at BufferSeconds, for example 60.
    /// </summary>
    public double BufferedSeconds => Running && videos.Count > 0
        ? Math.Min(Settings.BufferSeconds, Math.Max(0, clock.Elapsed.TotalSeconds - videos.GroupBy(v => v.Name).Max(g => g.Min(v => v.FirstFrameStart))))
        : 0;
    /// <summary>
    /// Returns a copied array of only the live captures; stopped captures stay in the private list
    /// so their segments remain usable for saves.
    /// </summary>
    public IReadOnlyList<VideoCapture> Videos => videos.Where(v => v.IsLive).ToArray();
    public IReadOnlyList<AudioCapture> Audio => audio.Where(a => a.IsLive).ToArray();
    /// <summary>
    /// Seconds since Start restarted the clock; every segment time, pin, recording start and save
    /// range uses this scale.
    /// </summary>
    internal double CaptureSeconds44 => clock.Elapsed.TotalSeconds;
    /// <summary>
    /// While running, the journal is rewritten at once so session.json carries the new setting.
    /// </summary>
    public void SetSeparateAudio(bool enabled) { Settings.SeparateAudioTracks = enabled; if (Running) WriteJournal(); }

    private double? recordStart;

    /// <summary>
    /// Also replaces displaySnapshot65, the copy the display-watch timer reads instead of the live
    /// dictionary. Audio entries are journaled with zero size and a zero first-frame time. Callers
    /// rewrite the journal after each device or recording change, so a RecordingStart in it marks
    /// an interrupted recording for Cleanup to keep.
    /// </summary>
    private void WriteJournal() { displaySnapshot65 = displayDevices.Select(p => (p.Key, p.Value.Capture, p.Value.Bounds)).ToArray(); Store.Write(Path.Combine(session, "session.json"), new CaptureJournal { ClipFolder = clips, Encoder = Encoder, Settings = Settings, RecordingStart = recordStart, Videos = videos.Select(v => new JournalTrack(v.Name, v.Folder, v.Offset, v.Width, v.Height, v.FirstFrameStart)).ToList(), Audio = audio.Select(a => new JournalTrack(a.Name, a.Folder, a.Offset, 0, 0, 0)).ToList() }); }

    private readonly List<VideoCapture> videos = [];
    private readonly List<AudioCapture> audio = [];
    private readonly Stopwatch clock = new();
    /// <summary>
    /// transition guards lifecycle changes; export is held for a whole save and also by refresh and
    /// teardown, so neither can run while a save reads segments.
    /// </summary>
    private readonly SemaphoreSlim transition = new(1, 1), export = new(1, 1);
    private readonly object pinsLock = new();
    /// <summary>
    /// Maps each in-flight save to its range start; Prune keeps every segment that ends later than
    /// the earliest pinned start minus 2 s.
    /// </summary>
    private readonly Dictionary<string, double> pins = [];
    private string session = "", clips = "";
    /// <summary>
    /// Replaced as a whole array in WriteJournal and Cleanup, so timer threads read a consistent
    /// set without taking a lock.
    /// </summary>
    private (string Id, VideoCapture Capture, Rectangle Bounds)[] displaySnapshot65 = [];
    /// <summary>
    /// Keyed by Screen.DeviceName. Bounds are those used at capture start and are compared with
    /// current bounds to detect a changed display.
    /// </summary>
    private readonly Dictionary<string, (VideoCapture Capture, Rectangle Bounds)> displayDevices = [];
    private readonly Dictionary<string, AudioCapture> audioDevices = [];
    private Timer? janitor, displayWatch65;
    private DesktopContext? context;
    private DeviceObserver? observer;
    /// <summary>
    /// 0/1 flags flipped with Interlocked, so at most one refresh and one low-disk stop are queued
    /// at a time.
    /// </summary>
    private int refreshQueued, diskStopQueued;
    /// <summary>
    /// ORs together the resume requests that arrive before the queued refresh runs; the refresh
    /// passes the result as force.
    /// </summary>
    private bool resumePending;
    /// <summary>
    /// True while some selected monitor has no running capture; Prune keeps queuing refreshes until
    /// that is cleared.
    /// </summary>
    private bool retryMissingDisplays55;
    private int upgradeBusy70;
    /// <summary>
    /// Consecutive start failures per monitor, capped at 2. A count above 0 and a count of 2 become
    /// the two fallback flags passed to VideoCapture.Start.
    /// </summary>
    private readonly Dictionary<string, int> displayFailures55 = [];
    /// <summary>
    /// Monitors whose desktop duplication probe succeeded; RefreshDevices removes the entry and
    /// restarts that capture.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> upgrade70 = new();
    /// <summary>
    /// Time of the last probe per monitor. A monitor that was never probed gets the default
    /// DateTime, so it is eligible at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> upgradeTried70 = new();
    private readonly object replayLock44 = new();
    /// <summary>
    /// End of the last successful replay, used by ReplayOnlyNew; Start resets it.
    /// </summary>
    private double? lastReplayEnd44;
    /// <summary>
    /// The in-flight replay, which repeated Replay calls return instead of starting another save.
    /// </summary>
    private Task? activeReplay44;

    private void TryUpgrade70()
    {
        // The compare-exchange lets only one probe batch run; the flag is cleared when there are
        // no candidates or in the task's finally.
        if (Interlocked.CompareExchange(ref upgradeBusy70, 1, 0) != 0) return;
        // Candidates are live captures that are not in desktop duplication mode and have not been
        // probed in the last 60 seconds.
        var candidates = displaySnapshot65.Where(p => p.Capture.IsLive && p.Capture.CaptureMode != "Desktop duplication" && DateTime.UtcNow - upgradeTried70.GetValueOrDefault(p.Id) > TimeSpan.FromSeconds(60)).ToList();
        if (candidates.Count == 0) { upgradeBusy70 = 0; return; }
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var c in candidates)
                {
                    // The attempt is recorded before probing, so a failed probe also waits 60 s
                    // before the next try.
                    upgradeTried70[c.Id] = DateTime.UtcNow;
                    try
                    {
                        // Probes by asking ffmpeg to read one frame from the duplication source
                        // into a null output within 8 s; any failure is swallowed and the monitor
                        // keeps its current mode.
                        await Media.Run(["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", DisplayCapture.Source(c.Capture.Index, c.Bounds, 30, true), "-frames:v", "1", "-f", "null", "-"], null, 8000);
                        upgrade70[c.Id] = 0;
                        Store.Log(c.Capture.Name + ": desktop duplication available again, leaving GDI fallback");
                        QueueRefresh(false);
                    }
                    catch { }
                }
            }
            finally { upgradeBusy70 = 0; }
        });
    }

    /// <summary>
    /// Runs every 750 ms. A refresh is queued when a monitor's bounds differ from the snapshot, or
    /// when its duplication was invalidated and the capture is no longer live.
    /// </summary>
    private void WatchDisplay65()
    {
        if (!Running) return;
        // Only these two exception types are swallowed here, so such a tick ends without queuing
        // anything.
        try { TryUpgrade70(); if (displaySnapshot65.Any(p => DisplayCapture.Bounds(p.Id, p.Bounds) != p.Bounds || (p.Capture.DuplicationInvalidated && !p.Capture.IsLive))) QueueRefresh(false); }
        catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
    }

    private void QueueRefresh(bool resume)
    {
        // Set before the exchange, so a request that arrives while a refresh is already queued can
        // still make that refresh forced.
        resumePending |= resume;
        if (Interlocked.Exchange(ref refreshQueued, 1) != 0) return;
        System.Windows.Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            // The 500 ms wait happens before resumePending is read, so requests that arrive in
            // that window fold into one refresh. The flag is cleared in finally, so a failed
            // refresh does not block later ones.
            try { await Task.Delay(500); var resumeAudio = resumePending; resumePending = false; await RefreshDevices(resumeAudio); }
            catch (Exception error) { Store.Log(error.ToString()); Notice?.Invoke("Device reconnect failed: " + error.Message); }
            finally { Interlocked.Exchange(ref refreshQueued, 0); }
        });
    }
    /// <summary>
    /// Takes transition and then export, so it never overlaps Start, Stop or a save. It drops
    /// displays that vanished, moved, went stale or are due for an upgrade, starts captures for
    /// selected monitors that have none, reconciles the audio endpoints, and then rewrites the
    /// journal. With force set, every display and audio source is restarted.
    /// </summary>
    internal async Task RefreshDevices(bool force = false)
    {
        await transition.WaitAsync();
        try
        {
            if (!Running) return;
            await export.WaitAsync();
            try
            {
                var screens = Forms.Screen.AllScreens;
                // Index is the position in AllScreens before disabled monitors are filtered out,
                // so "Monitor n" stays tied to the screen position.
                var selected = screens.Select((d, i) => (Screen: d, Index: i, Bounds: DisplayCapture.Bounds(d))).Where(x => !Settings.DisabledDisplays.Contains(x.Screen.DeviceName)).ToList();
                foreach (var id in displayDevices.Keys.ToArray())
                {
                    var device = displayDevices[id];
                    var selectedMatch = selected.FirstOrDefault(x => x.Screen.DeviceName == id);
                    // FirstOrDefault yields a default tuple when nothing matches; a null Screen
                    // means the monitor is gone or now disabled.
                    var configurationChanged = selectedMatch.Screen is null || selectedMatch.Bounds != device.Bounds;
                    var framesStale = !device.Capture.HasRecentFrames;
                    var upgradeRequested = upgrade70.TryRemove(id, out _);
                    if (force || configurationChanged || framesStale || upgradeRequested)
                    {
                        // A restart with a known cause clears the failure count. Only a stale
                        // capture with no other cause increments it, capped at 2: a first stall
                        // gives 1 (first fallback flag), and a second gives 2 (both flags).
                        if (force || configurationChanged || upgradeRequested || device.Capture.DuplicationInvalidated) { displayFailures55.Remove(id); }
                        else if (framesStale) displayFailures55[id] = Math.Min(2, displayFailures55.GetValueOrDefault(id) + 1);
                        // The stopped capture leaves displayDevices but stays in videos, so its
                        // segments can still be joined with its successor by name when saving.
                        await device.Capture.Stop(); displayDevices.Remove(id);
                    }
                }
                foreach (var item in selected)
                {
                    if (displayDevices.ContainsKey(item.Screen.DeviceName)) continue;
                    // A fresh GUID folder keeps a restarted capture from writing into its
                    // predecessor's folder, while the shared "Monitor n" name groups them as one
                    // track.
                    var capture = new VideoCapture($"Monitor {item.Index + 1}", Path.Combine(session, "video-" + Guid.NewGuid().ToString("N")), clock);
                    try
                    {
                        await capture.Start(item.Index, item.Bounds, Encoder, Settings, displayFailures55.GetValueOrDefault(item.Screen.DeviceName) > 0, displayFailures55.GetValueOrDefault(item.Screen.DeviceName) >= 2);
                        videos.Add(capture); displayDevices[item.Screen.DeviceName] = (capture, item.Bounds);
                    }
                    catch (Exception error)
                    {
                        await capture.Stop();
                        // Retry the same monitor after the compatibility fallback too. A
                        // consecutive-failure cap keeps this useful for transient driver
                        // restarts without creating a tight retry loop.
                        displayFailures55[item.Screen.DeviceName] = Math.Min(2, displayFailures55.GetValueOrDefault(item.Screen.DeviceName) + 1);
                        Store.Log("Display recovery: " + error.Message);
                    }
                }
                using var enumerator = new MMDeviceEnumerator();
                string primary = "";
                try
                {
                    // If there is no default playback endpoint, primary stays empty and no render
                    // device matches it.
                    using var default_ = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    primary = default_.ID;
                }
                catch
                {
                }
                var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Concat(enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)).ToList();
                // A source is stopped when forced, deselected, unplugged or no longer live; it
                // stays in the audio list, so its past segments still reach saves.
                foreach (var id in audioDevices.Keys.ToArray())
                if (force || !Settings.CapturesAudio(id) || !devices.Any(d => d.ID == id) || !audioDevices[id].IsLive) { await audioDevices[id].Stop(); audioDevices.Remove(id); }
                foreach (var device in devices)
                {
                    // Render endpoints other than the default are only taken when listed in
                    // ExtraSystemAudio or EnabledAudio. Skipped devices are disposed here, and
                    // used ones are handed to AudioCapture.
                    if (!Settings.CapturesAudio(device.ID) || audioDevices.ContainsKey(device.ID) ||
                        (device.DataFlow == DataFlow.Render && device.ID != primary && !Settings.ExtraSystemAudio.Contains(device.ID) && !(Settings.EnabledAudio?.Contains(device.ID) ?? false))) { device.Dispose(); continue; }
                    var source = new AudioCapture(device, device.DataFlow == DataFlow.Render, Path.Combine(session, "audio-" + Guid.NewGuid().ToString("N")), clock, Settings.EnabledAudio is not null);
                    try { source.Start(); audio.Add(source); audioDevices[source.DeviceId] = source; }
                    catch (Exception error) { await source.Stop(); Notice?.Invoke("Audio unavailable: " + source.Name); Store.Log(error.ToString()); }
                }
                retryMissingDisplays55 = selected.Any(x => !displayDevices.ContainsKey(x.Screen.DeviceName));
                WriteJournal(); Notice?.Invoke(displayDevices.Count > 0 ? "Displays and audio reconnected. Capture continues." : "Retrying display capture…");
            }
            finally { export.Release(); }
        }
        finally { transition.Release(); }
    }

    /// <summary>
    /// Clamps the start to earliest. Example: endpoint 100, duration 30, earliest 80 gives (80,
    /// 100).
    /// </summary>
    public static (double Start, double End) Range(double endpoint, double duration, double earliest)
        => (Math.Max(earliest, endpoint - duration), endpoint);

    /// <summary>
    /// The overlap test is strict, so a segment that ends exactly at start (for example [10,12]
    /// with start 12) is excluded; results are ordered by start time.
    /// </summary>
    public static List<Segment> Select(IEnumerable<Segment> source, double start, double end)
        => source.Where(s => s.End > start && s.Start < end).OrderBy(s => s.Start).ToList();


    /// <summary>
    /// Runs under transition and does nothing if already running. The clock restarts before any
    /// capture starts, so every timestamp begins at zero. Any failure tears down what was started
    /// through Cleanup and rethrows.
    /// </summary>
    public async Task Start(Preferences settings, string clipFolder)
    {
        await transition.WaitAsync();
        try
        {
            if (Running) return;
            settings.Validate();
            Settings = settings; clips = clipFolder; Directory.CreateDirectory(clips);
            if (!File.Exists(Media.Ffmpeg)) throw new FileNotFoundException("Lanraro's recording engine is missing. Reinstall the application.");
            Notice?.Invoke("Starting desktop capture...");
            Encoder = await Media.Encoder(settings.Encoder, settings.Codec);
            lastReplayEnd44 = null; activeReplay44 = null;
            session = Path.Combine(Store.Root, "buffer", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(session);
            clock.Restart();
            context = new(clock, 200);
            var screens = Forms.Screen.AllScreens.Select((d, i) => (d, i)).Where(x => !settings.DisabledDisplays.Contains(x.d.DeviceName)).ToList();
            if (screens.Count == 0) { throw new ArgumentException("Enable at least one monitor."); }
            displayFailures55.Clear();
            // Monitors start in parallel; the results are applied to the shared collections
            // below, on this thread, in enumeration order.
            var results = await Task.WhenAll(screens.Select(async item =>
            {
                var bounds = DisplayCapture.Bounds(item.d);
                // Initial capture folders are named by screen index, while captures started later
                // by refresh get GUID folders.
                var capture = new VideoCapture($"Monitor {item.i + 1}", Path.Combine(session, "video" + item.i), clock);
                try
                {
                    await capture.Start(item.i, bounds, Encoder, settings, false, false);
                    return (item.d, capture, bounds, Error: "");
                }
                catch (Exception first)
                {
                    await capture.Stop();
                    return (item.d, capture, bounds, Error: first.Message);
                }
            }));
            foreach (var r in results)
                if (r.Error.Length == 0) { videos.Add(r.capture); displayDevices[r.d.DeviceName] = (r.capture, r.bounds); }
                else { displayFailures55[r.d.DeviceName] = 1; Store.Log(r.Error); }
            // Start fails only when no monitor started; with partial success, the missing monitors
            // are retried through retryMissingDisplays55.
            if (displayDevices.Count == 0) throw new IOException("Could not initialize desktop capture. " + string.Join(" ", results.Select(x => x.Error)));
            retryMissingDisplays55 = results.Any(x => x.Error.Length > 0);
            using var audioEnumerator = new MMDeviceEnumerator();
            string primary = "";
            try { using var defaultDevice = audioEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); primary = defaultDevice.ID; } catch { Notice?.Invoke("No system playback device is available."); }
            int ordinal = 0;
            // Render endpoints are enumerated before capture endpoints, and the ordinal numbers
            // folders across both flows (audio0, audio1, …).
            foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
            foreach (var device in audioEnumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                if (!settings.CapturesAudio(device.ID) || (flow == DataFlow.Render && device.ID != primary && !settings.ExtraSystemAudio.Contains(device.ID) && !(settings.EnabledAudio?.Contains(device.ID) ?? false))) { device.Dispose(); continue; }
                var source = new AudioCapture(device, flow == DataFlow.Render, Path.Combine(session, "audio" + ordinal++), clock, settings.EnabledAudio is not null);
                try { source.Start(); audio.Add(source); audioDevices[source.DeviceId] = source; }
                catch (Exception error) { await source.Stop(); Notice?.Invoke("Audio unavailable: " + source.Name); Store.Log(error.ToString()); }
            }
            // Running is set before the timers exist, because their callbacks return early while
            // it is false.
            Running = true; WriteJournal();
            observer = new DeviceObserver(QueueRefresh);
            displayWatch65 = new Timer(_ => WatchDisplay65(), null, 750, 750);
            janitor = new Timer(_ => Prune(), null, 3000, 3000);
            Notice?.Invoke($"Buffering {videos.Count} monitor(s) / {audio.Count} audio track(s) / {Encoder}");
        }
        catch { await Cleanup(); throw; }
        finally { transition.Release(); }
    }

    /// <summary>
    /// Refuses while recording. Waiting on export lets a save in progress finish before the
    /// captures are torn down.
    /// </summary>
    public async Task Stop()
    {
        await transition.WaitAsync();
        try
        {
            if (!Running) return;
            if (Recording) throw new InvalidOperationException("Stop the recording before disabling replay.");
            await export.WaitAsync();
            try { await Cleanup(); }
            finally { export.Release(); }
            Notice?.Invoke("Replay off");
        }
        finally
        {
            transition.Release();
        }
    }

    /// <summary>
    /// Running is cleared first so that timer and refresh callbacks return early. When called from
    /// Start's catch, only transition is held.
    /// </summary>
    private async Task Cleanup()
    {
        Running = false; displayWatch65?.Dispose(); displayWatch65 = null; displaySnapshot65 = []; janitor?.Dispose(); janitor = null; observer?.Dispose(); observer = null; context?.Dispose(); context = null;
        await Task.WhenAll(videos.Select(v => v.Stop()).Concat(audio.Select(a => a.Stop())));
        videos.Clear(); audio.Clear(); displayDevices.Clear(); audioDevices.Clear();
        clock.Stop(); recordStart = null;
        // Keep an interrupted recording's one-time temporaries so its next launch can recover it.
        if (!string.IsNullOrEmpty(session) && Directory.Exists(session))
        {
            var journal = Store.Read<CaptureJournal>(Path.Combine(session, "session.json"));
            // The session folder is kept only when the journal on disk has a RecordingStart;
            // otherwise it is deleted with all buffered segments.
            if (journal is null || journal.RecordingStart is null)
            {
                try { Directory.Delete(session, true); } catch (Exception error) { Store.Log(error.Message); }
            }
            else Notice?.Invoke("Interrupted recording preserved for recovery on the next launch.");
        }
    }

    /// <summary>
    /// The first call marks recordStart, after making sure at least one live video capture exists.
    /// The second call saves from the mark to now.
    /// </summary>
    public async Task ToggleRecording()
    {
        if (!Running) throw new InvalidOperationException("Enable replay first to start capture.");
        if (recordStart is null)
        {
            if (Videos.Count == 0) await RefreshDevices();
            if (Videos.Count == 0) throw new IOException("Desktop capture is reconnecting. Try recording again when capture is ready.");
            recordStart = CaptureSeconds44;
            WriteJournal();
            Notice?.Invoke("Recording");
            return;
        }
        var start = recordStart.Value;
        var end = CaptureSeconds44;
        Notice?.Invoke("Recording stopped");
        // SaveRange runs up to its first await here, which pins start before recordStart is
        // cleared, so Prune never sees the recorded footage unprotected. If the save fails,
        // recordStart is restored, so the recording continues and its footage is still kept.
        var save = SaveRange(start, end, "Recording");
        recordStart = null;
        try { await save; WriteJournal(); } catch { recordStart = start; throw; }
    }
    internal async Task RefreshAudio36()
    {
        // Stopping and clearing every source makes the following refresh restart all selected
        // audio endpoints.
        foreach (var a in audioDevices.Values) await a.Stop();
        audioDevices.Clear(); await RefreshDevices();
    }
    public Task Replay(int seconds)
    {
        // The lock makes concurrent calls share one save; a second call while a save runs gets the
        // first task, even if it asked for a different duration.
        lock (replayLock44)
        {
            if (activeReplay44 is { IsCompleted: false }) return activeReplay44;
            if (!Running) throw new InvalidOperationException("Enable replay first.");
            if (seconds is < 1 or > 600) throw new ArgumentException("Replay duration must be 1 to 600 seconds.");
            return activeReplay44 = ReplayWithRecovery55(seconds);
        }
    }
    /// <summary>
    /// Refreshes first if there are no captures or any display is stale. The range is capped by
    /// both the buffer length and the earliest first frame of any capture. Example: end 200,
    /// seconds 30, BufferSeconds 120, earliest frame 5 gives (170, 200). With ReplayOnlyNew and a
    /// previous end of 190, it shrinks to 190..200. A previous end of 199.9 leaves 0.1 s and
    /// throws.
    /// </summary>
    private async Task ReplayWithRecovery55(int seconds)
    {
        if (Videos.Count == 0 || displayDevices.Values.Any(x => !x.Capture.HasRecentFrames)) await RefreshDevices();
        if (Videos.Count == 0) throw new IOException("Desktop capture is reconnecting. Try saving again when capture is ready.");
        var end = CaptureSeconds44;
        var loss = videos.Min(v => v.FirstFrameStart);
        var r = Range(end, seconds, Math.Max(loss, end - Settings.BufferSeconds));
        // "Save only new footage" (ReplayOnlyNew): clamp the segment to start where the previous
        // save ended and require at least 150 ms of footage.
        var segmentStart = Settings.ReplayOnlyNew && lastReplayEnd44 is { } prev ? Math.Max(r.Start, prev) : r.Start;
        if ((end - segmentStart) < 0.15) throw new InvalidOperationException("No new replay footage yet.");
        await SaveReplay44(segmentStart, end);
    }
    /// <summary>
    /// lastReplayEnd44 advances only after a successful save, so a failed replay does not skip
    /// footage.
    /// </summary>
    private async Task SaveReplay44(double start, double end) { await SaveRange(start, end, "Replay"); lastReplayEnd44 = end; }

    /// <summary>
    /// Pins the start, holds export for the whole save, and waits up to 12 s for each live input's
    /// segments to reach end; inputs that died do not block. It then builds one ffmpeg job per
    /// monitor and per audio source in a scratch folder, runs them concurrently, adds a thumbnail
    /// and clip.json, publishes the clip, and raises Saved. On any failure the scratch folder is
    /// deleted.
    /// </summary>
    private async Task SaveRange(double start, double end, string kind)
    {
        var category = context?.During(start, end) ?? "Desktop";
        var pin = Guid.NewGuid().ToString("N");
        lock (pinsLock) pins[pin] = start;
        Notice?.Invoke("Saving " + kind.ToLowerInvariant() + "...");
        await export.WaitAsync();
        var scratch = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N"));
        try
        {
            var wait = Stopwatch.StartNew();
            // Only successful startup engines are input/required tracks. Capturers
            // that failed to start must not be waited for or represented as offline.
            var readyVideos = displayDevices.Values.Select(d => d.Capture).Distinct().ToArray();
            // Audio sources whose Offset is after end have nothing to contribute and are left out.
            var readyAudio = audioDevices.Values.Where(a => a.Offset <= end).Distinct().ToArray();
            foreach (var source in readyAudio) source.FlushThrough(end);
            while (wait.Elapsed.TotalSeconds < 12)
            {
                if (await Task.Run(() => readyVideos.All(v => !v.IsLive || (v.Segments().LastOrDefault()?.End ?? 0) >= end)
                    && readyAudio.All(a => !a.IsLive || (a.Segments().LastOrDefault()?.End ?? 0) >= end))) break;
                await Task.Delay(100);
            }
            // Remaining is how many seconds each input was still short of end after the wait; an
            // input with no segments counts as 0.
            var readiness = readyVideos.Select(v => new { v.Name, v.IsLive, Remaining = end - (v.Segments().LastOrDefault()?.End ?? end) })
                .Concat(readyAudio.Select(a => new { a.Name, a.IsLive, Remaining = end - (a.Segments().LastOrDefault()?.End ?? end) })).ToArray();
            double closedSegmentsMs = wait.Elapsed.TotalMilliseconds;
            Directory.CreateDirectory(scratch);
            var clip = new Clip { Name = kind + " " + category, Kind = kind, Duration = end - start, Folder = scratch, Category = category, SeparateAudioTracks = Settings.SeparateAudioTracks };
            int monitorOrdinal = 0;
            var pending = new List<Task>();
            // Grouping by Name joins captures that refresh restarted for the same monitor into one
            // track.
            foreach (var group in videos.GroupBy(v => v.Name).ToList())
            {
                var pieces = Pieces70(group, start, end);
                if (pieces.Count == 0) continue;
                // Several pieces are re-encoded into one track at a common size by MergeMonitor70;
                // a single piece takes the copy or re-encode path below.
                if (pieces.Count > 1)
                {
                    var merged = MergeMonitor70(group.Key, pieces, start, scratch, $"monitor{++monitorOrdinal}.mp4", category);
                    pending.Add(merged.Finish);
                    clip.Videos.Add(merged.Track);
                    continue;
                }
                var c = pieces[0].Capture;
                var v = Select(c.Segments(), start, end);
                if (v.Count == 0) continue;
                // Live capture can expose a segment before sequential encoding has caught up through
                // the later requested frames. Never pad that gap.
                if (c.IsLive && v[^1].End < end - .1) throw new IOException(c.Name + " has not completed the requested frames.");
                // Example: range 100..130 with segments covering 97..131 gives videoStart 100 and
                // videoEnd 130; under 0.1 s of overlap is skipped.
                var videoStart = Math.Max(start, v[0].Start); var videoEnd = Math.Min(end, v[^1].End);
                if (videoEnd - videoStart < .1) continue;
                var list = CaptureTimeline59.Concat(v, Path.Combine(scratch, $"v{monitorOrdinal}.txt"));
                var file = $"monitor{++monitorOrdinal}.mp4";
                var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error" };
                // When the encoded size equals the capture size, nothing needs scaling and the
                // stream can be copied without re-encoding.
                var copy = c.EncodedWidth == c.Width && c.EncodedHeight == c.Height;
                var gpu = Encoder!.EndsWith("_nvenc");
                if (!copy && gpu) args.AddRange(["-hwaccel", "cuda", "-hwaccel_output_format", "cuda"]);
                var joined = Path.Combine(scratch, "joined-" + file);
                // Seeks into the concatenated segments by the distance from the first segment's
                // start. Example: start 100 with the first segment at 97 gives -ss 3.
                var videoOffset = Math.Max(0, videoStart - v[0].Start);
                // The copy path seeks in the joined file, which RunVideoJob first concatenates
                // from the list; the re-encode path reads the concat list directly.
                if (copy) args.AddRange(["-ss", Media.Num(videoOffset), "-i", joined, "-t", Media.Num(videoEnd - videoStart)]);
                else args.AddRange(["-f", "concat", "-safe", "0", "-i", list, "-ss", Media.Num(videoOffset), "-t", Media.Num(videoEnd - videoStart)]);
                if (copy) { args.AddRange(["-c:v", "copy"]); }
                else {
                args.AddRange(["-vf", gpu ? $"scale_cuda={c.Width}:{c.Height}:format=yuv420p" : $"scale={c.Width}:{c.Height},format=yuv420p"]);
                args.AddRange(Media.Encoding(Encoder!, Settings.Quality, Settings.Fps, Settings.BitrateMbps, c.Width, c.Height, desktop: category == "Desktop")); }
                args.AddRange(["-an", "-movflags", "+faststart", Path.Combine(scratch, file)]);
                // Timeout is at least 180 s, or 2 s per clip second. The output must be no more
                // than 0.15 s shorter than the trimmed interval.
                async Task RunVideoJob()
                {
                    if (copy)
                        await Media.Run(["-y", "-hide_banner", "-loglevel", "error", "-f", "concat", "-safe", "0", "-i", list, "-c:v", "copy", "-an", joined], null, 180000);
                    await Media.Run(args, null, Math.Max(180000, (int)((end - start) * 2000)));
                    File.Delete(list);
                    if (File.Exists(joined)) File.Delete(joined);
                    var produced = await Media.Duration(Path.Combine(scratch, file));
                    if (produced < videoEnd - videoStart - .15) throw new IOException($"The video is shorter than the requested interval: {produced:0.###} / {videoEnd - videoStart:0.###}.");
                }
                pending.Add(RunVideoJob());
                // A monitor whose footage starts after the range start gets a positive offset
                // within the clip.
                clip.Videos.Add(new Track(c.Name, file, videoStart - start));
            }
            int audioOrdinal = 0;
            foreach (var a in audio)
            {
                var asegs = Select(a.Segments(), start, end);
                if (asegs.Count == 0) { Store.Log("No completed audio: " + a.Name); continue; }
                var list = CaptureTimeline59.Concat(asegs, Path.Combine(scratch, $"a{audioOrdinal}.txt"));
                var file = $"audio{++audioOrdinal}.m4a";
                // Trims when the first segment starts before the range, or delays when it starts
                // after. Example: start 100 with a first segment at 100.5 gives adelay=500 on all
                // channels, padded with apad.
                var leading = Math.Max(0, start - asegs[0].Start);
                var delay = Math.Max(0, asegs[0].Start - start);
                var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-ss", Media.Num(leading), "-f", "concat", "-safe", "0", "-i", list };
                if (delay > .03) args.AddRange(["-af", $"adelay={Math.Round(delay * 1000)}:all=1,apad"]);
                // Re-encodes to AAC when a delay filter is applied, when the source is System
                // audio, or when the input is WAV; otherwise the stream is copied.
                if (delay > .03 || a.Role == "System" || asegs[0].File.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                    args.AddRange(["-c:a", "aac", "-b:a", a.Role == "System" ? "256k" : "192k", "-ac", "2", "-threads", "1"]);
                else args.AddRange(["-c:a", "copy"]);
                // Every audio file is cut to the full range length, so tracks are placed at offset
                // 0.
                args.AddRange(["-t", Media.Num(end - start), "-movflags", "+faststart", Path.Combine(scratch, file)]);
                async Task RunAudioJob()
                {
                    await Media.Run(args, null, Math.Max(180000, (int)((end - start) * 1000)));
                    File.Delete(list);
                }
                pending.Add(RunAudioJob());
                clip.Audio.Add(new Track(a.Name, file, 0) { DefaultMix = a.DefaultMix, Role = a.Role, DeviceId = a.DeviceId });
            }
            // Waits for every job; if any job failed, its exception propagates and the catch below
            // removes the scratch folder.
            await Task.WhenAll(pending);
            double assembledMs = wait.Elapsed.TotalMilliseconds - closedSegmentsMs;
            if (clip.Videos.Count == 0) {
                throw new IOException("No completed display frames are available.");
            }
            // The thumbnail comes from PreferredMonitor when that track exists, otherwise from the
            // first track, scaled to 480 px wide with the aspect kept.
            var thumbnailSource = clip.Videos.FirstOrDefault(v => v.Name == Settings.PreferredMonitor) ?? clip.Videos[0];
            await Media.Run(["-y", "-hide_banner", "-loglevel", "error", "-i", Path.Combine(scratch, thumbnailSource.File), "-frames:v", "1", "-vf", "scale=480:-1", Path.Combine(scratch, "thumbnail.jpg")], null, 180000);
            Store.Write(Path.Combine(scratch, "clip.json"), clip);
            double beforePublishMs = wait.Elapsed.TotalMilliseconds;
            await ClipLibrary.Publish(clip, clips);
            // Runs in the background; Warm logs failures per track itself.
            _ = Task.Run(() => FirstFrame66.Warm(clip));
            // beforePublishMs is read before Publish runs, so PublishMilliseconds covers the
            // thumbnail and clip.json steps, while PostPublishMilliseconds covers Publish and what
            // follows.
            Store.Write(Path.Combine(Store.Root, "capture-last-save-performance.json"), new {
                Kind = kind, EndpointSeconds = start, SavedAtSeconds = end, DurationSeconds = clip.Duration,
                Inputs = readiness, ClosedSegmentWaitMilliseconds = closedSegmentsMs,
                AssemblyMilliseconds = assembledMs, PublishMilliseconds = beforePublishMs - closedSegmentsMs - assembledMs,
                PostPublishMilliseconds = wait.Elapsed.TotalMilliseconds - beforePublishMs, TotalMilliseconds = wait.Elapsed.TotalMilliseconds,
                VideoTracks = clip.Videos.Count, AudioTracks = clip.Audio.Count
            });
            Store.Log($"Finalize {kind}: {wait.Elapsed.TotalMilliseconds:0} ms / {clip.Duration:0.###} s / stream copy where resolution permits");
            Saved?.Invoke(clip);
            Notice?.Invoke(kind + " saved");
        }
        catch
        {
            if (Directory.Exists(scratch)) { try { Directory.Delete(scratch, true); } catch { } }
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so Prune can free the pinned footage and the next
            // save or refresh can take export.
            lock (pinsLock) pins.Remove(pin);
            export.Release();
        }
    }

    /// <summary>
    /// Runs every 3 s. It queues a refresh when displays are missing, moved or stale, or an audio
    /// source has died, and then deletes segment files older than the retention cutoff.
    /// </summary>
    private void Prune()
    {
        if (!Running) return;
        try
        {
            if (displayDevices.Count == 0 || retryMissingDisplays55
                || displayDevices.Any(p => DisplayCapture.Bounds(p.Key, p.Value.Bounds) != p.Value.Bounds || !p.Value.Capture.HasRecentFrames)
                || audioDevices.Values.Any(a => !a.IsLive)) QueueRefresh(false);
            // Keeps BufferSeconds plus 4 s, lowered to 2 s before a recording start or the
            // earliest pinned save. Example: elapsed 300 and buffer 120 give 176; a recording
            // since 150 lowers it to 148.
            var cutoff = clock.Elapsed.TotalSeconds - Settings.BufferSeconds - 4;
            // pinsLock is held so that a save cannot pin a start between the cutoff being computed
            // and the files being deleted.
            lock (pinsLock)
            {
                if (recordStart is not null) cutoff = Math.Min(cutoff, recordStart.Value - 2);
                if (pins.Count > 0) cutoff = Math.Min(cutoff, pins.Values.Min() - 2);
                foreach (var segments in videos.Select(v => v.Segments()).Concat(audio.Select(a => a.Segments())))
                foreach (var segment in segments.Where(s => s.End < cutoff))
                {
                    try { File.Delete(segment.File); } catch { }
                }
            }
            var root = Path.GetPathRoot(session);
            // Below 512 MiB free on the session drive, a disposal is scheduled once; Cleanup then
            // keeps any journaled recording for the next launch.
            if (root is not null && new DriveInfo(root).AvailableFreeSpace < 512L * 1024 * 1024 && Interlocked.Exchange(ref diskStopQueued, 1) == 0)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(async () =>
                {
                    try { await DisposeAsync(); Notice?.Invoke("Low disk space: capture stopped. Free storage and restart Lanraro to recover an interrupted recording."); }
                    catch (Exception error) { Store.Log(error.ToString()); }
                    finally { Interlocked.Exchange(ref diskStopQueued, 0); }
                });
            }
        }
        catch (Exception error) { Store.Log(error.Message); }
    }

    // Resolve one logical monitor across the captures that recorded it during the range.
    internal readonly record struct MonitorPiece70(VideoCapture Capture, List<Segment> Segments, double From, double To);
    /// <summary>
    /// Each capture contributes the span of its overlapping segments, and spans under 0.1 s are
    /// dropped. A live capture that has not reached end minus 0.1 s throws. After sorting by start,
    /// an overlap ends the earlier piece where the next begins. Example: A 100..130 and B 125..160
    /// make A 100..125. Slivers under 0.05 s are removed.
    /// </summary>
    internal static List<MonitorPiece70> Pieces70(IEnumerable<VideoCapture> captures, double start, double end)
    {
        var pieces = new List<MonitorPiece70>();
        foreach (var c in captures)
        {
            var v = Select(c.Segments(), start, end);
            if (v.Count == 0) continue;
            if (c.IsLive && v[^1].End < end - .1) throw new IOException(c.Name + " has not completed the requested frames.");
            var from = Math.Max(start, v[0].Start); var to = Math.Min(end, v[^1].End);
            if (to - from >= .1) pieces.Add(new(c, v, from, to));
        }
        pieces.Sort((a, b) => a.From.CompareTo(b.From));
        // Exactly abutting pieces concatenate. Only a true overlap is trimmed.
        for (int i = 0; i + 1 < pieces.Count; i++) if (pieces[i].To > pieces[i + 1].From)
                pieces[i] = pieces[i] with { To = pieces[i + 1].From };
        pieces.RemoveAll(p => p.To - p.From < .05);
        return pieces;
    }
    /// <summary>
    /// Chooses the capture with the smallest pixel area, breaking ties by the longest total piece
    /// time, and rounds both dimensions down to even values. Example: 1921x1081 becomes 1920x1080.
    /// </summary>
    internal static (int Width, int Height) MergeSize70(IReadOnlyList<MonitorPiece70> pieces)
    { var c = pieces.Select(p => p.Capture).OrderBy(c => (long)c.Width * c.Height).ThenByDescending(c => pieces.Where(p => p.Capture == c).Sum(p => p.To - p.From)).First(); return (c.Width / 2 * 2, c.Height / 2 * 2); }
    /// <summary>
    /// Each input is set to a fixed frame rate, fitted inside the target size with centered
    /// padding, and given reset timestamps. Its last frame is then cloned for the gap before the
    /// next piece. Example: a 25 s piece followed by a 3 s gap is padded and trimmed to 28 s; the
    /// last piece gets no tail. The padded pieces are then concatenated.
    /// </summary>
    internal static string MergeFilter70(IReadOnlyList<(double Duration, double Tail)> pieces, int width, int height, int fps)
    {
        var filters = new List<string>();
        for (int i = 0; i < pieces.Count; i++)
        {
            var (d, tail) = pieces[i]; var required = d + Math.Max(0, tail);
            filters.Add($"[{i}:v]fps={fps},scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2,setsar=1,format=yuv420p,setpts=PTS-STARTPTS,tpad=stop_mode=clone:stop_duration={Media.Num(required)},trim=duration={Media.Num(required)},setpts=PTS-STARTPTS[p{i}]");
        }
        return string.Join(";", filters) + ";" + string.Concat(Enumerable.Range(0, pieces.Count).Select(i => $"[p{i}]")) + $"concat=n={pieces.Count}:v=1:a=0[merged]";
    }
    private (Track Track, Task Finish) MergeMonitor70(string name, IReadOnlyList<MonitorPiece70> pieces, double start, string scratch, string file, string category)
    {
        var (width, height) = MergeSize70(pieces);
        // The frame rate is clamped to 15..240 for the merge filter and the encoder.
        int fps = Math.Clamp(Settings.Fps, 15, 240);
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error" };
        var lists = new List<string>();
        var timing = new List<(double Duration, double Tail)>();
        for (int i = 0; i < pieces.Count; i++)
        {
            var p = pieces[i];
            var list = CaptureTimeline59.Concat(p.Segments, Path.Combine(scratch, $"{Path.GetFileNameWithoutExtension(file)}-{i}.txt")); lists.Add(list);
            // Each piece becomes its own concat input, seeked from its first segment's start and
            // limited to its own length.
            args.AddRange(["-ss", Media.Num(Math.Max(0, p.From - p.Segments[0].Start)), "-t", Media.Num(p.To - p.From), "-f", "concat", "-safe", "0", "-i", list]);
            timing.Add((p.To - p.From, i + 1 < pieces.Count ? Math.Max(0, pieces[i + 1].From - p.To) : 0));
        }
        args.AddRange(["-filter_complex", MergeFilter70(timing, width, height, fps), "-map", "[merged]"]);
        args.AddRange(Media.Encoding(Encoder!, Settings.Quality, fps, Settings.BitrateMbps, width, height, desktop: category == "Desktop"));
        var output = Path.Combine(scratch, file); args.AddRange(["-an", "-movflags", "+faststart", output]);
        // The total includes the gaps between pieces, matching the output, because each piece's
        // tail fills the gap after it.
        double total = pieces[^1].To - pieces[0].From;
        async Task Run()
        {
            // Timeout is at least 180 s, or 4 s per second of merged output; the result may be at
            // most 0.2 s short.
            await Media.Run(args, null, Math.Max(180000, (int)(total * 4000)));
            foreach (var list in lists) File.Delete(list);
            var produced = await Media.Duration(output);
            if (produced < total - .2) throw new IOException($"The merged {name} video is shorter than the requested interval: {produced:0.###} / {total:0.###}.");
            Store.Log($"Merged {pieces.Count} capture pieces of {name} into one {width}x{height} track.");
        }
        // Run() starts the job immediately; the caller awaits it with the other pending jobs. The
        // track offset places the merged video at its first piece.
        return (new Track(name, file, pieces[0].From - start), Run());
    }

    /// <summary>
    /// Same locking order as Stop, but with no Running or Recording check, so it tears down even
    /// during a recording; Cleanup then keeps that session for recovery.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await transition.WaitAsync();
        try
        {
            await export.WaitAsync();
            try { await Cleanup(); }
            finally { export.Release(); }
        }
        finally
        {
            transition.Release();
        }
    }
}

/// <summary>
/// Each video track's first frame, cached beside the clip's metadata, so the player can show it as a
/// poster while the track opens. Saves warm the cache; the player fills what is missing.
/// </summary>
static class FirstFrame66
{
    /// <summary>
    /// One PNG per video track, named after the track file, stored in the clip folder.
    /// </summary>
    internal static string PathFor(Clip clip, Track track) => Path.Combine(clip.Folder, "first-frame-" + Path.GetFileNameWithoutExtension(track.File) + ".png");
    internal static ImageSource Read(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad decodes the whole image before the stream is disposed, and Freeze lets WPF use
        // the image from other threads.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }
    /// <summary>
    /// Writes to a temporary file first, so the final path is only replaced after the whole file
    /// has been written.
    /// </summary>
    internal static void Write(string path, byte[] data) { File.WriteAllBytes(path + ".tmp", data); File.Move(path + ".tmp", path, true); }
    /// <summary>
    /// Extracts only missing frames, one track at a time, with a 30 s limit each; a failure is
    /// logged and the remaining tracks still run.
    /// </summary>
    internal static async Task Warm(Clip clip)
    {
        foreach (var track in clip.Videos.Where(t => !File.Exists(PathFor(clip, t))))
            try { await Media.Run(["-y", "-hide_banner", "-loglevel", "error", "-i", Path.Combine(clip.Folder, track.File), "-frames:v", "1", PathFor(clip, track)], timeout: 30000); }
            catch (Exception error) { Store.Log("First frame: " + error.Message); }
    }
}
