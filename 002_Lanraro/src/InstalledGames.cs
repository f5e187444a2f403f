/*
 * Keeps a saved list of installed games, gathered from the GameFinder store handlers and the
 * Windows uninstall registry keys, and maps an executable path to the game folder that holds it.
 * Refresh starts Discover on a background task only when no scan is running and the last finished
 * scan is over ten minutes old. Discover builds a new list, swaps it into the shared static array
 * and writes it through Store. FindPath reads whichever array is current, so it answers from the
 * saved list until a scan completes. A small WPF element draws a pencil icon scaled from a 32-unit
 * design.
 */
using System.IO;
using System.Text.Json;
using NexusMods.Paths;

namespace Lanraro;

/// <summary>
/// Finds installed games through the store handlers (Steam, Epic, GOG, Origin, EA app, Xbox) and
/// the uninstall entries of EA, Ubisoft and Blizzard titles. Entries persist between runs, so the
/// matching catalogue knows games it has found before even when a scan finds nothing. The scan runs
/// off the UI thread, and each store failing does not affect the others.
/// </summary>
public static class InstalledGames
{
    public sealed record Entry(string Name, string Folder, string Store, string Id);

    /// <summary>
    /// Read once when the class is first used, with an empty array as the default passed to
    /// Store.Read. Discover replaces the whole array rather than changing it, so readers see either
    /// the old list or the new one.
    /// </summary>
    static Entry[] games = Store.Read(Path.Combine(Store.Root, "installed-games.json"), Array.Empty<Entry>());

    public static IReadOnlyList<Entry> All => games;

    private static Task scan;
    /// <summary>
    /// Starts at DateTime.MinValue and is set only at the end of Discover, so the first Refresh
    /// always starts a scan.
    /// </summary>
    private static DateTime refreshed;

    public static Task Refresh()
    {
        // The check and the start of a scan happen under one lock, so two callers at once get the
        // same task instead of two parallel scans.
        lock (typeof(InstalledGames))
        {
            if (scan is { IsCompleted: false })
            {
                return scan;
            }

            if (DateTime.UtcNow - refreshed < TimeSpan.FromMinutes(10))
            {
                return Task.CompletedTask;
            }

            return scan = Task.Run(Discover);
        }
    }

    private static void Discover()
    {
        var found = new List<Entry>();
        var errors = new List<string>();

        // The handler is built inside the find delegate, so an exception while constructing it is
        // caught here too and recorded as "store: message".
        void Collect<T>(string store, Func<IEnumerable<OneOf.OneOf<T, GameFinder.Common.ErrorMessage>>> find)
            where T : class
        {
            try
            {
                foreach (var result in find())
                {
                    result.Switch(
                        game =>
                        {
                            // Store entries expose their name, folder and id through differing
                            // property names, so this reads by shape rather than by type.
                            var properties = game.GetType().GetProperties();
                            var name = properties.FirstOrDefault(p => p.Name is "Name" or "DisplayName")?.GetValue(game)?.ToString() ?? "";
                            // Only an AbsolutePath value gives a folder; any other value leaves it
                            // empty, and the Directory.Exists check below then drops the game.
                            var folder = properties.FirstOrDefault(p => p.Name is "Path" or "InstallLocation" or "InstallPath")?.GetValue(game) is AbsolutePath path ? path.GetFullPath() : "";
                            var id = properties.FirstOrDefault(p => p.Name is "AppId" or "GameId" or "CatalogItemId")?.GetValue(game)?.ToString() ?? "";
                            if (name.Length > 0 && Directory.Exists(folder))
                            {
                                // The trailing backslash is trimmed so that "C:\Games\X\" and
                                // "C:\Games\X" become one folder for the DistinctBy below and the
                                // prefix match in FindPath.
                                found.Add(new Entry(name, Path.GetFullPath(folder).TrimEnd('\\'), store, id));
                            }
                        },
                        error => errors.Add(store + ": " + error.ToString()));
                }
            }
            catch (Exception ex)
            {
                errors.Add(store + ": " + ex.Message);
            }
        }

        Collect("Steam", () => new GameFinder.StoreHandlers.Steam.SteamHandler(NexusMods.Paths.FileSystem.Shared, GameFinder.RegistryUtils.WindowsRegistry.Shared).FindAllGames());
        Collect("Epic", () => new GameFinder.StoreHandlers.EGS.EGSHandler(GameFinder.RegistryUtils.WindowsRegistry.Shared, NexusMods.Paths.FileSystem.Shared).FindAllGames());
        Collect("GOG", () => new GameFinder.StoreHandlers.GOG.GOGHandler(GameFinder.RegistryUtils.WindowsRegistry.Shared, NexusMods.Paths.FileSystem.Shared).FindAllGames());
        Collect("Origin", () => new GameFinder.StoreHandlers.Origin.OriginHandler(NexusMods.Paths.FileSystem.Shared).FindAllGames());
        Collect("EA", () => new GameFinder.StoreHandlers.EADesktop.EADesktopHandler(NexusMods.Paths.FileSystem.Shared, new GameFinder.StoreHandlers.EADesktop.Crypto.Windows.HardwareInfoProvider()).FindAllGames());
        Collect("Xbox", () => new GameFinder.StoreHandlers.Xbox.XboxHandler(NexusMods.Paths.FileSystem.Shared).FindAllGames());

        // EA, Ubisoft and Blizzard titles are also read straight from the uninstall entries,
        // leaving out the launchers themselves.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
        {
            // Both registry views are read, because 32-bit and 64-bit installers register under
            // different views of the same hive.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall is null)
                    {
                        continue;
                    }
                    foreach (var sub in uninstall.GetSubKeyNames())
                    {
                        using var entry = uninstall.OpenSubKey(sub);
                        var name = entry?.GetValue("DisplayName")?.ToString() ?? "";
                        var publisher = entry?.GetValue("Publisher")?.ToString() ?? "";
                        var location = entry?.GetValue("InstallLocation")?.ToString() ?? "";
                        // The publisher is matched as a case-insensitive substring, so a value
                        // such as "Ubisoft Entertainment" also passes.
                        if (!publisher.Contains("Electronic Arts", StringComparison.OrdinalIgnoreCase) &&
                            !publisher.Contains("Ubisoft", StringComparison.OrdinalIgnoreCase) &&
                            !publisher.Contains("Blizzard", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // The launcher list is compared against the whole display name, ignoring
                        // case, so only the launchers' own entries are skipped.
                        if (!Directory.Exists(location) || name.Length == 0 || new[] { "EA app", "EA Desktop", "Origin", "Ubisoft Connect", "Battle.net" }.Any(n => name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        found.Add(new Entry(name, Path.GetFullPath(location).TrimEnd('\\'), "Registry", ""));
                    }
                }
                catch (Exception ex)
                {
                    errors.Add("Game registry: " + ex.Message);
                }
            }
        }

        // DistinctBy keeps the first entry for each folder, ignoring case, so a store handler's
        // entry wins over a registry entry for the same folder because the stores are collected
        // first.
        games = found.DistinctBy(g => g.Folder, StringComparer.OrdinalIgnoreCase).ToArray();
        refreshed = DateTime.UtcNow;
        Store.Write(Path.Combine(Store.Root, "installed-games.json"), games);
        // The report records the scan time, the total count, a count per store and every collected
        // error message.
        Store.Write(Path.Combine(Store.Root, "gamefinder-report.json"),
            new { refreshed, found = games.Length, byStore = games.GroupBy(g => g.Store).Select(g => new { store = g.Key, games = g.Count() }), errors });
    }

    public static Entry FindPath(string executable)
    {
        try
        {
            var path = Path.GetFullPath(executable);
            // Adding the separator stops "C:\Games\Foo" from matching "C:\Games\FooBar\a.exe".
            // When folders are nested, the longest one wins, and null is returned when none
            // contains the path.
            return games.Where(g => path.StartsWith(g.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).OrderByDescending(g => g.Folder.Length).FirstOrDefault();
        }
        catch
        {
            // Path.GetFullPath throws on a malformed path, and that case is reported as no match.
            return null;
        }
    }
}

/// <summary>A pencil drawn inside a dark disc.</summary>
public sealed class PencilMark : System.Windows.FrameworkElement
{
    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        // The drawing is designed for a 32-unit square and scaled to the smaller side, so a 64 by
        // 48 element draws it at 1.5.
        var scale = Math.Min(ActualWidth, ActualHeight) / 32.0;
        dc.PushTransform(new System.Windows.Media.ScaleTransform(scale, scale));
        // A radius of 15 around (16,16) keeps the one-unit pink outline inside the 32-unit square.
        dc.DrawEllipse(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 8, 5, 10)), new System.Windows.Media.Pen(Theme.Pink, 1), new(16, 16), 15, 15);
        dc.DrawGeometry(Theme.Ink, new System.Windows.Media.Pen(Theme.Ink, 1), System.Windows.Media.Geometry.Parse("M 10,21 L 11,16 21,6 26,11 16,21 Z M 10,21 L 15,20 M 19,8 L 24,13"));
        // Pop removes the scale transform pushed above.
        dc.Pop();
    }
}
