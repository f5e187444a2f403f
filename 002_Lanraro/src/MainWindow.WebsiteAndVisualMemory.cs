/*
 * Builds a demo state of the main window: a test account, six archived demo clips, a profile and a
 * friends list. It captures the clips, profile and friends views as PNG files in a folder, writes
 * a result.json and exits. It also holds small check helpers that throw IOException when a
 * condition is false. Further helpers verify clip media lengths, poll for a condition, and read
 * fields from JSON payloads. Diagnostics walk the visual tree of every HwndSource, tallying bitmap
 * bytes, effects, bitmap caches and opacity masks into one shared VisualStats, and log them with
 * process memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace Lanraro;

public partial class MainWindow
{
    internal static readonly double[] OpenPhases70 = new double[3];
    /// <summary>
    /// Static, so its entries are shared by every MainWindow instance and kept for the life of the
    /// process.
    /// </summary>
    private static readonly Dictionary<(bool, int), BitmapSource> frameSamples70 = new();
    /// <summary>
    /// One client is reused for all requests, and any request running longer than 20 seconds fails
    /// with a timeout.
    /// </summary>
    private static readonly HttpClient musicHttp53 = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly SolidColorBrush OnlinePresence64 = CreateOnlinePresence64();
    /// <summary>
    /// The two font lists share names but in different positions, so the same index can pick
    /// different fonts, e.g. index 2 is "Press Start 2P" here and "VT323" in StatusFonts.
    /// </summary>
    internal static readonly string[] NameFonts = ["Minecraft", "Silkscreen", "Press Start 2P", "VT323", "DotGothic16", "Micro 5", "Jacquard 12", "Jersey 10"];
    internal static readonly string[] StatusFonts = ["Minecraft", "Silkscreen", "VT323", "Press Start 2P", "Comic Sans MS", "Handjet", "Reem Kufi", "Amiri"];
    /// <summary>
    /// All three brushes are built once during type initialization; entries 0 and 1 come from
    /// separate calls with the same key.
    /// </summary>
    internal static readonly Brush[] surfaces56 = [ArtSurface56("music-wide58"), ArtSurface56("music-wide58"), ArtSurface56("activity-wide58")];
    private static readonly Brush originalSurface56 = OriginalSurface56();

    /// <summary>
    /// One accumulator is passed through CountBitmaps and CountEffects during a single
    /// LogVisualMemory call. Seen compares by reference, so one BitmapSource object drawn by
    /// several elements counts once, while two distinct objects with identical pixels count twice.
    /// </summary>
    private sealed class VisualStats
    {
        internal HashSet<object> Seen = new(ReferenceEqualityComparer.Instance);
        internal long BitmapBytes;
        internal int Bitmaps;
        internal List<(long Bytes, string Description)> Biggest = new();
        internal int Effects;
        internal int Caches;
        internal int Masks;
        /// <summary>
        /// Areas are ActualWidth times ActualHeight in device-independent units, summed per
        /// element.
        /// </summary>
        internal double EffectArea;
        internal double CacheArea;
        internal double MaskArea;
        internal Dictionary<string, int> EffectKinds = new();
    }

    /// <summary>
    /// Seeds demo data, takes three snapshots and records the outcome in result.json. Because the
    /// catch handles every exception, Exit is awaited on success and on failure alike.
    /// </summary>
    internal async Task RenderWebsite29(string root)
    {
        Directory.CreateDirectory(root);

        void Snap(string name) => SaveSnapshot(name, root);

        try
        {
            verifyingCore = true;
            // SaveSnapshot sizes its bitmap from ActualWidth and ActualHeight, so this sets the
            // pixel size of every captured image.
            Width = 1360;
            Height = 850;
            account.DisplayName = "Lanraro";
            account.Username = "LanraroTest";
            account.Avatar = Path.Combine(AppContext.BaseDirectory, "Assets", "Lanraro-presence.png");
            account.ProfileColor = "#0C0911";
            account.NameColor = "#EEE7EA";
            account.AvatarFrame = 5;
            account.ProfileFrame = 4;
            account.StatusText = "Ready to capture";
            account.Bio = "Keep the moment.";
            account.ProfileEffect = 0;
            account.Banner = Path.Combine(root, "wallpaper.png");
            // The banner is copied only when missing, so an existing wallpaper.png in root is kept
            // and reused.
            if (!File.Exists(account.Banner))
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "Lanraro-update-stars.png"), account.Banner);

            preferences.ClipFolder = Path.Combine(root, "Demo clips");
            Directory.CreateDirectory(preferences.ClipFolder);

            var movie = Path.Combine(root, "demo.mp4");
            // The demo movie is created only once. It loops the banner still for one second,
            // scaled to 1280x720 at 15 fps, as H.264 with yuv420p pixels.
            if (!File.Exists(movie))
                await Media.Run(["-y", "-v", "error", "-loop", "1", "-i", account.Banner, "-t", "1", "-vf", "scale=1280:720", "-r", "15", "-c:v", "libx264", "-pix_fmt", "yuv420p", movie], null, 180000, CancellationToken.None);

            for (var index = 0; index < 6; index++)
            {
                // The index is written as hex padded to 32 digits, e.g. index 3 gives 31 zeros
                // followed by "3". Reruns therefore hit the same folders, and the copies below
                // overwrite their files.
                var id = index.ToString("x32");
                var folder = Path.Combine(ClipLibrary.ArchiveRoot, id);
                Directory.CreateDirectory(folder);
                var file = Path.Combine(preferences.ClipFolder, "Demo " + (index + 1) + ".mp4");
                File.Copy(movie, file, true);
                File.Copy(account.Banner, Path.Combine(folder, "thumbnail.jpg"), true);
                // Even indexes become replays and odd ones recordings. Durations run 30, 45, … 105
                // seconds, and each clip is dated one hour earlier than the one before. Both
                // tracks point at the same public file with start 0.
                Store.Write(Path.Combine(folder, "clip.json"), new Clip
                {
                    Id = id,
                    Name = index % 2 == 0 ? "Replay Desktop" : "Recording Desktop",
                    Kind = index % 2 == 0 ? "Replay" : "Recording",
                    Category = "Desktop",
                    Duration = 30 + index * 15,
                    Created = DateTime.Now.AddHours(-index),
                    Folder = folder,
                    PublicRoot = Path.GetFullPath(preferences.ClipFolder),
                    PublicFiles = [file],
                    Videos = [new Track("Monitor 1", file, 0), new Track("Monitor 2", file, 0)]
                });
            }

            // Waits 1.5 seconds after switching views before capture, giving the page time to
            // finish work it schedules.
            ShowClips(0);
            await Task.Delay(1500);
            Snap("clips");

            ShowProfile();
            await Task.Delay(150);
            // When the host exists, its content is replaced with two fixed entries of 3600 and
            // 2400 seconds. When it is null, the profile is captured as ShowProfile left it.
            if (profileActivityHost != null)
            {
                profileActivityHost.Children.Clear();
                AddActivity(profileActivityHost,
                [
                    new GameHours { Game = "Rocket League®", Seconds = 3600, LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                    new GameHours { Game = "Rematch", Seconds = 2400, LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
                ], "Rocket League®", true, false);
            }

            if (profileFriendsHost != null)
            {
                // The friends section is rebuilt as a header plus three nameplate buttons with
                // empty click handlers and zero padding.
                profileFriendsHost.Children.Clear();
                profileFriendsHost.Children.Add(Text("Friends / 3", 22, false));
                foreach (var name in new[] { "Nova", "Pixel", "Echo" })
                {
                    var friend = new Account { Username = name.ToLowerInvariant(), DisplayName = name, Avatar = account.Avatar, NameplateBackground = "#211728", NameplateEffect = 2 };
                    var button = Action("", (_, _) => { });
                    button.Content = Nameplate(friend, 300, false);
                    button.Padding = new Thickness(0);
                    profileFriendsHost.Children.Add(button);
                }
            }

            await Task.Delay(400);
            Snap("profile");

            // The demo friends are assigned before ShowFriends runs, so the view is built from
            // these three accounts.
            websiteDemoFriends = new[] { "Nova", "Pixel", "Echo" }
                .Select(name => new Account { Username = name.ToLowerInvariant(), DisplayName = name, Avatar = account.Avatar })
                .ToArray();
            ShowFriends(null);
            await Task.Delay(400);
            Snap("friends");

            // ok=true is written only after all three snapshots succeed. A failure writes ok=false
            // with the full exception text, while snapshots already saved stay on disk.
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, friends = 3, profile = true, clips = true });
        }
        catch (Exception exception)
        {
            Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = exception.ToString() });
        }

        await Exit();
    }

    /// <summary>
    /// Throws IOException carrying the message when the condition is false. Require, Verify and
    /// Expect below behave the same.
    /// </summary>
    internal static void Ensure(bool value, string message)
    {
        if (!value)
            throw new IOException(message);
    }

    private void SaveSnapshot(string name, string root)
    {
        // Applies pending layout first so ActualWidth and ActualHeight are current before they
        // size the bitmap.
        UpdateLayout();
        // At 96 DPI one pixel matches one device-independent unit, so a 1360x850 window gives a
        // 1360x850 PNG. The sizes are truncated to integers.
        var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create truncates an existing file, so a rerun replaces the earlier snapshot of the
        // same name.
        using var stream = File.Create(Path.Combine(root, name + ".png"));
        encoder.Save(stream);
    }

    internal static void Require(bool valid, string message)
    {
        if (!valid)
            throw new IOException(message);
    }

    internal static void Verify(bool valid, string why)
    {
        if (!valid)
            throw new IOException(why);
    }

    /// <summary>
    /// Each video must last clip.Duration minus its start, allowing 0.1 s short and 0.25 s long.
    /// With Duration 30 and Start 2, 27.9–28.25 s passes. Each video is then fully decoded with
    /// -xerror, so any decode error fails the check.
    /// </summary>
    internal static async Task VerifyClipMedia(Clip clip)
    {
        foreach (var track in clip.Videos)
        {
            // Path.Combine returns track.File itself when it is absolute, so tracks may hold full
            // paths or names relative to the clip folder.
            var file = Path.Combine(clip.Folder, track.File);
            var actual = await Media.Duration(file);
            var expected = clip.Duration - track.Start;
            Verify(actual >= expected - 0.1 && actual <= expected + 0.25, $"{track.Name} timing differs: {actual:0.000}/{expected:0.000}.");
            await Media.Run(["-v", "error", "-xerror", "-i", file, "-f", "null", "-"], null, 120000, CancellationToken.None);
        }

        foreach (var track in clip.Audio)
            Verify(Math.Abs(await Media.Duration(Path.Combine(clip.Folder, track.File)) - clip.Duration) < 0.08, "Audio length drifted: " + track.Name);
    }

    internal static async Task WaitUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        // The condition is tested before the timeout, so one that becomes true on the last poll
        // still succeeds. After more than 5 seconds of polling every 10 ms, the call throws.
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > 5)
                throw new IOException("Chat probe wait timed out.");
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// With RunContinuationsAsynchronously, code awaiting the signal does not run inline on the
    /// thread that completes it.
    /// </summary>
    internal static TaskCompletionSource<bool> CreateSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal static (string Body, string AttachmentId, string ClientId) ReadMessage(object value)
    {
        // Serializing to a JsonElement lets any object be read by its camelCase property names. A
        // missing property throws KeyNotFoundException and a non-string value throws
        // InvalidOperationException.
        var element = JsonSerializer.SerializeToElement(value);
        return (element.GetProperty("body").GetString(), element.GetProperty("attachmentId").GetString(), element.GetProperty("clientId").GetString());
    }

    // The chat send payload's recipient, text and client id, read the same way.
    internal static (string Recipient, string Text, string Id) ReadChatSend(object value)
    {
        var element = JsonSerializer.SerializeToElement(value);
        return (element.GetProperty("to").GetString(), element.GetProperty("text").GetString(), element.GetProperty("clientId").GetString());
    }

    private void ShowChatProfileCard(Func<bool> current, Border slot, Account view)
    {
        // When current returns false, the slot keeps its existing content and no card is built.
        if (!current())
            return;
        slot.Child = ChatProfileCard39(view, 500);
    }

    internal static void Expect(bool okay, string error)
    {
        if (!okay)
            throw new IOException(error);
    }

    // The same check under the names the probes call it by.
    internal static void Check(bool okay, string error) => Expect(okay, error);
    internal static void Need(bool okay, string error) => Expect(okay, error);
    internal static void Assert(bool okay, string error) => Expect(okay, error);
    internal static void Eq(bool okay, string error) => Expect(okay, error);
    internal static void ExpectFrames(bool okay, string error) => Expect(okay, error);
    internal static void ExpectHardware(bool okay, string error) => Expect(okay, error);
    internal static void ExpectCut(bool okay, string error) => Expect(okay, error);
    internal static void ExpectSocialUi(bool okay, string error) => Expect(okay, error);
    internal static void ExpectButtonPadding(bool okay, string error) => Expect(okay, error);

    private static void LogProcessMemory(string label, Process process, List<string> lines)
    {
        // Runs a blocking, compacting full collection and waits for finalizers, so the counts
        // reflect live memory more closely.
        GC.Collect(2, GCCollectionMode.Forced, true, true);
        GC.WaitForPendingFinalizers();
        // Refresh discards cached counters. Sizes are divided by 1048576 using integer division,
        // e.g. 52428799 bytes logs as 49 MB.
        process.Refresh();
        lines.Add($"{label}: private {process.PrivateMemorySize64 / 1048576} MB, working {process.WorkingSet64 / 1048576} MB, threads {process.Threads.Count}, handles {process.HandleCount}");
    }

    /// <summary>
    /// Panel is tested first. A Decorator with no child, or a ContentControl whose content is not a
    /// UIElement (such as a string), yields an empty list.
    /// </summary>
    internal static List<UIElement> ChildElements(object element) => element switch
    {
        Panel panel => panel.Children.OfType<UIElement>().ToList(),
        Decorator { Child: { } child } => [child],
        ContentControl { Content: UIElement content } => [content],
        _ => []
    };

    private static void DumpVisualTree(DependencyObject node, int depth, List<string> dump)
    {
        // Root is depth 0, so at most ten levels are written, each indented by one space per
        // level.
        if (depth > 9)
            return;

        var framework = node as FrameworkElement;
        var image = "";
        if (node is Image picture)
        {
            image = " img=" + picture.Source?.GetType().Name
                + (picture.Source is BitmapSource bitmap ? $" {bitmap.PixelWidth}x{bitmap.PixelHeight}" : "");
        }

        var element = node as UIElement;
        // Background and fill are flagged only for non-solid brushes, with the brush type name, so
        // gradients and image brushes stand out.
        var flags = string.Concat(
            element?.Effect != null ? " FX" : "",
            element?.CacheMode != null ? " CACHE" : "",
            element?.OpacityMask != null ? " MASK" : "",
            element?.Clip != null ? " CLIP" : "",
            element != null && element.Opacity < 1 ? " OP" : "",
            node is Border border && border.Background is not SolidColorBrush && border.Background != null ? " BG=" + border.Background.GetType().Name : "",
            node is Shape shape && shape.Fill is not SolidColorBrush && shape.Fill != null ? " FILL=" + shape.Fill.GetType().Name : "");

        dump.Add($"{new string(' ', depth)}{node.GetType().Name} {framework?.Name} {framework?.ActualWidth:0}x{framework?.ActualHeight:0}{flags}{image}");

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
            DumpVisualTree(VisualTreeHelper.GetChild(node, index), depth + 1, dump);
    }

    private static void LogVisualMemory(string label, List<string> lines)
    {
        var process = Process.GetCurrentProcess();
        process.Refresh();
        var stats = new VisualStats();

        // Every window's root visual feeds the same stats, so a bitmap shared across windows
        // counts once.
        foreach (var source in PresentationSource.CurrentSources.OfType<HwndSource>())
        {
            if (source.RootVisual is { } root)
                CountBitmaps(root, stats);
        }

        // Managed memory is read without forcing a collection, unlike LogProcessMemory.
        lines.Add($"{label}: private {process.PrivateMemorySize64 / 1048576} MB, working {process.WorkingSet64 / 1048576} MB, managed {GC.GetTotalMemory(false) / 1048576} MB | visible bitmaps {stats.Bitmaps} = {stats.BitmapBytes / 1048576} MB | gif animators created {XamlAnimatedGif.Animator.Created70} disposed {XamlAnimatedGif.Animator.Disposed70}");

        // The effects pass runs after the bitmap line is logged, and its totals go on a second,
        // indented line.
        foreach (var source in PresentationSource.CurrentSources.OfType<HwndSource>())
        {
            if (source.RootVisual is { } root)
                CountEffects(root, stats);
        }

        lines.Add($"   effects {stats.Effects} ({stats.EffectArea / 1e6:0.0} Mpx: {string.Join(",", stats.EffectKinds.Select(kind => kind.Key + "=" + kind.Value))}) bitmapcache {stats.Caches} ({stats.CacheArea / 1e6:0.0} Mpx) opacitymask {stats.Masks} ({stats.MaskArea / 1e6:0.0} Mpx)");
    }

    private static void CountBitmaps(DependencyObject node, VisualStats stats)
    {
        // Only the first matching brush or image per node is counted. The whole visual tree is
        // walked.
        ImageSource source = node switch
        {
            Image image => image.Source,
            Shape { Fill: ImageBrush brush } => brush.ImageSource,
            Border { Background: ImageBrush brush } => brush.ImageSource,
            Panel { Background: ImageBrush brush } => brush.ImageSource,
            Control { Background: ImageBrush brush } => brush.ImageSource,
            _ => null
        };

        if (source is BitmapSource bitmap && stats.Seen.Add(bitmap))
        {
            // Estimates four bytes per pixel. The long cast stops overflow on large bitmaps, e.g.
            // 1920x1080 gives 8,294,400 bytes.
            var bytes = (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;
            stats.BitmapBytes += bytes;
            stats.Bitmaps++;
            stats.Biggest.Add((bytes, $"{bitmap.GetType().Name} {bitmap.PixelWidth}x{bitmap.PixelHeight} {(bitmap as BitmapImage)?.UriSource?.Segments.LastOrDefault()}"));
        }

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
            CountBitmaps(VisualTreeHelper.GetChild(node, index), stats);
    }

    private static void CountEffects(DependencyObject node, VisualStats stats)
    {
        // Only visible elements are tallied, though the walk still descends into every child.
        // Elements that are not FrameworkElements add zero area.
        if (node is UIElement element && element.IsVisible)
        {
            var area = element is FrameworkElement framework ? framework.ActualWidth * framework.ActualHeight : 0;
            if (element.Effect != null)
            {
                stats.Effects++;
                stats.EffectArea += area;
                var kind = element.Effect.GetType().Name;
                // GetValueOrDefault yields 0 the first time a kind is seen, so the count starts at
                // 1.
                stats.EffectKinds[kind] = stats.EffectKinds.GetValueOrDefault(kind) + 1;
            }

            if (element.CacheMode is BitmapCache cache)
            {
                stats.Caches++;
                // The cached area grows with the square of RenderAtScale, e.g. 200x100 at scale 2
                // adds 80,000.
                stats.CacheArea += area * cache.RenderAtScale * cache.RenderAtScale;
            }

            if (element.OpacityMask != null)
            {
                stats.Masks++;
                stats.MaskArea += area;
            }
        }

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
            CountEffects(VisualTreeHelper.GetChild(node, index), stats);
    }
}
