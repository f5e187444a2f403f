using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lanraro;

/// <summary>
/// Window chrome helpers that call the desktop window manager directly, since WPF exposes no dark
/// title bar setting.
/// </summary>
public static class Appearance
{
    // Tells Windows to draw this window's title bar + buttons in dark theme,
    // matching the dark window contents.
    // DWMWA_USE_IMMERSIVE_DARK_MODE = 20 (Win 11 / Win 10 20H1+),
    // DWMWA_BORDER_COLOR = 35 (Win 11 only — sets a thin colored
    // border around the whole window). Value 0x00 = black, so we get a
    // subtle dark frame that doesn't compete visually with our accents.
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public static void DarkTitle(Window window)
    {
        // Deferred to SourceInitialized because the native handle does not exist before then; read
        // earlier, it would be zero.
        window.SourceInitialized += (_, _) =>
        {
            nint handle = new WindowInteropHelper(window).Handle;
            int on = 1;
            int off = 0;
            // Return codes are ignored, so on systems lacking an attribute the call fails quietly
            // and the window keeps its default look.
            DwmSetWindowAttribute(handle, 20, ref on, sizeof(int));
            DwmSetWindowAttribute(handle, 35, ref off, sizeof(int));
        };
    }
}
