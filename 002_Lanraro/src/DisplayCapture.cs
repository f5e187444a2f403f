/*
 * Captures a still image of one monitor, first through a GPU desktop-duplication grab built from
 * ddagrab filter arguments, then through a GDI screen copy if that attempt fails. Bounds asks the
 * display driver for the monitor's current position and size, and falls back to the WinForms
 * bounds when the query fails or reports an out-of-range size. Source turns those bounds into the
 * filter string, and Invalidated checks an error line for markers of lost duplication access. In
 * Screenshot, the GPU attempt runs only for landscape bounds, and a failed attempt deletes its
 * partial output before the GDI copy runs.
 */
using System;
using System.Drawing;
using Point = System.Drawing.Point;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Lanraro;
static class DisplayCapture
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettingsEx(string device, int number, ref Mode mode, uint flags);
    internal static Rectangle Bounds(Screen screen) => Bounds(screen.DeviceName, screen.Bounds);
    internal static Rectangle Bounds(string device, Rectangle fallback)
    {
        // Size must be set before the call, and Marshal.SizeOf gives the marshalled size of the
        // struct.
        var mode = new Mode { Size = (ushort)Marshal.SizeOf<Mode>() };
        // Mode index -1 asks for the current settings, and a width or height outside 1..32768 (for
        // example 0 or 40000) falls back.
        return EnumDisplaySettingsEx(device, -1, ref mode, 0) && mode.Width > 0 && mode.Height > 0 && mode.Width <= 32768 && mode.Height <= 32768
            ? new(mode.X, mode.Y, (int)mode.Width, (int)mode.Height) : fallback;
    }
    /// <summary>
    /// For example, index 0, 1920x1080, 30 fps and no mouse gives
    /// "ddagrab=output_idx=0:framerate=30:draw_mouse=0:dup_frames=1:video_size=1920x1080".
    /// </summary>
    internal static string Source(int index, Rectangle bounds, int fps, bool mouse) =>
        $"ddagrab=output_idx={index}:framerate={fps}:draw_mouse={(mouse ? 1 : 0)}:dup_frames=1:video_size={bounds.Width}x{bounds.Height}";
    /// <summary>
    /// A case-insensitive substring test, so the line matches if any one of the four markers
    /// appears anywhere in it.
    /// </summary>
    internal static bool Invalidated(string line) =>
        line.Contains("887a0026", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("DXGI_ERROR_ACCESS_LOST", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("887a0005", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("887a0006", StringComparison.OrdinalIgnoreCase);
    internal static async Task Screenshot(int index, Screen screen, string file)
    {
        var bounds = Bounds(screen);
        // Portrait bounds such as 1080x1920 skip the GPU grab and go straight to the GDI copy.
        if (bounds.Width >= bounds.Height)
        {
            try
            {
                // One frame is taken, and hwdownload with format=bgra moves it out of GPU memory
                // as BGRA pixels before it is written to the file.
                await Media.Run(["-y", "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i",
                    Source(index, bounds, 30, false), "-frames:v", "1", "-vf", "hwdownload,format=bgra", file], null, 6000);
                return;
            }
            catch (Exception ex)
            {
                Store.Log("Screenshot GPU retry/fallback: " + ex.Message);
                if (File.Exists(file)) File.Delete(file);
            }
        }
        // Bounds are read again so that the GDI copy uses the mode in effect now.
        bounds = Bounds(screen);
        await Task.Run(() =>
        {
            using var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            bitmap.Save(file, ImageFormat.Png);
        });
    }
    /// <summary>
    /// Field order and sizes must match the native DEVMODEW layout exactly, or Width, Height and
    /// the position would be read from the wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Mode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
        public ushort Spec, Driver, Size, Extra;
        public uint Fields;
        public int X, Y;
        public uint Orientation, Fixed;
        public short Color, Duplex, YResolution, TT, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Form;
        public ushort Pixels;
        public uint Bits, Width, Height, Flags, Frequency, ICM, Intent, Media, Dither, Reserved1, Reserved2, PanWidth, PanHeight;
    }
}
