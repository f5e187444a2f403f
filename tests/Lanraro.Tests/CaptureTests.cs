using System.Diagnostics;
using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>Startup recovery of an interrupted buffer, in a data root of the test's own, with ffmpeg-made segments.</summary>
[Collection("Store")]
public class RecoveryTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-recovery-").FullName;
    string Data => Path.Combine(root, "Data");
    string Clips => Path.Combine(root, "Clips");
    public RecoveryTests() { Ffmpeg.Install(); Store.Root = Data; }
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A buffer session as the engine leaves it: 1-s mpegts video and WAV audio segments listed in segments.csv, and session.json.</summary>
    string Session(double? recordingStart, double audioOffset = .25)
    {
        string session = Path.Combine(Data, "buffer", Guid.NewGuid().ToString("N")), video = Path.Combine(session, "video0"), audio = Path.Combine(session, "audio0");
        Directory.CreateDirectory(video); Directory.CreateDirectory(audio);
        Ffmpeg.Make($"-f lavfi -i testsrc=size=320x240:rate=30 -t 4 -c:v libx264 -g 30 -f segment -segment_time 1 -segment_format mpegts -segment_list \"{video}/segments.csv\" -segment_list_type csv -reset_timestamps 1 \"{video}/v%09d.ts\"");
        Ffmpeg.Make($"-f lavfi -i sine=frequency=440:sample_rate=48000 -t 4 -ac 2 -c:a pcm_s16le -f segment -segment_time 1 -segment_format wav -segment_list \"{audio}/segments.csv\" -segment_list_type csv \"{audio}/a%09d.wav\"");
        Store.Write(Path.Combine(session, "session.json"), new CaptureJournal
        {
            ClipFolder = Clips, Encoder = "libx264", Settings = new Preferences { Encoder = "Software", Fps = 30 }, RecordingStart = recordingStart,
            Videos = [new JournalTrack("Monitor 1", video, 0, 320, 240, 0)], Audio = [new JournalTrack("PC Audio - Speakers", audio, audioOffset, 0, 0, 0)]
        });
        return session;
    }

    [Fact]
    public async Task InterruptedRecordingBecomesASavedClip()
    {
        string idle = Session(null), recording = Session(.5);
        Recovery.CleanScratch(Clips);
        Assert.False(Directory.Exists(idle));
        Assert.True(Directory.Exists(recording));
        var notices = new List<string>();
        Assert.Equal(1, await Recovery.RestoreManual(notices.Add));
        Assert.False(Directory.Exists(recording));
        Assert.Contains("Recording recovered", notices);
        string saved = Directory.GetFiles(ClipLibrary.ArchiveRoot, "clip.json", SearchOption.AllDirectories).Single();
        var clip = Store.Read<Clip>(saved, null!);
        Assert.Equal("Recovered recording", clip.Kind);
        // ffmpeg's list ends the last video segment at 4.0667 s; the recording started at 0.5 s.
        Assert.Equal(3.5667, clip.Duration, 3);
        Assert.Equal("Monitor 1", Assert.Single(clip.Videos).Name);
        Assert.True(File.Exists(clip.Videos[0].File));
        Assert.InRange(await Media.Duration(clip.Videos[0].File), 3.4, 3.7);
        Assert.Equal("PC Audio - Speakers", Assert.Single(clip.Audio).Name);
        Assert.Equal(clip.Duration, await Media.Duration(Path.Combine(Path.GetDirectoryName(saved)!, clip.Audio[0].File)), 1);
    }

    [Fact]
    public async Task UnrecoverableSessionsStayAndCompleteStagedSavesArePublished()
    {
        // A track folder outside its session is refused, so the session is kept for another try.
        string session = Session(.5), escaped = Path.Combine(root, "elsewhere");
        var journal = Store.Read<CaptureJournal>(Path.Combine(session, "session.json"), null!);
        Directory.Move(journal.Videos[0].Folder, escaped);
        journal.Videos = [journal.Videos[0] with { Folder = escaped }];
        Store.Write(Path.Combine(session, "session.json"), journal);
        var notices = new List<string>();
        Assert.Equal(0, await Recovery.RestoreManual(notices.Add));
        Assert.True(Directory.Exists(session));
        Assert.StartsWith("Recording recovery needs attention", notices.Last());
        Assert.False(Directory.Exists(ClipLibrary.StagingRoot) && Directory.EnumerateDirectories(ClipLibrary.StagingRoot).Any());

        // A staged save whose files are all there is published; one missing its video is left alone.
        string staged = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N")), broken = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staged); Directory.CreateDirectory(broken);
        Ffmpeg.Make($"-f lavfi -i testsrc=size=320x240:rate=30 -t 2 -c:v libx264 \"{staged}/monitor1.mp4\"");
        var clip = new Clip { Name = "Replay Desktop", Kind = "Replay", Category = "Desktop", Duration = 2, Videos = [new Track("Monitor 1", "monitor1.mp4")] };
        Store.Write(Path.Combine(staged, "clip.json"), clip);
        Store.Write(Path.Combine(broken, "clip.json"), new Clip { Kind = "Replay", Category = "Desktop", Duration = 2, Videos = [new Track("Monitor 1", "monitor1.mp4")] });
        Assert.Equal(1, await Recovery.RestorePending(Clips));
        Assert.True(File.Exists(Path.Combine(ClipLibrary.ArchiveRoot, clip.Id, "clip.json")));
        Assert.False(Directory.Exists(staged));
        Assert.True(Directory.Exists(broken));
    }
}

/// <summary>The engine's pure rules: replay range, segment selection, and the merge of one monitor's capture pieces.</summary>
public class EngineRuleTests
{
    static VideoCapture Capture(string folder, params (double Start, double End)[] segments)
    {
        var capture = new VideoCapture("Monitor 1", folder, new Stopwatch());
        for (int i = 0; i < segments.Length; i++) File.WriteAllText(Path.Combine(folder, $"v{i:D9}.ts"), "");
        File.WriteAllLines(Path.Combine(folder, "segments.csv"), segments.Select((s, i) => FormattableString.Invariant($"v{i:D9}.ts,{s.Start},{s.End}")));
        return capture;
    }

    [Fact]
    public void RangeSelectionAndPieces()
    {
        Assert.Equal((80d, 100d), Engine.Range(100, 30, 80));
        Assert.Equal((70d, 100d), Engine.Range(100, 30, 50));
        var segments = new[] { new Segment("c", 2, 3), new Segment("a", 0, 1), new Segment("b", 1, 2) };
        Assert.Equal(["b", "c"], Engine.Select(segments, 1.5, 2.5).Select(s => s.File));
        Assert.Empty(Engine.Select(segments, 3, 4));

        // Three captures of one monitor across reconnects: each piece is cut where the next one
        // starts, and the middle one, left under 50 ms, is dropped.
        string root = Directory.CreateTempSubdirectory("lanraro-pieces-").FullName;
        try
        {
            var first = Capture(Path.Combine(root, "a"), (0, 1), (1, 2), (2, 3));
            var second = Capture(Path.Combine(root, "b"), (2.5, 3.5), (3.5, 4.5));
            var third = Capture(Path.Combine(root, "c"), (2.47, 2.6));
            var pieces = Engine.Pieces70([second, third, first], .5, 4);
            Assert.Equal([(first, .5, 2.47), (second, 2.5, 4)], pieces.Select(p => (p.Capture, p.From, p.To)));
            Assert.Equal(3, pieces[0].Segments.Count);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task MergedPiecesKeepRealTime()
    {
        // Pieces 1 s and 1 s with a 0.5 s gap between them merge into 2.5 s: the gap holds the
        // first piece's last frame.
        Ffmpeg.Install();
        string output = Path.Combine(Directory.CreateTempSubdirectory("lanraro-merge-").FullName, "merged.mp4");
        try
        {
            await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", "color=red:size=96x64:rate=30:duration=1", "-f", "lavfi", "-i", "color=blue:size=128x72:rate=30:duration=1",
                "-filter_complex", Engine.MergeFilter70([(1, .5), (1, 0)], 96, 64, 30), "-map", "[merged]", "-c:v", "libx264", output]);
            Assert.Equal(2.5, await Media.Duration(output), 1);
        }
        finally { Directory.Delete(Path.GetDirectoryName(output)!, true); }
    }
}

/// <summary>VideoCapture's reading of ffmpeg's live segment list, and its capture size rule.</summary>
public class VideoCaptureTests
{
    [Fact]
    public void SegmentsComeFromTheLiveList()
    {
        string folder = Directory.CreateTempSubdirectory("lanraro-segments-").FullName;
        try
        {
            // Before ffmpeg writes its list there are no segments; then a listed file that is not
            // there and a line whose end is not after its start are skipped.
            var capture = new VideoCapture("Monitor 1", folder, new Stopwatch());
            Assert.Empty(capture.Segments());
            foreach (var name in new[] { "v000000001.ts", "v000000002.ts", "v000000005.ts" }) File.WriteAllText(Path.Combine(folder, name), "");
            File.WriteAllLines(Path.Combine(folder, "segments.csv"), ["v000000001.ts,10.0,11.0", "v000000002.ts,11.0,12.0", "v000000003.ts,12.0,13.0", "v000000005.ts,14,14"]);
            Assert.Equal([(Path.Combine(folder, "v000000001.ts"), 10d, 11d), (Path.Combine(folder, "v000000002.ts"), 11d, 12d)], capture.Segments().Select(s => (s.File, s.Start, s.End)));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void DimensionsFitTheChosenLinesWithoutUpscaling()
    {
        Assert.Equal((1920, 1080), VideoCapture.Dimensions(2560, 1440, 1080));
        Assert.Equal((2560, 1440), VideoCapture.Dimensions(2560, 1440, 0));
        Assert.Equal((1920, 1080), VideoCapture.Dimensions(1920, 1080, 1440));
        Assert.Equal((1280, 400), VideoCapture.Dimensions(3840, 1200, 720));
    }
}

/// <summary>The notification chime: a 48 kHz 16-bit mono WAV of 0.1 s notes.</summary>
public class NotificationToneTests
{
    [Fact]
    public void ChimeIsAPlayableWaveOfItsNotes()
    {
        byte[] wave = CaptureNotifications.Tone(CaptureSignal.ReplaySaved);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wave, 0, 4));
        Assert.Equal(wave.Length - 8, BitConverter.ToInt32(wave, 4));
        Assert.Equal(48000, BitConverter.ToInt32(wave, 24));
        Assert.Equal(3 * 4800 * 2, BitConverter.ToInt32(wave, 40));
        var samples = Enumerable.Range(0, 3 * 4800).Select(i => BitConverter.ToInt16(wave, 44 + i * 2)).ToArray();
        // Each note starts silent and its zero crossings give its pitch: C5, E5, G5.
        double[] pitches = Enumerable.Range(0, 3).Select(n => samples.Skip(n * 4800).Take(4800).Zip(samples.Skip(n * 4800 + 1).Take(4799)).Count(p => p.First < 0 != p.Second < 0) / 2 / .1).ToArray();
        Assert.Equal([523.25, 659.25, 783.99], pitches, (a, b) => Math.Abs(a - b) < 15);
        Assert.Equal(0, samples[0]);
        Assert.InRange(samples.Max(s => Math.Abs((int)s)), 3000, 5000);
        Assert.Equal(2 * 4800 * 2, BitConverter.ToInt32(CaptureNotifications.Tone(CaptureSignal.ReplayOn), 40));
    }
}
