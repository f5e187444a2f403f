/*
 * Exports part of a clip in two passes. First CombinedExport renders the whole clip, or only the
 * videos of one monitor name, to a uniquely named file under Store.Root/trim. That file is then
 * re-encoded from start for end − start seconds into a ".partial.mp4" file, which replaces the
 * destination once encoding finishes. Both temporary files are removed on success or failure.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace Lanraro;

public static class TrimExport
{
    public static async Task Run(Clip clip, IReadOnlyList<(Track track, double volume)> audio, string destination, double start, double end, string? monitor = null)
    {
        // NaN and infinite bounds are rejected, and the range must be at least 0.05 s inside the
        // clip's duration.
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end > clip.Duration || end - start < .05)
            throw new IOException("Choose a valid clip range.");
        var target = Path.GetFullPath(destination);
        if (clip.Videos.Concat(clip.Audio).Any(t => Path.GetFullPath(Path.Combine(clip.Folder, t.File)).Equals(target, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Choose a different filename to preserve the original.");
        var folder = Path.Combine(Store.Root, "trim");
        Directory.CreateDirectory(folder);
        var intermediate = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".mp4");
        var temp = destination + ".partial.mp4";
        // If monitor matches no video name, the filtered clip has no videos and CombinedExport
        // throws.
        var source = new Clip { Folder = clip.Folder, Duration = clip.Duration, Videos = clip.Videos.Where(t => monitor is null || t.Name == monitor).ToList(), Audio = clip.Audio };
        try
        {
            // separateAudio is left false here, so all audio is mixed into one stream before
            // trimming.
            await CombinedExport.Run(source, audio, intermediate);
            // Placing -ss before -i seeks the input, and -t sets the length. A range of 12.5 to 20
            // gives -ss 12.5 and -t 7.5.
            await Media.Run(new[] { "-y", "-v", "error", "-ss", Media.Num(start), "-i", intermediate, "-t", Media.Num(end - start),
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-threads", "2", "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", temp }, null, Math.Max(180000, (int)(clip.Duration * 10000)));
            File.Move(temp, destination, true);
        }
        finally
        {
            if (File.Exists(intermediate)) File.Delete(intermediate);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
