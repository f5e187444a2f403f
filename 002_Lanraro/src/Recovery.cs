/*
 * Recovers work left behind when capture or saving was interrupted. RestorePending republishes
 * staged ".saving-*" folders under the staging root whose clip.json is complete and whose id is
 * not yet in the archive. CleanScratch first runs ClipLibrary.RecoverPublications, then deletes
 * buffer sessions with no recording start, and finally renames complete ".saving-*" folders in the
 * clips folder to their clip id or deletes incomplete ones. RestoreManual turns each buffer
 * session that has a recording start into a clip by trimming and re-encoding its segments through
 * Media.Run, then publishes it and deletes the session. An exception in one folder is logged and
 * the loop moves on to the next.
 */
using System.IO;
namespace Lanraro;

public static class Recovery
{
    public static async Task<int> RestorePending(string clips)
    {
        int restored = 0;
        if (!Directory.Exists(ClipLibrary.StagingRoot)) return 0;
        // ToArray takes the whole directory list before anything is published, so the loop works
        // from a fixed snapshot.
        foreach (var folder in Directory.EnumerateDirectories(ClipLibrary.StagingRoot, ".saving-*").ToArray())
        {
            var clip = Store.Read<Clip>(Path.Combine(folder, "clip.json")); if (clip is null) continue;
            // The id must be 32 hex digits with no dashes, the "N" format, because it is used as a
            // directory name on the next line.
            if (!Guid.TryParseExact(clip.Id, "N", out _)) continue;
            if (Directory.Exists(Path.Combine(ClipLibrary.ArchiveRoot, clip.Id)) || Directory.Exists(Path.Combine(ClipLibrary.ArchiveRoot, ".import-" + clip.Id))) continue;
            // A clip needs at least one video, and every video and audio file must resolve inside
            // the folder and exist; one missing file skips the whole clip.
            if (clip.Videos.Count == 0 || clip.Videos.Concat(clip.Audio).Any(t => !ClipLibrary.Within(Path.Combine(folder, t.File), folder) || !File.Exists(Path.Combine(folder, t.File)))) continue;
            // The count rises only after Publish returns without throwing.
            try { clip.Folder = folder; await ClipLibrary.Publish(clip, clips); restored++; }
            catch (Exception ex) { Store.Log("Pending clip recovery: " + ex); }
        }
        return restored;
    }
    public static void CleanScratch(string clips)
    {
        ClipLibrary.RecoverPublications();
        string buffer = Path.Combine(Store.Root, "buffer");
        if (Directory.Exists(buffer)) foreach (var dir in Directory.EnumerateDirectories(buffer))
        {
            // Folders whose names are not GUIDs are left untouched.
            if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out _)) continue;
            var journal = Store.Read<CaptureJournal>(Path.Combine(dir, "session.json"));
            // A session is kept only if its journal was read and has a recording start, so
            // RestoreManual can rebuild it; a missing or unreadable journal leads to deletion.
            if (journal?.RecordingStart is not null) continue;
            try { Directory.Delete(dir, true); } catch (Exception ex) { Store.Log(ex.Message); }
        }
        if (!Directory.Exists(clips)) return;
        foreach (var dir in Directory.EnumerateDirectories(clips, ".saving-*"))
        {
            var clip = Store.Read<Clip>(Path.Combine(dir, "clip.json"));
            // Only video files are checked here, not audio.
            if (clip is not null && clip.Videos.Count > 0 && clip.Videos.All(v => File.Exists(Path.Combine(dir, v.File))))
            {
                string final = Path.Combine(clips, clip.Id);
                // If the target already exists, the folder is left in place, because continue
                // skips the delete below.
                if (!Directory.Exists(final))
                {
                    // clip.json is rewritten after the move so its Folder points at the new
                    // location.
                    try { Directory.Move(dir, final); clip.Folder = final; Store.Write(Path.Combine(final, "clip.json"), clip); } catch (Exception ex) { Store.Log(ex.Message); }
                }
                continue;
            }
            try { Directory.Delete(dir, true); } catch (Exception ex) { Store.Log(ex.Message); }
        }
    }

    /// Restores an interrupted manual session as one clip with one video track per monitor, plus one
    /// track per audio source.
    public static async Task<int> RestoreManual(Action<string> notice)
    {
        int restored = 0;
        string buffer = Path.Combine(Store.Root, "buffer");
        if (!Directory.Exists(buffer)) return 0;
        foreach (var session in Directory.EnumerateDirectories(buffer).Where(p => Guid.TryParseExact(Path.GetFileName(p), "N", out _)).ToArray())
        {
            var journal = Store.Read<CaptureJournal>(Path.Combine(session, "session.json"));
            if (journal?.RecordingStart is null) continue;
            // The name matches the ".saving-*" pattern that RestorePending scans.
            string work = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N"));
            try
            {
                var recovered = journal.Videos.Select(t => (Track: t, Segments: Recover(session, t))).Where(x => x.Segments.Count > 0).ToList();
                if (recovered.Count == 0) throw new IOException("No completed frames are available for this interrupted recording.");
                // The window runs from the later of the recording start and the earliest segment
                // start to the latest segment end. Example: start 10, tracks starting at 12 and
                // 14, ending at 38 and 40, gives 12 to 40, a duration of 28.
                double end = recovered.Max(v => v.Segments[^1].End);
                double start = Math.Max(journal.RecordingStart.Value, recovered.Min(v => v.Segments[0].Start));
                if (end - start < 0.15) throw new IOException("The interrupted recording contains no completed interval.");
                notice("Recovering interrupted recording...");
                Directory.CreateDirectory(work);
                string encoder = await Media.Encoder(journal.Settings.Encoder, journal.Settings.Codec);
                var clip = new Clip { Name = "Recovered " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"), Kind = "Recovered recording", Duration = end - start, Folder = work, Category = "Desktop", SeparateAudioTracks = journal.Settings.SeparateAudioTracks };
                int counter = 0;
                foreach (var (track, trackSegments) in recovered)
                {
                    var segments = Engine.Select(trackSegments, start, end); if (segments.Count == 0) continue;
                    double trackStart = Math.Max(start, segments[0].Start); double trackEnd = Math.Min(end, segments[^1].End); if (trackEnd - trackStart < 0.15) continue;
                    // The counter rises only for tracks that reach this line, so file names stay
                    // consecutive.
                    string list = Media.Concat(segments.Select(s => s.File), Path.Combine(work, "video.txt")), file = $"monitor{++counter}.mp4";
                    bool hardware = encoder.EndsWith("_nvenc");
                    var args = new List<string> { "-y", "-v", "error" };
                    if (hardware) args.AddRange(["-hwaccel", "cuda", "-hwaccel_output_format", "cuda"]);
                    // The seek is relative to the first selected segment. Example: a trackStart of
                    // 12.5 with a segment starting at 12 seeks 0.5.
                    args.AddRange(["-f", "concat", "-safe", "0", "-i", list, "-ss", Media.Num(trackStart - segments[0].Start), "-t", Media.Num(trackEnd - trackStart),
                        "-vf", hardware ? $"scale_cuda={track.Width}:{track.Height}:format=yuv420p" : $"scale={track.Width}:{track.Height},format=yuv420p"]);
                    args.AddRange(Media.Encoding(encoder, journal.Settings.Quality, journal.Settings.Fps, journal.Settings.BitrateMbps, track.Width, track.Height));
                    args.AddRange(["-an", "-movflags", "+faststart", Path.Combine(work, file)]);
                    // The timeout is at least 180000 ms, otherwise 2000 ms per second of video;
                    // 120 s gives 240000.
                    await Media.Run(args, timeout: Math.Max(180_000, (int)((trackEnd - trackStart) * 2000)));
                    // The track offset is measured from the clip start.
                    File.Delete(list); clip.Videos.Add(new Track(track.Name, file, trackStart - start));
                }
                counter = 0;
                foreach (var a in journal.Audio)
                {
                    var segments = Engine.Select(Recover(session, a), start, end); if (segments.Count == 0) continue;
                    string list = Media.Concat(segments.Select(s => s.File), Path.Combine(work, "audio.txt")), file = $"audio{++counter}.m4a";
                    // Audio that starts before the window is skipped forward, and audio that
                    // starts after it is delayed. adelay, apad and -t together give every audio
                    // file the full clip length, hence offset 0. Example: start 12, segment at 13
                    // gives skip 0 and adelay 1000.
                    double skip = Math.Max(0, start - segments[0].Start), offset = Math.Max(0, segments[0].Start - start);
                    await Media.Run(["-y", "-v", "error", "-f", "concat", "-safe", "0", "-i", list, "-ss", Media.Num(skip), "-af", $"adelay={Math.Round(offset * 1000)}:all=1,apad",
                        "-t", Media.Num(end - start), "-c:a", "aac", "-b:a", "128k", "-ar", "48000", "-ac", "2", Path.Combine(work, file)], timeout: Math.Max(180_000, (int)((end - start) * 1000)));
                    File.Delete(list); clip.Audio.Add(new Track(a.Name, file, 0));
                }
                if (clip.Videos.Count == 0) throw new IOException("No recoverable video streams.");
                await Media.Run(["-y", "-v", "error", "-i", Path.Combine(work, clip.Videos[0].File), "-frames:v", "1", "-vf", "scale=480:-1", Path.Combine(work, "thumbnail.jpg")], timeout: 180_000);
                // The session is deleted only after Publish succeeds; on failure the catch removes
                // the staging folder and keeps the session.
                Store.Write(Path.Combine(work, "clip.json"), clip); await ClipLibrary.Publish(clip, journal.ClipFolder); Directory.Delete(session, true); restored++; notice("Recording recovered");
            }
            catch (Exception ex) { Store.Log(ex.ToString()); notice("Recording recovery needs attention: " + ex.Message); if (Directory.Exists(work)) Directory.Delete(work, true); }
        }
        return restored;

        // The path check runs outside the try, so its IOException aborts the whole session.
        // IOExceptions from reading the ledger only empty this track. Segments that end at or
        // before FirstFrameStart, or whose file is missing, are dropped, and the remaining starts
        // are clamped to it.
        List<Segment> Recover(string session, JournalTrack track)
        {
            string folder = Path.GetFullPath(track.Folder);
            if (!folder.StartsWith(Path.GetFullPath(session) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid recovery track path.");
            try { return SegmentLedger.Recover(folder).Select(line => Media.ParseSegmentLine(line, folder, track.Offset)).OfType<Segment>()
                .Where(s => s.End > track.FirstFrameStart && File.Exists(s.File)).Select(s => s with { Start = Math.Max(s.Start, track.FirstFrameStart) }).ToList(); }
            catch (IOException) { return []; }
        }
    }
}
