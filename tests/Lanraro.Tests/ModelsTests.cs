/*
 * Exercises the clip and screenshot libraries, the segment ledger, export, game naming and
 * data-root resolution against real files and real ffmpeg runs. The constructor points the static
 * Store.Root at a Data folder inside a per-test temporary tree, uses a sibling Clips folder as the
 * public library, and calls Ffmpeg.Install before any test needs ffmpeg; Dispose removes the whole
 * tree. SavedClip renders a real two-second clip into a fresh staging folder for the publish and
 * export tests, and AudioTitles probes outputs to count and name their audio streams. The Store
 * collection keeps these tests from overlapping with others that reassign Store.Root.
 */
using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>The clip and screenshot library, the segment ledger, media export, game identity and the data root, in a data root and clip folder of the test's own, with Debian's ffmpeg as tools/ffmpeg.exe.</summary>
[Collection("Store")]
public class ModelsTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-models-").FullName;
    readonly string clips;
    /// <summary>
    /// Store.Root is set in the constructor so that no library call in a test runs before it points
    /// at this test's own Data folder.
    /// </summary>
    public ModelsTests() { Store.Root = Path.Combine(root, "Data"); clips = Path.Combine(root, "Clips"); Ffmpeg.Install(); }
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A clip as Engine leaves it in library-staging before it publishes: one 2 s monitor and two audio tracks.</summary>
    static Clip SavedClip()
    {
        // The ".saving-" prefix plus a 32-hex Guid gives every call its own scratch folder, so two
        // SavedClip calls in one test never share files.
        string scratch = Directory.CreateDirectory(Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N"))).FullName;
        // Two seconds at 30 fps of a 320x240 test pattern, and in the next two lines sine tones at
        // two frequencies, give one H.264 video and two different AAC tracks.
        Ffmpeg.Make($"-f lavfi -i testsrc=size=320x240:rate=30 -t 2 -c:v libx264 -pix_fmt yuv420p \"{Path.Combine(scratch, "monitor1.mp4")}\"");
        Ffmpeg.Make($"-f lavfi -i sine=frequency=440 -t 2 -c:a aac \"{Path.Combine(scratch, "audio1.m4a")}\"");
        Ffmpeg.Make($"-f lavfi -i sine=frequency=880 -t 2 -c:a aac \"{Path.Combine(scratch, "audio2.m4a")}\"");
        // Track files are given relative to Folder, and Duration 2 matches the -t 2 of every
        // input.
        var clip = new Clip { Name = "Replay Rocket League", Kind = "Replay", Category = "Rocket League", Duration = 2, Folder = scratch, Videos = [new("Monitor 1", "monitor1.mp4")], Audio = [new("PC Audio - Speakers", "audio1.m4a"), new("Microphone", "audio2.m4a")] };
        // The manifest sits next to the media; after publishing, the archive holds clip.json but
        // no publish.json.
        Store.Write(Path.Combine(scratch, "clip.json"), clip);
        return clip;
    }

    /// <summary>Each audio stream's index and name (MP4 keeps the name as the handler name).</summary>
    static async Task<string[]> AudioTitles(string file) =>
        (await Media.Run(["-v", "error", "-select_streams", "a", "-show_entries", "stream=index:stream_tags=handler_name", "-of", "csv=p=0", file], Media.Probe)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [Fact]
    public async Task PublishesListsRenamesAndDeletesASavedClip()
    {
        // The scratch path is taken before publishing so the test can check afterwards that
        // Publish removed it.
        var clip = SavedClip(); string scratch = clip.Folder;
        await ClipLibrary.Publish(clip, clips);
        // The stamp uses hyphens between the time parts, since colons cannot appear in Windows
        // file names. The published name joins the clip name, the stamp and the video track name.
        string archive = Path.Combine(ClipLibrary.ArchiveRoot, clip.Id), stamp = clip.Created.ToString("yyyy-MM-dd HH-mm-ss");
        string published = Path.Combine(clips, "Rocket League", $"Replay Rocket League {stamp} - Monitor 1.mp4");
        Assert.Equal([published], clip.PublicFiles);
        // The public file carries one audio stream while the archive still keeps each track, such
        // as audio2.m4a. AudioTitles probes with csv=p=0, so each audio stream prints one
        // "index,handler name" line. Trimming and dropping empty entries leaves one element per
        // stream.
        Assert.Single(await AudioTitles(published));
        Assert.True(File.Exists(Path.Combine(archive, "clip.json")) && File.Exists(Path.Combine(archive, "audio2.m4a")) && !File.Exists(Path.Combine(archive, "publish.json")));
        Assert.False(Directory.Exists(scratch));
        // Hidden ".lanraro-" files are the temporaries of a publish; none may remain once it
        // succeeds.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(clips, "Rocket League"), ".lanraro-*"));

        var listed = Assert.Single(ClipLibrary.List(clips));
        // A listed clip takes the archive as its folder but points its video at the public file.
        Assert.Equal((archive, published), (listed.Folder, listed.Videos[0].File));
        ClipLibrary.Rename(listed, "Best goal");
        string renamed = Path.Combine(clips, "Rocket League", $"Best goal {stamp} - Monitor 1.mp4");
        // The rename keeps the stamp and the track suffix, and its rename.json journal is removed
        // once done.
        Assert.True(File.Exists(renamed) && !File.Exists(published) && !File.Exists(Path.Combine(archive, "rename.json")));
        listed = Assert.Single(ClipLibrary.List(clips));
        Assert.Equal(("Best goal", renamed), (listed.Name, listed.PublicFiles[0]));

        ClipLibrary.Delete(listed, clips);
        // Delete removes both the public file and the archive folder.
        Assert.False(File.Exists(renamed) || Directory.Exists(archive));
        Assert.Empty(ClipLibrary.List(clips));
    }

    [Fact]
    public async Task PublishNumbersTakenNamesAndRefusesWhatIsNotAClip()
    {
        // Giving the second clip the same Created makes both publishes aim at the same file name,
        // which forces the numbered " (1)" suffix.
        var first = SavedClip(); var second = SavedClip(); second.Created = first.Created;
        await ClipLibrary.Publish(first, clips); await ClipLibrary.Publish(second, clips);
        Assert.EndsWith(" - Monitor 1 (1).mp4", second.PublicFiles[0]);
        Assert.Equal(2, ClipLibrary.List(clips).Count);

        // An id that is not a 32-hex Guid, or one already archived, publishes nothing and leaves the clip as it was.
        var bad = SavedClip(); string folder = bad.Folder; bad.Id = "../escape";
        // "../escape" is refused with IOException before anything is moved.
        await Assert.ThrowsAsync<IOException>(() => ClipLibrary.Publish(bad, clips));
        var again = SavedClip(); again.Id = first.Id;
        // Reusing first.Id collides with an archive folder that already exists.
        await Assert.ThrowsAsync<IOException>(() => ClipLibrary.Publish(again, clips));
        Assert.Equal(("monitor1.mp4", folder), (bad.Videos[0].File, bad.Folder));
        // Only the two earlier publishes left files in the category folder.
        Assert.Equal(2, Directory.EnumerateFiles(Path.Combine(clips, "Rocket League")).Count());

        // Delete refuses a clip whose folder or files lie outside the library.
        var stray = ClipLibrary.List(clips)[0]; stray.PublicFiles = [Path.Combine(root, "elsewhere.mp4")];
        Assert.Throws<IOException>(() => ClipLibrary.Delete(stray, clips));
        // A clip whose folder is the test's temporary root, outside the archive, is refused as
        // well. The following count shows that neither refused delete removed anything.
        Assert.Throws<IOException>(() => ClipLibrary.Delete(new Clip { Folder = root }, clips));
        Assert.Equal(2, ClipLibrary.List(clips).Count);
    }

    [Fact]
    public void RecoverPublicationsFinishesInterruptedPublishesAndRenames()
    {
        // A publish interrupted after its journal: one file already at its final name, one still hidden.
        string category = Directory.CreateDirectory(Path.Combine(clips, "Desktop")).FullName;
        var clip = new Clip { Name = "Replay Desktop", Kind = "Replay", Category = "Desktop", PublicRoot = clips, Audio = [new("PC Audio", "audio1.m4a")] };
        // A publish stages into ".import-<Id>" under the archive root, with clip.json,
        // publish.json and the archived media. Recovery finishes it by moving the stage to the
        // archive folder named by the Id.
        string stage = Directory.CreateDirectory(Path.Combine(ClipLibrary.ArchiveRoot, ".import-" + clip.Id)).FullName;
        // Each pair names a hidden temporary in the category folder and the public name it should
        // end under.
        var files = Enumerable.Range(0, 2).Select(i => new ClipLibrary.PublicationFile { Temp = Path.Combine(category, $".lanraro-{clip.Id}-{i}.partial.mp4"), Final = Path.Combine(category, $"Replay Desktop - Monitor {i + 1}.mp4") }).ToList();
        // The first pair already reached its final name and the second is still at its temporary,
        // covering both states a pair can be in when the publish stopped.
        File.WriteAllText(files[0].Final, "moved"); File.WriteAllText(files[1].Temp, "hidden"); File.WriteAllText(Path.Combine(stage, "audio1.m4a"), "audio");
        clip.PublicFiles = files.Select(f => f.Final).ToList(); clip.Videos = files.Select((f, i) => new Track("Monitor " + (i + 1), f.Final)).ToList();
        Store.Write(Path.Combine(stage, "clip.json"), clip); Store.Write(Path.Combine(stage, "publish.json"), files);
        // A stage whose name does not match its clip's id is left alone.
        string foreign = Directory.CreateDirectory(Path.Combine(ClipLibrary.ArchiveRoot, ".import-" + Guid.NewGuid().ToString("N"))).FullName;
        // The foreign stage holds the same clip.json, whose Id differs from the folder's name, so
        // recovery must not touch it.
        Store.Write(Path.Combine(foreign, "clip.json"), clip); Store.Write(Path.Combine(foreign, "publish.json"), files);
        // A rename interrupted after its journal.
        string old = Path.Combine(category, "Recording Desktop.mp4"), renamed = Path.Combine(category, "Boss fight.mp4");
        // This clip is already archived under its Id, with a public file still at its old name.
        var archived = new Clip { Name = "Recording Desktop", Kind = "Recording", Category = "Desktop", PublicRoot = clips, PublicFiles = [old], Videos = [new("Monitor 1", old)] };
        string folder = Path.Combine(ClipLibrary.ArchiveRoot, archived.Id);
        File.WriteAllText(old, "recording"); Store.Write(Path.Combine(folder, "clip.json"), archived);
        // The rename journal's Temp is the current public path and Final the new one; recovery
        // completes the move and applies Name to the archived manifest.
        Store.Write(Path.Combine(folder, "rename.json"), new ClipLibrary.RenameOperation { Name = "Boss fight", Files = [new() { Temp = old, Final = renamed }] });

        // The result of 2 counts the finished publish and the finished rename; the foreign stage
        // is not counted.
        Assert.Equal(2, ClipLibrary.RecoverPublications());
        Assert.True(files.All(f => File.Exists(f.Final) && !File.Exists(f.Temp)));
        // The stage was moved to the archive folder named by the clip's Id, and its publish.json
        // was deleted.
        Assert.True(File.Exists(Path.Combine(ClipLibrary.ArchiveRoot, clip.Id, "audio1.m4a")) && !Directory.Exists(stage) && !File.Exists(Path.Combine(ClipLibrary.ArchiveRoot, clip.Id, "publish.json")));
        Assert.True(Directory.Exists(foreign));
        Assert.True(File.Exists(renamed) && !File.Exists(old) && !File.Exists(Path.Combine(folder, "rename.json")));
        var listed = ClipLibrary.List(clips);
        Assert.Equal([renamed], listed.Single(c => c.Id == archived.Id).PublicFiles);
        Assert.Equal("Boss fight", listed.Single(c => c.Id == archived.Id).Name);
        // A second pass finds no journal left and returns 0, so recovery can run repeatedly.
        Assert.Equal(0, ClipLibrary.RecoverPublications());
    }

    [Fact]
    public void ListsScreenshotsFromManifestsAndLooseFilesAndDeletesThem()
    {
        string shots = Directory.CreateDirectory(Path.Combine(clips, "Screenshots", "Desktop")).FullName;
        // Png writes a four-byte file into the screenshots folder and returns its full path.
        string Png(string name) { string file = Path.Combine(shots, name); File.WriteAllBytes(file, [137, 80, 78, 71]); return file; }
        var capture = new Clip { Name = "Screenshot Desktop", Kind = "Screenshot", Category = "Desktop", Videos = [new("Monitor 1", Png("a.png")), new("Monitor 2", Png("b.png"))] };
        // screenshot.json in the category folder lists the monitor images of one capture.
        Store.Write(Path.Combine(shots, "screenshot.json"), capture);
        // The archive copy keeps what the user changed, such as the name and the favourite.
        Store.Write(Path.Combine(Store.Root, "screenshots", capture.Id, "clip.json"), new Clip { Id = capture.Id, Name = "Sunset", Favorite = true, Category = "Desktop" });
        // Older versions wrote loose PNGs: the monitors of one capture share its timestamp.
        Png("Screenshot 2026-01-02 10-11-12-123 DISPLAY1.png"); Png("Screenshot 2026-01-02 10-11-12-456 DISPLAY2.png"); Png("loose.png");

        // Three entries result: the manifest capture, the two DISPLAY files grouped as one
        // capture, and loose.png on its own.
        var listed = ScreenshotLibrary.List(clips).ToList();
        Assert.Equal(3, listed.Count);
        Assert.All(listed, c => Assert.Equal("Screenshot", c.Kind));
        var saved = listed.Single(c => c.Id == capture.Id);
        // Name and favourite come from the archive copy, while the two images come from the
        // folder's manifest.
        Assert.Equal(("Sunset", true, 2), (saved.Name, saved.Favorite, saved.Videos.Count));
        // The grouped loose capture names its images Monitor 1 and Monitor 2, for DISPLAY1 and
        // DISPLAY2.
        Assert.Equal(["Monitor 1", "Monitor 2"], listed.Single(c => c.Id != capture.Id && c.Videos.Count == 2).Videos.Select(v => v.Name));
        // Ids of captures without a manifest come out the same on every listing, so an entry can
        // be found again by its Id.
        Assert.Equal(listed.Select(c => c.Id), ScreenshotLibrary.List(clips).Select(c => c.Id));
        // ClipLibrary.List includes the screenshots, and no clip was published in this test.
        Assert.Equal(3, ClipLibrary.List(clips).Count);

        ClipLibrary.Delete(saved, clips);
        // Deleting a manifest capture removes its images, its screenshot.json and its archive
        // folder.
        Assert.False(File.Exists(Path.Combine(shots, "a.png")) || File.Exists(Path.Combine(shots, "screenshot.json")) || Directory.Exists(saved.Folder));
        Assert.Equal(2, ScreenshotLibrary.List(clips).Count());
        // A screenshot whose image lies outside the library is refused.
        Assert.Throws<IOException>(() => ClipLibrary.Delete(new Clip { Kind = "Screenshot", Videos = [new("Monitor 1", Path.Combine(root, "outside.png"))] }, clips));
    }

    [Fact]
    public void SegmentLedgerReadsTheLiveListOnceAndRecoversAfterARestart()
    {
        // segments.csv is the live list, with one line per segment: name, start seconds and end
        // seconds.
        string folder = Directory.CreateDirectory(Path.Combine(root, "buffer")).FullName, list = Path.Combine(folder, "segments.csv");
        foreach (var name in new[] { "seg000.ts", "seg001.ts", "seg002,b.ts" }) File.WriteAllText(Path.Combine(folder, name), "ts");
        // The third name contains a comma, so its line quotes the name as CSV does.
        string[] lines = ["seg000.ts,0.000000,2.000000", "seg001.ts,2.000000,4.000000", "\"seg002,b.ts\",4.000000,6.000000"];
        // Only the first two lines are written at first, each ending in a newline.
        File.WriteAllLines(list, lines[..2]);
        var ledger = new SegmentLedger(folder);
        Assert.Equal(lines[..2], ledger.Read());
        // ffmpeg appends the next segment, and a torn last line is not taken yet.
        File.AppendAllText(list, lines[2] + "\nseg003.ts,6.0");
        // The appended "seg003.ts,6.0" has no newline after it, so it counts as torn and is
        // skipped. Every accepted line is also recorded in history.csv.
        Assert.Equal(lines, ledger.Read());
        Assert.Equal(lines, File.ReadAllLines(Path.Combine(folder, "history.csv")));
        // A segment the ring buffer deleted drops out; a name sorting before the newest one is not taken again.
        File.Delete(Path.Combine(folder, "seg000.ts"));
        // Once seg000.ts is gone from disk, its line drops out of what Read returns.
        Assert.Equal(lines[1..], ledger.Read());
        // Rewriting the list reuses the name seg000.ts for times 6 to 8.
        File.WriteAllLines(list, ["seg000.ts,6.000000,8.000000"]); File.WriteAllText(Path.Combine(folder, "seg000.ts"), "ts");
        // The reused line is not taken, because "seg000.ts" sorts before "seg002,b.ts", the newest
        // name already taken. history.csv keeps its three lines.
        Assert.Equal(lines[1..], ledger.Read());
        Assert.Equal(3, File.ReadAllLines(Path.Combine(folder, "history.csv")).Length);
        // After a restart that reused seg000.ts, recovery keeps only its newest line, in the place it was recorded.
        Assert.Equal([lines[1], lines[2], "seg000.ts,6.000000,8.000000"], SegmentLedger.Recover(folder));
    }

    [Fact]
    public async Task ExportsAClipWithMixedOrSeparateAudio()
    {
        var clip = SavedClip();
        // Every audio track goes into the export paired with 1.0.
        var tracks = clip.Audio.Select(t => (t, 1.0)).ToList();
        string mixed = Path.Combine(root, "mixed.mp4"), separate = Path.Combine(root, "separate.mp4");
        await Media.Export(clip, 0, tracks, mixed);
        // Both exports pass 0 as the second argument; the only difference is separateAudio.
        await Media.Export(clip, 0, tracks, separate, separateAudio: true);
        Assert.Single(await AudioTitles(mixed));
        // Separate audio keeps one stream per track, after the video at index 0, each titled with
        // its track name.
        Assert.Equal(["1,PC Audio - Speakers", "2,Microphone"], await AudioTitles(separate));
        // The export lasts within a tenth of a second of the two-second source.
        Assert.InRange(await Media.Duration(mixed), 1.9, 2.1);
        // Neither successful export leaves its ".partial.mp4" companion behind.
        Assert.False(File.Exists(mixed + ".partial.mp4") || File.Exists(separate + ".partial.mp4"));

        // The export never writes over a source of the clip, and a failed run leaves neither the file nor its partial.
        await Assert.ThrowsAsync<IOException>(() => Media.Export(clip, 0, tracks, Path.Combine(clip.Folder, "audio1.m4a")));
        string failed = Path.Combine(root, "failed.mp4");
        // A track whose file does not exist makes the run fail with IOException; sourceDuration is
        // given as 2.
        await Assert.ThrowsAsync<IOException>(() => Media.Export(clip, 0, [(new Track("Gone", "gone.m4a"), 1.0)], failed, sourceDuration: 2));
        Assert.False(File.Exists(failed) || File.Exists(failed + ".partial.mp4"));
    }

    [Fact]
    public void ClassifiesGamesHelpersAndAliases()
    {
        // Key lowercases the name and drops spaces and the registered-trademark sign, so different
        // spellings of one game compare equal.
        Assert.Equal("rocketleague", GameIdentity.Key("Rocket League®"));
        // Canonical trims, collapses the double space and drops the sign, and it leaves "Desktop"
        // as it is.
        Assert.Equal("Rocket League", GameIdentity.Canonical(" Rocket  League® "));
        Assert.Equal("Desktop", GameIdentity.Canonical("Desktop"));
        // Classify maps a known executable to its game name. Helper processes, such as anti-cheat
        // services and bootstrappers, and unknown programs give "Desktop".
        Assert.Equal("Rocket League", DesktopContext.Classify("RocketLeague.exe"));
        foreach (string helper in new[] { "EasyAntiCheat_EOS.exe", "RocketLeague_EAC.exe", "BEService.exe", "game-bootstrapper.exe" }) Assert.Equal("Desktop", DesktopContext.Classify(helper));
        // Version-specific executables, including a trial build, map to their own titles.
        Assert.Equal(("EA Sports FC 25", "FIFA 23", "Desktop"), (DesktopContext.Classify("FC25.exe"), DesktopContext.Classify("fifa23_trial.exe"), DesktopContext.Classify("notepad.exe")));
        // SafeFolder puts an underscore before a name Windows reserves for devices, such as con
        // with any extension. It trims trailing dots and spaces and falls back to "Desktop" when
        // nothing is left.
        Assert.Equal(("_con.txt", "Desktop", "Game Part 2"), (DesktopContext.SafeFolder("con.txt"), DesktopContext.SafeFolder(" . "), DesktopContext.SafeFolder("Game Part 2. ")));
    }

    [Fact]
    public void FindsTheDataRootAndPassesTheStorageSelfCheck()
    {
        // These are the three candidate roots, in the order they are passed to ResolveRoot.
        string legacy = Path.Combine(root, "app", "Data"), perUser = Path.Combine(root, "local", "Data"), remembered = Path.Combine(root, "moved");
        // When no candidate holds data, the empty string is returned.
        Assert.Equal("", StoragePaths.ResolveRoot(legacy, perUser, remembered, ""));
        Directory.CreateDirectory(Path.Combine(perUser, "library", "x")); File.WriteAllText(Path.Combine(perUser, "library", "x", "clip.json"), "{}");
        // A clip.json under library counts as data, so the per-user folder is chosen.
        Assert.Equal(perUser, StoragePaths.ResolveRoot(legacy, perUser, remembered, ""));
        // A folder without session, account or clip is no data; the legacy folder wins over the per-user one.
        Directory.CreateDirectory(Path.Combine(legacy, "users")); File.WriteAllText(Path.Combine(legacy, "lanraro.log"), "");
        Assert.Equal(perUser, StoragePaths.ResolveRoot(legacy, perUser, remembered, ""));
        File.WriteAllText(Path.Combine(legacy, "session.bin"), "");
        // session.bin marks the legacy folder as holding data, and it then wins over the per-user
        // one.
        Assert.Equal(legacy, StoragePaths.ResolveRoot(legacy, perUser, remembered, ""));
        Directory.CreateDirectory(Path.Combine(remembered, "users", "me")); File.WriteAllText(Path.Combine(remembered, "users", "me", "account.json"), "{}");
        // An account.json under users makes the remembered folder win over both.
        Assert.Equal(remembered, StoragePaths.ResolveRoot(legacy, perUser, remembered, ""));
        // ClipFolder keeps a given clip folder but falls back to the per-user root when the
        // setting is blank or whitespace.
        Assert.Equal((clips, perUser), (StoragePaths.ClipFolder(clips, perUser), StoragePaths.ClipFolder(" ", perUser)));

        string data = Store.Root;
        // Storage35Verification.Run works in its own folder and leaves Store.Root as it found it.
        Storage35Verification.Run(Path.Combine(root, "verify"));
        Assert.Equal(data, Store.Root);
    }
}
