/*
 * Accumulates per-game play seconds for one user, saves them to a JSON file and pushes them to the
 * social service. The caller invokes Tick repeatedly. Each call measures the seconds since the
 * previous tick on a shared stopwatch, decides whether the user is idle, and credits that span to
 * the canonical active game. Tick also starts a non-blocking save every 30 seconds and a sync
 * every 60 seconds while the user is connected. Saves are chained on one task so they land in
 * order, and Dispose ends with a blocking save.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Lanraro;

public sealed class ActivityTracker : IDisposable
{
    /// <summary>
    /// LastPlayed holds UTC Unix milliseconds, as Tick writes them.
    /// </summary>
    public class Counter { public double Seconds { get; set; } public long LastPlayed { get; set; } }
    public class Ledger
    {
        /// <summary>
        /// A random GUID rendered as 32 hex digits with no dashes; it is sent with every sync.
        /// </summary>
        public string Device { get; set; } = Guid.NewGuid().ToString("N");
        public Dictionary<string, Counter> Games { get; set; } = new();
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInput { public uint Size; public uint Tick; }
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInput input);
    private readonly DesktopContext context;
    private readonly string file;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Ledger ledger;
    private Task persistence = Task.CompletedTask;
    private double last, persisted, synced;
    private bool locked, disposed, syncing;
    public string Username { get; }
    public string CurrentGame { get; private set; } = "";
    public List<GameHours> Games => ledger.Games.Select(x => new GameHours { Game = x.Key, Seconds = (long)x.Value.Seconds, LastPlayed = x.Value.LastPlayed }).OrderByDescending(static x => x.LastPlayed).ToList();
    public ActivityTracker(string user)
    {
        Username = user;
        file = Path.Combine(Store.UserRoot(user), "playtime.json");
        ledger = Store.Read(file, new Ledger());
        // Drops saved entries whose names contain _EAC, anticheat, helper or launcher in any
        // letter case, so they vanish from the totals on load.
        foreach (string n in ledger.Games.Keys.Where(n => n.Contains("_EAC", StringComparison.OrdinalIgnoreCase) || n.Contains("anticheat", StringComparison.OrdinalIgnoreCase) || n.Contains("helper", StringComparison.OrdinalIgnoreCase) || n.Contains("launcher", StringComparison.OrdinalIgnoreCase)).ToArray()) ledger.Games.Remove(n);
        context = new DesktopContext(clock, 1000);
        SystemEvents.SessionSwitch += Session;
    }
    /// <summary>
    /// Unlocking resets the delta baseline, so the first tick after unlock does not count the
    /// locked span.
    /// </summary>
    private void Session(object sender, SessionSwitchEventArgs e) { if (e.Reason == SessionSwitchReason.SessionLock) locked = true; else if (e.Reason == SessionSwitchReason.SessionUnlock) { locked = false; last = clock.Elapsed.TotalSeconds; } }
    /// <summary>
    /// A tick counts only for a named, non-desktop game of at most 80 characters, with a delta in
    /// (0, 2.5] seconds; a 10-second stall adds nothing rather than 10 seconds.
    /// </summary>
    public static bool Countable(string game, double delta, bool idle) => !idle && game != "Desktop" && !string.IsNullOrWhiteSpace(game) && game.Length <= 80 && !double.IsNaN(delta) && delta > 0 && delta <= 2.5;
    public void Tick()
    {
        if (disposed) return;
        double now = clock.Elapsed.TotalSeconds, delta = now - last;
        last = now;
        LastInput input = new() { Size = (uint)Marshal.SizeOf<LastInput>() };
        // The user is idle when the session is locked or more than 300,000 ms have passed since
        // the last input; the unchecked uint subtraction stays correct when the millisecond tick
        // counter wraps.
        bool idle = locked || (GetLastInputInfo(ref input) && unchecked((uint)Environment.TickCount - input.Tick) > 300_000);
        string game = GameIdentity.Canonical(context.ActiveGame);
        CurrentGame = idle || game == "Desktop" ? "" : game;
        if (Countable(game, delta, idle))
        {
            // Once 100 games are stored, an unseen game is ignored, and returning here also skips
            // this tick's save and sync checks.
            if (!ledger.Games.TryGetValue(game, out Counter? tally) && ledger.Games.Count >= 100) return;
            ledger.Games[game] = tally ??= new();
            tally.Seconds += delta; tally.LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        if (now - persisted >= 30) { Persist(false); persisted = now; }
        // synced is stamped before the fire-and-forget call, so later ticks do not start another
        // sync while this one runs.
        if (now - synced >= 60 && !syncing && SocialService.Connected(Username)) { synced = now; _ = Sync(); }
    }
    public void Persist(bool wait = true)
    {
        // The deep copy gives the background write a stable ledger while Tick keeps changing the
        // live one.
        Ledger snapshot = new() { Device = ledger.Device, Games = ledger.Games.ToDictionary(p => p.Key, p => new Counter { Seconds = p.Value.Seconds, LastPlayed = p.Value.LastPlayed }) };
        // Chaining each write onto the previous task keeps saves sequential and in call order;
        // failures are logged, not thrown.
        persistence = persistence.ContinueWith(_ => { try { Store.Write(file, snapshot); } catch (Exception ex) { Store.Log("Activity save: " + ex.Message); } }, TaskScheduler.Default);
        if (wait) persistence.GetAwaiter().GetResult();
    }
    public async Task Sync()
    {
        if (syncing || !SocialService.Connected(Username)) return;
        syncing = true;
        try { await SocialService.Send(Username, "/social/activity", new { device = ledger.Device, current = CurrentGame, games = Games }); }
        catch (Exception ex) { Store.Log("Activity sync: " + ex.Message); }
        finally { syncing = false; }
    }
    public void Dispose() { if (disposed) return; disposed = true; context.Dispose(); SystemEvents.SessionSwitch -= Session; Persist(); }
}
