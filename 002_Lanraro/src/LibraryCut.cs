/*
 * Cuts a time range of a clip into a new clip. Save first works out how much of each video and
 * audio track falls inside the range. It then renders every overlapping track into a staging
 * folder at the same time, trying a stream copy for video and re-encoding when the copy comes out
 * short. After that it writes a thumbnail, publishes the cut and dates the published files like
 * the original. CutVideo70 probes the source to build re-encode output arguments, and
 * PreferredCover55 reuses the same choice of poster track for covers.
 */
using System.IO;

namespace Lanraro;

public static class LibraryCut
{
    /// <summary>
    /// Returns only output arguments: encoder settings followed by the target path. Save appends
    /// them after its own seek and input arguments. If probing fails, the codec stays "h264" and
    /// the bit rate comes from the default.
    /// </summary>
    internal static async Task<IEnumerable<string>> CutVideo70(string source, string target)
    {
        var codec = "h264"; long rate = 0;
        try
        {
            // The probe output is read as key=value lines. The first positive bit_rate kept is
            // either the stream's or the container's, depending on which line comes first.
            foreach (var line in (await Media.Run(new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=codec_name,bit_rate:format=bit_rate", "-of", "default=noprint_wrappers=1", source }, Media.Probe, 15000)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Splits at the first '=' only, so a value that itself contains '=' is kept whole.
                var kv = line.Split('=', 2);
                if (kv.Length < 2) continue;
                if (kv[0] == "codec_name") codec = kv[1];
                else if (kv[0] == "bit_rate" && long.TryParse(kv[1], out var bits) && bits > 0 && rate == 0) rate = bits;
            }
        }
        catch { }
        var preferred = codec == "hevc" ? "HEVC" : "H.264";
        // If the encoder lookup throws, the software H.264 encoder is used.
        string encoder; try { encoder = await Media.Encoder("Auto", preferred); } catch { encoder = "libx264"; }
        // An unknown rate becomes 20,000,000. A measured 150,000,000 is capped at 100,000,000 and
        // 500,000 is raised to 1,000,000. The buffer is always twice the cap, so 20 Mbps gives
        // 40,000,000.
        var bitrate = Math.Clamp(rate > 0 ? rate : 20_000_000L, 1_000_000L, 100_000_000L);
        var args = new List<string> { "-an" };
        // -an drops audio, because Save cuts audio tracks separately. Encoders outside these three
        // families get their arguments from Media.Encoding, with the rate in whole megabits and at
        // least 1, so 20,000,000 is passed as 20.
        if (encoder.EndsWith("_nvenc")) args.AddRange(new[] { "-c:v", encoder, "-preset", "p5", "-tune", "hq", "-rc", "vbr", "-cq", "21", "-b:v", "0", "-maxrate", bitrate.ToString(), "-bufsize", (bitrate * 2).ToString(), "-bf", "2", "-g", "120" });
        else if (encoder == "libx265") args.AddRange(new[] { "-c:v", "libx265", "-preset", "fast", "-crf", "24", "-maxrate", bitrate.ToString(), "-bufsize", (bitrate * 2).ToString(), "-x265-params", "pools=4" });
        else if (encoder.StartsWith("libx264")) args.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "21", "-maxrate", bitrate.ToString(), "-bufsize", (bitrate * 2).ToString(), "-threads", "4" });
        else args.AddRange(Media.Encoding(encoder, 21, 60, (int)Math.Max(1, bitrate / 1_000_000), 1920, 1080, false));
        // HEVC sources get the hvc1 tag unless the encoder is libx264.
        if (codec == "hevc" && !encoder.StartsWith("libx264")) args.AddRange(new[] { "-tag:v", "hvc1" });
        // The target must come last, after all options.
        args.AddRange(new[] { "-movflags", "+faststart", target });
        return args;
    }

    public static async Task<Clip> Save(Clip original, string publicRoot, double start, double end, string preferredMonitor = "Monitor 1")
    {
        // For example, start 5 and end 5.05 is rejected because the range is under 0.1 seconds. An
        // end past the clip's duration is rejected too.
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end > original.Duration || end - start < 0.1) throw new IOException("Choose a valid range.");
        // The cut keeps the original's metadata and creation time, but its duration is the chosen
        // range.
        var cut = new Clip { ParentClipId = original.Id, Name = ClipLibrary.DisplayName(original), Kind = original.Kind, Category = original.Category, Duration = end - start, Favorite = original.Favorite, Created = original.Created, SeparateAudioTracks = original.SeparateAudioTracks };
        // The folder name carries the cut's id. The finally block checks this name before it
        // deletes anything.
        var stage = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + cut.Id);
        Directory.CreateDirectory(stage);
        cut.Folder = stage;
        try
        {
            // If reading a track's length fails, it is marked MaxValue. That means the track is
            // assumed to last until the range ends.
            var available = new Dictionary<Track, double>();
            foreach (var track in original.Videos.Concat(original.Audio))
                try { available[track] = await Media.Duration(Path.Combine(original.Folder, track.File)); }
                catch { available[track] = double.MaxValue; }
            var work = new List<Task>();
            foreach (var track in original.Videos.Concat(original.Audio))
            {
                var video = original.Videos.Contains(track);
                // For a range of 10 to 20 and a track starting at 12 with 5 seconds of media:
                // min(20, 17) - max(10, 12) = 5. The seek is max(0, 10 - 12) = 0, and the track
                // starts at 2 in the cut.
                var overlap = Math.Min(end, available[track] == double.MaxValue ? end : track.Start + available[track]) - Math.Max(start, track.Start);
                // Tracks that overlap the range by 0.05 seconds or less are skipped.
                if (overlap <= 0.05) continue;
                // The name uses the count taken before this track is added, so video-0.mp4 and
                // video-1.mp4 match their places in cut.Videos.
                var file = (video ? "video-" : "audio-") + (video ? cut.Videos.Count : cut.Audio.Count) + (video ? ".mp4" : ".m4a");
                var target = Path.Combine(stage, file);
                // The seek comes before -i, and -t limits the output to the overlap.
                var args = new List<string> { "-y", "-v", "error", "-ss", Media.Num(Math.Max(0, start - track.Start)), "-i", Path.Combine(original.Folder, track.File), "-t", Media.Num(overlap) };
                // Audio is always re-encoded to AAC, so its argument list is complete here. Video
                // arguments are finished inside Render.
                if (!video) args.AddRange(new[] { "-vn", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", target });
                // Video first tries a stream copy into a separate list, leaving args with only the
                // input part. A copy is kept if it is no more than 0.15 seconds short of the
                // overlap. Otherwise the re-encode arguments are appended and the same target is
                // overwritten.
                async Task Render()
                {
                    if (video)
                    {
                        var copy = new List<string>(args) { "-an", "-c:v", "copy", "-movflags", "+faststart", target };
                        // The timeout grows with length. A 45 second overlap allows max(60000,
                        // 90000) = 90000 ms for the copy and max(180000, 450000) = 450000 ms for
                        // the later run.
                        try { await Media.Run(copy, timeout: Math.Max(60000, (int)(overlap * 2000))); if (await Media.Duration(target) >= overlap - .15) return; }
                        catch (Exception ex) { Store.Log("Cut copy fallback: " + ex.Message); }
                        args.AddRange(await CutVideo70(Path.Combine(original.Folder, track.File), target));
                    }
                    await Media.Run(args, timeout: Math.Max(180000, (int)(overlap * 10000)));
                    // Verification here is by duration only.
                    if (await Media.Duration(target) < overlap - .15) throw new IOException("Cut verification failed.");
                }
                // Calling Render starts the work at once, so all tracks run at the same time. Each
                // track's record is added before its render finishes.
                work.Add(Render());
                (video ? cut.Videos : cut.Audio).Add(track with { File = file, Start = Math.Max(0, track.Start - start) });
            }
            // If any render throws, the exception comes out here and the finally block removes the
            // staged files.
            await Task.WhenAll(work);
            if (cut.Videos.Count == 0) throw new IOException("No video within this range.");
            // Uses the same poster choice as PreferredCover55.Track.
            var poster = cut.Videos.FirstOrDefault(v => v.Name == preferredMonitor) ?? cut.Videos[0];
            // The thumbnail is one frame, 480 wide, with the height scaled to keep the aspect
            // ratio.
            await Media.Run(new[] { "-y", "-v", "error", "-i", Path.Combine(stage, poster.File), "-frames:v", "1", "-vf", "scale=480:-1", Path.Combine(stage, "thumbnail.jpg") }, timeout: 180000);
            await ClipLibrary.Publish(cut, publicRoot);
            // Each published file gets the original clip's creation time as both its creation and
            // last-write time.
            foreach (var f in cut.PublicFiles) { File.SetCreationTime(f, original.Created); File.SetLastWriteTime(f, original.Created); }
            return cut;
        }
        finally { if (Directory.Exists(stage) && ClipLibrary.Within(stage, ClipLibrary.StagingRoot) && Path.GetFileName(stage) == ".saving-" + cut.Id) Directory.Delete(stage, true); }
    }
}

/// <summary>The clip's picture from the preferred monitor: its track, and a cover frame kept beside clip.json.</summary>
public static class PreferredCover55
{
    /// <summary>The preferred monitor's first track, else the clip's first video, as the poster of a cut is chosen.</summary>
    public static Track Track(Clip clip, string monitor) => clip.Videos.FirstOrDefault(v => v.Name == monitor) ?? clip.Videos[0];

    /// <summary>The cover's path, made once per monitor from the first frame of its track, 480 pixels wide like thumbnail.jpg.</summary>
    public static async Task<string> Ensure(Clip clip, string monitor)
    {
        var track = Track(clip, monitor);
        // The file name comes from the track's index, so the second video gives cover-1.jpg. Clips
        // whose monitor resolves to the same track share one cover.
        var cover = Path.Combine(clip.Folder, $"cover-{clip.Videos.IndexOf(track)}.jpg");
        // An existing cover is reused without checking whether it is still current.
        if (!File.Exists(cover)) await Media.Run(new[] { "-y", "-v", "error", "-i", Path.Combine(clip.Folder, track.File), "-frames:v", "1", "-vf", "scale=480:-1", cover }, timeout: 180000);
        return cover;
    }
}
