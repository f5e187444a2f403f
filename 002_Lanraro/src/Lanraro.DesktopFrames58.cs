/*
 * Captures a screen rectangle with GDI at a fixed frame rate on a background task. Each frame,
 * cursor included, is streamed as uncompressed 32-bit pixels into a Matroska stream. The
 * constructor starts Capture at once, which writes the header and then one cluster per frame
 * stamped in milliseconds from the shared Stopwatch until Stop cancels it. An error ends the
 * capture and is logged unless a stop was requested; the output is closed in either case.
 */
using System.Diagnostics;
using System.Drawing;
using Point = System.Drawing.Point;
using System.IO;
using System.Runtime.InteropServices;

namespace Lanraro;

/// <summary>Minimal GDI capture used as a fallback. It writes a motion file
/// instead of failing the whole clip.</summary>
internal sealed class DesktopFrames58 : IDisposable
{
    /// <summary>
    /// pump is the capture task. Cancelling stop ends its loop and wakes its frame wait early.
    /// </summary>
    readonly Task pump; readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Mirrors the 40-byte Windows bitmap header that CreateDIBSection takes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct BitmapInfo
    {
        public uint Size; public int Width, Height; public ushort Planes, Bits;
        public uint Compression, ImageSize; public int X, Y; public uint Used, Important;
    }
    [StructLayout(LayoutKind.Sequential)] struct CursorInfo { public int Size, Flags; public nint Cursor; public Point Position; }
    [StructLayout(LayoutKind.Sequential)] struct IconInfo { public bool Icon; public uint X, Y; public nint Mask, Color; }
    [DllImport("user32.dll")] static extern nint GetDC(nint window);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint dc, ref BitmapInfo info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint value);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint value);
    [DllImport("gdi32.dll")] static extern bool BitBlt(nint target, int x, int y, int w, int h, nint source, int sx, int sy, uint operation);
    [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] static extern nint CopyIcon(nint icon);
    [DllImport("user32.dll")] static extern bool GetIconInfo(nint icon, out IconInfo info);
    [DllImport("user32.dll")] static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int w, int h, uint step, nint brush, uint flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);

    internal DesktopFrames58(Stream output, Rectangle bounds, int fps, Stopwatch clock)
    {
        pump = Task.Run(() => Capture(output, bounds, fps, clock));
    }

    internal async Task Stop()
    {
        // Waits at most two seconds, and a timeout or failure of the capture task is swallowed.
        stop.Cancel(); try { await pump.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
    }

    public void Dispose() { stop.Cancel(); stop.Dispose(); }

    void Capture(Stream output, Rectangle b, int fps, Stopwatch clock)
    {
        IntPtr desktop = IntPtr.Zero, dc = IntPtr.Zero, bitmap = IntPtr.Zero, old = IntPtr.Zero;
        try
        {
            desktop = GetDC(IntPtr.Zero); dc = CreateCompatibleDC(desktop);
            var info = new BitmapInfo
            {
                Size = 40, Width = b.Width, Height = -b.Height, Planes = 1, Bits = 32,
                ImageSize = checked((uint)(b.Width * b.Height * 4))
            };
            // bits points at the section's pixel memory, which BitBlt fills through the memory DC.
            bitmap = CreateDIBSection(dc, ref info, 0, out nint bits, IntPtr.Zero, 0);
            if (bitmap == IntPtr.Zero) throw new IOException("Desktop fallback could not allocate a frame.");
            // old is kept so the original object can be selected back before the bitmap is deleted
            // in finally.
            old = SelectObject(dc, bitmap);
            var pixels = new byte[(int)info.ImageSize];
            Header(output, b.Width, b.Height, fps);
            double due = clock.Elapsed.TotalSeconds;
            while (!stop.IsCancellationRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Waits on the cancel handle so Stop interrupts the sleep; the wait is at least 1
                // ms.
                if (now < due) { stop.Token.WaitHandle.WaitOne(Math.Max(1, (int)((due - now) * 1000))); continue; }
                // Schedules the next frame one period later; after a stall it restarts from now
                // instead of bursting. Example at 30 fps: due 10.000 becomes 10.033, but if now is
                // 10.2 it becomes 10.233.
                due += 1.0 / fps; if (due <= now) due = now + 1.0 / fps;
                // 0x00CC0020 is the plain source-copy raster operation.
                if (!BitBlt(dc, 0, 0, b.Width, b.Height, desktop, b.X, b.Y, 0x00CC0020))
                    throw new IOException("Desktop fallback could not copy a frame.");
                var cursor = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
                // The cursor is drawn only when it is showing and lies inside the captured area.
                if (GetCursorInfo(ref cursor) && (cursor.Flags & 1) != 0 && b.Contains(cursor.Position))
                {
                    // The cursor is copied and the copy destroyed afterwards, leaving the system's
                    // cursor handle untouched.
                    nint icon = CopyIcon(cursor.Cursor);
                    if (icon != nint.Zero) try
                    {
                        if (GetIconInfo(icon, out IconInfo glyph))
                            try
                            {
                                // Subtracts the capture origin and the cursor hotspot so the
                                // hotspot lands on the pointer position.
                                DrawIconEx(dc, cursor.Position.X - b.X - (int)glyph.X,
                                    cursor.Position.Y - b.Y - (int)glyph.Y, icon, 0, 0, 0, IntPtr.Zero, 0x3);
                            }
                            finally
                            {
                                // GetIconInfo returns new mask and color bitmaps, and the caller
                                // must delete them.
                                if (glyph.Mask != IntPtr.Zero) DeleteObject(glyph.Mask);
                                if (glyph.Color != IntPtr.Zero) DeleteObject(glyph.Color);
                            }
                    }
                    finally { DestroyIcon(icon); }
                }
                // Milliseconds, which matches the 1,000,000 ns timecode scale written in the
                // header.
                long stamp = (long)(clock.Elapsed.TotalSeconds * 1000);
                Marshal.Copy(bits, pixels, 0, pixels.Length);
                byte[] timecode = Element(0xE7, Integer((ulong)stamp));
                // Block header: track 1, zero relative time and the keyframe flag, so the block's
                // size is the pixel count plus these four bytes.
                byte[] block = Join(Id(0xA3), Size((ulong)pixels.Length + 4), [0x81, 0, 0, 0x80]);
                // Each frame is its own cluster, and the cluster size covers the timecode, the
                // block header and the pixels.
                output.Write(Id(0x1F43B675)); output.Write(Size((ulong)(timecode.Length + block.Length + pixels.Length)));
                output.Write(timecode); output.Write(block); output.Write(pixels); output.Flush();
            }
        }
        catch (Exception error)
        {
            // Errors that follow a requested stop are not logged.
            if (!stop.IsCancellationRequested) Store.Log("Desktop fallback: " + error.Message);
        }
        finally
        {
            // Releases the GDI objects in reverse order, restoring the original selection before
            // the bitmap is deleted.
            if (old != IntPtr.Zero) SelectObject(dc, old);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (dc != IntPtr.Zero) DeleteDC(dc);
            if (desktop != IntPtr.Zero) ReleaseDC(IntPtr.Zero, desktop);
            try { output.Close(); } catch { }
        }
    }

    static byte[] Id(ulong id) => Integer(id);
    /// <summary>
    /// Writes the value big-endian with no leading zero bytes and at least one byte: 0 gives 00,
    /// and 0x1A45DFA3 gives four bytes.
    /// </summary>
    static byte[] Integer(ulong value)
    {
        int count = 1; for (ulong v = value; v > 0xFF; v >>= 8) count++;
        var result = new byte[count];
        for (int i = count - 1; i >= 0; i--) { result[i] = (byte)value; value >>= 8; }
        return result;
    }
    static byte[] Size(ulong value)
    {
        // n bytes hold 7n value bits, and the all-ones value is avoided because it means an
        // unknown size. Example: 126 gives FE, while 127 needs two bytes, 40 7F.
        int count = 1; while (count < 8 && value >= (1ul << (7 * count)) - 1) count++;
        var result = new byte[count];
        for (int i = count - 1; i >= 0; i--) { result[i] = (byte)value; value >>= 8; }
        // Sets the length marker bit in the first byte.
        result[0] |= (byte)(1 << (8 - count));
        return result;
    }
    static byte[] Join(params byte[][] parts)
    {
        using var map = new MemoryStream(); foreach (byte[] part in parts) map.Write(part); return map.ToArray();
    }
    static byte[] Element(ulong id, byte[] value) => Join(Id(id), Size((ulong)value.Length), value);
    static byte[] Number(ulong id, ulong value) => Element(id, Integer(value));
    static byte[] Text(ulong id, string value) => Element(id, System.Text.Encoding.UTF8.GetBytes(value));
    static void Header(Stream output, int w, int h, int fps)
    {
        // Bitmap header stored as the track's codec data: size 40, width, negative height for
        // top-down rows, one plane, 32 bits and no compression.
        var bitmap = new byte[40];
        BitConverter.GetBytes(40).CopyTo(bitmap, 0); BitConverter.GetBytes(w).CopyTo(bitmap, 4);
        BitConverter.GetBytes(-h).CopyTo(bitmap, 8); BitConverter.GetBytes((ushort)1).CopyTo(bitmap, 12);
        BitConverter.GetBytes((ushort)32).CopyTo(bitmap, 14);
        output.Write(Element(0x1A45DFA3, Join(Number(0x4286, 1), Number(0x42F7, 1), Number(0x42F2, 4),
            Number(0x42F3, 8), Text(0x4282, "matroska"), Number(0x4287, 4), Number(0x4285, 2))));
        // Every value bit of the segment size is set, which means the size is unknown, so clusters
        // can be appended without seeking back.
        output.Write(Id(0x18538067)); output.Write([1, 255, 255, 255, 255, 255, 255, 255]);
        output.Write(Element(0x1549A966, Join(Number(0x2AD7B1, 1_000_000), Text(0x4D80, "Lanraro"), Text(0x5741, "Lanraro"))));
        // Describes one video track. Its default duration is in nanoseconds from integer division,
        // so 30 fps gives 33,333,333.
        output.Write(Element(0x1654AE6B, Element(0xAE, Join(Number(0xD7, 1), Number(0x73C5, 1), Number(0x83, 1),
            Number(0x23E383, (ulong)(1_000_000_000 / fps)), Text(0x86, "V_MS/VFW/FOURCC"), Element(0x63A2, bitmap),
            Element(0xE0, Join(Number(0xB0, (ulong)w), Number(0xBA, (ulong)h)))))));
        output.Flush();
    }
}
