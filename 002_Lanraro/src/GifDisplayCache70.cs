/*
 * Serves smaller GIF copies for files whose names mark them as avatars, nameplates or banners.
 * Resolve is called with an original path and returns that path until a cached copy exists. On a
 * miss it queues one background Build for that target, and the shared semaphore lets only one
 * build run at a time. Copies live under the store's cache folder and are named by a hash of the
 * source's identity and the width, so an edited source maps to a new name.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lanraro;

// Adds a smaller display copy of a GIF, keeping its transparency and frame timing.
internal static class GifDisplayCache70 {
    static string Folder => Path.Combine(Store.Root, "cache", "gif70");
    static readonly SemaphoreSlim worker = new(1);
    static readonly ConcurrentDictionary<string, byte> queued = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Chooses the target width from the file name prefix, ignoring case. For example
    /// "Avatar-01.gif" gives 320, and a name without any of the three prefixes gives null, which
    /// makes Resolve return the original path.
    /// </summary>
    internal static int? WidthFor(string path) {
        var name = Path.GetFileName(path).ToLowerInvariant();
        if (name.StartsWith("avatar-")) return 320;
        if (name.StartsWith("nameplate-")) return 720;
        if (name.StartsWith("banner-")) return 1280;
        return null;
    }

    static string? Target(string path, int width) {
        try {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            // Path, size, modification time and width all enter the key, so a changed file or
            // width gets a different cache name instead of a stale copy. Only the first 24 hex
            // digits of the SHA-256 digest are kept.
            var key = $"{info.FullName.ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{width}";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).AsSpan(0, 24).ToString();
            return Path.Combine(Folder, hash + ".gif");
        } catch { return null; }
    }

    internal static string Resolve(string path) {
        if (!Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase) || WidthFor(path) is not int width) return path;
        var target = Target(path, width);
        if (target == null) return path;
        if (File.Exists(target)) return target;
        // A copy larger than its original is worthless; this marker avoids
        // repeatedly encoding an unsuitable GIF.
        if (File.Exists(target + ".keep")) return path;
        // TryAdd lets only the first caller start a build for a target while the entry stays in
        // the set. Every caller gets the original path in the meantime.
        if (queued.TryAdd(target, 0)) _ = Task.Run(() => Build(path, target, width));
        return path;
    }

    static async Task Build(string path, string target, int width) {
        await worker.WaitAsync();
        // Encoding writes to this side file, which is moved into place only afterwards, so
        // Resolve's existence check never returns a half-written target.
        var partial = target + ".partial.gif";
        try {
            Directory.CreateDirectory(Folder);
            // Frame timing is passed through and the palette reserves a transparent entry.
            await Media.Run(["-y", "-v", "error", "-i", path,
                "-filter_complex", $"[0:v]scale='min(iw,{width})':-2:flags=lanczos,split[a][b];[a]palettegen=max_colors=256:stats_mode=full:reserve_transparent=1[p];[b][p]paletteuse=dither=sierra2_4a:diff_mode=rectangle",
                "-fps_mode", "passthrough", "-loop", "0", partial]);
            var input = new FileInfo(path);
            var output = new FileInfo(partial);
            if (output.Exists && output.Length > 0) {
                if (output.Length >= input.Length) { File.Delete(partial); File.WriteAllText(target + ".keep", ""); }
                else File.Move(partial, target, true);
            }
        } catch (Exception ex) { Store.Log("GIF display copy: " + ex.Message); } finally {
            try { if (File.Exists(partial)) File.Delete(partial); } catch { }
            worker.Release();
        }
    }
}
