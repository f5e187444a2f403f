/*
 * Recolors a BGRA image to a single tint, so the image's shape is carried only in the alpha
 * channel. The constructor precomputes two 256-entry alpha tables. Apply maps each pixel through
 * one of them and scales the result by the source alpha. ApplyTo converts any BitmapSource to
 * BGRA, runs a filter such as Apply over all pixels and returns a frozen result.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanraro;

// Color-only GRAIN filter: every pixel takes the tint color, and its alpha comes
// from the source brightness or from its distance to the backdrop color.
internal sealed class GrainTintFilter70 {
    readonly byte tintB, tintG, tintR;
    readonly byte backB, backG, backR;
    readonly bool key;
    readonly byte[] alphaFromLuma = new byte[256];
    readonly byte[] alphaFromDistance = new byte[256];

    internal GrainTintFilter70(Color tint, bool highContrast, Color backdrop, bool keyBackground) {
        tintB = tint.B; tintG = tint.G; tintR = tint.R;
        backB = backdrop.B; backG = backdrop.G; backR = backdrop.R;
        key = keyBackground;
        // High contrast uses gamma 0.45, which lifts dark levels. Both tables top out at 0.95 of
        // full opacity, so level 255 maps to 242.
        double gamma = highContrast ? 0.45 : 1.0;
        for (int i = 0; i < 256; i++) {
            double level = i / 255.0;
            alphaFromLuma[i] = (byte)Math.Round(Math.Pow(level, gamma) * 0.95 * 255);
            // A smoothstep between levels 0.035 and 0.48, where the divisor is their difference.
            // Distances of 8 or less give 0, and distances of 123 or more reach 242.
            double edge = Math.Clamp((level - 0.035) / 0.44499999999999995, 0, 1);
            alphaFromDistance[i] = (byte)Math.Round(edge * edge * (3 - 2 * edge) * 0.95 * 255);
        }
    }

    internal void Apply(byte[] source, int sourceOffset, byte[] target, int targetOffset, int pixels) {
        for (int i = 0; i < pixels; i++) {
            var read = sourceOffset + i * 4;
            var write = targetOffset + i * 4;
            var b = source[read]; var g = source[read + 1]; var r = source[read + 2]; var alpha = source[read + 3];
            int luminance;
            if (key) {
                // The distance is the largest per-channel difference from the backdrop, so pixels
                // matching the backdrop color become transparent.
                int distance = Math.Max(Math.Max(Math.Abs(r - backR), Math.Abs(g - backG)), Math.Abs(b - backB));
                luminance = alphaFromDistance[distance];
            } else {
                luminance = alphaFromLuma[Math.Max(Math.Max(r, g), b)];
            }
            // Rounded product of the table alpha and the source alpha. For example 242 and 255
            // give (61710+127)/255 = 242, and a fully transparent source stays 0.
            int output = (luminance * alpha + 127) / 255;
            target[write] = tintB;
            target[write + 1] = tintG;
            target[write + 2] = tintR;
            target[write + 3] = (byte)output;
        }
    }

    internal static BitmapSource ApplyTo(BitmapSource image, Action<byte[], int, byte[], int, int> filter) {
        // Convert to BGRA and copy to managed memory.
        var source = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight, stride = width * 4;
        byte[] input = new byte[stride * height], output = new byte[input.Length];
        source.CopyPixels(input, stride, 0);
        // Rows are packed with stride width*4, so the whole image is one contiguous run of
        // width*height pixels starting at offset 0.
        filter(input, 0, output, 0, width * height);
        var result = BitmapSource.Create(width, height, image.DpiX, image.DpiY,
            PixelFormats.Bgra32, null, output, stride);
        result.Freeze();
        return result;
    }
}
