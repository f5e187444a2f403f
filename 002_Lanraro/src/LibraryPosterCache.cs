/*
 * Caches decoded library thumbnails, keyed by file path, write time and size. Concurrent callers
 * for the same key share one decode task, and at most two decodes run at once.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;

namespace Lanraro;

internal static class LibraryPosterCache
{
    private static readonly ConcurrentDictionary<string, Task<BitmapImage?>> images = new(StringComparer.OrdinalIgnoreCase);
    private static readonly SemaphoreSlim decoders = new(2, 2);

    internal static Task<BitmapImage?> Load(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // When the file changes, its write time or length changes, which forms a new key and
            // triggers a fresh decode.
            var key = path + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.Length;
            // With more than 48 entries the whole cache is cleared, not trimmed.
            if (images.Count > 48) images.Clear();
            return images.GetOrAdd(key, _ => Decode(path));
        }
        catch (IOException) { return Task.FromResult<BitmapImage?>(null); }
    }

    private static async Task<BitmapImage?> Decode(string path)
    {
        await decoders.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file now, and Freeze lets the image be used on the UI
                // thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 480;
                image.UriSource = new Uri(path);
                image.EndInit();
                image.Freeze();
                return image;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Store.Log("Library thumbnail: " + ex.Message);
            return null;
        }
        finally { decoders.Release(); }
    }
}
