/*
 * Exercises saving a cut and the two video exports against a real ffmpeg, on media generated for
 * each test and checked afterwards with ffprobe. xUnit builds a new instance per test, so the
 * constructor gives every test its own temporary root, points the static Store.Root at a Data
 * folder inside it and makes the clip folder, while Dispose removes the whole tree. Recorded
 * writes four media files and returns a Clip that refers to them, and Probe reads results back.
 * Putting the class in the "Store" collection keeps its tests from running in parallel with others
 * that set Store.Root.
 */
using System.Globalization;
using System.Text.Json;
using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>
/// The player's file jobs with Debian's ffmpeg: Save cut (LibraryCut.Save) and Export video (TrimExport.Run,
/// CombinedExport.Run), on clips made here, in a data root of the test's own.
/// </summary>
[Collection("Store")]
public class PlayerTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-player-").FullName;
    readonly string folder;

    public PlayerTests()
    {
        Ffmpeg.Install();
        // Set before any library call, so work folders such as Store.Root/trim land under this
        // test's root.
        Store.Root = Path.Combine(root, "Data");
        folder = Directory.CreateDirectory(Path.Combine(root, "clip")).FullName;
    }
    /// <summary>
    /// Recursive delete removes the generated clip, the Data folder and every export in one step.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A recorded clip: Monitor 1 (320×180, 3 s), Monitor 2 (180×320, 2 s from 1 s) and two sine tracks.</summary>
    Clip Recorded()
    {
        // A GOP of 15 frames at 30 fps puts a keyframe every 0.5 s.
        Ffmpeg.Make($"-f lavfi -i testsrc2=size=320x180:rate=30 -t 3 -c:v libx264 -pix_fmt yuv420p -g 15 \"{Path.Combine(folder, "video-0.mp4")}\"");
        Ffmpeg.Make($"-f lavfi -i testsrc2=size=180x320:rate=30 -t 2 -c:v libx264 -pix_fmt yuv420p -g 15 \"{Path.Combine(folder, "video-1.mp4")}\"");
        Ffmpeg.Make($"-f lavfi -i sine=frequency=440:duration=3 -c:a aac \"{Path.Combine(folder, "audio-0.m4a")}\"");
        Ffmpeg.Make($"-f lavfi -i sine=frequency=660:duration=3 -c:a aac \"{Path.Combine(folder, "audio-1.m4a")}\"");
        // The third argument to Monitor 2 is its 1 s start, so its 2 s of video end at 3 s,
        // matching Duration.
        return new Clip { Name = "Replay Desktop", Kind = "Replay", Category = "Desktop", Folder = folder, Duration = 3, Created = new DateTime(2026, 5, 1, 12, 0, 0),
            Videos = [new("Monitor 1", "video-0.mp4"), new("Monitor 2", "video-1.mp4", 1)], Audio = [new("PC Audio", "audio-0.m4a"), new("Microphone", "audio-1.m4a")] };
    }

    /// <summary>Streams (type, width, height, track name) and the length of a media file, read with ffprobe.</summary>
    static (List<(string Type, int Width, int Height, string Name)> Streams, double Duration) Probe(string file)
    {
        // Blocks on Media.Run, asking only for stream type, size, handler_name tag and the format
        // duration, as JSON.
        using var json = JsonDocument.Parse(Media.Run(["-v", "error", "-show_entries", "stream=codec_type,width,height:stream_tags=handler_name:format=duration", "-of", "json", file], Media.Probe).Result);
        // Audio streams have no width or height and read as 0; a stream without a handler_name tag
        // reads as an empty name.
        var streams = json.RootElement.GetProperty("streams").EnumerateArray().Select(s => (s.GetProperty("codec_type").GetString()!,
            s.TryGetProperty("width", out var w) ? w.GetInt32() : 0, s.TryGetProperty("height", out var h) ? h.GetInt32() : 0,
            s.TryGetProperty("tags", out var tags) && tags.TryGetProperty("handler_name", out var name) ? name.GetString()! : "")).ToList();
        // ffprobe gives the duration as a string, parsed invariantly; when it is missing the
        // result is NaN, which fails any later InRange check.
        return (streams, double.TryParse(json.RootElement.GetProperty("format").TryGetProperty("duration", out var d) ? d.GetString() : "", CultureInfo.InvariantCulture, out var seconds) ? seconds : double.NaN);
    }

    [Fact]
    public async Task SaveCutPublishesTheRangeAsANewClip()
    {
        var original = Recorded();
        string publicRoot = Path.Combine(root, "Videos");
        // The range 0.5 to 2 s gives 1.5 s, and Monitor 2 (1 to 3 s) shifts to start at 1 − 0.5 =
        // 0.5 within the cut.
        var cut = await LibraryCut.Save(original, publicRoot, 0.5, 2, "Monitor 2");
        Assert.Equal(original.Id, cut.ParentClipId);
        Assert.Equal(1.5, cut.Duration, 3);
        // Both monitors overlap the range; Monitor 2 starts 0.5 s into the cut and only its 1 s is there.
        Assert.Equal(new[] { "Monitor 1", "Monitor 2" }, cut.Videos.Select(v => v.Name));
        Assert.Equal(new[] { 0, 0.5 }, cut.Videos.Select(v => v.Start));
        Assert.All(cut.Videos, v => Assert.True(File.Exists(v.File) && ClipLibrary.Within(v.File, publicRoot)));
        // The windows allow about ±0.15 to 0.2 s around the expected 1.5 s and 1 s.
        Assert.InRange(Probe(cut.Videos[0].File).Duration, 1.35, 1.7);
        Assert.InRange(Probe(cut.Videos[1].File).Duration, 0.85, 1.2);
        // Audio File values stay relative names resolved against cut.Folder, whereas the video
        // File values are full paths checked directly.
        Assert.Equal(new[] { "audio-0.m4a", "audio-1.m4a" }, cut.Audio.Select(a => a.File));
        Assert.All(cut.Audio, a => Assert.InRange(Probe(Path.Combine(cut.Folder, a.File)).Duration, 1.35, 1.7));
        // The poster is the preferred monitor's picture (portrait here), in the archived clip folder.
        Assert.Equal(Path.Combine(ClipLibrary.ArchiveRoot, cut.Id), cut.Folder);
        var poster = Probe(Path.Combine(cut.Folder, "thumbnail.jpg")).Streams[0];
        Assert.True(poster.Height > poster.Width);
        // Published files carry the original clip's Created time as their last write time.
        Assert.All(cut.PublicFiles, f => Assert.Equal(original.Created, File.GetLastWriteTime(f)));
        Assert.Empty(Directory.EnumerateFileSystemEntries(ClipLibrary.StagingRoot));
    }

    [Fact]
    public async Task SaveCutRefusesBadRangesAndRangesWithoutVideo()
    {
        var original = Recorded();
        string publicRoot = Path.Combine(root, "Videos");
        // The cases are a negative start, an end past the 3 s duration, a 0.05 s span, and a NaN
        // start.
        foreach (var (start, end) in new[] { (-1.0, 1.0), (1.0, 3.5), (1.0, 1.05), (double.NaN, 1.0) })
            Assert.Equal("Choose a valid range.", (await Assert.ThrowsAsync<IOException>(() => LibraryCut.Save(original, publicRoot, start, end))).Message);
        // With Monitor 2 alone (recorded from 1 s), the first 0.9 s hold only audio: nothing is kept.
        original.Videos = [original.Videos[1]];
        var error = await Assert.ThrowsAsync<IOException>(() => LibraryCut.Save(original, publicRoot, 0, .9));
        Assert.Equal("No video within this range.", error.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(ClipLibrary.StagingRoot));
        // Passes when the public folder either was never created or holds no files.
        Assert.False(Directory.Exists(publicRoot) && Directory.EnumerateFiles(publicRoot, "*", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public async Task TrimExportWritesTheRangeOfOneMonitorWithTheMix()
    {
        var clip = Recorded();
        string output = Path.Combine(root, "trim.mp4");
        // Both tracks are mixed at 0.7 volume over 0.4 to 1.6 s, giving 1.2 s.
        await TrimExport.Run(clip, clip.Audio.Select(t => (t, .7)).ToArray(), output, .4, 1.6, "Monitor 1");
        var (streams, duration) = Probe(output);
        Assert.InRange(duration, 1.1, 1.35);
        Assert.Equal(new[] { ("video", 320, 180), ("audio", 0, 0) }, streams.Select(s => (s.Type, s.Width, s.Height)));
        // EnumerateFiles throws on a missing folder, so this also requires the trim work folder to
        // exist, empty.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(Store.Root, "trim")));
        Assert.False(File.Exists(output + ".partial.mp4"));
    }

    [Fact]
    public async Task CombinedExportTilesMonitorsAndKeepsSeparateTracks()
    {
        var clip = Recorded();
        string output = Path.Combine(root, "combined.mp4");
        // With separateAudio set, each track becomes its own stream carrying its name as
        // handler_name.
        await CombinedExport.Run(clip, clip.Audio.Select(t => (t, 1.0)).ToArray(), output, separateAudio: true);
        var (streams, duration) = Probe(output);
        Assert.InRange(duration, 2.9, 3.2);
        // Two tiles side by side, each as large as the largest monitor (320×320).
        Assert.Equal(("video", 640, 320), (streams[0].Type, streams[0].Width, streams[0].Height));
        Assert.Equal(new[] { ("audio", "PC Audio"), ("audio", "Microphone") }, streams.Skip(1).Select(s => (s.Type, s.Name)));
    }

    [Fact]
    public async Task ExportsRefuseToOverwriteTheRecordingOrLeaveTheClip()
    {
        var clip = Recorded();
        var audio = clip.Audio.Select(t => (t, 1.0)).ToArray();
        string source = Path.Combine(folder, "audio-0.m4a"), output = Path.Combine(root, "out.mp4");
        long size = new FileInfo(source).Length;
        // Writing over a source recording must be refused before it is touched; the size check
        // below confirms this.
        await Assert.ThrowsAsync<IOException>(() => CombinedExport.Run(clip, audio, source));
        await Assert.ThrowsAsync<IOException>(() => TrimExport.Run(clip, audio, source, 0, 1));
        Assert.Equal(size, new FileInfo(source).Length);
        // An end of 3.5 s exceeds the duration, and 1.0 to 1.01 s is too short.
        foreach (var (start, end) in new[] { (-.5, 1.0), (1.0, 3.5), (1.0, 1.01) })
            await Assert.ThrowsAsync<IOException>(() => TrimExport.Run(clip, audio, output, start, end));
        // A clip with no videos gives CombinedExport nothing to tile.
        await Assert.ThrowsAsync<IOException>(() => CombinedExport.Run(new Clip { Folder = folder, Duration = 3, Audio = clip.Audio }, audio, output));
        // None of the refused calls may have created the output file.
        Assert.False(File.Exists(output));
    }
}
