/*
 * Builds one MP4 from a clip's recordings with ffmpeg. Every monitor video is placed in a grid
 * tile on a black canvas, and the audio tracks are either mixed into one stream or kept as
 * separate named streams. First each video is probed to size the tiles. Then an argument list and
 * a filter graph are built: inputs are listed videos first, then audio, and the overlay chain
 * links each tile to the previous one. Output goes to a temporary ".partial.mp4" file, which is
 * moved over the destination only after encoding finishes.
 */
using System.IO;
using System.Text.Json;
using Media = Lanraro.Media;

namespace Lanraro;

public static class CombinedExport
{
    public static async Task Run(Clip clip, IReadOnlyList<(Track track, double volume)> tracks, string destination, bool separateAudio = false)
    {
        // The check compares full paths case-insensitively, so a destination that names any source
        // video or audio file is refused before anything is written.
        var resolved = Path.GetFullPath(destination);
        if (clip.Videos.Concat(clip.Audio).Any(t => string.Equals(resolved, Path.GetFullPath(Path.Combine(clip.Folder, t.File)), StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Choose a different filename to preserve the recording.");
        if (clip.Videos.Count == 0) throw new IOException("This clip has no monitor video.");
        // Each distinct track name gets one tile. Videos that share a name are drawn into the same
        // tile, each at its own start time.
        var groups = clip.Videos.Select(t => t.Name).Distinct().ToArray();
        // Tile size is the largest width and height over all videos, never below 2.
        int tileWidth = 2, tileHeight = 2;
        foreach (var track in clip.Videos)
        {
            using var probe = JsonDocument.Parse(await Media.Run(new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height", "-of", "json",
                Path.Combine(clip.Folder, track.File) }, Media.Probe));
            var stream = probe.RootElement.GetProperty("streams")[0];
            tileWidth = Math.Max(tileWidth, stream.GetProperty("width").GetInt32());
            tileHeight = Math.Max(tileHeight, stream.GetProperty("height").GetInt32());
        }
        // Rounds each size up to an even number, which yuv420p needs. For example, 1919 becomes
        // 1920 and 1080 stays 1080.
        tileWidth = (tileWidth + 1) / 2 * 2;
        tileHeight = (tileHeight + 1) / 2 * 2;
        // With 3 names there are 2 columns and (3+1)/2 = 2 rows, so the fourth tile stays black.
        int columns = groups.Length == 1 ? 1 : 2;
        int rows = (groups.Length + columns - 1) / columns;
        var args = new List<string> { "-y", "-v", "error", "-filter_complex_threads", "2" };
        foreach (var track in clip.Videos) args.AddRange(new[] { "-i", Path.Combine(clip.Folder, track.File) });
        // Audio inputs come after all video inputs, so audio track i is input number Videos.Count
        // + i.
        foreach (var (track, _) in tracks) args.AddRange(new[] { "-i", Path.Combine(clip.Folder, track.File) });
        var graph = new List<string>();
        graph.Add($"color=c=black:s={tileWidth * columns}x{tileHeight * rows}:r=30:d={Media.Num(clip.Duration)}[base]");
        var current = "base";
        for (int i = 0; i < clip.Videos.Count; i++)
        {
            var track = clip.Videos[i];
            var group = Array.IndexOf(groups, track.Name);
            // setpts moves the video to its start time on the output timeline. pad centres a
            // smaller video inside a black tile.
            graph.Add($"[{i}:v]setpts=PTS-STARTPTS+{Media.Num(track.Start)}/TB,pad={tileWidth}:{tileHeight}:(ow-iw)/2:(oh-ih)/2:color=black[v{i}]");
            // Tile position comes from the name's index: index 3 with 2 columns gives x =
            // tileWidth and y = tileHeight. With eof_action=pass and repeatlast=0, the canvas
            // shows again after a video ends.
            graph.Add($"[{current}][v{i}]overlay=x={group % columns * tileWidth}:y={group / columns * tileHeight}:eof_action=pass:repeatlast=0:enable='gte(t,{Media.Num(track.Start)})'[wall{i}]");
            current = "wall" + i;
        }
        args.AddRange(new[] { "-map", "[" + current + "]" });
        if (tracks.Count > 0 && separateAudio)
        {
            for (int i = 0; i < tracks.Count; i++)
            {
                // The start time becomes milliseconds, so 1.25 s gives adelay 1250, applied to all
                // channels. Negative starts become 0.
                graph.Add($"[{clip.Videos.Count + i}:a]volume={Media.Num(tracks[i].volume)},adelay={Math.Max(0, (int)(tracks[i].track.Start * 1000))}:all=1[separate{i}]");
                // Only the first audio stream is marked default, so players pick one track. MP4 keeps a
                // track's name as its handler name (the title tag is not stored), as Media.Export writes it.
                args.AddRange(new[] { "-map", $"[separate{i}]", "-metadata:s:a:" + i, "title=" + tracks[i].track.Name, "-metadata:s:a:" + i, "handler_name=" + tracks[i].track.Name, "-disposition:a:" + i, i == 0 ? "default" : "0" });
            }
            args.AddRange(new[] { "-c:a", "aac", "-b:a", "192k" });
        }
        else if (tracks.Count > 0)
        {
            // Each track is scaled by its own volume and delayed by its start time before mixing.
            for (int i = 0; i < tracks.Count; i++)
                graph.Add($"[{clip.Videos.Count + i}:a]volume={Media.Num(tracks[i].volume)},adelay={Math.Max(0, (int)(tracks[i].track.Start * 1000))}:all=1[a{i}]");
            // normalize=0 keeps the per-track volumes instead of dividing by the input count.
            // alimiter then holds peaks to 0.95, and duration=longest runs the mix until the last
            // track ends.
            graph.Add(string.Concat(Enumerable.Range(0, tracks.Count).Select(i => $"[a{i}]")) +
                      $"amix=inputs={tracks.Count}:normalize=0:duration=longest,alimiter=limit=0.95:level=false:latency=true[mix]");
            args.AddRange(new[] { "-map", "[mix]", "-c:a", "aac", "-b:a", "192k" });
        }
        else args.Add("-an");
        var temp = destination + ".partial.mp4";
        // -t cuts the output to the clip duration even if the canvas or audio runs longer.
        // faststart moves the index to the front of the file.
        args.AddRange(new[] { "-filter_complex", string.Join(';', graph), "-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-pix_fmt", "yuv420p", "-threads", "2", "-t",
            Media.Num(clip.Duration), "-movflags", "+faststart", temp });
        // The third argument grows with the clip but never drops below 180000: a 60 s clip gives
        // 600000. The finally block removes a partial file left by a failed run. After a
        // successful move, that file is already gone.
        try { await Media.Run(args, null, Math.Max(180000, (int)(clip.Duration * 10000))); File.Move(temp, destination, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
