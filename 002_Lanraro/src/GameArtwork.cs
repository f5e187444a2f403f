/*
 * Finds, downloads, caches and draws square game artwork for named games or executables, and
 * supplies URLs for presence display. `Badge` builds the visible tile from `Source` and, once
 * loaded, calls `LocalArtworkAsync63` and `FetchArtwork` before reloading the image. Names with an
 * official key take the `FetchOfficialArtwork63` path; other names go through `DownloadArtwork`,
 * which looks up a numeric store id and saves header and square images with `.url` pointer files.
 * Local work reads installed folders, running processes and package manifests, and records
 * executables in a JSON map. Static dictionaries deduplicate in-flight tasks per key, with
 * one-minute retry windows and two-slot semaphores limiting concurrency.
 */
namespace Lanraro;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;

/// <summary>
/// Every member is static, so the task maps, semaphores, image cache and executable map are shared
/// by every caller in the process.
/// </summary>
public static class GameArtwork
{
    // A first visit may refresh metadata, but aliases in the same catalog share it.
    const string HoyoGames63 = "https://sg-hyp-api.hoyoverse.com/hyp/hyp-connect/api/getGames?launcher_id=VYTpXlbWo8&language=en-us";
    /// <summary>
    /// When set, replaces network reads in `ReadOfficial63`; the verification routine installs a
    /// local reader here and restores the earlier value afterwards.
    /// </summary>
    internal static Func<string, Task<byte[]>> OfficialFetchProbe63;
    /// <summary>
    /// Shared metadata task for the `_global` keys. Aliases of one catalog await the same task, so
    /// its metadata is downloaded once.
    /// </summary>
    static Task<Dictionary<string, string>> hoyoIcons63;
    /// <summary>
    /// Earliest time a completed metadata task may be replaced: one minute after a start, or 24
    /// hours after a successful parse.
    /// </summary>
    static DateTime hoyoRetry63;

    /// <summary>
    /// True when either the square image or the header image exists together with its `.url`
    /// pointer. An image without its pointer does not count, so a half-finished download is fetched
    /// again.
    /// </summary>
    static bool DownloadedArtworkAvailable63(string name) => File.Exists(SquarePath(name)) && File.Exists(SquarePath(name) + ".url") || File.Exists(DownloadedPath(name)) && File.Exists(DownloadedPath(name) + ".url");

    /// <summary>
    /// Two names match if their identity keys are equal or they map to the same official key, so
    /// executable aliases find an icon saved under the game's display name.
    /// </summary>
    static bool SameArtworkIdentity63(string left, string right)
    {
        if (GameIdentity.Key(left) == GameIdentity.Key(right)) return true;
        string official = OfficialGameKey63(left);
        return official != null && official == OfficialGameKey63(right);
    }

    // Runs one expensive filesystem pass per game, so derived aliases share the local work.
    static Task<bool> LocalArtworkAsync63(string name)
    {
        // Keys by official key when there is one, so every alias of a publisher title shares one
        // local pass.
        string key = OfficialGameKey63(name) ?? GameIdentity.Key(name);
        // The lock covers only lookup and insertion; the filesystem work runs later in `Task.Run`,
        // outside it.
        lock (localArtworkTasks63)
        {
            // A finished pass is reused for one minute after it started. After that a new pass may
            // pick up a newly installed or launched game.
            if (!localArtworkTasks63.TryGetValue(key, out var task) || (task.Task.IsCompleted && DateTime.UtcNow >= task.Retry))
            {
                // At most two local passes run at once, limited by `localArtworkLimit63`, and the
                // semaphore is released even if `LocalArtwork` throws.
                var value = Task.Run(async () =>
                {
                    await localArtworkLimit63.WaitAsync();
                    try { return LocalArtwork(name); }
                    finally { localArtworkLimit63.Release(); }
                });
                // The retry time is counted from the start of the pass, not its end, so a pass
                // lasting over a minute may be replaced as soon as it finishes.
                localArtworkTasks63[key] = (value, DateTime.UtcNow.AddMinutes(1));
                return value;
            }
            return task.Task;
        }
    }

    /// <summary>
    /// Hashes the lower-cased name with SHA-256 and writes it as 64 hex characters. Names differing
    /// only in case share one file, and any characters in the name are safe in a path.
    /// </summary>
    internal static string DownloadedPath(string name) => Path.Combine(Store.Root, "game-artwork", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant()))) + ".jpg");

    /// <summary>
    /// Returns an HTTPS URL for presence display, or null. Preference: validated square-avatar
    /// pointer, catalog-hosted icon, published icon, then the header pointer.
    /// </summary>
    public static string PresenceImage(string name)
    {
        try
        {
            // The pointer file holds the remote URL the square image came from. Only a URL that
            // passes `IsSquareArtworkUrl` is returned.
            string squarePointer = SquarePath(name) + ".url";
            string square = File.Exists(squarePointer) ? File.ReadAllText(squarePointer).Trim() : null;
            if (square != null && IsSquareArtworkUrl(square)) return square;
            // `CatalogPresenceImage` builds its URL from the bundled entry list without touching
            // the disk, so it also serves as the fallback when reading a pointer throws
            // `IOException`.
            string embedded = CatalogPresenceImage(name);
            if (embedded != null) return embedded;
            string published = PublicIconUrl(name);
            if (published != null) return published;
            string pointer = DownloadedPath(name) + ".url";
            string value = File.Exists(pointer) ? File.ReadAllText(pointer).Trim() : null;
            // A header pointer that is empty, relative or not HTTPS yields null rather than an
            // unusable URL.
            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps ? value : null;
        }
        catch (IOException) { return CatalogPresenceImage(name); }
    }

    /// <summary>
    /// Lower-cases, then removes every character outside a–z and 0–9. For example, "Half-Life 2"
    /// becomes "halflife2". Used for loose matching against installed entries, process names and
    /// store search results.
    /// </summary>
    static string Comparable(string name) => Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]", "");

    // Starts one lookup per game, even when many visible cards request it together.
    public static Task<bool> FetchArtwork(string name)
    {
        // The desktop entry and generic engine executable names never start a lookup, so they
        // cause no remote search.
        if (name == "Desktop" || AmbiguousExecutable63(name)) return Task.FromResult(false);
        // An existing official PNG satisfies a name with an official key. Downloaded images count
        // only for names without one, so official names keep trying for official art.
        if (OfficialArtworkAvailable63(name) || OfficialGameKey63(name) == null && DownloadedArtworkAvailable63(name))
            return Task.FromResult(true);
        // A bundled catalog image ending in `-official.jpg` already gives official art, so no task
        // is started.
        if (catalog.Any(pair => GameIdentity.Key(pair.Key) == GameIdentity.Key(name) && pair.Value.EndsWith("-official.jpg", StringComparison.OrdinalIgnoreCase)))
            return Task.FromResult(true);
        // Names with an official key share the key's task; other names use the raw name, which the
        // case-insensitive dictionary matches regardless of case.
        string key = OfficialGameKey63(name) ?? name;
        lock (artworkTasks)
        {
            // An earlier task is replaced only after it has finished and its retry time has
            // passed, and only if it failed, returned false, or returned true for an official name
            // whose official file is still missing. For example, a local fallback is retried after
            // a minute.
            if (!artworkTasks.TryGetValue(key, out var task) || (task.IsCompleted && DateTime.UtcNow >= artworkRetries.GetValueOrDefault(key) && (!task.IsCompletedSuccessfully || !task.Result || (OfficialGameKey63(name) != null && !OfficialArtworkAvailable63(name)))))
            {
                // The retry stamp is set before the task starts, so a caller arriving while the
                // task is still running just receives the same task.
                artworkRetries[key] = DateTime.UtcNow.AddMinutes(1);
                artworkTasks[key] = task = Task.Run(() => DownloadArtwork(name));
            }
            return task;
        }
    }

    /// <summary>
    /// Runs the cheapest local sources first: the recorded or running executable, a roblox install,
    /// bundled catalog art, then the matching installed folder's package manifest and its largest
    /// executables.
    /// </summary>
    static bool LocalArtwork(string name)
    {
        if (FindExecutable36(name)) return true;
        // For a roblox key, records the most recently written player executable found under the
        // versions folder.
        if (GameIdentity.Key(name).Contains("roblox"))
        {
            try
            {
                string versions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Versions");
                if (Directory.Exists(versions))
                {
                    var player = Directory.EnumerateFiles(versions, "RobloxPlayerBeta.exe", SearchOption.AllDirectories)
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                    if (player != null) { RememberExecutable(name, player); return true; }
                }
            }
            catch (Exception exception) { Store.Log("Roblox artwork: " + exception.Message); }
        }
        // Bundled catalog art counts as local artwork even though nothing is extracted here.
        if (catalog.Keys.Any(k => GameIdentity.Key(k) == GameIdentity.Key(name))) return true;
        try
        {
            // Installed entries are matched with `Comparable`, so punctuation and spacing
            // differences in the name do not block the match.
            var entry = InstalledGames.All.FirstOrDefault(g => Comparable(g.Name) == Comparable(name));
            if (entry == null) return false;
            if (PackagedArtwork(name, entry.Folder)) return true;
            var executables = Directory.EnumerateFiles(entry.Folder, "*.exe", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 4,
                IgnoreInaccessible = true
            });
            // Looks at no more than 256 executables, recursing up to four levels and skipping
            // helpers and setup programs. Only then does it stat file sizes and try the three
            // largest. Because `RememberExecutable` never overwrites an existing PNG, the first
            // icon extracted stays.
            foreach (string path in executables.Where(p => !GameIdentity.Helper(p) && !Path.GetFileName(p).Contains("setup", StringComparison.OrdinalIgnoreCase))
                .Take(256).OrderByDescending(p => new FileInfo(p).Length).Take(3))
            {
                RememberExecutable(name, path);
                if (File.Exists(Path.Combine(Store.Root, "game-icons", DesktopContext.SafeFolder(name) + ".png"))) return true;
            }
        }
        catch (Exception exception) { Store.Log("Local artwork: " + exception.Message); }
        return false;
    }

    /// <summary>
    /// Runs inside a per-key task from `FetchArtwork`. Official keys try official art and then
    /// local art. Other names resolve a numeric store app id, save square and header images, and
    /// fall back to a published or local icon when no id or request succeeds.
    /// </summary>
    static async Task<bool> DownloadArtwork(string name)
    {
        string destination = DownloadedPath(name);
        // Returns before taking the semaphore when both the header image and the square pointer
        // exist.
        if (OfficialGameKey63(name) == null && File.Exists(destination) && File.Exists(SquarePath(name) + ".url")) return true;
        await artworkLimit.WaitAsync();
        try
        {
            // Official names skip the store search entirely. Local artwork is used only when the
            // official fetch returns false.
            if (OfficialGameKey63(name) != null)
            {
                bool official = await FetchOfficialArtwork63(name);
                if (!official) official = await LocalArtworkAsync63(name);
                return official;
            }
            // Refreshes the installed list first, so a store id of a newly installed game is
            // preferred over the catalog page id or a search.
            await InstalledGames.Refresh();
            var entry = InstalledGames.All.FirstOrDefault(g => g.Store == "Steam" && Comparable(g.Name) == Comparable(name));
            // `CatalogSteamId` returns an empty string when the page has no `/app/<digits>` part,
            // so the digit check below sends it on to the search.
            string id = entry?.Id ?? CatalogSteamId(name) ?? "";
            if (!Regex.IsMatch(id, "^\\d+$"))
            {
                // Trailing registered and trademark symbols are trimmed before the search; the
                // term is URL-escaped.
                using var results = JsonDocument.Parse(await artworkHttp.GetStringAsync($"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(name.Trim().TrimEnd('®', '™').Trim())}&l=english&cc=US"));
                var items = results.RootElement.GetProperty("items");
                // Only a result whose `Comparable` name equals the requested name's is accepted.
                // The first such result supplies the id; otherwise the id is empty.
                id = items.EnumerateArray().Where(item => Comparable(item.GetProperty("name").GetString() ?? "") == Comparable(name))
                    .Select(item => item.GetProperty("id").ToString()).FirstOrDefault() ?? "";
            }
            // With no numeric id from any source, the name falls back to a published icon, then
            // local artwork.
            if (!Regex.IsMatch(id, "^\\d+$"))
            {
                bool published = await PublishExecutableArtwork(name);
                if (!published) published = await LocalArtworkAsync63(name);
                return published;
            }
            // A failed square fetch triggers icon publication. The header download below still
            // runs either way.
            if (!await FetchSquareArtwork(name, id)) await PublishExecutableArtwork(name);
            string imageUrl = $"https://cdn.cloudflare.steamstatic.com/steam/apps/{id}/header.jpg";
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // An existing header image is kept; only its pointer is rewritten, which completes a
            // download whose pointer write did not happen.
            if (File.Exists(destination))
            {
                await File.WriteAllTextAsync(destination + ".url", imageUrl);
                return true;
            }
            using var response = await artworkHttp.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Rejects a declared length over 2 MB (2,097,152 bytes) before reading. The loop below
            // enforces the same cap for bodies without a declared length.
            if (response.Content.Headers.ContentLength > 2_097_152) return false;
            using var stream = await response.Content.ReadAsStreamAsync();
            using var buffer = new MemoryStream();
            byte[] chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk)) > 0)
            {
                if (buffer.Length + read > 2_097_152) return false;
                buffer.Write(chunk, 0, read);
            }
            byte[] bytes = buffer.ToArray();
            // JPEG data starts with the bytes FF D8, so anything else, such as an HTML error page,
            // is rejected.
            if (bytes.Length < 4 || bytes[0] != 0xff || bytes[1] != 0xd8) return false;
            // The image is written to a `.partial` file and then moved over the destination, so
            // readers never see a half-written file.
            string temporary = destination + ".partial";
            await File.WriteAllBytesAsync(temporary, bytes);
            File.Move(temporary, destination, true);
            await File.WriteAllTextAsync(destination + ".url", imageUrl);
            return true;
        }
        catch (Exception exception)
        {
            // Any exception, including non-success status codes, falls back to a published icon
            // and then a local pass, so a network failure can still give a badge.
            Store.Log("Game artwork lookup: " + exception.Message);
            bool local = await PublishExecutableArtwork(name);
            if (!local) local = await LocalArtworkAsync63(name);
            return local;
        }
        finally { artworkLimit.Release(); }
    }

    /// <summary>
    /// Pointer file holding the URL of the icon published through the social service.
    /// </summary>
    static string PublicIconPath(string name) => DownloadedPath(name) + ".public.url";

    /// <summary>
    /// Accepts the stored URL only if it is HTTPS, on the account endpoint's host, and ends in
    /// `/game-icons/` followed by 64 lowercase hex characters and `.png`. Anything else, including
    /// read errors, yields null.
    /// </summary>
    static string PublicIconUrl(string name)
    {
        try
        {
            string pointer = PublicIconPath(name);
            if (!File.Exists(pointer)) return null;
            string value = File.ReadAllText(pointer).Trim();
            // The URI constructor throws if `AccountService.Endpoint` is not absolute; the catch
            // turns that into null.
            var endpoint = new Uri(AccountService.Endpoint);
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
                   uri.Host == endpoint.Host && Regex.IsMatch(uri.AbsolutePath, "/game-icons/[a-f0-9]{64}\\.png$") ? value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Uploads a locally extracted icon so other users can see it. Requires a session whose user
    /// the social service reports as connected.
    /// </summary>
    static async Task<bool> PublishExecutableArtwork(string name)
    {
        try
        {
            // Catalog-hosted or already published icons make an upload unnecessary.
            if (CatalogPresenceImage(name) != null || PublicIconUrl(name) != null) return true;
            string username = Store.Session()?.Username;
            if (username == null || !SocialService.Connected(username)) return false;
            // Awaits the shared local pass so the extracted PNG exists before it is read.
            await LocalArtworkAsync63(name);
            string local = Path.Combine(Store.Root, "game-icons", DesktopContext.SafeFolder(name) + ".png");
            if (!File.Exists(local)) return false;
            using var source = System.Drawing.Image.FromFile(local);
            using var square = new Bitmap(256, 256);
            using (var canvas = Graphics.FromImage(square))
            {
                canvas.Clear(System.Drawing.Color.FromArgb(12, 12, 15));
                canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Scales to fit inside 256×256 and centres on a solid background. For example,
                // 512×256 gives ratio 0.5, a 256×128 image and a 64-pixel top offset.
                double ratio = Math.Min(256.0 / source.Width, 256.0 / source.Height);
                int width = (int)(source.Width * ratio), height = (int)(source.Height * ratio);
                canvas.DrawImage(source, (256 - width) / 2, (256 - height) / 2, width, height);
            }
            using var bytes = new MemoryStream();
            square.Save(bytes, System.Drawing.Imaging.ImageFormat.Png);
            // The upload's returned URL is stored, then checked again by `PublicIconUrl`. An
            // unexpected URL is saved but reported as false.
            string url = await SocialService.UploadGameIcon(username, bytes.ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(PublicIconPath(name))!);
            await File.WriteAllTextAsync(PublicIconPath(name), url);
            return PublicIconUrl(name) != null;
        }
        catch (Exception exception) { Store.Log("Game icon publication: " + exception.Message); return false; }
    }

    /// <summary>
    /// Missing or malformed `sources.json` gives an empty list, so catalog lookups simply find
    /// nothing.
    /// </summary>
    static Entry[] LoadEntries()
    {
        try { return JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Games", "sources.json")), Store.Json) ?? Array.Empty<Entry>(); }
        catch { return Array.Empty<Entry>(); }
    }

    /// <summary>
    /// Returns a hosted icon URL built from the catalog entry's identity key, or null when no entry
    /// matches.
    /// </summary>
    static string CatalogPresenceImage(string name)
    {
        var entry = entries.FirstOrDefault(e => GameIdentity.Key(e.Name) == GameIdentity.Key(name));
        return entry == null ? null : "https://assets.lanraro.example/assets/game-icons/" + GameIdentity.Key(entry.Name) + ".png";
    }
    static string CatalogSteamId(string name)
    {
        var entry = entries.FirstOrDefault(e => GameIdentity.Key(e.Name) == GameIdentity.Key(name));
        // Returns the digits after `/app/` in the entry's page URL, or an empty string when the
        // page has none.
        return entry == null ? null : Regex.Match(entry.Page, @"/app/(\d+)").Groups[1].Value;
    }

    /// <summary>
    /// Maps each catalog name to its bundled image path. `Path.GetFileName` keeps only the file
    /// name, so entries cannot point outside the games asset folder. Entries whose file is absent
    /// are left out.
    /// </summary>
    static Dictionary<string, string> LoadCatalog()
    {
        var catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Games", "sources.json")), Store.Json) ?? new List<Entry>();
            foreach (var entry in entries)
            {
                // A later entry with the same name, compared ignoring case, replaces the earlier
                // one.
                string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Games", Path.GetFileName(entry.File));
                if (File.Exists(path)) catalog[entry.Name] = path;
            }
        }
        catch (Exception exception) { Store.Log("Game artwork: " + exception.Message); }
        return catalog;
    }

    /// <summary>
    /// Records where a game's executable lives and, once per game, saves its associated icon as a
    /// PNG for `Source` to find.
    /// </summary>
    public static void RememberExecutable(string category, string executable)
    {
        // The path is recorded even for games with bundled art, so later passes find it without a
        // process scan.
        if (File.Exists(executable) && category != "Desktop") RememberPath36(category, executable);
        // Icon extraction is skipped for the desktop entry, for bundled catalog games and for
        // missing files.
        if (category == "Desktop" || catalog.Keys.Any(k => GameIdentity.Key(k) == GameIdentity.Key(category)) || !File.Exists(executable)) return;
        string directory = Path.Combine(Store.Root, "game-icons");
        string destination = Path.Combine(directory, DesktopContext.SafeFolder(category) + ".png");
        // An existing PNG is never replaced, so the first extracted icon stays.
        if (File.Exists(destination)) return;
        try
        {
            Directory.CreateDirectory(directory);
            using var icon = Icon.ExtractAssociatedIcon(executable);
            if (icon == null) return;
            using var bitmap = icon.ToBitmap();
            bitmap.Save(destination, ImageFormat.Png);
            // Drops the cached image so the next `Source` call loads the new PNG.
            lock (cache) cache.Remove(category);
        }
        catch (Exception exception) { Store.Log("Local game icon: " + exception.Message); }
    }

    /// <summary>
    /// Lets at most two local filesystem passes run at once.
    /// </summary>
    static readonly SemaphoreSlim localArtworkLimit63 = new SemaphoreSlim(2);
    /// <summary>
    /// Local pass per key with the time after which a completed pass may be replaced.
    /// </summary>
    static readonly Dictionary<string, (Task<bool> Task, DateTime Retry)> localArtworkTasks63 = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared client; every request through it times out after eight seconds.
    /// </summary>
    static readonly HttpClient artworkHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    static readonly SemaphoreSlim artworkLimit = new SemaphoreSlim(2);
    /// <summary>
    /// Remote lookup task per key; together with `artworkRetries` this gives one in-flight lookup
    /// per key.
    /// </summary>
    static readonly Dictionary<string, Task<bool>> artworkTasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Earliest time each key's completed lookup may be replaced.
    /// </summary>
    static readonly Dictionary<string, DateTime> artworkRetries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Catalog entries loaded once; the static initialiser runs these loads in declaration order
    /// before first use.
    /// </summary>
    static readonly Entry[] entries = LoadEntries();
    /// <summary>
    /// Catalog name to bundled image path, matched ignoring case.
    /// </summary>
    static readonly Dictionary<string, string> catalog = LoadCatalog();
    /// <summary>
    /// Loaded images per category. `Source` clears it wholesale when it reaches 64 entries.
    /// </summary>
    static readonly Dictionary<string, ImageSource> cache = new(StringComparer.OrdinalIgnoreCase);
    static readonly object executableMapLock = new();
    /// <summary>
    /// Name keys, including executable and client variants, grouped under one official key. Keys
    /// ending in `_global` take the metadata path; the rest are read from publisher pages.
    /// </summary>
    static readonly Dictionary<string, string> officialAliases63 = new(StringComparer.OrdinalIgnoreCase)
    {
        ["valorant"] = "valorant", ["valorantwin64shipping"] = "valorant",
        ["riotclient"] = "riot", ["riotclientservices"] = "riot", ["riotclientux"] = "riot", ["riotclientuxrender"] = "riot",
        ["leagueoflegends"] = "league", ["leagueclient"] = "league", ["leagueclientux"] = "league", ["leagueclientuxrender"] = "league", ["lol"] = "league",
        ["genshinimpact"] = "hk4e_global", ["yuanshen"] = "hk4e_global",
        ["starrail"] = "hkrpg_global", ["honkaistarrail"] = "hkrpg_global",
        ["zenlesszonezero"] = "nap_global", ["zenless"] = "nap_global", ["zzz"] = "nap_global",
        ["honkaiimpact3rd"] = "bh3_global", ["honkaiimpact3"] = "bh3_global", ["bh3"] = "bh3_global"
    };
    static readonly object hoyoGate63 = new();
    /// <summary>
    /// One `sources.json` record. `Page` supplies the store id and `File` the bundled image name.
    /// </summary>
    sealed class Entry { public string Name { get; set; } = ""; public string File { get; set; } = ""; public string Url { get; set; } = ""; public string Page { get; set; } = ""; }
    static string ExecutableMapFile => Path.Combine(Store.Root, "game-executables.json");

    /// <summary>
    /// Reads, updates and writes the whole executable map under one lock, so concurrent recordings
    /// are not lost. An unchanged path skips the write.
    /// </summary>
    static void RememberPath36(string name, string path)
    {
        lock (executableMapLock)
        {
            var map = Store.Read(ExecutableMapFile, new Dictionary<string, string>());
            if (map.TryGetValue(name, out string current) && current == path) return;
            map[name] = path;
            Store.Write(ExecutableMapFile, map);
        }
    }

    /// <summary>
    /// Returns true only when a known or running executable leads to packaged or extracted artwork.
    /// Finding the executable alone is not enough.
    /// </summary>
    static bool FindExecutable36(string name)
    {
        try
        {
            string known;
            lock (executableMapLock)
            {
                // The first map entry with an equal identity key is used. Its `Value` is null when
                // none matches.
                known = Store.Read(ExecutableMapFile, new Dictionary<string, string>()).FirstOrDefault(p => GameIdentity.Key(p.Key) == GameIdentity.Key(name)).Value;
            }
            if (known != null && File.Exists(known))
            {
                RememberExecutable(name, known);
                // Packaged manifest art from the executable's folder is preferred to the extracted
                // icon.
                return PackagedArtwork(name, Path.GetDirectoryName(known)) || File.Exists(Path.Combine(Store.Root, "game-icons", DesktopContext.SafeFolder(name) + ".png"));
            }
            // Each process object is disposed after checking. A process whose module path cannot
            // be read, for example across privilege levels, is skipped by the empty catch.
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        // Process names are compared with `Comparable`, so "Riot Client Services"
                        // matches the process name "RiotClientServices".
                        if (Comparable(process.ProcessName) != Comparable(name)) continue;
                        string path = process.MainModule?.FileName;
                        if (path == null) continue;
                        RememberExecutable(name, path);
                        return File.Exists(Path.Combine(Store.Root, "game-icons", DesktopContext.SafeFolder(name) + ".png"));
                    }
                    catch {}
                }
            }
        }
        catch (Exception exception) { Store.Log("Executable artwork lookup: " + exception.Message); }
        return false;
    }

    /// <summary>
    /// Removes a trailing `.exe` before keying, so "LeagueClient.exe" and "LeagueClient" get the
    /// same key.
    /// </summary>
    static string ArtworkNameKey63(string name)
        => GameIdentity.Key(name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name);

    /// <summary>
    /// Returns null for names outside the alias table; callers use null to choose the non-official
    /// path.
    /// </summary>
    internal static string OfficialGameKey63(string name)
        => officialAliases63.GetValueOrDefault(ArtworkNameKey63(name));

    // Generic names created by Unreal/launchers. They must never inherit another
    // publisher's executable history or trigger a generic remote search.
    internal static bool AmbiguousExecutable63(string name)
        => new[] { "clientwin64shipping", "clientwin32shipping", "client", "game", "shipping" }.Contains(ArtworkNameKey63(name));

    /// <summary>
    /// Unknown names map to an `official-unknown.png` path. `OfficialArtworkAvailable63` checks the
    /// key first, so that path is never reported as available.
    /// </summary>
    internal static string OfficialArtworkPath63(string name) => Path.Combine(Store.Root, "game-artwork", "official-" + (OfficialGameKey63(name) ?? "unknown") + ".png");
    static bool OfficialArtworkAvailable63(string name) => OfficialGameKey63(name) != null && File.Exists(OfficialArtworkPath63(name));

    /// <summary>
    /// HTTPS only, with exact hosts for the publisher pages and suffix matches for the metadata CDN
    /// domains. Every official page, metadata icon and image URL must pass this check.
    /// </summary>
    static bool TrustedOfficialAsset63(Uri uri) => uri.Scheme == Uri.UriSchemeHttps && (
        uri.Host == "cmsassets.rgpub.io" || uri.Host == "www.riotgames.com" || uri.Host == "playvalorant.com" ||
        uri.Host == "www.leagueoflegends.com" || uri.Host.EndsWith(".hoyoverse.com", StringComparison.OrdinalIgnoreCase) ||
        uri.Host.EndsWith(".hoyocdn.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".mihoyo.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads an official resource into memory with a product user agent. Unlike the store download,
    /// oversize or failed responses throw rather than return false.
    /// </summary>
    static async Task<byte[]> ReadOfficial63(string url)
    {
        // The probe fully replaces the network, so its byte array is returned unchecked.
        if (OfficialFetchProbe63 != null) return await OfficialFetchProbe63(url);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("Lanraro/1.0");
        using var response = await artworkHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // A declared length over 2 MB throws at once; the loop below also stops bodies without a
        // declared length at 2 MB.
        if (response.Content.Headers.ContentLength > 2_097_152) throw new IOException("Official game artwork response exceeds 2 MB.");
        using var source = await response.Content.ReadAsStreamAsync();
        using var output = new MemoryStream();
        byte[] block = new byte[16384]; int read;
        while ((read = await source.ReadAsync(block)) > 0)
        {
            if (output.Length + read > 2_097_152) throw new IOException("Official game artwork response exceeds 2 MB.");
            output.Write(block, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Returns the shared metadata task. It starts a new load only when none exists or the finished
    /// one is past its retry time.
    /// </summary>
    static Task<Dictionary<string, string>> HoyoIcons63()
    {
        lock (hoyoGate63)
        {
            if (hoyoIcons63 == null || (hoyoIcons63.IsCompleted && DateTime.UtcNow >= hoyoRetry63))
            {
                // Setting the retry time before starting gives failed loads a one-minute back-off;
                // a successful load extends it.
                hoyoRetry63 = DateTime.UtcNow.AddMinutes(1);
                hoyoIcons63 = LoadHoyoIcons();
            }
            return hoyoIcons63;
        }
    }

    /// <summary>
    /// Reads the launcher games list and maps each `biz` value to its display icon URL. On failure
    /// it returns an empty dictionary, so lookups miss until the retry time.
    /// </summary>
    internal static async Task<Dictionary<string, string>> LoadHoyoIcons()
    {
        var icons = new Dictionary<string, string>();
        try
        {
            using var document = JsonDocument.Parse(await ReadOfficial63(HoyoGames63));
            // Only the first 64 entries are read; missing properties throw and end the whole
            // parse.
            foreach (var game in document.RootElement.GetProperty("data").GetProperty("games").EnumerateArray().Take(64))
            {
                string biz = game.GetProperty("biz").GetString() ?? "";
                string url = game.GetProperty("display").GetProperty("icon").GetProperty("url").GetString() ?? "";
                // Only icon URLs on allowed hosts are kept; a repeated `biz` keeps its last URL.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && TrustedOfficialAsset63(uri)) icons[biz] = url;
            }
            // A successful parse is reused for 24 hours.
            lock (hoyoGate63) hoyoRetry63 = DateTime.UtcNow.AddHours(24);
        }
        catch (Exception exception) { Store.Log("HoYoPlay artwork: " + exception.Message); }
        return icons;
    }

    /// <summary>
    /// Extracts an attribute value quoted with single or double quotes, requiring the same quote to
    /// close, and HTML-decodes it. A missing attribute gives an empty string.
    /// </summary>
    static string Attribute63(string tag, string name)
    {
        // For example, in `<link rel="icon" sizes="192x192" href="/a.png">`, the name "sizes"
        // gives "192x192".
        var match = Regex.Match(tag, "\\b" + Regex.Escape(name) + "\\s*=\\s*([\"'])(?<value>.*?)\\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return match.Success ? WebUtility.HtmlDecode(match.Groups["value"].Value) : "";
    }

    /// <summary>
    /// Picks the best icon link from a publisher page's HTML. The largest declared size is tried
    /// first; links without sizes, or with a non-numeric size such as "any", count as size 0.
    /// </summary>
    internal static string RiotIcon63(string key, string html)
    {
        string pageUrl = key == "valorant" ? "https://playvalorant.com/en-us/" : key == "league" ? "https://www.leagueoflegends.com/en-us/" : "https://www.riotgames.com/en";
        // `sizes="192x192"` is split at 'x', giving 192; several sizes such as "16x16 32x32" do
        // not parse and count as 0.
        var candidates = Regex.Matches(html, "<link\\b[^>]*>", RegexOptions.IgnoreCase).Select(m => m.Value)
            .Where(tag => Attribute63(tag, "rel").Contains("icon", StringComparison.OrdinalIgnoreCase))
            .Select(tag => (Url: Attribute63(tag, "href"), Size: int.TryParse(Attribute63(tag, "sizes").Split('x')[0], out int size) ? size : 0))
            .OrderByDescending(item => item.Size);
        foreach (var candidate in candidates)
        {
            // Relative hrefs are resolved against the page URL; links that resolve to a host
            // outside the allow-list are skipped.
            if (!Uri.TryCreate(new Uri(pageUrl), candidate.Url, out var uri) || !TrustedOfficialAsset63(uri)) continue;
            // An SVG on that asset host is returned with a fixed query string in place of its own,
            // because SVG is not among the raster extensions accepted below.
            if (uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) && uri.Host == "cmsassets.rgpub.io")
                return new UriBuilder(uri) { Query = "fm=png&w=256&h=256&fit=clip" }.Uri.AbsoluteUri;
            // Other links count only with a raster extension; a link with no usable candidate
            // gives null.
            if (new[] { ".png", ".jpg", ".jpeg", ".ico" }.Any(ext => uri.AbsolutePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                return uri.AbsoluteUri;
        }
        return null;
    }

    // Official artwork and metadata intentionally bypass local executable guessing.
    // Any failure preserves the existing local fallback behaviour.
    static async Task<bool> FetchOfficialArtwork63(string name)
    {
        // The key decides the source: metadata icons for `_global` keys, otherwise the icon link
        // of the key's publisher page.
        string key = OfficialGameKey63(name);
        if (key == null) return false;
        string file = OfficialArtworkPath63(name);
        // An existing official PNG is reused without any network request; the verification relies
        // on this for its offline check.
        if (File.Exists(file)) return true;
        try
        {
            string url;
            if (key.EndsWith("_global", StringComparison.Ordinal))
            {
                var icons = await HoyoIcons63();
                url = icons.GetValueOrDefault(key);
            }
            else
            {
                string pageUrl = key == "valorant" ? "https://playvalorant.com/en-us/" : key == "league" ? "https://www.leagueoflegends.com/en-us/" : "https://www.riotgames.com/en";
                url = RiotIcon63(key, Encoding.UTF8.GetString(await ReadOfficial63(pageUrl)));
            }
            // The chosen URL is checked against the allow-list again before download, even though
            // the metadata load already filtered it.
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || !TrustedOfficialAsset63(uri)) return false;
            byte[] bytes = await ReadOfficial63(url);
            using var input = new MemoryStream(bytes);
            using var image = System.Drawing.Image.FromStream(input);
            // Images smaller than 16 or larger than 2048 pixels on either side are rejected.
            if (image.Width < 16 || image.Height < 16 || image.Width > 2048 || image.Height > 2048) return false;
            using var square = new Bitmap(256, 256);
            using (var canvas = Graphics.FromImage(square))
            {
                canvas.Clear(System.Drawing.Color.FromArgb(19, 14, 23));
                canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                double ratio = Math.Min(256.0 / image.Width, 256.0 / image.Height);
                // Rounds the scaled size and keeps it at least one pixel, so a very thin icon
                // still draws. A 100×50 icon gives ratio 2.56 and a 256×128 image.
                int width = Math.Max(1, (int)Math.Round(image.Width * ratio)), height = Math.Max(1, (int)Math.Round(image.Height * ratio));
                canvas.DrawImage(image, (256 - width) / 2, (256 - height) / 2, width, height);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Saved through a `.partial` file and moved into place, so the file checked by
            // `OfficialArtworkAvailable63` is always complete.
            string temporary = file + ".partial";
            square.Save(temporary, ImageFormat.Png);
            File.Move(temporary, file, true);
            await File.WriteAllTextAsync(file + ".url", url);
            // Only the requesting name's cache entry is removed; other aliases pick up the file
            // after their own entries are cleared.
            lock (cache) cache.Remove(name);
            return true;
        }
        catch (Exception exception) { Store.Log("Official game artwork: " + exception.Message); return false; }
    }

    // Deterministically exercises identity mapping, HTTPS allowlisting, metadata
    // caching and square fitting. The lookup object only serves fixed local bytes.
    internal static async Task<object> VerifyOfficialArtwork63(string fixtures)
    {
        // Counts each URL's requests; the counts back the single-download assertions.
        var lookup = new Dictionary<string, int>();
        using var sources = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(fixtures, "sources.json")));
        // Maps each fixture URL to a local file from the fixture folder's `sources.json` array.
        var assets = sources.RootElement.EnumerateArray().ToDictionary(p => p.GetProperty("url").GetString(), p => Path.Combine(fixtures, p.GetProperty("file").GetString()));
        async Task<byte[]> Read(string url)
        {
            lock (lookup) lookup[url] = lookup.GetValueOrDefault(url) + 1;
            // The short delay keeps concurrent alias requests overlapping, so task sharing is
            // really exercised.
            await Task.Delay(20);
            if (url == HoyoGames63) return await File.ReadAllBytesAsync(Path.Combine(fixtures, "hoyo.json"));
            string pageFile = url == "https://playvalorant.com/en-us/" ? "valorant.html" : url == "https://www.leagueoflegends.com/en-us/" ? "league.html"
                : url == "https://www.riotgames.com/en" ? "riot.html" : null;
            if (pageFile != null) return await File.ReadAllBytesAsync(Path.Combine(fixtures, pageFile));
            if (assets.TryGetValue(url, out string asset)) return await File.ReadAllBytesAsync(asset);
            throw new IOException("Unexpected remote lookup: " + url);
        }
        // Saved so the probe is restored in the outer `finally` even when an assertion throws.
        var previous = OfficialFetchProbe63;
        string[] names = { "VALORANT", "VALORANT-Win64-Shipping", "RiotClient", "Riot Client Services", "LeagueofLegends", "LeagueClientUx", "GenshinImpact", "Genshin Impact", "StarRail", "Honkai: Star Rail", "ZenlessZoneZero", "Honkai Impact 3rd" };
        try
        {
            // Clears the metadata task, in-flight tasks and saved official files, so every fetch
            // starts from an empty state.
            lock (hoyoGate63) { hoyoIcons63 = null; hoyoRetry63 = default; }
            lock (artworkTasks)
                foreach (var name in names) artworkTasks.Remove(OfficialGameKey63(name));
            foreach (string path in names.Select(OfficialArtworkPath63).Distinct()) if (File.Exists(path)) File.Delete(path);
            OfficialFetchProbe63 = Read;
            // All names are fetched at once, so aliases of one game race for the same task.
            Require((await Task.WhenAll(names.Select(FetchArtwork))).All(value => value), "A known publisher title did not resolve without a local installation.");
            foreach (string name in names)
            {
                lock (cache) cache.Remove(name);
                Require(Source(name) is BitmapSource, "Official image is not shown for " + name);
                using var image = System.Drawing.Image.FromFile(OfficialArtworkPath63(name));
                Require(image.Width == 256 && image.Height == 256, "Official artwork was distorted instead of fitted into a square.");
            }
            // All aliases of the `_global` keys must share one metadata download.
            Require(lookup[HoyoGames63] == 1, "HoYo metadata was repeatedly downloaded for aliases.");
            Require(lookup.Values.All(count => count == 1), "Concurrent aliases duplicated an official download.");
            int countBeforeGuess = lookup.Values.Sum();
            // The generic name must return false without adding to any request count.
            Require(!await FetchArtwork("Client-Win64-Shipping"), "A generic Unreal client was guessed as a game.");
            Require(lookup.Values.Sum() == countBeforeGuess, "A generic executable caused a remote guess.");
            // From here any network read throws, proving the names resolve from saved files alone.
            OfficialFetchProbe63 = _ => throw new IOException("Cached artwork attempted a network request.");
            foreach (string name in names) Require(await FetchArtwork(name), "Offline publisher artwork cache was not reused.");
            // Confirms the `.exe` suffix does not change a known or generic name's identity.
            Require(OfficialGameKey63("LeagueClient.exe") == "league" && AmbiguousExecutable63("Client-Win64-Shipping.exe"), "Executable suffix changed a known or ambiguous identity.");

            // Temporarily removes the official League file and puts its bytes in `game-icons`
            // under the display name. `Source` for a client alias must then find it through the
            // shared official key.
            string leaguePath = OfficialArtworkPath63("LeagueofLegends");
            string localPath = Path.Combine(Store.Root, "game-icons", "League of Legends.png");
            byte[] officialBytes = await File.ReadAllBytesAsync(leaguePath);
            byte[] priorLocal = File.Exists(localPath) ? await File.ReadAllBytesAsync(localPath) : null;
            try
            {
                File.Delete(leaguePath);
                Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                await File.WriteAllBytesAsync(localPath, officialBytes);
                lock (cache) cache.Remove("LeagueClientUx");
                Require(Source("LeagueClientUx") is BitmapSource, "Local fallback did not share a known game's aliases.");
                // A completed, successful task with a future retry time must be returned as is,
                // even though the official file is missing.
                var delayed = Task.FromResult(true);
                lock (artworkTasks) { artworkTasks["league"] = delayed; artworkRetries["league"] = DateTime.UtcNow.AddMinutes(1); }
                Require(FetchArtwork("LeagueClientUx") == delayed, "A successful local fallback bypassed the official retry delay.");
            }
            finally
            {
                // Restores the official file and either the earlier local icon or its absence.
                await File.WriteAllBytesAsync(leaguePath, officialBytes);
                if (priorLocal != null) await File.WriteAllBytesAsync(localPath, priorLocal); else File.Delete(localPath);
            }
        }
        finally { OfficialFetchProbe63 = previous; }
        // Summary object: counts of names, distinct official keys and total fetches, plus constant
        // flags for the checks passed above.
        return new { terms = names.Length, aliases = names.Select(OfficialGameKey63).Distinct().Count(), fetches = lookup.Values.Sum(), local = false, ambiguous = true, oneFetch = true, cached = true, delayed = true, cacheFallback = true, aspect = true };
    }

    /// <summary>
    /// Throws `IOException` with the reason when a check fails.
    /// </summary>
    internal static void Require(bool okay, string reason) { if (!okay) throw new IOException(reason); }

    /// <summary>
    /// Copies the largest suitable logo declared in a package manifest in the folder to
    /// `game-icons`, and returns true on success.
    /// </summary>
    internal static bool PackagedArtwork(string name, string folder)
    {
        try
        {
            // Only manifests that exist are read; both names may be present, and the first usable
            // logo wins.
            foreach (string manifest in new[] {
                Path.Combine(folder, "MicrosoftGame.config"),
                Path.Combine(folder, "appxmanifest.xml")
            }.Where(File.Exists))
            {
                var document = System.Xml.Linq.XDocument.Load(manifest);
                // Logo attributes come first, ranked by names containing "480", then "Square",
                // then any other. Text of leaf elements named like Logo is tried after them.
                foreach (string value in document.Descendants().Attributes()
                             .Where(a => a.Name.LocalName.Contains("Logo", StringComparison.OrdinalIgnoreCase))
                             .OrderByDescending(a => a.Name.LocalName.Contains("480") ? 3 : a.Name.LocalName.Contains("Square") ? 2 : 1)
                             .Select(a => a.Value)
                             .Concat(document.Descendants().Where(e => !e.HasElements && e.Name.LocalName.Contains("Logo", StringComparison.OrdinalIgnoreCase)).Select(e => e.Value)))
                {
                    // Logo paths are relative to the folder; any that resolve outside it are
                    // skipped.
                    string resolved = Path.GetFullPath(Path.Combine(folder, value));
                    if (!ClipLibrary.Within(resolved, folder)) continue;
                    if (!File.Exists(resolved))
                    {
                        string directory = Path.GetDirectoryName(resolved)!;
                        if (!Directory.Exists(directory)) continue;
                        // Manifests often name a base file that exists only in scale variants. The
                        // largest `name.*.png` sibling is used instead.
                        resolved = Directory.EnumerateFiles(directory, Path.GetFileNameWithoutExtension(resolved) + ".*.png")
                            .OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault() ?? "";
                    }
                    // Files over 4 MB, or under 32 or over 4096 pixels on a side, are skipped so
                    // the next candidate is tried.
                    if (!File.Exists(resolved) || new FileInfo(resolved).Length > 4_194_304) continue;
                    using var image = System.Drawing.Image.FromFile(resolved);
                    if (image.Width < 32 || image.Height < 32 || image.Width > 4096 || image.Height > 4096) continue;
                    string destination = Path.Combine(Store.Root, "game-icons", DesktopContext.SafeFolder(name) + ".png");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    image.Save(destination, System.Drawing.Imaging.ImageFormat.Png);
                    return true;
                }
            }
        }
        catch (Exception exception) { Store.Log("Packaged game artwork: " + exception.Message); }
        return false;
    }

    /// <summary>
    /// Square image path, beside the header image with a `.square.jpg` suffix.
    /// </summary>
    internal static string SquarePath(string name) => DownloadedPath(name) + ".square.jpg";

    /// <summary>
    /// Accepts only HTTPS URLs on an `avatars.` subdomain of `steamstatic.com` whose path ends in
    /// `_full.jpg`.
    /// </summary>
    internal static bool IsSquareArtworkUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.Host.StartsWith("avatars.", StringComparison.OrdinalIgnoreCase) && uri.Host.EndsWith(".steamstatic.com", StringComparison.OrdinalIgnoreCase) &&
        uri.AbsolutePath.EndsWith("_full.jpg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the store community's group XML for the app id and saves its full-size avatar image as
    /// the square image.
    /// </summary>
    static async Task<bool> FetchSquareArtwork(string name, string id)
    {
        try
        {
            string file = SquarePath(name);
            // An existing image with its pointer is reused without a request.
            if (File.Exists(file) && File.Exists(file + ".url")) return true;
            using var reply = await artworkHttp.GetAsync($"https://steamcommunity.com/games/{id}/memberslistxml/?xml=1", HttpCompletionOption.ResponseHeadersRead);
            reply.EnsureSuccessStatusCode();
            using var stream = await reply.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);
            char[] chunk = new char[4096];
            var xml = new StringBuilder();
            string url = "";
            // Stops after 64K characters or as soon as the avatar tag appears, so a large member
            // list is never read in full.
            while (xml.Length < 65536)
            {
                int count = await reader.ReadAsync(chunk, 0, chunk.Length);
                if (count == 0) break;
                xml.Append(chunk, 0, count);
                // The whole buffer is re-scanned after each chunk, so a tag split across two reads
                // is still found.
                var match = Regex.Match(xml.ToString(), @"<avatarFull>\s*<!\[CDATA\[(https://[^\]]+)\]\]>\s*</avatarFull>");
                if (match.Success) { url = match.Groups[1].Value; break; }
            }
            // An empty or off-host URL ends the attempt with false.
            if (!IsSquareArtworkUrl(url)) return false;
            using var imageReply = await artworkHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            imageReply.EnsureSuccessStatusCode();
            if (imageReply.Content.Headers.ContentLength > 2_097_152) return false;
            using var source = await imageReply.Content.ReadAsStreamAsync();
            using var bytes = new MemoryStream();
            byte[] block = new byte[8192]; int read;
            while ((read = await source.ReadAsync(block)) > 0)
            {
                if (bytes.Length + read > 2_097_152) return false;
                bytes.Write(block, 0, read);
            }
            bytes.Position = 0;
            using (var image = System.Drawing.Image.FromStream(bytes))
            {
                // Only square images from 64 to 4096 pixels are kept.
                if (image.Width != image.Height || image.Width < 64 || image.Width > 4096) return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            string temporary = file + ".partial";
            await File.WriteAllBytesAsync(temporary, bytes.ToArray());
            File.Move(temporary, file, true);
            await File.WriteAllTextAsync(file + ".url", url);
            lock (cache) cache.Remove(name);
            return true;
        }
        catch (Exception exception) { Store.Log("Square game artwork: " + exception.Message); return false; }
    }

    /// <summary>
    /// Returns a frozen image for a category, cached by name. Preference: official art, square,
    /// header, bundled catalog image, a `game-icons` PNG with a matching identity, then the drawn
    /// fallback.
    /// </summary>
    public static ImageSource Source(string category)
    {
        lock (cache)
        {
            if (cache.TryGetValue(category, out var existing)) return existing;
            // Bundled `-official.jpg` art takes precedence over a downloaded official PNG.
            string official = catalog.FirstOrDefault(item => GameIdentity.Key(item.Key) == GameIdentity.Key(category) && item.Value.EndsWith("-official.jpg", StringComparison.OrdinalIgnoreCase)).Value
                ?? (OfficialArtworkAvailable63(category) ? OfficialArtworkPath63(category) : null);
            string source = official ?? (File.Exists(SquarePath(category)) ? SquarePath(category) : File.Exists(DownloadedPath(category)) ? DownloadedPath(category) : catalog.FirstOrDefault(item => GameIdentity.Key(item.Key) == GameIdentity.Key(category)).Value);
            // The scan of `game-icons` matches file names by identity or official key, so an alias
            // finds an icon saved under another name.
            source ??= Directory.Exists(Path.Combine(Store.Root, "game-icons")) ? Directory.EnumerateFiles(Path.Combine(Store.Root, "game-icons"), "*.png").FirstOrDefault(p => SameArtworkIdentity63(Path.GetFileNameWithoutExtension(p), category)) : null;
            // The final guess may not exist; the `File.Exists` check below then picks a drawn
            // image.
            source ??= Path.Combine(Store.Root, "game-icons", DesktopContext.SafeFolder(category) + ".png");
            ImageSource imageSource;
            if (File.Exists(source))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 96 pixels wide to keep memory low. `OnLoad` reads the file fully, so
                // it is not held open, and `Freeze` lets the image be used from other threads.
                image.DecodePixelWidth = 96;
                image.UriSource = new Uri(Path.GetFullPath(source));
                image.EndInit();
                image.Freeze();
                imageSource = image;
            }
            else imageSource = GameIdentity.Key(category).Contains("roblox") ? RobloxArtwork() : Fallback(category == "Desktop");
            // When the cache holds 64 entries it is cleared entirely, so misses cost a reload from
            // disk.
            if (cache.Count >= 64) cache.Clear();
            cache[category] = imageSource;
            return imageSource;
        }
    }

    /// <summary>
    /// Builds a rounded tile that shows cached art at once and upgrades itself after local and
    /// remote lookups complete.
    /// </summary>
    public static FrameworkElement Badge(string category, double size = 36)
    {
        // Incremented on load and unload, so an async continuation can tell whether its badge is
        // still the current, visible one.
        int generation = 0;
        var image = new Image
        {
            Source = Source(category),
            Stretch = category == "Desktop" ? Stretch.Uniform : Stretch.UniformToFill,
            Margin = new Thickness(category == "Desktop" ? 3 : 0)
        };
        var badge = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(9),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(19, 14, 23)),
            Child = image,
            ToolTip = category
        };
        // Unloading invalidates any pending continuation; a later reload starts a new generation.
        badge.Unloaded += (_, _) => generation++;
        badge.Loaded += async (_, _) =>
        {
            int current = ++generation;
            // Skips lookups for the desktop entry, generic executables, and names whose art is
            // already present.
            if (category == "Desktop" || AmbiguousExecutable63(category) || OfficialArtworkAvailable63(category) || (OfficialGameKey63(category) == null && DownloadedArtworkAvailable63(category))) return;
            // An unknown game without a bitmap first waits for the local pass, so an extracted
            // icon appears before the remote lookup.
            if (image.Source is not BitmapSource && OfficialGameKey63(category) == null && !catalog.Keys.Any(k => GameIdentity.Key(k) == GameIdentity.Key(category)))
            {
                await LocalArtworkAsync63(category);
                // If the badge was unloaded or reloaded during the await, the update is left to
                // the newer generation.
                if (current != generation || !badge.IsLoaded) return;
                lock (cache) cache.Remove(category);
                image.Source = Source(category);
            }
            // A true result reloads the image; false leaves the current one in place.
            if (await FetchArtwork(category))
            {
                if (current != generation || !badge.IsLoaded) return;
                lock (cache) cache.Remove(category);
                image.Source = Source(category);
            }
        };
        return badge;
    }

    /// <summary>
    /// Draws a frozen 64×64 vector mark for roblox categories that have no image file.
    /// </summary>
    static ImageSource RobloxArtwork()
    {
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(17, 19, 23)), null, new Rect(0, 0, 64, 64));
            context.PushTransform(new RotateTransform(16, 32, 32));
            // A square with a smaller central square cut out, drawn rotated 16 degrees around the
            // centre.
            var mark = new CombinedGeometry(
                GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(10, 10, 44, 44)),
                new RectangleGeometry(new Rect(26, 26, 12, 12)));
            context.DrawGeometry(new SolidColorBrush(Color.FromRgb(230, 232, 235)), null, mark);
            context.Pop();
        }
        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Draws a frozen 64×64 placeholder: one variant for the desktop entry and another for any
    /// other game.
    /// </summary>
    static ImageSource Fallback(bool desktop)
    {
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 64, 64));
            var marker = new Pen(new SolidColorBrush(Color.FromRgb(183, 143, 162)), 2);
            var body = new LinearGradientBrush(Color.FromRgb(43, 24, 47), Color.FromRgb(8, 12, 20), 45);
            context.DrawRoundedRectangle(body, marker, new Rect(4, 6, 56, 39), 5, 5);
            // Both variants share the rounded body and outline pen; only the shapes drawn inside
            // differ.
            if (desktop)
            {
                context.DrawGeometry(null, marker, Geometry.Parse("M 26,46 L 26,53 18,57 46,57 38,53 38,46"));
                context.DrawGeometry(new SolidColorBrush(Color.FromRgb(154, 132, 77)), null, Geometry.Parse("M 43,12 L 45,21 53,23 45,25 43,34 41,25 33,23 41,21 Z"));
                context.DrawEllipse(new SolidColorBrush(Color.FromRgb(115, 146, 145)), null, new Point(21, 25), 9, 4);
                context.DrawEllipse(new SolidColorBrush(Color.FromRgb(206, 161, 177)), null, new Point(21, 25), 3, 4);
            }
            else
            {
                context.DrawGeometry(null, marker, Geometry.Parse("M 16,23 L 26,23 M 21,18 L 21,28 M 40,22 L 40,23 M 47,29 L 47,30"));
                context.DrawGeometry(null, marker, Geometry.Parse("M 14,17 Q 32,12 50,17 L 55,38 Q 53,44 45,37 L 39,33 25,33 19,37 Q 9,43 10,36 Z"));
            }
        }
        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
