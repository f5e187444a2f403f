/*
 * Checks a remote release feed, downloads and verifies update packages, installs them over the
 * application folder with rollback, and later removes what earlier updates left behind. Check
 * fetches and validates the feed with one retry, and Download streams a package into the user-data
 * updates folder, checking its size and SHA-256. Apply68 extracts an archive into a temporary
 * stage, checks every file against the archive's update-hashes.json, waits for the old process to
 * exit, swaps changed files in with backups and restarts the app. CleanupUpdates66 removes only
 * the zips, partial downloads, rollback folders, temporary stages and installer cache it
 * recognizes. Download and the startup cleanup both take MaintenanceGate66, so the two do not
 * overlap, and VerifyMaintenance66 tests cleanup and the feed retry inside a throwaway folder
 * tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lanraro;

/// <summary>
/// All state is static and shared by every caller in the process: the HTTP client, the maintenance
/// semaphore, the installing flag and the two feed hooks.
/// </summary>
public static class AppUpdates
{
    public const string FeedUrl = "https://updates.example/lanraro-updates/manifest.json";
    /// <summary>
    /// Describes the running build in the same shape as feed entries, with a dotted version, a
    /// shorter display form and release notes.
    /// </summary>
    internal static readonly AppRelease CurrentRelease = new()
    {
        Version = "2.3.0",
        DisplayVersion = "2.3",
        Date = "2026-10-21",
        Notes = ["Lower GPU 3D load for supported NVIDIA desktop recording, with the same resolution, frame rate and recording quality settings.", "Lighter background rendering while profile editors are open; animated profile images keep their original frame rate.", "Automatic fallback to the existing capture path when the new video processor is unavailable.", "Recording devices, saved clips and personal settings are preserved."]
    };
    /// <summary>
    /// Single-slot semaphore. Download holds it for the whole transfer and CleanupAfterStartup66
    /// holds it for the whole scan, so cleanup cannot delete a package while it is being written.
    /// </summary>
    internal static readonly SemaphoreSlim MaintenanceGate66 = new(1, 1);
    /// <summary>
    /// One client is reused for the feed and for package downloads. The ten-minute timeout bounds a
    /// whole download, and Check adds its own 25-second token for each attempt.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    public static string Current => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.1.14";
    /// <summary>
    /// Takes the informational version and drops any "+build" suffix, so "2.3+abc" shows as "2.3".
    /// Falls back to Current when the attribute is absent.
    /// </summary>
    public static string CurrentDisplay => typeof(App).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? Current;
    /// <summary>
    /// When set, Check returns this hook's result directly, skipping the HTTP request, the
    /// validation and the retry.
    /// </summary>
    internal static Func<Task<ReleaseFeed>>? FeedProbe61;
    /// <summary>
    /// When set, this hook replaces only the HTTP fetch. Validation and the single retry still
    /// apply, which VerifyMaintenance66 relies on.
    /// </summary>
    internal static Func<CancellationToken, Task<ReleaseFeed>>? FeedRequest66;
    /// <summary>
    /// Read by CleanupAfterStartup66 while it holds the gate; when true, the cleanup pass does
    /// nothing.
    /// </summary>
    internal static volatile bool Installing66;
    /// <summary>
    /// Returns a validated feed, or throws. A timeout or HTTP failure on the first attempt is
    /// retried once after 450 ms; on the second attempt, or for any other error, the exception
    /// reaches the caller.
    /// </summary>
    public static async Task<ReleaseFeed> Check()
    {
        if (FeedProbe61 != null) return await FeedProbe61();
        // The loop has no exit condition: it ends by returning a feed or by letting an exception
        // escape the filtered catch below.
        for (var attempt = 0; ; attempt++) try
        {
            // A fresh 25-second token for each attempt, so the retry gets its full time again.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            ReleaseFeed feed;
            if (FeedRequest66 != null) feed = await FeedRequest66(timeout.Token);
            else
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
                // No-cache asks intermediaries for a fresh copy of the manifest instead of a
                // stored one.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using var response = await http.SendAsync(request, timeout.Token);
                response.EnsureSuccessStatusCode();
                feed = JsonSerializer.Deserialize<ReleaseFeed>(await response.Content.ReadAsStringAsync(timeout.Token), Store.Json) ?? throw new IOException("Update information unavailable.");
            }
            // A Latest that is missing or not a dotted version, or more than 30 releases, raises
            // IOException. That is not one of the retried exception types, so it fails at once.
            if (!Version.TryParse(feed.Latest, out _) || feed.Releases.Count > 30) throw new IOException("Invalid update information.");
            return feed;
        }
        catch (Exception exception) when (attempt == 0 && exception is OperationCanceledException or HttpRequestException) { await Task.Delay(450); }
    }

    /// <summary>
    /// Serializes the download with startup cleanup through the shared gate. The gate is released
    /// even when DownloadCore66 throws.
    /// </summary>
    public static async Task<string> Download(AppRelease release, IProgress<double> progress)
    {
        await MaintenanceGate66.WaitAsync();
        try { return await DownloadCore66(release, progress); }
        finally { MaintenanceGate66.Release(); }
    }

    /// <summary>
    /// Streams the package to "&lt;version&gt;.zip.partial", enforces the declared byte count while
    /// reading, checks SHA-256, then renames the file to "&lt;version&gt;.zip" and returns that
    /// path.
    /// </summary>
    private static async Task<string> DownloadCore66(AppRelease release, IProgress<double> progress)
    {
        // The package size must be between 1 byte and 100 MiB, the hash must be 64 characters, and
        // the URL must be https on the feed host under /lanraro-updates/.
        if (!Version.TryParse(release.Version, out _) || release.Bytes is <= 0 or > 104_857_600 ||
            release.Sha256.Length != 64 || !Uri.TryCreate(release.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || uri.Host != "updates.example" ||
            !uri.AbsolutePath.StartsWith("/lanraro-updates/", StringComparison.Ordinal)) throw new IOException("Invalid update package.");
        // Packages go under Store.Root, in the same updates folder that CleanupUpdates66 later
        // scans for owned zips.
        var directory = Path.Combine(Store.Root, "updates");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, release.Version + ".zip");
        // Writing to a side name means a finished target only appears after both the size and hash
        // checks pass.
        var pending = target + ".partial";
        try
        {
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync())
            await using (var output = File.Create(pending))
            {
                // A read may return fewer than 65536 bytes, so the running total, not the chunk
                // count, drives both checks and the progress value.
                var buffer = new byte[65536]; long total = 0;
                while ((await input.ReadAsync(buffer)) is int count && count > 0)
                {
                    // Checked before writing, so an oversized response stops without the extra
                    // bytes reaching disk.
                    total += count; if (total > release.Bytes) throw new IOException("Update package size mismatch.");
                    await output.WriteAsync(buffer.AsMemory(0, count));
                    // Reports a fraction from 0 to 1. For example, a 131072-byte package read in
                    // two full chunks reports 0.5 and then 1.0.
                    progress.Report((double)total / release.Bytes);
                }
                // A stream that ends early, at 100 bytes against a declared 120 for example, is
                // rejected here, before the hash is computed.
                if (total != release.Bytes) throw new IOException("Update download is incomplete.");
            }
            // The hash is computed over the file on disk after the writer is closed.
            // Convert.ToHexString yields upper-case hex, so the comparison ignores case.
            await using (var file = File.OpenRead(pending))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Update integrity check failed.");
            // Overwrites an earlier package of the same version. After the move the partial name
            // no longer exists, so the finally block has nothing to delete.
            File.Move(pending, target, true);
            return target;
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }

    /// <summary>
    /// Copies the top-level .dll, .exe and .json files of the running app into a new temporary
    /// folder and returns the Lanraro.exe path inside it. The folder name matches the
    /// Lanraro-update- pattern that cleanup recognizes.
    /// </summary>
    public static string PrepareAgent()
    {
        var root = Path.Combine(Path.GetTempPath(), "Lanraro-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // The list patterns compare characters exactly, so only lower-case extensions are copied,
        // and subfolders are not copied.
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory)) if (file is [.., '.', 'd', 'l', 'l'] || file is [.., '.', 'e', 'x', 'e'] || file is [.., '.', 'j', 's', 'o', 'n']) File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
        return Path.Combine(root, "Lanraro.exe");
    }

    /// <summary>
    /// Public entry point that passes straight through to Apply68.
    /// </summary>
    public static Task Apply(string archive, string destination, int pid) => Apply68(archive, destination, pid);

    /// <summary>
    /// Builds a throwaway app, user-data and temp tree under root, then runs CleanupUpdates66 twice
    /// and Check once. It throws IOException on the first expectation that fails, and otherwise
    /// returns a summary object.
    /// </summary>
    internal static async Task<object> VerifyMaintenance66(string root)
    {
        var app = Path.Combine(root, "app"); var data = Path.Combine(root, "userdata"); var temporary = Path.Combine(root, "temporary");
        Directory.CreateDirectory(app); Directory.CreateDirectory(data); Directory.CreateDirectory(temporary);
        // The running assembly stands in for real binaries, so AppBinary66 and the assembly-name
        // checks accept these copies as Lanraro.
        var self = typeof(App).Assembly.Location; File.Copy(self, Path.Combine(app, "Lanraro.dll"), true);
        // Maps each path that must survive cleanup to its SHA-256, so any change to content or
        // existence is detected afterwards.
        var keep = new Dictionary<string, string>();
        void Preserve(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "isolated-fixture: preserve " + Path.GetFileName(path));
            // The hash is taken from what was actually written, not from the string, so the later
            // comparison uses identical bytes.
            keep[path] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        }
        // Protected user/application fixtures that cleanup must never remove.
        foreach (var personal in new[] { "users/test/account.json", "users/test/account.json.bak", "users/test/settings.json", "library/clip/clip.json", "library/clip/audio1.m4a", "screenshots/image.png", "SocialMedia/banner.gif", "updates/user-notes.txt" }) Preserve(Path.Combine(data, personal));
        Preserve(Path.Combine(root, "recordings", "recording.mp4"));
        Preserve(Path.Combine(app, "Data", "users", "legacy", "account.json"));
        // The app's own rollback folder holds a Lanraro.dll and README.md, which cleanup should
        // remove, and a nested Data tree and a note, which it must keep.
        var rollback = Path.Combine(app, "Data", "updates", "rollback-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(rollback);
        File.Copy(self, Path.Combine(rollback, "Lanraro.dll")); File.WriteAllText(Path.Combine(rollback, "README.md"), "obsolete app readme");
        Preserve(Path.Combine(rollback, "Data", "users", "test", "account.json"));
        Preserve(Path.Combine(rollback, "personal-note.txt"));
        // A stage with the correct name and a Lanraro assembly that is not listed as active, so
        // cleanup should delete its files and then the empty folder.
        var staleStage = Path.Combine(temporary, "Lanraro-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staleStage); File.Copy(self, Path.Combine(staleStage, "Lanraro.dll")); File.WriteAllText(Path.Combine(staleStage, "Lanraro.exe"), "obsolete helper");
        // Passed to cleanup as an active agent, so its Lanraro.dll must stay byte-identical even
        // though it otherwise qualifies.
        var activeStage = Path.Combine(temporary, "Lanraro-update-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(activeStage);
        File.Copy(self, Path.Combine(activeStage, "Lanraro.dll")); keep[Path.Combine(activeStage, "Lanraro.dll")] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(activeStage, "Lanraro.dll"))));
        Preserve(Path.Combine(temporary, "Lanraro-unrelated", "Lanraro.dll"));
        // The folder name is 31 characters from the allowed set, so it matches the installer-cache
        // pattern, and the two runtime files make it eligible for trimming.
        var installer = Path.Combine(temporary, ".net", "Lanraro.Setup", "Abc123Abc123Abc123Abc123Abc123=");
        Directory.CreateDirectory(installer);
        foreach (var runtime in new[] { "wpfgfx_cor3.dll", "PresentationNative_cor3.dll" }) File.WriteAllText(Path.Combine(installer, runtime), "obsolete installer runtime");
        Preserve(Path.Combine(installer, "personal-note.txt"));
        Preserve(Path.Combine(temporary, ".net", "UnrelatedApp", "wpfgfx_cor3.dll"));
        var updates = Path.Combine(data, "updates");
        // Each zip lists Lanraro.dll in its manifest and contains nothing unlisted, so OwnedZip66
        // treats it as owned.
        foreach (var stale in new[] { "1.0.28", "1.1.0", "1.1.1" })
        {
            using var z = ZipFile.Open(Path.Combine(updates, stale + ".zip"), ZipArchiveMode.Create);
            using (var h = new StreamWriter(z.CreateEntry("update-hashes.json").Open())) h.Write(JsonSerializer.Serialize(new Dictionary<string, string> { ["Lanraro.dll"] = "fixture" }));
            using (var h = new StreamWriter(z.CreateEntry("Lanraro.dll").Open())) h.Write("fixture");
        }
        // The text-only 9.9.9.zip cannot be opened as an archive, and 1.1.2.partial is fresh, so
        // both must survive.
        Preserve(Path.Combine(updates, "9.9.9.zip")); Preserve(Path.Combine(updates, "1.1.2.partial"));
        // Backdated two days, past the one-day age limit for partial downloads, so this file is
        // eligible.
        File.WriteAllText(Path.Combine(updates, "1.0.9.partial"), "stale interrupted download"); File.SetLastWriteTimeUtc(Path.Combine(updates, "1.0.9.partial"), DateTime.UtcNow.AddDays(-2));
        var result = CleanupUpdates66(app, data, temporary, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { activeStage });
        // Expected removals: 3 owned zips, 1 old partial, Lanraro.dll and README.md from the
        // rollback folder, Lanraro.dll and Lanraro.exe from the stale stage, and the two installer
        // runtime files. That makes 3+1+2+2+2 = 10.
        if (result.Files != 10) throw new IOException("Cleanup did not remove exactly the obsolete owned files: " + result.Files);
        foreach (var fixture in keep) if (!File.Exists(fixture.Key) || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(fixture.Key))) != fixture.Value) throw new IOException("Cleanup changed a protected fixture: " + Path.GetRelativePath(root, fixture.Key));
        // The stale stage must be gone entirely: TrimPayload66 deletes a folder once it is empty.
        if (Directory.Exists(staleStage) || File.Exists(Path.Combine(rollback, "Lanraro.dll"))) throw new IOException("Obsolete update binaries remain.");
        // A second pass over the same tree must find nothing left to remove.
        if (CleanupUpdates66(app, data, temporary, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { activeStage }).Files != 0) throw new IOException("Cleanup is not idempotent.");
        // The probe hook is saved and cleared so Check takes the path that retries. The finally
        // block restores both hooks even if the check throws.
        var probe = FeedProbe61;
        int requests = 0;
        try
        {
            FeedProbe61 = null;
            // The first call fails with TaskCanceledException, an OperationCanceledException, so
            // Check retries. The second call returns the current version, which parses as a
            // version.
            FeedRequest66 = token => ++requests == 1 ? Task.FromException<ReleaseFeed>(new TaskCanceledException("isolated transient timeout")) : Task.FromResult(new ReleaseFeed { Latest = Current });
            // Exactly two requests prove a single retry. Check also waits 450 ms between them.
            var feed = await Check(); if (requests != 2 || feed.Latest != Current) throw new IOException("Transient update check did not retry.");
        }
        finally { FeedRequest66 = null; FeedProbe61 = probe; }
        // Every flag is a constant true; the object is only returned when no check above has
        // thrown.
        return new { removed = result.Files, removedBytes = result.Bytes, retained = keep.Count, transientCheckRetried = true, activeUntouched = true, installerResidueRemoved = true, recordingsUntouched = true, userDataUntouched = true };
    }

    /// <summary>
    /// Run while the app is still open. It reads update-hashes.json from the archive, validates it
    /// and, for each file that differs from the installed copy, proves the target can be replaced.
    /// On the first problem it throws IOException without changing any application file.
    /// </summary>
    internal static void CheckInstallAccess68(string archive, string destination)
    {
        // Normalizing first makes the prefix containment checks in InstalledFile68 compare like
        // with like.
        destination = Path.GetFullPath(destination);
        using var zip = ZipFile.OpenRead(archive);
        var entry = zip.GetEntry("update-hashes.json") ?? throw new IOException("Update manifest missing.");
        // Entry.Length is the declared uncompressed size, so an oversized manifest is refused
        // before it is parsed.
        if (entry.Length > 1_048_576) throw new IOException("Update manifest is too large.");
        using var reader = entry.Open();
        var hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(reader) ?? throw new IOException("Update manifest missing.");
        ValidateManifest68(hashes);
        // Probes each directory once, even when several manifest files share it.
        var probed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in hashes)
        {
            var current = InstalledFile68(destination, item.Key);
            // Files that already hold the released bytes need no write access, so they are
            // skipped.
            if (Matches68(current, item.Value)) continue;
            // Verify every operation the installer needs while Lanraro is still
            // running: update an existing file and create/delete files in every
            // affected directory. A lock therefore fails before the app closes.
            if (File.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReadOnly) != 0) throw new IOException("Cannot replace the read-only application file: " + item.Key + ". Lanraro has stayed open.");
            // For a new nested file, walks up to the nearest folder that exists; that is where the
            // installer would first create entries.
            var directory = Path.GetDirectoryName(current)!;
            while (!Directory.Exists(directory)) directory = Path.GetDirectoryName(directory)!;
            if (!probed.Add(directory)) continue;
            // The random name keeps the probe from colliding with real files. Writing two files
            // and moving one over the other covers create, replace and delete in one folder.
            var probe = Path.Combine(directory, ".lanraro-access-" + Guid.NewGuid().ToString("N") + ".tmp");
            var swap = probe + ".swap";
            try { File.WriteAllText(probe, "Lanraro update access check"); File.WriteAllText(swap, "Lanraro update access check"); File.Move(probe, swap, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new IOException("Cannot install the update in " + directory + ". Lanraro has stayed open.", exception); }
            finally { TryDelete68(probe); TryDelete68(swap); }
        }
    }

    /// <summary>
    /// Returns false for a missing file. Otherwise it hashes the file and compares the result with
    /// the expected hex, ignoring case.
    /// </summary>
    private static bool Matches68(string path, string expected)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns a manifest name into a full path under root. It throws IOException when the name is
    /// not a payload path, ends in .flag, resolves outside root, or passes through a link.
    /// </summary>
    private static string InstalledFile68(string root, string name)
    {
        // Updates may contain any normal runtime/resource payload, including nested files. Only application-owned state may never be replaced.
        if (!PayloadPath66(name) || name.EndsWith(".flag", StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid update file: " + name);
        // The prefix ends with a separator, so a sibling like "C:\app2" does not pass as being
        // inside "C:\app".
        var path = Path.GetFullPath(Path.Combine(root, name)); var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid update path.");
        // Every existing ancestor and the final target must not be a link. A junction/symlink ancestor could redirect the update outside the application/user roots.
        for (var parent = Path.GetDirectoryName(path); parent != null && parent.Length >= prefix.Length; parent = Path.GetDirectoryName(parent)) if (Directory.Exists(parent) && Linked66(parent)) throw new IOException("An update path is a directory link: " + name);
        if (File.Exists(path) && Linked66(path)) throw new IOException("An update file is a link: " + name);
        return path;
    }

    /// <summary>
    /// Throws IOException unless every entry has a payload path with no .flag suffix and a
    /// 64-character hex hash, and no two names differ only by case.
    /// </summary>
    private static void ValidateManifest68(Dictionary<string, string> hashes)
    {
        // The manifest must name Lanraro.dll and hold between 1 and 1000 entries.
        if (!hashes.ContainsKey("Lanraro.dll") || hashes.Count > 1000 || hashes.Count == 0) throw new IOException("Invalid update manifest.");
        // The deserialized dictionary is case-sensitive, so "lanraro.dll" and "Lanraro.dll" could
        // both appear; this set rejects such pairs.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in hashes)
        {
            if (!PayloadPath66(file.Key) || file.Key.EndsWith(".flag", StringComparison.OrdinalIgnoreCase) ||
                file.Value.Length != 64 || !file.Value.All(Uri.IsHexDigit) || !seen.Add(file.Key))
                throw new IOException("Invalid update manifest file: " + file.Key);
        }
    }

    /// <summary>
    /// Best-effort delete. A locked or forbidden file is left in place without an error.
    /// </summary>
    private static void TryDelete68(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>
    /// Appends a timestamped line to update-install.log beside the archive. Any failure, including
    /// a missing folder, is swallowed so logging never changes the outcome of an install.
    /// </summary>
    private static void UpdateLog68(string archive, string message)
    {
        // Write only sanitized operational details: file names, catalogue paths, exception types/details. Never account tokens.
        try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(archive))!, "update-install.log"), DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine); } catch { }
    }

    // File.Replace usually succeeds instantly, but retry transient antivirus/indexer locks up to ~2.5 s.
    private static async Task Replace68(string temporary, string target)
    {
        // Retries after waits of 100, 200, 400, 800 and 1000 ms. The sixth attempt, after 2.5 s of
        // waiting in all, lets its exception escape.
        for (int attempt = 0; ; attempt++) try
        {
            // Replace swaps in the pending file over an existing target, and Move covers files
            // that are new in this version. Either way, pending is consumed.
            if (File.Exists(target)) File.Replace(temporary, target, null, true); else File.Move(temporary, target);
            return;
        }
        catch (Exception exception) when (attempt < 5 && exception is IOException or UnauthorizedAccessException) { await Task.Delay(Math.Min(100 * (1 << attempt), 1000)); }
    }

    /// <summary>
    /// Installs the archive over destination once process pid has exited. Any failure rolls back
    /// the files already replaced, restarts the old version when that is possible, and throws
    /// IOException pointing at the log.
    /// </summary>
    public static async Task Apply68(string archive, string destination, int pid)
    {
        // Snapshot the manifest first. An archive without it is rejected and the application remains untouched.
        destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        // Links are refused at the root, because InstalledFile68 only checks the folders below it.
        if (!Directory.Exists(destination) || Linked66(destination)) throw new IOException("The application folder is unavailable or is a link.");
        // The name matches the Lanraro-patch- pattern in CleanupUpdates66, so a stage left behind
        // by a failed delete can be removed later.
        var stage = Path.Combine(Path.GetTempPath(), "Lanraro-patch-" + Guid.NewGuid().ToString("N"));
        // Backups live under Data, which PayloadPath66 forbids in manifests, so no update can
        // overwrite its own rollback copies.
        var backup = Path.Combine(destination, "Data", "updates", "rollback-" + Guid.NewGuid().ToString("N"));
        // Records each replaced file in order and whether it existed before, so rollback knows
        // whether to restore or delete it.
        var applied = new List<(string Name, bool Existed)>();
        var temporaryFiles = new List<string>();
        // operation and relative are updated before each risky step, so the catch can report
        // exactly where the install stopped.
        string operation = "validating package", relative = "";
        // previousExited controls whether the old version may be restarted after a failure, and
        // rollbackComplete controls whether a recovery marker is written.
        bool previousExited = false; bool rollbackComplete = true;
        Directory.CreateDirectory(stage);
        try
        {
            using (var zip = ZipFile.OpenRead(archive))
            {
                long total = 0;
                // 1001 allows the manifest's maximum of 1000 files plus update-hashes.json itself.
                if (zip.Entries.Count > 1001) throw new IOException("Too many update files.");
                foreach (var e in zip.Entries)
                {
                    // Zip names may use backslashes, so separators are normalized before the
                    // manifest and path checks.
                    var n = e.FullName.Replace('\\', '/');
                    if (n == "update-hashes.json" && e.Length > 1_048_576) throw new IOException("Update manifest is too large.");
                    // Each entry may be at most 100 MiB and the running total at most 200 MiB
                    // (209,715,200 bytes), both judged by declared uncompressed sizes.
                    if (e.Length > 104_857_600 || (total += e.Length) > 209_715_200) throw new IOException("Update size limit exceeded.");
                    // Entries with an empty Name are folder records and are skipped. ExtractToFile
                    // does not overwrite, so a duplicate entry name makes the install fail here.
                    if (!string.IsNullOrEmpty(e.Name)) { var p = InstalledFile68(stage, n); Directory.CreateDirectory(Path.GetDirectoryName(p)!); e.ExtractToFile(p); }
                }
            }
            // A missing manifest makes ReadAllText throw. That goes to the catch with nothing
            // applied, so the application stays as it was.
            var hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(stage, "update-hashes.json"))) ?? throw new IOException("Update manifest missing.");
            ValidateManifest68(hashes);
            // Every listed file must be present in the stage with the exact hash; a missing file
            // makes Matches68 return false.
            foreach (var h in hashes) if (!Matches68(InstalledFile68(stage, h.Key), h.Value)) throw new IOException("Update integrity mismatch: " + h.Key);
            // Reject unlisted files before touching the application; otherwise an archive could hide an unverified executable beside the verified payload.
            if (Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories).Any(f => Path.GetFileName(f) != "update-hashes.json" && !hashes.ContainsKey(Path.GetRelativePath(stage, f).Replace('\\', '/')))) throw new IOException("Unlisted update file.");
            // If the process does not exit within 45 seconds, the cancellation exception reaches
            // the catch with previousExited still false, so nothing is replaced or restarted.
            operation = "waiting for Lanraro to close";
            // GetProcessById throws ArgumentException when no process has that id, which counts as
            // already exited.
            try { using var p = Process.GetProcessById(pid); using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45)); await p.WaitForExitAsync(timeout.Token); }
            catch (ArgumentException) { } // Process already exited; continue with the file replacement below.
            // From here on, a failure after rollback may relaunch the previous version, because
            // the old instance is known to be gone.
            previousExited = true;
            int skipped = 0;
            foreach (var item in hashes)
            {
                // Replace only files whose exact current SHA-256 differs from this released version. An exited stale instance can leave a newer file behind while asking an older installer to proceed.
                relative = item.Key; operation = "checking installed file";
                // Each destination path is revalidated, so links that appeared since
                // CheckInstallAccess68 still stop the install.
                var current = InstalledFile68(destination, relative);
                // An already-current file counts as skipped and is neither backed up nor recorded
                // for rollback.
                if (Matches68(current, item.Value)) { skipped++; continue; }
                // The same relative name is resolved under the stage and the backup folder, so all
                // three paths stay aligned.
                var source = InstalledFile68(stage, relative); var previous = InstalledFile68(backup, relative);
                var existed = File.Exists(current);
                // Creates any new nested folders the released file needs.
                Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                if (existed)
                {
                    operation = "backing up installed file";
                    Directory.CreateDirectory(Path.GetDirectoryName(previous)!);
                    File.Copy(current, previous);
                }
                // Copying to a random sibling name first keeps the live file intact until
                // Replace68 swaps the new one in. The name is remembered so the finally block can
                // delete it if the swap never happens.
                var pending = current + "." + Guid.NewGuid().ToString("N") + ".updating";
                temporaryFiles.Add(pending);
                operation = "writing replacement"; File.Copy(source, pending);
                // The file is recorded as applied only after the swap succeeds, so rollback never
                // restores a file that was not changed.
                operation = "replacing installed file"; await Replace68(pending, current);
                applied.Add((relative, existed));
            }
            // A failed restart counts as a failed update, so the files already replaced are rolled
            // back as well.
            relative = "Lanraro.exe"; operation = "restarting Lanraro"; if (Process.Start(new ProcessStartInfo(Path.Combine(destination, "Lanraro.exe")) { UseShellExecute = true, WorkingDirectory = destination }) == null) throw new IOException("Lanraro could not restart.");
            // Only counts are logged. Skipped files are the ones that already matched the
            // manifest.
            UpdateLog68(archive, $"Update installed; replaced={applied.Count}, unchanged={skipped}. User data untouched.");
        }
        catch (Exception error)
        {
            // The log gets the full exception; the exception thrown to the caller only carries a
            // summary and the log path.
            UpdateLog68(archive, $"Update failed while {operation}; file={relative}; destination={destination}\n{error}");
            // Roll back only verified manifest files. Remove files added by a failed version so newly introduced resources cannot remain on disk.
            foreach (var item in applied.AsEnumerable().Reverse())
            {
                // Each file is restored independently, so one failure does not stop the remaining
                // restores.
                try
                {
                    var current = InstalledFile68(destination, item.Name); var previous = InstalledFile68(backup, item.Name);
                    // An existing file is copied back from the backup through a pending name, the
                    // same way it was installed. A file that is new in this version is deleted.
                    if (item.Existed) { var pending = current + "." + Guid.NewGuid().ToString("N") + ".updating"; temporaryFiles.Add(pending); File.Copy(previous, pending); await Replace68(pending, current); }
                    else File.Delete(current);
                }
                catch (Exception rollback) { rollbackComplete = false; UpdateLog68(archive, "Rollback failed: " + item.Name + "\n" + rollback); }
            }
            // CleanupUpdates66 skips any rollback folder containing recovery-required.json, so
            // these backups are kept for manual recovery.
            if (!rollbackComplete)
            {
                // Do not mark an incompletely restored application as the installed version. Leave the verified backup and diagnostic for manual recovery.
                try { Directory.CreateDirectory(backup); File.WriteAllText(Path.Combine(backup, "recovery-required.json"), JsonSerializer.Serialize(new { destination, files = applied.Select(x => x.Name), error = error.ToString() })); } catch { }
            }
            // The old version is relaunched only if it had exited and every file was restored. A
            // failed relaunch is logged, not thrown.
            if (previousExited && rollbackComplete) try { Process.Start(new ProcessStartInfo(Path.Combine(destination, "Lanraro.exe")) { UseShellExecute = true, WorkingDirectory = destination }); } catch (Exception restart) { UpdateLog68(archive, "Previous version restart failed: " + restart); }
            // Wraps the original exception and tells the user either that the previous files were
            // kept or that the app should stay closed.
            throw new IOException("Update failed while " + operation + (relative.Length > 0 ? " (" + relative + ")" : "") + ". " + (rollbackComplete ? "Previous application files were preserved." : "Keep the application closed; recovery is needed.") + " Details: " + Path.Combine(Path.GetDirectoryName(Path.GetFullPath(archive))!, "update-install.log"), error);
        }
        finally
        {
            // This runs on success and failure alike. A stage that cannot be deleted is only
            // logged; later cleanup can still match its Lanraro-patch- name.
            foreach (var file in temporaryFiles) TryDelete68(file);
            // The stage is deleted with everything in it. A delete failure is only logged, so it
            // cannot hide the real result of the install.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
            catch (Exception logCleanupFailure) { UpdateLog68(archive, "Stage cleanup deferred: " + logCleanupFailure.Message); }
        }
    }

    /// <summary>
    /// Running totals from one cleanup pass: files actually deleted and their combined size in
    /// bytes.
    /// </summary>
    internal sealed class CleanupResult66 { public int Files { get; set; } public long Bytes { get; set; } }
    /// <summary>
    /// True for symbolic links and junctions. File.GetAttributes throws for a missing path, so
    /// callers check existence first or pass paths they just enumerated.
    /// </summary>
    private static bool Linked66(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    // Premium, user-account and recording-library trees are application-owned
    // state. No update manifest may ever enter them, and root-level state is not
    // a valid update payload path.
    private static bool PayloadPath66(string path)
    {
        // Backslashes are treated as separators, so "Data\x" is judged the same as "Data/x".
        var normalized = path.Replace('\\', '/');
        // Examples: "runtimes/win/a.dll" passes; "../a.dll", "a//b.dll", "C:a.dll", "/a.dll", a
        // trailing slash and any segment named data, users or library (any letter case) fail.
        return normalized.Length > 0 && !Path.IsPathRooted(normalized) && !normalized.Contains(':') &&
               !normalized.Split('/').Any(part => part is "" or "." or ".." ||
                   part.Equals("Data", StringComparison.OrdinalIgnoreCase) ||
                   part.Equals("users", StringComparison.OrdinalIgnoreCase) ||
                   part.Equals("library", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Collects the relative names that the current app build regards as its own payload: entries
    /// from package-hashes.json, a fixed list of app files, and every top-level .dll in the app
    /// folder. TrimPayload66 deletes only these names.
    /// </summary>
    private static HashSet<string> PayloadNames66(string application)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifestPath = Path.Combine(application, "package-hashes.json");
        // A malformed package-hashes.json throws JsonException out of this method;
        // CleanupAfterStartup66 catches it and defers the whole pass.
        if (File.Exists(manifestPath) && !Linked66(manifestPath))
        {
            var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifestPath));
            // Names that fail PayloadPath66 are dropped, so even the app's own manifest cannot
            // mark user-state paths for deletion.
            if (manifest != null) foreach (var name in manifest.Keys.Where(PayloadPath66)) names.Add(name.Replace('\\', '/'));
        }
        foreach (var file in new[] { "Lanraro.exe", "Lanraro.dll", "Lanraro.pdb", "Lanraro.deps.json", "Lanraro.runtimeconfig.json", "account-service.json", "discord-presence.json", "README.md", "THIRD-PARTY-NOTICES.md", "package-hashes.json", "update-hashes.json" }) names.Add(file);
        foreach (var dll in Directory.EnumerateFiles(application, "*.dll")) if (!Linked66(dll)) names.Add(Path.GetFileName(dll));
        return names;
    }

    /// <summary>
    /// A folder counts as an app copy only when its Lanraro.dll is a real file whose assembly name
    /// is Lanraro. Unreadable files and files that are not assemblies yield false.
    /// </summary>
    private static bool AppBinary66(string folder)
    {
        var dll = Path.Combine(folder, "Lanraro.dll"); if (!File.Exists(dll) || Linked66(dll)) return false;
        try { return System.Reflection.AssemblyName.GetAssemblyName(dll).Name == "Lanraro"; } catch { return false; }
    }

    /// <summary>
    /// Returns true only for a zip that looks like a package this code produced. Non-archives,
    /// broken JSON and I/O errors all yield false, so the zip is kept.
    /// </summary>
    private static bool OwnedZip66(string file)
    {
        // The name must be a version, so "1.1.0.zip" qualifies and "notes.zip" does not.
        if (!Version.TryParse(Path.GetFileNameWithoutExtension(file), out _) || Linked66(file)) return false;
        try
        {
            using var zip = ZipFile.OpenRead(file);
            // The same entry-count and total-size limits as Apply68. Anything larger is not
            // treated as one of these packages.
            if (zip.Entries.Count > 1001 || zip.Entries.Sum(e => e.Length) > 209_715_200) return false;
            var manifest = zip.GetEntry("update-hashes.json"); if (manifest == null || manifest.Length > 1_048_576) return false;
            using var stream = manifest.Open(); var hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            // A zip is owned only if every entry is listed in its manifest, which must name
            // Lanraro.dll and contain only payload paths. Anything else is kept.
            return hashes?.ContainsKey("Lanraro.dll") == true && hashes.Keys.All(PayloadPath66) && zip.Entries.All(e => e.FullName == "update-hashes.json" || hashes.ContainsKey(e.FullName));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException) { return false; }
    }

    /// <summary>
    /// Deletes one file and counts it only after the delete succeeds. The length is read first,
    /// because the file is gone afterwards. Links and files that cannot be deleted are left alone
    /// without error.
    /// </summary>
    private static void RemoveFile66(string file, CleanupResult66 result)
    {
        try { if (Linked66(file)) return; var length = new FileInfo(file).Length; File.Delete(file); result.Files++; result.Bytes += length; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // Remove only additive/replaced payload names recorded by the current app
    // before an update. Files owned by the user, logs and further directories
    // are intentionally preserved so cleanup cannot remove sign-in state,
    // recordings or library data.
    private static void TrimPayload66(string root, HashSet<string> names, CleanupResult66 result)
    {
        // Normalizing without a trailing separator gives one form of root for the equality test
        // and for building the prefix.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (Linked66(root)) return;
        var rootPrefix = root + Path.DirectorySeparatorChar;
        // Recursive, depth first. It deletes matching files, descends into the remaining
        // subfolders, then removes the folder if it ended up empty, so emptied stages disappear
        // entirely, including root.
        void Walk(string directory)
        {
            // The root itself is allowed by equality, and anything else must lie under the prefix.
            // The IOException thrown here is caught by every caller in CleanupUpdates66.
            if (!Path.GetFullPath(directory).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) &&
                !directory.Equals(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Cleanup escaped its owned update directory.");
            // Linked folders are never entered, so files reached through a link are not deleted.
            if (Linked66(directory)) return;
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                if (PayloadPath66(relative) && names.Contains(relative)) RemoveFile66(file, result);
            }
            foreach (var child in Directory.EnumerateDirectories(directory))
            {
                // Folders named Data or users are never entered, which protects user state nested
                // in rollback copies.
                if (Linked66(child) || Path.GetFileName(child).Equals("Data", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(child).Equals("users", StringComparison.OrdinalIgnoreCase)) continue;
                Walk(child);
            }
            // Deletes without recursion, and only after confirming the folder is empty, so any
            // kept file keeps its folder too.
            if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
        Walk(root);
    }

    /// <summary>
    /// Runs four independent passes and returns their combined totals: owned zips and old partials
    /// in the user updates folder; rollback folders of app copies; temporary Lanraro stages not in
    /// activeAgents; and installer runtime caches. activeAgents holds full folder paths and the
    /// "Lanraro.Setup" marker.
    /// </summary>
    internal static CleanupResult66 CleanupUpdates66(string application, string data, string temporary, ISet<string>? activeAgents = null)
    {
        // Full paths make the comparison against activeAgents, whose entries are full paths,
        // consistent.
        application = Path.GetFullPath(application); data = Path.GetFullPath(data); temporary = Path.GetFullPath(temporary);
        var result = new CleanupResult66();
        // Names come from the running app, so rollbacks and stages are trimmed by what the current
        // build ships.
        var names = PayloadNames66(application);

        var updates = Path.Combine(data, "updates");
        if (Directory.Exists(updates) && !Linked66(updates))
        {
            foreach (var file in Directory.EnumerateFiles(updates, "*.zip")) if (OwnedZip66(file)) RemoveFile66(file, result);
            // A partial is removed only if its name, minus ".partial", is a version and it was
            // last written more than a day ago, so a download still in progress survives.
            foreach (var partial in Directory.EnumerateFiles(updates, "*.partial"))
                if (Version.TryParse(Path.GetFileNameWithoutExtension(partial), out _) && File.GetLastWriteTimeUtc(partial) < DateTime.UtcNow.AddDays(-1)) RemoveFile66(partial, result);
        }

        // Distinct avoids scanning one folder twice when the user data lives inside the app
        // folder.
        foreach (var owned in new[] { updates, Path.Combine(application, "Data", "updates") }.Distinct(StringComparer.OrdinalIgnoreCase))
            if (Directory.Exists(owned) && !Linked66(owned)) foreach (var folder in Directory.EnumerateDirectories(owned))
                if (Regex.IsMatch(Path.GetFileName(folder), "^rollback-[a-fA-F0-9]{32}$") && !Linked66(folder) && !File.Exists(Path.Combine(folder, "recovery-required.json")) && AppBinary66(folder))
                    try { TrimPayload66(folder, names, result); } catch (IOException) { } catch (UnauthorizedAccessException) { }

        // Only names starting with Lanraro- are listed, and the regex below narrows them to update
        // and patch stages with a 32-hex-digit suffix.
        if (Directory.Exists(temporary) && !Linked66(temporary)) foreach (var folder in Directory.EnumerateDirectories(temporary, "Lanraro-*"))
        {
            var candidate = Path.GetFullPath(folder);
            // A stage whose folder matches a running Lanraro executable is skipped, so an agent
            // launched from PrepareAgent keeps its files.
            if (!Regex.IsMatch(Path.GetFileName(candidate), "^Lanraro-(update|patch)-[a-fA-F0-9]{32}$") || Linked66(candidate) || activeAgents?.Contains(candidate) == true) continue;
            var dll = Path.Combine(candidate, "Lanraro.dll");
            if (!File.Exists(dll) || Linked66(dll)) continue;
            // A Lanraro.dll that is not an assembly throws BadImageFormatException, which is
            // caught here, leaving that stage untouched.
            try { if (System.Reflection.AssemblyName.GetAssemblyName(dll).Name != "Lanraro") continue; TrimPayload66(candidate, names, result); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (BadImageFormatException) { }
        }

        // Visual Studio's generated setup runtime is cache, not settings, data
        // or a user recording. Remove it only when it contains the known runtime
        // assemblies and is not owned by a currently running setup process.
        var installerCache = Path.Combine(temporary, ".net", "Lanraro.Setup");
        // "Lanraro.Setup" is a marker added when a setup process is running, and it blocks cleanup
        // of the installer cache.
        if (activeAgents?.Contains("Lanraro.Setup") != true && Directory.Exists(installerCache) &&
            !Linked66(Path.Combine(temporary, ".net")) && !Linked66(installerCache))
        {
            // Within this cache only these five runtime file names are removed; any other file
            // keeps its folder.
            var runtimeFiles = new HashSet<string>(new[] { "D3DCompiler_47_cor3.dll", "PenImc_cor3.dll", "PresentationNative_cor3.dll", "vcruntime140_cor3.dll", "wpfgfx_cor3.dll" }, StringComparer.OrdinalIgnoreCase);
            // A cache folder qualifies only with a 20 to 64 character name from letters, digits,
            // +, _ and =, and only while both wpfgfx_cor3.dll and PresentationNative_cor3.dll are
            // present.
            foreach (var folder in Directory.EnumerateDirectories(installerCache))
                if (Regex.IsMatch(Path.GetFileName(folder), "^[a-zA-Z0-9+_=]{20,64}$") && !Linked66(folder) && File.Exists(Path.Combine(folder, "wpfgfx_cor3.dll")) && File.Exists(Path.Combine(folder, "PresentationNative_cor3.dll")))
                    try { TrimPayload66(folder, runtimeFiles, result); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return result;
    }

    /// <summary>
    /// Runs one cleanup pass five seconds after startup, under the maintenance gate. Every
    /// exception is logged as deferred instead of being thrown.
    /// </summary>
    internal static async Task CleanupAfterStartup66()
    {
        await Task.Delay(5000);
        // Waits for any download in progress to finish before scanning.
        await MaintenanceGate66.WaitAsync();
        try
        {
            // Checked only after the gate is acquired, so the flag's latest value decides whether
            // to skip.
            if (Installing66) return;
            var activeAgents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var enumerationOk = true;
            // Records the folder of each running Lanraro executable. If any process's module
            // cannot be read, enumerationOk becomes false.
            foreach (var process in Process.GetProcessesByName("Lanraro"))
                using (process) try { if (process.MainModule?.FileName is { } path) activeAgents.Add(Path.GetFullPath(Path.GetDirectoryName(path)!)); } catch { enumerationOk = false; }
            // Either setup process name adds the single marker that protects the installer cache.
            foreach (var name in new[] { "Lanraro.Setup", "Lanraro-Setup" })
                foreach (var process in Process.GetProcessesByName(name)) using (process) activeAgents.Add("Lanraro.Setup");
            // When a running instance could not be identified, the temporary pass is pointed at a
            // folder under Store.Root instead of the system temp path, so an unidentified agent's
            // stage is not trimmed.
            var result = CleanupUpdates66(AppContext.BaseDirectory, Store.Root, enumerationOk ? Path.GetTempPath() : Path.Combine(Store.Root, "nonexistent-update-temp"), activeAgents);
            Store.Log($"Update maintenance: removed {result.Files} obsolete update files ({result.Bytes} bytes). User data and recordings preserved.");
        }
        catch (Exception exception) { Store.Log("Update maintenance deferred: " + exception.Message); }
        finally { MaintenanceGate66.Release(); }
    }

}
