using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>The visual pieces' rules that need no WPF at run time.</summary>
public class VisualsTests
{
    [Fact]
    public void SoundtrackColorKeepsOnlyFullHexColours()
    {
        Assert.Equal("#A1B2C3", SoundtrackColors62.Normalize("#a1b2c3"));
        foreach (var bad in new[] { null, "", "#abc", "A1B2C3", "#A1B2C3\n", "#A1B2C3FF", "#G1B2C3" })
            Assert.Equal("", SoundtrackColors62.Normalize(bad));
    }
}

/// <summary>The smaller display copies of profile GIFs (GifDisplayCache70) with Debian's ffmpeg, in a data root of
/// the test's own.</summary>
[Collection("Store")]
public class GifDisplayCopyTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-visuals-").FullName;
    public GifDisplayCopyTests() { Ffmpeg.Install(); Store.Root = Path.Combine(root, "Data"); }
    public void Dispose() => Directory.Delete(root, true);

    static string Until(Func<string> read, Func<string, bool> done)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(100))
            if (read() is var value && done(value)) return value;
        throw new TimeoutException("The display copy was not settled in 60 s.");
    }

    /// <summary>Resolve hands back the original until the background copy exists, then the copy: an avatar shrinks to
    /// 320 wide with every frame. A banner the copy can't make smaller keeps its original for good (a .keep marker),
    /// and a GIF with another name is never copied.</summary>
    [Fact]
    public void AvatarGetsASmallerCopyAndUnshrinkableBannerKeepsItsOriginal()
    {
        string avatar = Path.Combine(root, "avatar-1.gif"), banner = Path.Combine(root, "banner-1.gif"), other = Path.Combine(root, "eyes.gif");
        string cache = Path.Combine(Store.Root, "cache", "gif70");
        Ffmpeg.Make($"-f lavfi -i testsrc2=size=640x360:rate=10 -t 1 \"{avatar}\"");
        Ffmpeg.Make($"-f lavfi -i color=c=black:size=8x8:rate=1 -t 1 \"{banner}\"");
        File.Copy(avatar, other);
        Assert.Equal(avatar, GifDisplayCache70.Resolve(avatar));
        Assert.Equal(banner, GifDisplayCache70.Resolve(banner));
        Assert.Equal(other, GifDisplayCache70.Resolve(other));
        string copy = Until(() => GifDisplayCache70.Resolve(avatar), path => path != avatar);
        Assert.Equal(cache, Path.GetDirectoryName(copy));
        Assert.True(new FileInfo(copy).Length < new FileInfo(avatar).Length);
        Assert.Equal("320,180,10", Media.Run(["-v", "error", "-count_frames", "-show_entries", "stream=width,height,nb_read_frames", "-of", "csv=p=0", copy], Media.Probe).Result.Trim());
        Until(() => string.Join(",", Directory.GetFiles(cache).Select(Path.GetExtension).Order()), files => files == ".gif,.keep");
        Assert.Equal(banner, GifDisplayCache70.Resolve(banner));
    }
}
