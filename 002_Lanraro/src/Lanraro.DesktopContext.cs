/*
 * Tracks which game the user is playing: a timer polls the foreground window, turns the owning
 * executable into a display name and records each result against a shared Stopwatch. Poll writes
 * the current game, its process handle and a time-ordered history under one lock, and ActiveGame,
 * During, At and Dispose take that same lock. ActiveGame keeps reporting the last detected game
 * only while that process is still running, so moving focus away from the game does not end it.
 * Clip code can then ask which game filled most of a time span, or which one was current at an
 * instant, using times from the same Stopwatch.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanraro;

/// <summary>Observes the focused process. The process owning the focused
/// window identifies the game, not the input.</summary>
public sealed class DesktopContext : IDisposable
{
    /// <summary>
    /// The elapsed seconds of this stopwatch stamp every history entry, so During and At must be
    /// given times from the same clock.
    /// </summary>
    readonly Stopwatch clock;
    readonly System.Threading.Timer timer;
    /// <summary>
    /// lastPid is the foreground process seen by the previous poll. gamePid and gameHandle belong
    /// to the most recently detected game and change together under the history lock.
    /// </summary>
    uint lastPid, gamePid;
    nint gameHandle;
    bool disposed;
    /// <summary>
    /// Observations in time order, appended only by Poll. The list is also the lock object that
    /// guards itself and the game fields.
    /// </summary>
    readonly List<(double time, string game)> history = new();
    /// <summary>
    /// Starts ten seconds in the past so the first poll can run a full process scan at once instead
    /// of waiting two seconds.
    /// </summary>
    double lastScan = -10;

    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref int size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(nint handle, out uint code);

    /// <summary>
    /// Keeps the last detected game even when later polls see only the desktop; ActiveGame decides
    /// whether it is still current.
    /// </summary>
    string activeGame = "Desktop";

    public string ActiveGame
    {
        get
        {
            lock (history)
            {
                // Windows reports 259 for a process that has not exited, so a live handle answers
                // without a process lookup.
                if (gameHandle != nint.Zero && GetExitCodeProcess(gameHandle, out uint code))
                    return code == 259 ? activeGame : "Desktop";
                // Used when no handle could be opened: the process is looked up by id, and the
                // desktop is reported if it has exited or the lookup throws.
                if (gamePid != 0)
                    try
                    {
                        using var process = Process.GetProcessById((int)gamePid);
                        return process.HasExited ? "Desktop" : activeGame;
                    }
                    catch { }
                return "Desktop";
            }
        }
    }

    public DesktopContext(Stopwatch clock, int pollMilliseconds = 200)
    {
        this.clock = clock;
        // The timer fires its first Poll at once (due time zero) and then repeats every
        // pollMilliseconds on a pool thread.
        InstalledGames.Refresh();
        timer = new System.Threading.Timer(_ => Poll(), null, 0, pollMilliseconds);
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins. Helper processes are rejected
    /// before anything else, so an anti-cheat or crash reporter inside a game folder never names a
    /// game. Then come installed games, the EA pattern, the fixed table and finally a path
    /// heuristic.
    /// </summary>
    public static string Classify(string executable)
    {
        // The lower-cased file stem is the lookup key: "RocketLeague.exe" gives "rocketleague".
        string name = Path.GetFileNameWithoutExtension(executable).ToLowerInvariant();
        if (GameIdentity.Helper(executable)) return "Desktop";
        if (InstalledGames.FindPath(executable) is { } installed) return installed.Name;
        var known = new Dictionary<string, string>
        {
            ["rocketleague"]="Rocket League", ["valorant-win64-shipping"]="VALORANT",
            ["fortniteclient-win64-shipping"]="Fortnite", ["overwatch"]="Overwatch 2",
            ["cs2"]="Counter-Strike 2", ["r5apex"]="Apex Legends", ["gta5"]="Grand Theft Auto V",
            ["gta5_enhanced"]="Grand Theft Auto V", ["eldenring"]="Elden Ring", ["robloxplayerbeta"]="Roblox",
            ["minecraft.windows"]="Minecraft", ["league of legends"]="League of Legends", ["dota2"]="Dota 2",
            ["destiny2"]="Destiny 2", ["cod"]="Call of Duty", ["witcher3"]="The Witcher 3",
            ["cyberpunk2077"]="Cyberpunk 2077", ["rainbowsix"]="Rainbow Six Siege",
            ["rainbowsix_vulkan"]="Rainbow Six Siege", ["bf6"]="Battlefield 6", ["bf2042"]="Battlefield 2042",
            ["fc26"]="EA Sports FC 26", ["fc27"]="EA Sports FC 27"
        };
        // This is checked before the table, so "fc25_trial" gives "EA Sports FC 25" and "fifa23"
        // gives "FIFA 23"; the two digits are kept as written.
        var eaTitle = Regex.Match(name, @"^(fc|fifa)(\d{2})(?:_trial)?$");
        if (eaTitle.Success)
            return eaTitle.Groups[1].Value == "fc" ? $"EA Sports FC {eaTitle.Groups[2].Value}"
                                                   : $"FIFA {eaTitle.Groups[2].Value}";
        if (known.TryGetValue(name, out string? mapped)) return GameIdentity.Canonical(mapped);
        // Only executables under one of these install folders fall through to a name taken from
        // the file itself.
        if (executable.Contains(@"\steamapps\common\", StringComparison.OrdinalIgnoreCase) ||
            executable.Contains(@"\Games\", StringComparison.OrdinalIgnoreCase) ||
            executable.Contains(@"\Epic Games\", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string? product = FileVersionInfo.GetVersionInfo(executable).ProductName;
                // A generic engine name, a blank name or a product string of 80 characters or more
                // is not used; the executable stem is tried next.
                if (!string.IsNullOrWhiteSpace(product) && product != "Unreal Engine" && product.Length < 80)
                    return SafeFolder(product);
            }
            catch { }
            // Executables with "launcher" in their name are skipped here, and the stem returned
            // keeps its original case.
            if (!name.Contains("launcher"))
                return SafeFolder(Path.GetFileNameWithoutExtension(executable));
        }
        return "Desktop";
    }

    /// <summary>A game's name becomes a folder name, so it must be safe as
    /// one. Product names come from executables nobody here controls.
    /// Windows also refuses names ending in a period or space, and reserved
    /// device names such as "CON" get a prefix.</summary>
    public static string SafeFolder(string name)
    {
        foreach (char bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        // Example: "Game: Edition. " becomes "Game_ Edition. " after the replace and "Game_
        // Edition" after these trims.
        name = name.Trim().TrimEnd('.', ' ');
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..") return "Desktop";
        name = name[..Math.Min(80, name.Length)];
        // Only the part before the first dot is checked, so "con.log" and "COM3" get the
        // underscore prefix while "CONSOLE" does not.
        string stem = name.Split('.')[0].ToUpperInvariant();
        if (new[] { "CON", "PRN", "AUX", "NUL" }.Contains(stem) ||
            Regex.IsMatch(stem, @"^(COM|LPT)[1-9]$"))
            name = "_" + name;
        return name;
    }

    /// <summary>
    /// Runs on timer threads; the outer catch swallows every exception so a failed poll cannot
    /// escape the timer callback.
    /// </summary>
    void Poll()
    {
        try
        {
            if (disposed) return;
            InstalledGames.Refresh();
            GetWindowThreadProcessId(GetForegroundWindow(), out uint foregroundPid);
            // Work is skipped when focus has not moved and either a game is still running or the
            // last full scan was under two seconds ago. An unchanged desktop focus is therefore
            // still rescanned every two seconds.
            if (foregroundPid == lastPid && (ActiveGame != "Desktop" ||
                                            clock.Elapsed.TotalSeconds - lastScan < 2))
                return;
            lastPid = foregroundPid;
            string game = "Desktop";
            uint pid = foregroundPid;
            // 0x1000 is limited query access, which is enough to read a process's image path.
            nint handle = OpenProcess(0x1000, false, foregroundPid);
            if (handle != nint.Zero)
                try
                {
                    var path = new StringBuilder(1024);
                    int size = path.Capacity;
                    if (QueryFullProcessImageName(handle, 0, path, ref size))
                    {
                        game = Classify(path.ToString());
                        // The full path is handed to GameArtwork only for recognised games.
                        if (game != "Desktop") GameArtwork.RememberExecutable(game, path.ToString());
                    }
                }
                finally { CloseHandle(handle); }
            // When the path could not be read, the process name is classified instead, so the
            // folder heuristic cannot match here.
            if (game == "Desktop")
                try
                {
                    using var p = Process.GetProcessById((int)foregroundPid);
                    game = Classify(p.ProcessName + ".exe");
                }
                catch { }
            // With no game in focus and none active, every process is scanned at most once every
            // two seconds. The first one that classifies as a game wins, and its pid replaces the
            // foreground pid, so a game behind other windows is still found.
            if (game == "Desktop" && ActiveGame == "Desktop" &&
                clock.Elapsed.TotalSeconds - lastScan >= 2)
            {
                lastScan = clock.Elapsed.TotalSeconds;
                // The using disposes each Process, including the one that breaks the loop.
                foreach (var p in Process.GetProcesses())
                using (p)
                {
                    string candidate = Classify(p.ProcessName + ".exe");
                    if (candidate != "Desktop")
                    {
                        pid = (uint)p.Id;
                        game = candidate;
                        break;
                    }
                }
            }
            lock (history)
            {
                // disposed is checked again under the lock, so a poll already past its first check
                // cannot open a handle after Dispose has closed it.
                if (disposed) return;
                if (game != "Desktop")
                {
                    // The kept handle is replaced only when the game process changes, and the old
                    // one is closed first.
                    if (gamePid != pid)
                    {
                        if (gameHandle != nint.Zero) CloseHandle(gameHandle);
                        gameHandle = OpenProcess(0x1000, false, pid);
                        gamePid = pid;
                    }
                    // Only a game result overwrites activeGame. A desktop result leaves it alone,
                    // and ActiveGame expires it once the process exits.
                    activeGame = game;
                }
                // Every poll that reaches this point records its result, desktop included, so
                // During can measure desktop time.
                history.Add((clock.Elapsed.TotalSeconds, game));
                // Past 10,000 entries the oldest 5,000 are dropped; queries earlier than the first
                // remaining entry then fall back to "Desktop".
                if (history.Count > 10000) history.RemoveRange(0, 5000);
            }
        }
        catch { }
    }

    /// <summary>Samples every observation so a short foreground window is not
    /// hidden by whichever game happens to be active at a clip boundary.</summary>
    public string During(double start, double end)
    {
        lock (history)
        {
            // Sums how long each game held within the span, where each entry's game lasts until
            // the next entry. Example: entries (0, Desktop), (5, A), (7, Desktop) over the span 4
            // to 10 give Desktop 1 + 3 = 4 and A 2, so "Desktop" is returned.
            var overlap = new Dictionary<string, double>();
            // The game current at start comes from the last entry at or before start. If there is
            // none, the default tuple's null game becomes "Desktop".
            var current = history.LastOrDefault(h => h.time <= start).game ?? "Desktop";
            double previous = start;
            foreach (var (time, game) in history.Where(h => h.time > start && h.time < end))
            {
                overlap[current] = overlap.GetValueOrDefault(current) + time - previous;
                current = game; previous = time;
            }
            overlap[current] = overlap.GetValueOrDefault(current) + Math.Max(0, end - previous);
            // OrderByDescending is stable, so on a tie the game that first appeared in the span
            // wins.
            return overlap.OrderByDescending(p => p.Value).FirstOrDefault().Key ?? "Desktop";
        }
    }

    public string At(double endpoint)
    {
        // Returns the last observation at or before the endpoint, or "Desktop" if no entry is that
        // early.
        lock (history) return history.LastOrDefault(h => h.time <= endpoint).game ?? "Desktop";
    }

    public void Dispose()
    {
        // The timer is disposed first. The flag and the handle then change under the same lock
        // Poll uses, so a poll in progress either finishes first or sees disposed.
        timer.Dispose();
        lock (history)
        {
            disposed = true;
            if (gameHandle != nint.Zero) { CloseHandle(gameHandle); gameHandle = nint.Zero; }
        }
    }
}

/// <summary>One identity per game, whatever the spelling: launchers, stores and executables name
/// the same game with trademark signs, spaces and other cases.</summary>
public static class GameIdentity
{
    /// <summary>Letters and digits only, lower-cased: "Rocket League®" gives "rocketleague".</summary>
    public static string Key(string name) => new string((name ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>The name shown for a game: without trademark signs and with single spaces, so aliases merge.</summary>
    public static string Canonical(string name) => Regex.Replace(Regex.Replace(name ?? "", "[®™©]", ""), @"\s+", " ").Trim();
    /// <summary>Anti-cheat services, bootstrappers, crash reporters and helpers that run beside a game.</summary>
    public static bool Helper(string executable) => Regex.IsMatch(Path.GetFileNameWithoutExtension(executable), @"anticheat|_eac|^eac|battleye|^beservice|bootstrap|helper|crash(handler|report)", RegexOptions.IgnoreCase);
}
