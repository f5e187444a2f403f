/*
 * Crops a source GIF with CropProfileMedia and checks the result end to end. The output must still
 * hold at least 10 frames and have the banner or avatar size. Shown in an AnimatedProfileImage,
 * its pixels must change over time, and it must pause while the window is hidden and play again
 * once shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Lanraro;

public partial class MainWindow
{
    async Task<object> CheckGifCrop(string root, string source, bool banner, bool shifted)
    {
        string file = Path.Combine(root, $"cropped-{banner}-{shifted}.gif");
        // The shifted case takes a 96 by 64 region at offset 16,8, and the other takes 128 by 96
        // from the origin.
        var crop = shifted ? (16, 8, 96, 64) : (0, 0, 128, 96);
        await CropProfileMedia(source, file, crop, banner, 3.6);
        var decoder = new GifBitmapDecoder(new Uri(file), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count < 10)
            throw new Exception("GIF animation was flattened.");
        if (decoder.Frames[0].PixelWidth != (banner ? 1440 : 512) || decoder.Frames[0].PixelHeight != (banner ? 400 : 512))
            throw new Exception("GIF crop dimensions mismatch.");

        Clear("GIF test", null);
        var image = new AnimatedProfileImage(file, this) { Width = banner ? 580 : 200, Height = banner ? 145 : 200 };
        Body.Children.Add(image);
        var clock = Stopwatch.StartNew();
        // Polls every 100 ms for up to 10 seconds until a decoded source appears; on timeout the
        // checks below still run against whatever is there.
        while (image.Source is not BitmapSource && clock.Elapsed.TotalSeconds < 10)
            await Task.Delay(100);

        await Task.Delay(150);
        byte[] before = SHA256.HashData(SampleScaledPixels(image));
        await Task.Delay(350);
        if (before.SequenceEqual(SHA256.HashData(SampleScaledPixels(image))) || image.Paused)
            throw new Exception("GIF frames did not advance.");

        Hide();
        await Task.Delay(100);
        if (!image.Paused)
            throw new Exception("Hidden GIF did not pause.");

        Show();
        await Task.Delay(100);
        if (image.Paused)
            throw new Exception("GIF did not resume.");

        return new { Frames = decoder.Frames.Count, Advanced = true, PausedWhenHidden = true, Resumed = true };
    }
}
