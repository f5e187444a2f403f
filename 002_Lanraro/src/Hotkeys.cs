/*
 * Registers global keyboard shortcuts for a window and calls the matching action when Windows
 * reports one. Apply turns preference strings into modifier and virtual-key pairs with Parse and
 * registers each under its own id. It also keeps the id-to-action map that the window hook
 * consults. Clear, Suspend and Dispose each unregister all of them.
 */
using System.Runtime.InteropServices; using System.Windows.Input; using System.Windows.Interop;
namespace Lanraro;
public sealed class Hotkeys : IDisposable {
    [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(nint h, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint h, int id);
    readonly HwndSource source; readonly Dictionary<int, Action> actions = new();

    public Hotkeys(nint handle) { source = HwndSource.FromHwnd(handle); source.AddHook(Hook); }

    /// <summary>
    /// The text is split on '+'. Every part but the last must be a distinct modifier, and the last
    /// must be a key that is not a modifier. For example "Ctrl+Shift+F9" gives modifiers 6 and the
    /// virtual-key code of F9.
    /// </summary>
    public static (uint Modifiers, uint key) Parse(string text) {
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        uint modifiers = 0; if (parts.Length == 0) throw new ArgumentException("Choose a shortcut key.");
        for (int i = 0; i < parts.Length - 1; i++) {
            uint m = parts[i].ToLowerInvariant() switch { "alt" => 1u, "ctrl" or "control" => 2u, "shift" => 4u, "win" => 8u, _ => throw new ArgumentException("Use Alt, Ctrl, Shift or Win.") };
            if ((modifiers & m) != 0) throw new ArgumentException("Repeated modifier.");
            modifiers |= m;
        }
        if (!Enum.TryParse(parts[^1], true, out Key key) || !Enum.IsDefined(key) || KeyInterop.VirtualKeyFromKey(key) == 0
                || key is Key.None or Key.System or Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            throw new ArgumentException("Invalid shortcut key.");
        return (modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
    }

    public void Apply(Preferences p, Action replay, Action record, Action screenshot = null) {
        var bindings = p.ReplayKeys.Select(k => (k, replay)).Concat(p.RecordKeys.Select(k => (k, record)))
            .Concat(screenshot == null ? [] : p.ScreenshotKeys.Select(k => (k, screenshot))).ToList();
        Clear(); int id = 300;
        // 0x4000 is MOD_NOREPEAT, so holding the keys fires the action once. Ids count up from
        // 300, and the earlier Clear makes each Apply replace the previous set. If any binding
        // fails, every one registered so far is removed before the error propagates.
        try { foreach (var (keyText, action) in bindings) { var (modifiers, key) = Parse(keyText); if (!RegisterHotKey(source.Handle, id, modifiers | 0x4000, key)) throw new InvalidOperationException("Shortcut " + keyText + " is in use by another app."); actions[id++] = action; } }
        catch { Clear(); throw; }
    }

    nint Hook(nint h, int msg, nint w, nint l, ref bool handled) {
        // 0x0312 is WM_HOTKEY, and its wParam carries the registered id. Unknown ids are left
        // unhandled.
        if (msg == 0x0312 && actions.TryGetValue(w.ToInt32(), out var a)) { handled = true; a(); }
        return 0;
    }
    void Clear() { foreach (var id in actions.Keys) UnregisterHotKey(source.Handle, id); actions.Clear(); }
    public void Suspend() => Clear();
    public void Dispose() { Clear(); source.RemoveHook(Hook); }
}
