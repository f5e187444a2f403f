/*
 * Drives storage and settings checks against the live window. SettingLookup finds controls inside
 * rows tagged SettingRow by their label text, and ReopenCheck collects a captured clip and writes
 * an exit summary. StorageChecks builds a test clip with ffmpeg and publishes it, then reuses that
 * published clip for the collision and recovery checks, so Publish must succeed first or both
 * later checks throw. Run wraps each check so that one failure is recorded without stopping the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanraro;

public partial class MainWindow
{
    sealed class SettingLookup
    {
        public string Root;
        public MainWindow Host;

        /// <summary>
        /// Matches any Grid under Body tagged SettingRow whose direct children include a TextBlock
        /// with exactly this text.
        /// </summary>
        IEnumerable<Grid> Rows(string label) =>
            Descendants<Grid>(Host.Body).Where(g => object.Equals(g.Tag, "SettingRow")
                && g.Children.OfType<TextBlock>().Any(t => t.Text == label));

        /// <summary>
        /// Single throws unless exactly one TextBox sits across the matching rows, so a missing or
        /// duplicated label fails loudly.
        /// </summary>
        internal TextBox Text(string label) => Rows(label).SelectMany(g => g.Children.OfType<TextBox>()).Single();

        internal ComboBox Combo(string label) => Rows(label).SelectMany(g => g.Children.OfType<ComboBox>()).Single();
    }

    sealed class ReopenCheck
    {
        public TaskCompletionSource<Clip> Captured;
        public Stopwatch Clock;
        public SettingLookup Settings;

        /// <summary>
        /// TrySetResult keeps only the first clip, and later captures are ignored instead of
        /// throwing.
        /// </summary>
        internal void OnCaptured(Clip clip) => Captured.TrySetResult(clip);

        /// <summary>
        /// Every flag except EngineStopped is a constant; EngineStopped and Seconds are read at the
        /// moment the file is written.
        /// </summary>
        internal void WriteExit() =>
            Store.Write(Path.Combine(Settings.Root, "reopen-exit.json"), new
            {
                Closed = true,
                Hidden = true,
                Reopened = true,
                Restored = true,
                Saved = true,
                Captured = true,
                EngineStopped = !Settings.Host.engine.Running,
                Seconds = Clock.Elapsed.TotalSeconds
            });
    }

    sealed partial class StorageChecks
    {
        public List<object> Results;
        public string Root;
        public MainWindow Host;
        public string PublicRoot;
        public Clip Published;

        /// <summary>
        /// Runs one named check and records either its result or the full exception text.
        /// results.json is rewritten after every check, so earlier results are already on disk if a
        /// later one hangs.
        /// </summary>
        internal async Task Run(string name, Func<Task<object>> run)
        {
            try
            {
                Results.Add(new { Name = name, Passed = true, Result = await run() });
            }
            catch (Exception e)
            {
                Results.Add(new { Name = name, Passed = false, Error = e.ToString() });
            }
            Store.Write(Path.Combine(Root, "results.json"), Results);
        }

        internal void Save(string name)
        {
            Host.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)Host.ActualWidth, (int)Host.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(Host);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(Root, name + ".png"));
            encoder.Save(stream);
        }

        internal async Task<object> Publish()
        {
            // The staging folder name is unique per call, so repeated runs never share files.
            string folder = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var clip = new Clip { Folder = folder, Name = "Replay Desktop", Category = "Desktop", Duration = 3 };
            for (int i = 1; i <= 2; i++)
            {
                string file = $"monitor{i}.mp4";
                // Two 3-second 640x360 60 fps test-pattern videos, produced by the same command
                // apart from the output name.
                await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=60", "-t", "3", "-c:v", "libx264", "-preset", "ultrafast", "-threads", "2", "-pix_fmt", "yuv420p", Path.Combine(folder, file)], null, 180000);
                clip.Videos.Add(new Track($"Monitor {i}", file, 0));
            }
            for (int i = 0; i < 3; i++)
            {
                string file = $"audio{i}.m4a";
                // Three 3-second tones at 440, 660 and 880 Hz. The first two are in the default
                // mix, and only the first has the System role.
                await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", $"sine=frequency={440 + i * 220}:sample_rate=48000", "-t", "3", "-c:a", "aac", Path.Combine(folder, file)], null, 180000);
                clip.Audio.Add(new Track(i == 0 ? "PC Audio - Speakers" : i == 1 ? "Microphone" : "Extra microphone", file, 0)
                {
                    DefaultMix = i < 2,
                    Role = i == 0 ? "System" : "Microphone"
                });
            }
            await Media.Run(["-y", "-v", "error", "-i", Path.Combine(folder, "monitor1.mp4"), "-frames:v", "1", "-vf", "scale=480:-1", Path.Combine(folder, "thumbnail.jpg")], null, 180000);
            // Records per-packet SHA-256 hashes of monitor1's video stream before publishing, as
            // the reference for the comparison further down.
            string packets = await Media.Run(["-v", "error", "-select_streams", "v:0", "-show_packets", "-show_data_hash", "sha256", "-show_entries", "packet=data_hash", "-of", "json", Path.Combine(folder, "monitor1.mp4")], Media.Probe, 180000);

            ClipLibrary.Write(clip);
            await ClipLibrary.Publish(clip, PublicRoot);
            Published = clip;

            // After publishing, exactly two public files must exist with Monitor in their names,
            // and the public root may hold only MP4s. The clip folder must keep every audio file
            // but no MP4.
            if (clip.PublicFiles.Count != 2 || clip.PublicFiles.Any(p => !File.Exists(p) || !Path.GetFileName(p).Contains("Monitor")))
                throw new Exception("Named monitor MP4 files missing.");
            if (Directory.EnumerateFiles(PublicRoot, "*", SearchOption.AllDirectories).Any(p => Path.GetExtension(p) != ".mp4"))
                throw new Exception("Internal files leaked into visible library.");
            if (clip.Audio.Any(a => !File.Exists(Path.Combine(clip.Folder, a.File))) || Directory.EnumerateFiles(clip.Folder, "*.mp4").Any())
                throw new Exception("Independent audio lost or duplicate video retained.");

            foreach (string file in clip.PublicFiles)
            {
                await Media.Run(["-v", "error", "-i", file, "-f", "null", "-"], null, 180000);
                // Each public file, including the one from monitor2, is compared with monitor1's
                // hashes. The check therefore relies on publishing copying packets unchanged and
                // on the two identical encodes matching.
                if (await Media.Run(["-v", "error", "-select_streams", "v:0", "-show_packets", "-show_data_hash", "sha256", "-show_entries", "packet=data_hash", "-of", "json", file], Media.Probe, 180000) != packets)
                    throw new Exception("Encoded original video packets changed.");
            }

            // Expects exactly two default tracks, neither of them Extra microphone.
            string[] defaults = clip.Audio.Where(a => ClipLibrary.DefaultAudio(clip, a)).Select(a => a.Name).ToArray();
            if (defaults.Length != 2 || defaults.Contains("Extra microphone"))
                throw new Exception("Default audio selection is wrong.");

            return new
            {
                Files = clip.PublicFiles.Select(p => Path.GetFileName(p)),
                DefaultAudio = defaults,
                PacketsUnchanged = true,
                LibraryClean = true,
                AudioTracks = clip.Audio.Count
            };
        }

        internal async Task<object> Collision()
        {
            if (Published == null)
                throw new Exception("Storage fixture unavailable.");
            // Snapshot of the published clip's metadata, compared afterwards to show that the
            // failed publish left it untouched.
            string existing = Path.Combine(Published.Folder, "clip.json");
            string before = File.ReadAllText(existing);
            string source = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(source);
            File.Copy(Published.PublicFiles[0], Path.Combine(source, "monitor.mp4"));
            // Reuses the published Id so Publish meets an existing clip, and the check passes only
            // if that surfaces as an IOException.
            var collision = new Clip
            {
                Id = Published.Id,
                Folder = source,
                Duration = 3,
                Name = "Collision",
                Videos = [new Track("Monitor 1", "monitor.mp4", 0)]
            };
            bool rejected = false;
            try
            {
                await ClipLibrary.Publish(collision, PublicRoot);
            }
            catch (IOException)
            {
                rejected = true;
            }
            // Besides the rejection, the original metadata, its public files and the collision's
            // own source video must all still exist.
            if (!rejected || !File.Exists(existing) || File.ReadAllText(existing) != before
                || Published.PublicFiles.Any(f => !File.Exists(f)) || !File.Exists(Path.Combine(source, "monitor.mp4")))
                throw new Exception("Collision damaged original or wasn't rejected.");
            return new { Rejected = rejected, OriginalKept = true, SourceKept = true };
        }

        internal async Task<object> Recovery()
        {
            await Task.Yield();
            if (Published == null)
                throw new Exception("Storage fixture unavailable.");
            string id = Guid.NewGuid().ToString("N");
            // Fakes an interrupted import: an .import- staging folder holding clip.json and
            // publish.json for recovery to find.
            string staging = Path.Combine(ClipLibrary.ArchiveRoot, ".import-" + id);
            Directory.CreateDirectory(staging);
            var restored = new Clip
            {
                Id = id,
                Folder = Path.Combine(ClipLibrary.ArchiveRoot, id),
                PublicRoot = PublicRoot,
                Duration = 3,
                Name = "Recovery test"
            };
            var pending = new List<ClipLibrary.PublicationFile>();
            for (int n = 0; n < 2; n++)
            {
                string target = Path.Combine(PublicRoot, "Desktop", "Recovery test " + id + " Monitor " + n + ".mp4");
                string temp = Path.Combine(PublicRoot, "Desktop", ".lanraro-" + id + "-" + n + ".partial.mp4");
                // Monitor 0 is copied straight to its final name, while monitor 1 is left as a
                // .partial temp file. Recovery thus faces one finished and one unfinished move,
                // both listed in pending.
                File.Copy(Published.PublicFiles[n], n == 0 ? target : temp, false);
                pending.Add(new ClipLibrary.PublicationFile { Temp = temp, Final = target });
                restored.PublicFiles.Add(target);
                restored.Videos.Add(new Track("Monitor " + n, target, 0));
            }
            foreach (Track track in Published.Audio)
            {
                // Audio goes into staging rather than the final folder, so finding it in
                // restored.Folder afterwards shows that recovery moved it.
                File.Copy(Path.Combine(Published.Folder, track.File), Path.Combine(staging, track.File), false);
                restored.Audio.Add(track);
            }
            Store.Write(Path.Combine(staging, "clip.json"), restored);
            Store.Write(Path.Combine(staging, "publish.json"), pending);
            // Recovery must report exactly one publication, delete staging, and leave both videos
            // and every audio file in place.
            if (ClipLibrary.RecoverPublications() != 1 || Directory.Exists(staging)
                || restored.PublicFiles.Any(p => !File.Exists(p))
                || restored.Audio.Any(t => !File.Exists(Path.Combine(restored.Folder, t.File))))
                throw new Exception("Interrupted publication failed recovery.");
            return new { Recovered = true, StagingRemoved = true, Videos = 2 };
        }
    }
}
