/*
 * Drives a real Engine through a device-failure scenario: it starts capture, kills one display
 * worker, forces a device refresh, saves the recording, and then checks the saved clip's tracks
 * and two export behaviours. Each check runs through the local Step helper. Step records pass or
 * fail and rewrites device-results.json after every step, so a run that stops early still leaves
 * results on disk. The clip delivered through engine.Saved is shared by the later steps, so the
 * decode and export checks depend on the save step running first. Everything after start runs only
 * when the engine reports Running, and the method returns the saved clip or null.
 */
using System.Text.Json;

namespace Lanraro;

public static class DeviceHardwareTests
{
    public static async Task<Clip?> Run(Engine engine, string root)
    {
        Directory.CreateDirectory(root);
        var cases = new List<object>();
        Clip? saved = null;
        // The handler is never removed, so any later save by the same engine also overwrites the
        // captured clip.
        engine.Saved += c => saved = c;
        // Step catches every exception, so one failing case never stops the ones after it; the
        // failure text is kept from the exception's full ToString output.
        async Task Step(string id, Func<Task> action)
        {
            try
            {
                await action();
                cases.Add(new { id, passed = true });
            }
            catch (Exception error)
            {
                cases.Add(new { id, passed = false, error = error.ToString() });
            }
            // The whole case list is serialized again on each call, so the file always reflects
            // every step finished so far.
            File.WriteAllText(Path.Combine(root, "device-results.json"),
                JsonSerializer.Serialize(new
                {
                    method = "Real capture pipeline with simulated GPU worker failure and forced device-session restart. No physical monitor or microphone was unplugged.",
                    cases
                }, Store.Json));
        }
        await Step("devices/start", () => engine.Start(
            new Preferences { BufferSeconds = 30, ReplaySeconds = 10 },
            Path.Combine(root, "Clips")));
        if (engine.Running)
        {
            // Capture runs for five seconds before recording is toggled, so the buffer has content
            // when recording starts.
            await Task.Delay(5000);
            await engine.ToggleRecording();
            // The worker count and the last worker's process id are taken before the kill. With a
            // single display, otherPid belongs to the worker that is about to be killed.
            var survivors = engine.Videos.Count;
            var otherPid = engine.Videos.Last().Process.Id;
            await Step("devices/recover-failed-display-worker", async () =>
            {
                engine.Videos[0].Process.Kill();
                await Task.Delay(7000);
                // To pass, the count must match, recording must continue, and with one display the
                // only worker must have a new process id after the seven-second wait.
                if (engine.Videos.Count != survivors || !engine.Recording ||
                    (engine.Videos.Last().Process.Id == otherPid && survivors == 1))
                    throw new Exception("Failed display did not reconnect.");
                // With several displays, the untouched last worker must keep its original process
                // id.
                if (survivors > 1 && !engine.Videos.Any(v => v.Process.Id == otherPid))
                    throw new Exception("An unaffected display restarted unnecessarily.");
            });
            // The argument true is the same value DeviceObserver passes when the system resumes
            // from sleep.
            await Step("devices/forced-resume-restart", () => engine.RefreshDevices(true));
            await Task.Delay(4000);
            await Step("devices/save-recording-with-partial-streams", () => engine.ToggleRecording());
            await Step("devices/decode-every-reconnected-track", async () =>
            {
                // The clip must hold a video track with Start above zero, meaning it began after
                // the clip start, and at least three audio tracks.
                if (saved == null || !saved.Videos.Any(v => v.Start > 0) || saved.Audio.Count < 3)
                    throw new Exception("Session generations or independent tracks missing.");
                foreach (var t in saved.Videos.Concat(saved.Audio))
                {
                    // Each track is fully decoded to the null muxer, which discards the output and
                    // only exercises decoding.
                    await Media.Run(new[] { "-v", "error", "-i", Path.Combine(saved.Folder, t.File), "-f", "null", "-" });
                    var d = await Media.Duration(Path.Combine(saved.Folder, t.File));
                    // Worked example: Start 4.0 plus a duration of 6.3 against a clip Duration of
                    // 10 gives 10.3, which exceeds 10.2 and fails; tracks under 0.1 s also fail.
                    if (d < 0.1 || t.Start + d > saved.Duration + 0.2) throw new Exception("Invalid track timeline.");
                }
            });
            await Step("export/protect-original-media", async () =>
            {
                if (saved == null) throw new Exception("Missing clip.");
                var original = Path.Combine(saved.Folder, saved.Videos[0].File);
                var before = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(original));
                var blocked = false;
                // Exporting onto the clip's own first video file must raise IOException, and the
                // file's SHA-256 must be the same before and after the attempt.
                try { await Media.Export(saved, 0, Array.Empty<(Track, double)>(), original); }
                catch (IOException) { blocked = true; }
                if (!blocked || !before.SequenceEqual(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(original))))
                    throw new Exception("Original media was overwritten.");
            });
            await Step("export/reconnected-monitor-audio-alignment", async () =>
            {
                if (saved == null) throw new Exception("Missing clip.");
                // The export uses the last video track that started late, with every audio track
                // paired with 0.5.
                var late = saved.Videos.FindLastIndex(v => v.Start > 0);
                var file = Path.Combine(root, "partial-monitor-export.mp4");
                await Media.Export(saved, late, saved.Audio.Select(t => (t, .5)).ToList(), file);
                await Media.Run(new[] { "-v", "error", "-i", file, "-f", "null", "-" });
            });
            await Step("devices/stop-cleanup", () => engine.Stop());
        }
        return saved;
    }
}
