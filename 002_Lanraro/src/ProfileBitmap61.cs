/*
 * Decodes image files into frozen BitmapImages and keeps them in a least-recently-used cache
 * capped at 48 entries and 96 MiB of estimated pixel memory. The key includes the file's write
 * time and length, so an edited file gets a fresh entry. Decoding happens outside the lock; the
 * lock guards the dictionary, the recency list and the byte total together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Lanraro
{
    internal static class ProfileBitmap61
    {
        private readonly record struct Key(string Path, int Width, long Changed, long Length);

        private static readonly object gate = new();
        private static readonly Dictionary<Key, (BitmapImage Image, LinkedListNode<Key> Node, long Bytes)> cache = new();
        private static readonly LinkedList<Key> order = new();
        private static long bytes;
        internal static BitmapImage Load(string path, int width = 1200)
        {
                var file = new FileInfo(Path.GetFullPath(path));
                var key = new Key(file.FullName, width, file.LastWriteTimeUtc.Ticks, file.Length);
                lock (gate) if (cache.TryGetValue(key, out var cached)) { order.Remove(cached.Node); order.AddLast(cached.Node); return cached.Image; }
                int decode = width;
                // A header-only read caps the decode width at the image's own width. Asking for
                // 1200 from an 800-pixel image therefore decodes at 800.
                if (width > 0) using (var stream = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        decode = Math.Min(width, BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0].PixelWidth);
                var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; if (decode > 0) image.DecodePixelWidth = decode; image.UriSource = new Uri(file.FullName); image.EndInit(); image.Freeze();
                // Memory cost is estimated at four bytes per pixel, so 1200 by 800 costs 3,840,000
                // bytes.
                long cost = (long)image.PixelWidth * image.PixelHeight * 4;
                lock (gate)
                {
                        // Another thread may have decoded the same key in the meantime; its
                        // instance is returned and this one discarded.
                        if (cache.TryGetValue(key, out var raced)) return raced.Image;
                        // A single image over the cap is returned without being cached.
                        if (cost > 96L << 20) return image;
                        var node = order.AddLast(key); cache[key] = (image, node, cost); bytes += cost;
                        while (cache.Count > 48 || bytes > 96L << 20) { var first = order.First!; bytes -= cache[first.Value].Bytes; cache.Remove(first.Value); order.RemoveFirst(); }
                }
                return image;
        }
    }
}
