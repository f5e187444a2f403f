/*
 * Runs a scripted sequence of hardware checks against a live Engine and writes the outcome as JSON
 * under the given root. Each check goes through T, which records a pass or the failure text and
 * never lets an error stop the sequence. Between checks, Sample measures the CPU and memory of
 * processes named Lanraro* or ffmpeg once per second. Clips saved during the run are collected
 * through the Saved event, and later checks decode, time and export them. The checks after start
 * run only if capture is running, and the results file is written in every case.
 */
using System.Diagnostics; using System.Text.Json; using System.Windows; using NAudio.CoreAudioApi;
namespace Lanraro;
public static class HardwareTests {
    public static async Task Run(Engine engine, string root, Action<string> status, bool longRun) {
        Directory.CreateDirectory(root); var results = new List<object>(); var samples = new List<object>(); var clips = new List<Clip>();
        // cpuPrev and last are shared by every Sample call, so the first reading of a phase is
        // measured against the last reading of the previous phase.
        engine.Saved += clips.Add; double cpuPrev = 0, last = 0; var clock = Stopwatch.StartNew();
        await Sample("idle", 5);
        await T("capture/start-all-connected-displays", async () => { await engine.Start(new Preferences { ReplaySeconds = 30, BufferSeconds = 600 }, Path.Combine(root, "Clips")); if (engine.Videos.Count != System.Windows.Forms.Screen.AllScreens.Length) throw new Exception("A connected display is missing."); });
        if (engine.Running) {
            await Sample("buffering", 10);
            await T("replay/1-second", () => engine.Replay(1)); await T("replay/5-seconds", () => engine.Replay(5));
            await T("recording/start", () => engine.ToggleRecording());
            await T("background/minimized-recording", async () => { Application.Current!.MainWindow!.WindowState = WindowState.Minimized; await Task.Delay(2000); if (!engine.Running || !engine.Recording) throw new Exception("Capture stopped when minimized."); });
            await Sample("recording-and-replay", 12);
            await T("replay/during-recording", () => engine.Replay(10));
            await T("recording/stop-save", () => engine.ToggleRecording());
            Application.Current!.MainWindow!.WindowState = WindowState.Normal;
            // Three overlapping replay saves of different lengths are awaited together, so the
            // check passes only if all of them complete.
            await T("replay/three-rapid-saves", () => Task.WhenAll(engine.Replay(1), engine.Replay(5), engine.Replay(10)));
            if (longRun) { await Sample("ten-minute-buffer", 610); await T("replay/600-seconds", () => engine.Replay(600)); }
            // Every saved video and audio track is decoded to a null output. Its probed duration
            // must then be within 0.2 seconds of the clip's duration.
            await T("media/all-saved-files-decode", async () => { foreach (var clip in clips) foreach (var t in clip.Videos.Concat<Track>(clip.Audio)) { var file = Path.Combine(clip.Folder, t.File); await Media.Run(["-hide_banner", "-loglevel", "error", "-i", file, "-f", "null", "-"], timeout: 600000); var d = await Media.Duration(file); if (Math.Abs(d - clip.Duration) > .2) throw new Exception(t.Name + " duration mismatch: " + d + " / " + clip.Duration); } });
            await T("audio/all-active-microphones", () => {
                using var d = new MMDeviceEnumerator();
                int mics = d.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Count;
                // Tracks whose names do not start with "PC Audio - " count as microphone tracks.
                // That count must equal the number of active capture endpoints, and no track may
                // report a failure.
                if (engine.Audio.Count(a => !a.Name.StartsWith("PC Audio - ")) != mics || engine.Audio.Any(a => a.Failure != null)) throw new Exception("Missing or failed microphone track.");
                return Task.CompletedTask;
            });
            await T("export/selected-audio-mix", async () => { var clip = clips.First(x => x.Audio.Count > 0); await Media.Export(clip, 0, clip.Audio.Take(2).Select(t => (t, 0.65)).ToList(), Path.Combine(root, "selected-mix.mp4"), null, false, false); await Media.Run(["-hide_banner", "-loglevel", "error", "-i", Path.Combine(root, "selected-mix.mp4"), "-f", "null", "-"], timeout: 180000); });
            await T("capture/stop-cleanup", () => engine.Stop());
        }
        File.WriteAllText(Path.Combine(root, "hardware-results.json"), JsonSerializer.Serialize(new { time = DateTime.UtcNow, monitors = System.Windows.Forms.Screen.AllScreens.Select(s => new { s.DeviceName, s.Bounds.Width, s.Bounds.Height, s.Primary }).ToArray(), encoder = engine.Encoder, results, samples, limitations = "CPU measurements include Lanraro and its FFmpeg workers. GPU counters, game FPS, physical unplug and A/V acoustic timing were not measured. Test clips remain local." }, Store.Json));
        status("Hardware tests finished");

        // A failing check is also logged with its id, and the full exception text is kept in the
        // results.
        async Task T(string id, Func<Task> body) { try { await body(); results.Add(new { id, ok = true }); } catch (Exception ex) { results.Add(new { id, ok = false, error = ex.ToString() }); Store.Log(id + ": " + ex); } }
        // CPU percent is the growth in summed processor time over the wall-clock interval, divided
        // by the logical processor count. For example, 2 CPU-seconds over 1 second on 8 processors
        // gives 25. The first reading of the run is 0 because there is no earlier time to compare.
        // Progress is reported and saved on the first second of each phase and every 30 seconds
        // after that.
        async Task Sample(string phase, int seconds) { for (int i = 0; i < seconds; i++) { await Task.Delay(1000); double now = clock.Elapsed.TotalSeconds; long ram = 0; double cpu = 0; foreach (var p in Process.GetProcesses()) using (p) { try { if (p.ProcessName.StartsWith("Lanraro", StringComparison.OrdinalIgnoreCase) || p.ProcessName == "ffmpeg") { ram += p.WorkingSet64; cpu += p.TotalProcessorTime.TotalSeconds; } } catch { } } double percent = last == 0 ? 0 : Math.Max(0, (cpu - cpuPrev) / (now - last) / Environment.ProcessorCount * 100); cpuPrev = cpu; last = now; samples.Add(new { phase, seconds = now, cpu = percent, ram = ram / 1048576.0, threads = Environment.ProcessorCount }); if (i % 30 == 0) { status($"Hardware test: {phase} {i + 1}/{seconds}s"); File.WriteAllText(Path.Combine(root, "hardware-progress.json"), JsonSerializer.Serialize(new { phase, sample = i + 1, seconds, results }, Store.Json)); } } }
    }
}
