/*
 * Helpers for a sharing check: Save writes a PNG of the whole window, Shared describes a file as a
 * SharedMedia52 and caches it through SocialService, and Dismiss closes the open modal.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanraro;

public partial class MainWindow
{
    sealed class ShareCheck
    {
        public MainWindow Host;
        public string Root;

        internal void Save(string name)
        {
            Host.UpdateLayout();
            var bitmap = new RenderTargetBitmap((int)Host.ActualWidth, (int)Host.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(Host);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(Root, name + ".png"));
            encoder.Save(stream);
        }

        internal SharedMedia52 Shared(string file, string id, string format)
        {
            using var stream = File.OpenRead(file);
            // Bytes is read before hashing, and the hash consumes the stream from its start to
            // give lowercase hex SHA-256 of the whole file.
            var media = new SharedMedia52
            {
                Id = id,
                Format = format,
                Bytes = stream.Length,
                Hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                Owner = Host.account.Username
            };
            // Only the format "mp4" is a clip, and any other format becomes a clip thumbnail.
            media.Kind = format == "mp4" ? "clip" : "clip-thumbnail";
            SocialService.CacheShared58(media, file);
            return media;
        }

        internal void Dismiss() => Host.DismissModal();
    }
}
