/*
 * Runs a scripted end-to-end check of the capture engine under a given root folder and writes the
 * outcome to result.json there. It starts an Engine from capture-settings.json, records 14 s while
 * a separate microphone reference runs, then decodes the recorded microphone track and measures
 * its offset against that reference. Unless quick-mic.flag exists, it goes on to check
 * screenshots, a 60 s replay, three only-new replays, a quick-save during recording, buffer
 * retention with a 5 s buffer, and captured sync. Every clip the engine saves is collected through
 * its Saved event and decoded in full before the next step. The finally block stops the engine and
 * shuts the application down on every exit path.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;

namespace Lanraro;

public partial class MainWindow : Window {
    public async Task VerifyEndToEndAudioPathAsync(string root) {
        Directory.CreateDirectory(root);
        var results = new List<object>();
        await using var capture = new Engine();
        var all = new List<Clip>();
        // Each saved clip is appended here, and later steps take the newest entry as the clip the
        // step just saved.
        capture.Saved += all.Add;
        MicrophoneReference? liveReference = null;
        try {
            string settingsFile = Path.Combine(root, "capture-settings.json");
            // The assignments below run whatever the file held, so auto-buffer, only-new replay,
            // sounds and autostart always start off and the buffer always starts at 120 s.
            Preferences settings = Store.Read(settingsFile, new Preferences { Fps = 60, Resolution = 0, BufferSeconds = 120, AutoBuffer = false });
            settings.AutoBuffer = false;
            settings.BufferSeconds = 120;
            settings.ReplayOnlyNew = false;
            settings.NotificationSounds = false;
            settings.StartWithWindows = false;
            // The window's own preferences are pointed at root/captures and written to the user
            // settings file, with disabled displays copied from the test settings.
            preferences.ClipFolder = Path.Combine(root, "captures");
            preferences.DisabledDisplays = settings.DisabledDisplays;
            Store.Write(Path.Combine(UserFolder, "settings.json"), preferences);
            await capture.Start(settings, Path.Combine(root, "recordings"));
            // These worker process IDs are compared in the retention step to show that no display
            // worker was restarted.
            int[] initialVideoProcessIds = capture.Videos.Select(v => v.Process.Id).ToArray();
            Stopwatch audioVerificationTime = Stopwatch.StartNew();
            Store.Write(Path.Combine(root, "phase.json"), new { PsPhase = "Recording with actual selected audio", Fps = settings.Fps, Encoder = settings.Encoder,
                                                                SelectedAudio = capture.Audio.Select(a => a.Name).ToArray() });
            AudioCapture? preparedMic = capture.Audio.FirstOrDefault(a => a.Role == "Microphone" && !a.Name.Contains("Sonar"));
            // The reference reads the engine's CaptureSeconds44 at its first buffer, which puts
            // its start on the same timeline as the start value read below.
            if (preparedMic != null) liveReference = new(preparedMic.DeviceId, () => capture.CaptureSeconds44);
            await capture.ToggleRecording();
            // Compare treats the decoded microphone track as beginning at this engine time.
            double start = capture.CaptureSeconds44;
            await Task.Delay(14000);
            liveReference?.Stop();
            await capture.ToggleRecording();
            var recording = all.Last(c => c.Kind == "Recording");
            await WriteAndValidate(recording);
            // The recording must hold at least as many audio tracks as there are selected sources.
            Check(recording.Audio.Count >= capture.Audio.Count, "A selected audio source disappeared from recording.");
            results.Add(new { Ok = true, recording.Duration, AudioSources = recording.Audio.Select(a => a.Name).ToArray(), recording.Videos.Count });
            if (liveReference != null && preparedMic != null) {
                // Decode the recorded microphone track rather than assuming its file or sample rate.
                Track micRecording = recording.Audio.First(a => IsTargetMicrophone(new AudioCapture(a.Name, preparedMic.Role, a.Name)));
                // Keeps the first channel, resamples to the reference rate and writes raw
                // little-endian 32-bit floats to stdout, which is the layout Compare casts from.
                byte[] actualSamples = await ReadTestBytes(new[] { "-v", "error", "-i", Path.Combine(recording.Folder, micRecording.File), "-af", "pan=mono|c0=c0",
                                                           "-ar", liveReference.Rate.ToString(), "-f", "f32le", "pipe:1" });
                var micResult = liveReference.Compare(actualSamples, start);
                Store.Write(Path.Combine(root, "microphone-sync.json"), micResult);
                results.Add(micResult);
                liveReference.Dispose();
                // Clearing the field keeps the finally block from disposing the reference a second
                // time.
                liveReference = null;
            }
            // With quick-mic.flag present, the run ends after the microphone check and reports
            // only the results so far.
            if (File.Exists(Path.Combine(root, "quick-mic.flag"))) {
                await capture.Stop();
                Store.Write(Path.Combine(root, "result.json"), new { Ok = true, Results = results });
                Application.Current.Shutdown();
                return;
            }
            // Take real desktop screenshots here so the image saver receives actual pixels.
            var shot = await CaptureScreenshot48();
            // There must be one screenshot per distinct screen name among the capture workers.
            Check(shot.Videos.Count == capture.Videos.Select(v => v.Name).Distinct().Count(), "Screenshot missed an enabled screen.");
            foreach(Track v in shot.Videos) { using var img = System.Drawing.Image.FromFile(v.File);
                // The track name's last word is taken as a 1-based screen number, so a name ending
                // in "2" selects AllScreens[1].
                var s = System.Windows.Forms.Screen.AllScreens[int.Parse(v.Name.Split(' ').Last()) - 1];
                Check(img.Width == s.Bounds.Width && img.Height == s.Bounds.Height, "Screenshot resolution changed."); }
            results.Add(new { Ok = true, shot.Videos.Count });
            OpenScreenshot(shot);
            // Screenshot and folder buttons are UI-thread commands; wait for the next WPF pass rather than racing layout.
            await Task.Delay(150);
            // The list is copied first, so clicks that change the visual tree do not disturb the
            // enumeration. Only buttons whose Tag is an int are clicked.
            foreach(Button b in Descendants<Button>(Body).Where(b => b.Tag is int).ToArray()) b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Prove a real 60s buffer works, not merely that F10 remains enabled in the default 120s configuration.
            Store.Write(Path.Combine(root, "phase.json"), new { PsPhase = "Buffering for an actual 60 second replay" });
            // Waits until the engine clock passes 68 s, which leaves 8 s more than the 60 s replay
            // needs. It polls once a second and fails as soon as any worker lacks recent frames.
            while(capture.CaptureSeconds44 < 68) {
                await Task.Delay(1000);
                if (capture.Videos.Any(v => !v.HasRecentFrames)) throw new IOException("A healthy capture worker was reported stalled.");
            }
            await capture.Replay(60);
            var oneMinute = all.Last();
            await WriteAndValidate(oneMinute);
            string saveTimingFile = Path.Combine(Store.Root, "capture-last-save-performance.json");
            JsonElement saveTiming = Store.Read(saveTimingFile, default(JsonElement));
            // The end time of the last save becomes the starting baseline for the first only-new
            // replay.
            double baseline = saveTiming.GetProperty("end").GetDouble();
            Check(Math.Abs(oneMinute.Duration - 60) < 0.03, "Full minute replay range changed.");
            results.Add(new { Ok = true, oneMinute.Duration, Videos = oneMinute.Videos.Count, Audio = oneMinute.Audio.Count });
            capture.Settings.ReplayOnlyNew = true;
            // Each cycle expects a clip spanning from the previous save's end to now. With a
            // baseline of 70.0 and a clock of 71.7, it expects about 1.7 s. Two immediate Replay
            // calls must return the same Task, the saved start must fall within 3 ms of the
            // baseline, and the duration must fall within 0.12 s of the expectation.
            for (int onlyNewReplay = 0; onlyNewReplay < 3; onlyNewReplay++) {
                await Task.Delay(1700);
                double expectedNew = capture.CaptureSeconds44 - baseline;
                Task replayA = capture.Replay(60), replayB = capture.Replay(60);
                Check(replayA == replayB, "Rapid F10 created duplicate saves.");
                await replayA;
                var clip = all.Last(); await WriteAndValidate(clip);
                string perfFile = Path.Combine(Store.Root, "capture-last-save-performance.json");
                JsonElement perf = Store.Read(perfFile, default(JsonElement));
                double actualStart = perf.GetProperty("start").GetDouble(), actualEnd = perf.GetProperty("end").GetDouble();
                Check(Math.Abs(actualStart - baseline) < 0.003 && Math.Abs(clip.Duration - expectedNew) < 0.12, "Only new footage repeated or skipped the previous interval.");
                // The next cycle starts where this save ended.
                baseline = actualEnd;
                results.Add(new { Cycle = onlyNewReplay + 1, BaselineSeconds = actualStart, StopSeconds = actualEnd, ActualSeconds = clip.Duration, ExactInterval = true, SingleSave = true });
            }
            capture.Settings.ReplayOnlyNew = false;
            await capture.ToggleRecording(); // Quick-save must work while recording.
            await Task.Delay(2400);
            await capture.Replay(5);
            await capture.ToggleRecording();
            await WriteAndValidate(all.Last());
            await capture.Replay(60);
            await WriteAndValidate(all.Last());
            Check(Math.Abs(all.Last().Duration - 60) < 0.03, "Disabling only-new did not restore the full minute.");
            results.Add(new { HotKeyWhileRecording = true, FullRangeRestored = true });
            // With the buffer cut to 5 s, the 17 s wait below makes old segments get pruned
            // several times over.
            capture.Settings.BufferSeconds = 5;
            capture.Settings.ReplayOnlyNew = false;
            // Retention must neither replace nor fork the single capture per enabled screen while recycling bounded-buffer segments.
            Store.Write(Path.Combine(root, "phase.json"), new { PsPhase = "Retention/pruning: ensure live workers do not restart" });
            await Task.Delay(17000);
            // Both ID lists are sorted first, so only the set of worker processes matters and not
            // their order.
            Check(initialVideoProcessIds.Order().SequenceEqual(capture.Videos.Select(v => v.Process.Id).Order()), "Retention restarted a healthy display.");
            Check(capture.Videos.All(v => v.HasRecentFrames), "Retention lost the newest segment.");
            await capture.Replay(5);
            await WriteAndValidate(all.Last());
            results.Add(new { RetentionWithMultipleScreens = true, WorkersKept = true });
            await capture.Stop();
            results.Add(new { Sync = await VerifyCapturedSync(Path.Combine(root, "sync"), 60, 0, "NVIDIA", 9.2) });
            Store.Write(Path.Combine(root, "result.json"), new { Ok = true, Results = results, Saved = all.Count });
        } catch (Exception e) { Store.Write(Path.Combine(root, "result.json"), new { Ok = false, Error = e.ToString(), Results = results }); }
        finally {
            // The catch above has already written result.json with Ok false and any partial
            // results. Cleanup here runs after success, failure or the quick-mic return.
            liveReference?.Dispose();
            if (capture.Recording) await capture.ToggleRecording();
            if (capture.Running) await capture.Stop();
            Application.Current.Shutdown();
        }
    }
    /// <summary>
    /// Writes the saved clip's metadata, then decodes every track to the end with errors fatal, so
    /// a damaged or truncated file fails the step that saved it.
    /// </summary>
    async Task WriteAndValidate(Clip clip) {
        // The -xerror flag makes the decoder stop at the first error, and the null output discards
        // frames, so only decode failures surface.
        ClipLibrary.Write(clip);
        foreach (var track in clip.Videos.Concat(clip.Audio))
            await Media.Run(["-v", "error", "-xerror", "-i", Path.Combine(clip.Folder, track.File), "-f", "null", "-"], null, 180000);
    }
    /// <summary>
    /// The microphone the sync check follows: a real microphone, not a Sonar virtual device (the
    /// same rule that picks preparedMic).
    /// </summary>
    static bool IsTargetMicrophone(AudioCapture a) => a.Role == "Microphone" && !a.Name.Contains("Sonar");
    /// <summary>
    /// Records one microphone beside the engine as a timing reference: the first channel of its
    /// float samples, with the engine clock read at the first buffer. Compare finds where that
    /// reference sits in the recorded track.
    /// </summary>
    sealed class MicrophoneReference : IDisposable {
        /// <summary>
        /// The samples list is locked because DataAvailable fires on NAudio's capture thread while
        /// Compare reads the list from the caller. The first field stays NaN until the first buffer
        /// arrives.
        /// </summary>
        readonly NAudio.CoreAudioApi.WasapiCapture input; readonly List<float> samples = new(); double first = double.NaN;
        public int Rate => input.WaveFormat.SampleRate;
        public MicrophoneReference(string deviceId, Func<double> clock) {
            // The enumerator is disposed once the device is resolved, while the capture keeps the
            // device.
            using (var devices = new NAudio.CoreAudioApi.MMDeviceEnumerator()) input = new(devices.GetDevice(deviceId));
            int frame = input.WaveFormat.BlockAlign;
            // Reads one float at the start of each block-aligned frame, which is the first
            // channel, and skips any trailing partial frame.
            input.DataAvailable += (_, e) => { lock (samples) { if (double.IsNaN(first)) first = clock(); for (int i = 0; i + frame <= e.BytesRecorded; i += frame) samples.Add(BitConverter.ToSingle(e.Buffer, i)); } };
            input.StartRecording();
        }
        /// <summary>
        /// Stopping keeps the collected samples, which Compare still needs.
        /// </summary>
        public void Stop() => input.StopRecording();
        /// <summary>
        /// f32 is the recorded track as mono floats at Rate from the recording start (engine time
        /// start). A quarter second of reference, one second in, is slid ±0.25 s around where the
        /// clocks place it; the best match gives the offset between the two.
        /// </summary>
        public object Compare(byte[] f32, double start) {
            float[] recorded = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(f32).ToArray(), reference;
            lock (samples) reference = samples.ToArray();
            // The expected value is the index in the recording that should hold reference sample
            // Rate, one second in. At 48000 Hz with first − start = 0.5 s, that gives 24000 +
            // 48000 = 72000, a 12000-sample window and lags of ±12000.
            int length = Rate / 4, expected = (int)Math.Round((first - start) * Rate) + Rate, bestLag = 0; double best = double.MinValue;
            if (reference.Length < Rate + length) throw new IOException("Microphone reference is shorter than 1.25 s.");
            // The score is a plain dot product with no normalization. Lags that would run the
            // window outside the recording are skipped.
            for (int lag = -Rate / 4; lag <= Rate / 4; lag++) {
                int at = expected + lag; if (at < 0 || at + length > recorded.Length) continue;
                double sum = 0; for (int i = 0; i < length; i++) sum += reference[Rate + i] * recorded[at + i];
                if (sum > best) { best = sum; bestLag = lag; }
            }
            // The best score stays at MinValue only if every lag was skipped.
            if (best == double.MinValue) throw new IOException("Recorded microphone track does not cover the reference.");
            // The offset converts lag to milliseconds, so a lag of 480 at 48000 Hz gives 10 ms. A
            // positive value means the reference audio sits later in the recording than the clocks
            // predict.
            return new { ReferenceStart = first, RecordingStart = start, OffsetMs = bestLag * 1000.0 / Rate, Correlation = best };
        }
        public void Dispose() => input.Dispose();
    }
}
