/*
 * Lists screenshot captures under a root folder as clips, first from screenshot.json manifests and
 * then from loose PNG files that no manifest claimed. The first loop fills a case-insensitive set
 * of manifest images, so it must finish before the lazy legacy query runs. Legacy files are
 * grouped by folder and file-name timestamp, so the per-monitor images of one capture form one
 * clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lanraro;

public static class ScreenshotLibrary
{
    /// <summary>
    /// The id comes from the upper-cased full path, so the same file keeps one id whatever the path
    /// casing; the first 16 bytes of its SHA-256 hash form the Guid.
    /// </summary>
    static string LegacyId(string file) =>
        new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(file).ToUpperInvariant()))[..16]).ToString("N");

    static Clip WithMetadata(Clip capture)
    {
        var folder = Path.Combine(Store.Root, "screenshots", capture.Id);
        // Saved clip.json values replace the capture, but folder, kind and images are set again
        // afterwards, so stored metadata cannot change which images a clip shows.
        var clip = Store.Read(Path.Combine(folder, "clip.json"), capture);
        clip.Folder = folder;
        clip.Kind = "Screenshot";
        clip.Videos = capture.Videos;
        return clip;
    }

    public static IEnumerable<Clip> List(string root)
    {
        var folder = Path.Combine(root, "Screenshots");
        if (!Directory.Exists(folder)) yield break;
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var manifest in Directory.EnumerateFiles(folder, "screenshot.json", SearchOption.AllDirectories))
        {
            var capture = Store.Read<Clip>(manifest, null);
            // A manifest is skipped unless its id is a 32-digit hex Guid and each listed image is
            // a .png inside the manifest's own folder; the extension test is case-sensitive.
            if (capture is null || !Guid.TryParseExact(capture.Id, "N", out _) ||
                capture.Videos.Count == 0 ||
                capture.Videos.Any(v => !ClipLibrary.Within(v.File, Path.GetDirectoryName(manifest)!) ||
                    Path.GetExtension(v.File) != ".png")) continue;
            capture.Videos = capture.Videos.Where(v => File.Exists(v.File)).ToList();
            if (capture.Videos.Count == 0) continue;
            foreach (var image in capture.Videos) covered.Add(Path.GetFullPath(image.File));
            yield return WithMetadata(capture);
        }

        var legacy = Directory.EnumerateFiles(folder, "*.png", SearchOption.AllDirectories)
            .Where(f => !covered.Contains(Path.GetFullPath(f)))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var capture in legacy.GroupBy(f =>
        {
            var match = Regex.Match(Path.GetFileName(f),
                @"^Screenshot (\d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2})-\d{3} .*DISPLAY\d+\.png$", RegexOptions.IgnoreCase);
            // Names that do not match the pattern form a group of their own, keyed by their full
            // path.
            return match.Success ? Path.Combine(Path.GetDirectoryName(f)!, match.Groups[1].Value) : f;
        }))
        {
            var images = capture.Select(f =>
            {
                var display = Regex.Match(Path.GetFileName(f), @"DISPLAY(\d+)\.png$", RegexOptions.IgnoreCase);
                return new Track(display.Success ? "Monitor " + display.Groups[1].Value : "Screenshot", f, 0);
            }).OrderBy(t => t.Name).ToList();
            var file = images[0].File;
            // Two images with one track name in a group, such as DISPLAY1 shots from the same
            // second with different millisecond parts, cannot share a clip, so each becomes its
            // own clip.
            if (images.Select(t => t.Name)
                .GroupBy(name => name)
                .Any(group => group.Count() > 1))
            {
                foreach (var image in images)
                {
                    yield return WithMetadata(new()
                    {
                        Id = LegacyId(image.File), Kind = "Screenshot",
                        Name = Path.GetFileNameWithoutExtension(image.File), Category = "Desktop",
                        Created = File.GetLastWriteTime(image.File), Videos = [image]
                    });
                }
                continue;
            }
            yield return WithMetadata(new()
            {
                Id = LegacyId(file),
                Kind = "Screenshot",
                Name = Path.GetFileNameWithoutExtension(file),
                Category = "Desktop",
                Created = File.GetLastWriteTime(file),
                Videos = images
            });
        }
    }
}
