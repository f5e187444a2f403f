/*
 * Storage-related helpers: a hover marker adorner for a filmstrip, a self-check for data-folder
 * migration and settings recovery, path resolution for user data and clip folders, and a thumbnail
 * cache. DataRoot combines registry hints with ResolveRoot and Writable to choose the data folder,
 * and ClipFolder reuses Writable to choose where recordings go. Storage35Verification builds
 * scratch folders under a given root, drives ResolveRoot, Store and ClipLibrary against them, and
 * always restores Store.Root when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Threading;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using WpfImage = System.Windows.Controls.Image;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using System.Windows.Media.TextFormatting;

namespace Lanraro;
internal sealed class FilmstripPointer : Adorner {
    private double position; private bool visible;
    private readonly Pen line = new(new SolidColorBrush(Color.FromRgb(150, 197, 255)), 2);
    /// <summary>
    /// The mouse-move handler is registered with handledEventsToo set to true, so the marker keeps
    /// tracking even when child elements mark the event handled. Leaving the target hides the
    /// marker.
    /// </summary>
    private FilmstripPointer(FrameworkElement target) : base(target) { IsHitTestVisible = false; ClipToBounds = true; target.AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler((_, e) => { position = e.GetPosition(target).X; visible = true; InvalidateVisual(); }), true); target.MouseLeave += (_, _) => { visible = false; InvalidateVisual(); }; }
    /// <summary>
    /// The adorner layer only exists once the target is in the visual tree, so attaching waits for
    /// Loaded. The duplicate check stops a second marker from being added when Loaded fires again,
    /// for example after the element is re-parented.
    /// </summary>
    internal static void Attach(FrameworkElement target) =>
        target.Loaded += (_, _) => {
            var layer = AdornerLayer.GetAdornerLayer(target);
            if (layer is not null && !(layer.GetAdorners(target) ?? Array.Empty<Adorner>()).Any(a => a is FilmstripPointer))
                layer.Add(new FilmstripPointer(target));
        };
    protected override void OnRender(DrawingContext dc) {
        if (!visible) return;
        var size = AdornedElement.RenderSize;
        dc.PushClip(new RectangleGeometry(new Rect(size)));
        // A 48 px band is centred on the pointer, with its left edge clamped at 0. The pushed clip
        // trims any part that runs past the element.
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(35, 121, 174, 236)), null, new Rect(Math.Max(0, position - 24), 0, 48, size.Height));
        dc.DrawLine(line, new Point(position, 0), new Point(position, size.Height));
        dc.DrawLine(line, new Point(0, size.Height - 1), new Point(size.Width, size.Height - 1));
        dc.Pop();
    }
}

internal static class Storage35Verification {
    /// <summary>
    /// Each check throws IOException with a message on failure, so the returned flags are only
    /// reached when every check has passed.
    /// </summary>
    internal static object Run(string root) {
        var oldStore = Store.Root;
        Directory.CreateDirectory(root);
        try {
            var oldData = Path.Combine(root, "old-install", "Data"); var newData = Path.Combine(root, "new-install", "Data"); var userData = Path.Combine(root, "user-data");
            Directory.CreateDirectory(Path.Combine(oldData, "users", "existing")); Store.Write(Path.Combine(oldData, "users", "existing", "account.json"), new Account { Username = "existing" });
            Directory.CreateDirectory(newData);
            // An empty new-install folder and a populated old one are set up, and the old folder
            // must win whether it arrives as the remembered path or as the previous install path.
            if (StoragePaths.ResolveRoot(newData, userData, oldData, "") != Path.GetFullPath(oldData) || StoragePaths.ResolveRoot(newData, userData, "", oldData) != Path.GetFullPath(oldData))
                throw new IOException("A new installer abandoned the previous data folder.");

            Store.Root = oldData;
            var settings = Path.Combine(oldData, "users", "existing", "settings.json");
            // The settings are written twice and then corrupted. The check expects Store.Read to
            // fall back to the first written values (Fps 120, BufferSeconds 90), not to the
            // defaults.
            Store.Write(settings, new Preferences { Fps = 120, BufferSeconds = 90, InterfaceScale = 1.12, ClipFolder = Path.Combine(root, "old-clips") });
            Store.Write(settings, new Preferences { Fps = 60, BufferSeconds = 180, InterfaceScale = 1.05, ClipFolder = Path.Combine(root, "old-clips") });
            File.WriteAllText(settings, "{broken");
            var recovered = Store.Read(settings, new Preferences());
            if (recovered.Fps != 120 || recovered.BufferSeconds != 90)
                throw new IOException("Corrupt settings reset instead of using the backup.");
            Store.Write(settings, recovered);
            if (Store.Read(settings, new Preferences()).Fps != 120) throw new IOException("Recovered settings did not persist.");

            var clip = new Clip { PublicRoot = Path.Combine(root, "old-clips"), Videos = [new("Monitor 1", "video.mp4", 0)], PublicFiles = [Path.Combine(root, "old-clips", "video.mp4")] };
            var archive = Path.Combine(ClipLibrary.ArchiveRoot, clip.Id); Directory.CreateDirectory(archive);
            File.WriteAllText(Path.Combine(archive, "video.mp4"), "fixture"); Store.Write(Path.Combine(archive, "clip.json"), clip);
            // The clip sits in the archive root while List is given a different folder, so the
            // check only passes if archived clips are listed regardless of the chosen save folder.
            if (!ClipLibrary.List(Path.Combine(root, "new-clips")).Any(c => c.Id == clip.Id)) throw new IOException("Changing the save folder hid archived clips.");
            return new { previousDataFound = true, dataRecovered = true, settingsRecovered = true, settingsArchivedVisible = true };
        } finally { Store.Root = oldStore; }
    }
}

internal static class StoragePaths {
    /// <summary>
    /// Creates the directory as a side effect, then creates and deletes a uniquely named probe
    /// file. Only IOException and UnauthorizedAccessException become false; any other exception
    /// propagates.
    /// </summary>
    internal static bool Writable(string path) {
        try {
            Directory.CreateDirectory(path);
            var probe = Path.Combine(path, ".lanraro-write-" + Guid.NewGuid().ToString("N"));
            using (File.Create(probe)) { }
            File.Delete(probe);
            return true;
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    internal static string DataRoot(string legacy, string perUser) {
        string remembered = "", previous = "";
        try {
            // Registry errors are swallowed, leaving remembered or previous as empty strings,
            // which ResolveRoot then skips.
            using var settings = Registry.CurrentUser.OpenSubKey(@"Software\Lanraro");
            remembered = settings?.GetValue("DataLocation") as string ?? "";
            using var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lanraro");
            var install = uninstall?.GetValue("InstallLocation") as string ?? "";
            if (install.Length > 0) previous = Path.Combine(install, "Data");
        } catch { }
        var resolved = ResolveRoot(legacy, perUser, remembered, previous);
        // A found root is only used if it is writable. It is then stored as DataLocation, and a
        // failure to save that value is ignored.
        if (resolved.Length > 0 && Writable(resolved)) {
            try { using var key = Registry.CurrentUser.CreateSubKey(@"Software\Lanraro"); key.SetValue("DataLocation", resolved); } catch { }
            return resolved;
        }
        if (!Writable(perUser)) throw new IOException("Lanraro cannot write to your user data folder.");
        // The one-time import copies the legacy data into perUser. The marker file stops it
        // repeating, and it holds the legacy path.
        if (Directory.Exists(legacy) && !File.Exists(Path.Combine(perUser, "legacy-imported.txt"))) {
            foreach (var file in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories)) {
                var relative = Path.GetRelativePath(legacy, file);
                var top = relative.Split(Path.DirectorySeparatorChar)[0];
                // Only the first path segment is tested: "runtime\x.dll" is skipped, while
                // "users\a\account.json" is copied. Existing targets are never overwritten, so a
                // run that fails before writing the marker resumes on the next start.
                if (top is "runtime" or "preview" or "audio-preview" or "updates" or "buffer" or "library-staging") continue;
                var target = Path.Combine(perUser, relative);
                if (!File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(file, target); }
            }
            File.WriteAllText(Path.Combine(perUser, "legacy-imported.txt"), legacy);
        }
        return perUser;
    }
    internal static string ResolveRoot(string legacy, string perUser, string remembered, string previous) {
        // A folder counts as data if it has session.bin at its top level, any account.json under
        // users, or any clip.json under library.
        static bool HasData(string path) => Directory.Exists(path) && (File.Exists(Path.Combine(path, "session.bin"))
            || Directory.Exists(Path.Combine(path, "users")) && Directory.EnumerateFiles(Path.Combine(path, "users"), "account.json", SearchOption.AllDirectories).Any()
            || Directory.Exists(Path.Combine(path, "library")) && Directory.EnumerateFiles(Path.Combine(path, "library"), "clip.json", SearchOption.AllDirectories).Any());
        // The remembered path wins over the others. After it, the candidates are checked in the
        // order legacy, previous, perUser, and the first match is returned as a full path. An
        // empty string means none qualified.
        if (remembered.Length > 0 && HasData(remembered)) return Path.GetFullPath(remembered);
        foreach (var candidate in new[] { legacy, previous, perUser })
            if (candidate.Length > 0 && HasData(candidate)) return Path.GetFullPath(candidate);
        return "";
    }
    internal static string ClipFolder(string preferred, string fallback) {
        // Each fallback is tried in order, and Writable creates every folder it tests, so an
        // unusable preferred path can still leave an empty directory behind.
        if (!string.IsNullOrWhiteSpace(preferred) && Writable(preferred)) return Path.GetFullPath(preferred);
        if (Writable(fallback)) return Path.GetFullPath(fallback);
        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanraro", "Clips");
        if (Writable(local)) return local;
        throw new IOException("Choose a recording folder you can write to.");
    }
}

internal static class ThumbCache70 {
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, long, DateTime, int), BitmapSource> cache = new();
    internal static BitmapSource Load(string path, int width) {
        // The key includes the file size, the UTC write time and the decode width, so an edited
        // file or a different width produces a new entry. FileInfo.Length throws for a missing
        // file before the cache is touched.
        var file = new FileInfo(path); var key = (Path.GetFullPath(path), file.Length, file.LastWriteTimeUtc, width);
        // OnLoad reads the whole file up front so it is not held open, and Freeze lets the bitmap
        // be used from any thread. Under contention, GetOrAdd may run this factory more than once,
        // but only one result is kept.
        return cache.GetOrAdd(key, _ => { var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = width; image.UriSource = new Uri(key.Item1); image.EndInit(); image.Freeze(); return image; });
    }
}
