/*
 * Keeps clips as folders holding a clip.json, lists them from a public root and the archive, and
 * publishes, renames, deletes and recovers them. Publish exports each video to a hidden temporary
 * MP4 in a category folder and builds a staged copy of the metadata in an ".import-<id>" folder
 * with a publish.json journal. It then moves the exports to their final names and moves the stage
 * into the archive. Rename writes a rename.json journal before moving files, and
 * RecoverPublications replays both kinds of journal. Every mutating method bumps the shared
 * Version70 counter.
 */
using System.IO;
namespace Lanraro;
/// <summary>Reads and maintains saved clips and their metadata.</summary>
public static class ClipLibrary
{
  /// <summary>
  /// Incremented with Interlocked by Write, Publish, Rename, RecoverPublications and Delete, so a
  /// changed value means the library may have changed since it was last read.
  /// </summary>
  public static int Version70;
  /// <summary>
  /// A single-slot gate, so only one Publish runs at a time in this process and two publishes
  /// cannot pick the same free final name or archive folder.
  /// </summary>
  static readonly SemaphoreSlim publishing = new(1, 1);
  public static string ArchiveRoot => Path.Combine(Store.Root, "library");
  public static string StagingRoot => Path.Combine(Store.Root, "library-staging");
  /// <summary>
  /// The root gets exactly one trailing separator, so "C:\lib" does not contain "C:\library\x", and
  /// the root itself does not count as within. Comparison is case-insensitive on full paths.
  /// </summary>
  public static bool Within(string path, string root)
  { var p = Path.GetFullPath(path); var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; return p.StartsWith(r, StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Tracks are split into two groups by the "PC Audio" prefix. Within the track's own group, if
  /// any track is flagged DefaultMix, the flag decides. Otherwise only the group's first track,
  /// matched by reference, is default. For example, with [PC Audio 1, PC Audio 2] and no flags,
  /// only PC Audio 1 is default.
  /// </summary>
  public static bool DefaultAudio(Clip clip, Track track)
  {
    bool game = track.Name.StartsWith("PC Audio", StringComparison.OrdinalIgnoreCase);
    var group = clip.Audio.Where(a => a.Name.StartsWith("PC Audio", StringComparison.OrdinalIgnoreCase) == game).ToArray();
    return group.Any(a => a.DefaultMix) ? track.DefaultMix : ReferenceEquals(track, group.FirstOrDefault());
  }
  /// <summary>
  /// The archive root is scanned after the public root, so an archived clip replaces a public copy
  /// with the same id in the dictionary.
  /// </summary>
  public static List<Clip> List(string publicRoot)
  {
    var found = new Dictionary<string, Clip>(StringComparer.OrdinalIgnoreCase);
    foreach (string root in new[] { publicRoot, ArchiveRoot })
      if (Directory.Exists(root))
        foreach (string file in Directory.EnumerateFiles(root, "clip.json", SearchOption.AllDirectories))
        {
          // Skips anything under a dot-prefixed folder or file name, which hides ".import-" stages
          // and other hidden working folders.
          if (Path.GetRelativePath(root, file).Split(Path.DirectorySeparatorChar).Any(p => p.StartsWith('.'))) continue;
          var clip = Store.Read<Clip>(file);
          if (clip == null || !Guid.TryParseExact(clip.Id, "N", out _)) continue;
          clip.Folder = Path.GetDirectoryName(file)!;
          // Drops a clip if any of its video files is missing from its folder.
          if (clip.Videos.Any(v => !File.Exists(Path.Combine(clip.Folder, v.File)))) continue;
          found[clip.Id] = clip;
        }
    // Sorts newest first, then clips without a parent before derived ones, then longer first, then
    // by id so ties have a fixed order.
    return found.Values.Concat(ScreenshotLibrary.List(publicRoot)).OrderByDescending(c => c.Created).ThenBy(c => c.ParentClipId.Length > 0 ? 1 : 0).ThenByDescending(c => c.Duration).ThenBy(c => c.Id, StringComparer.Ordinal).ToList();
  }
  /// <summary>
  /// A name that starts with Kind plus " 20", or that equals Kind plus Category, is shown as Kind
  /// plus Category. Any other name is shown unchanged.
  /// </summary>
  public static string DisplayName(Clip clip) => clip.Name.StartsWith(clip.Kind + " 20", StringComparison.Ordinal) || clip.Name==clip.Kind+" "+clip.Category ? clip.Kind+" "+clip.Category : clip.Name;
  public static void Write(Clip clip) { Interlocked.Increment(ref Version70); Store.Write(Path.Combine(clip.Folder, "clip.json"), clip); }
  /// <summary>
  /// Uses binary units and switches to GB from 1000 MB. For example, 1610612736 bytes is 1536 MB,
  /// shown as "1.5 GB".
  /// </summary>
  public static string SizeText70(long bytes) { double mb=bytes/1048576.0; return mb>=1000 ? $"{bytes/1073741824.0:0.0} GB" : $"{mb:0.0} MB"; }
  public static async Task Publish(Clip clip, string publicRoot)
  {
    Interlocked.Increment(ref Version70);
    await publishing.WaitAsync();
    var pending = new List<(string Temp, string Final)>();
    var ownedPublic = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // These snapshots let the catch block put the clip object back exactly as it was when the
    // publish fails before commit.
    var original = clip.Videos.ToArray();
    string oldFolder = clip.Folder, oldRoot = clip.PublicRoot;
    var oldPublic = clip.PublicFiles;
    // The flags tell the rollback what now exists. committed is set only after every export has
    // its final name and the stage is in the archive.
    bool committed = false, archiveCreated = false, stageCreated = false;
    string archive = "", archiveStage = "";
    string? encodedMix = null;
    try
    {
      if (!Guid.TryParseExact(clip.Id, "N", out _)) throw new IOException("Invalid clip identity.");
      publicRoot = Path.GetFullPath(publicRoot);
      archive = Path.Combine(ArchiveRoot, clip.Id);
      // Checked early to fail fast, and checked again after the slow exports.
      if (Directory.Exists(archive)) throw new IOException("A clip with this identity already exists.");
      string category = Path.Combine(publicRoot, DesktopContext.SafeFolder(clip.Category));
      Directory.CreateDirectory(category); Directory.CreateDirectory(ArchiveRoot);
      var updated = new List<Track>();
      int index = 0;
      // With separate tracks, every audio track is paired with 1.0. Otherwise only default tracks
      // are used, each paired with .85.
      var selected = clip.Audio.Where(a => clip.SeparateAudioTracks || ClipLibrary.DefaultAudio(clip, a)).Select(a => (a, clip.SeparateAudioTracks ? 1.0 : .85)).ToList();
      // A premix is encoded only for a combined mix with more than one video. It gets a hidden
      // random name in the old folder and is deleted in finally.
      if (!clip.SeparateAudioTracks && original.Length > 1 && selected.Count > 0)
        await Media.EncodeMix(clip, selected, encodedMix = Path.Combine(oldFolder, ".publish-mix-" + Guid.NewGuid().ToString("N") + ".m4a"));
      var tasks = new List<Task>();
      foreach (var track in original)
      {
        string source = Path.Combine(oldFolder, track.File);
        string name = DesktopContext.SafeFolder($"{clip.Kind} {clip.Category} {clip.Created:yyyy-MM-dd HH-mm-ss} - {track.Name}");
        string final = Path.Combine(category, name + ".mp4"); int n = 1;
        while (File.Exists(final) || pending.Any(p => p.Final.Equals(final, StringComparison.OrdinalIgnoreCase))) final = Path.Combine(category, name + $" ({n++}).mp4");
        // The ".lanraro-<id>-" prefix is what RecoverPublications requires of temporary paths.
        string temp = Path.Combine(category, ".lanraro-" + clip.Id + "-" + (index++) + ".partial.mp4");
        pending.Add((temp, final));
        // The tracks point at their final paths now, but the clip only receives them after commit.
        updated.Add(track with { File = final });
        // The exports run concurrently, and Task.WhenAll rethrows if any of them fails.
        tasks.Add(((Func<Task>)(async () =>
        {
          double sourceDuration = await Media.Duration(source);
          await Media.Export(clip, clip.Videos.IndexOf(track), selected, temp, encodedMix, clip.SeparateAudioTracks, clip.SeparateAudioTracks, sourceDuration);
          // The output must reach the shorter of the remaining clip length and the source length,
          // less 0.2 s. For example, Duration 30, Start 5 and a 40 s source need at least 24.8 s.
          if (await Media.Duration(temp) < Math.Min(clip.Duration - track.Start, sourceDuration) - .2) throw new IOException("The published MP4 is shorter than its source.");
        }))());
      }
      await Task.WhenAll(tasks);
      archive = Path.Combine(ArchiveRoot, clip.Id);
      if (!oldFolder.Equals(archive, StringComparison.OrdinalIgnoreCase) && Directory.Exists(archive))
        throw new IOException("A clip with this identity already exists.");
      // When the clip is not yet archived, its other files (not the exported videos or the mix)
      // are copied into the stage.
      if (!oldFolder.Equals(archive, StringComparison.OrdinalIgnoreCase))
      {
        archiveStage = Path.Combine(ArchiveRoot, ".import-" + clip.Id);
        if (Directory.Exists(archiveStage)) throw new IOException("This clip already has a pending import.");
        Directory.CreateDirectory(archiveStage); stageCreated = true;
        var consumed = original.Select(t => Path.GetFullPath(Path.Combine(oldFolder, t.File))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.EnumerateFiles(oldFolder))
          if (!consumed.Contains(Path.GetFullPath(path)) && path != encodedMix)
          {
            File.Copy(path, Path.Combine(archiveStage, Path.GetFileName(path)), false);
          }
      }
      // A JSON round trip gives a separate copy, so the staged edits do not touch the live clip
      // before commit.
      var stagedClip = System.Text.Json.JsonSerializer.Deserialize<Clip>(
        System.Text.Json.JsonSerializer.Serialize(clip, Store.Json), Store.Json)!;
      stagedClip.Folder = archive;
      stagedClip.PublicRoot = publicRoot;
      stagedClip.PublicFiles = pending.Select(p => p.Final).ToList();
      stagedClip.Videos = updated;
      Store.Write(Path.Combine(archiveStage, "clip.json"), stagedClip);
      // This journal pairs each temporary export with its final path so RecoverPublications can
      // finish the moves after a crash.
      Store.Write(Path.Combine(archiveStage, "publish.json"), pending.Select(
        p => new PublicationFile { Temp = p.Temp, Final = p.Final }).ToList());
      foreach (var publication in pending)
      {
        File.Move(publication.Temp, publication.Final, false);
        // ownedPublic records only the files this call moved, so the rollback never deletes a file
        // that was already there.
        ownedPublic.Add(publication.Final);
      }
      // Once the stage becomes the archive, the rollback must delete the archive folder instead of
      // the stage.
      if (archiveStage.Length > 0) { Directory.Move(archiveStage, archive); archiveCreated = true; stageCreated = false; }
      committed = true;
      clip.Folder = archive; clip.PublicRoot = publicRoot;
      clip.PublicFiles = stagedClip.PublicFiles; clip.Videos = updated;
      // A failed delete is only logged. The recovery scan reads only ".import-*" folders, so a
      // leftover journal here is not replayed.
      try { File.Delete(Path.Combine(archive, "publish.json")); } catch (Exception x) { Store.Log(x.Message); }
      // The old folder is removed only if it is a ".saving-" folder under StagingRoot or an
      // id-named folder under the public root.
      if (!oldFolder.Equals(archive, StringComparison.OrdinalIgnoreCase) && (Within(oldFolder, StagingRoot) && Path.GetFileName(oldFolder).StartsWith(".saving-") || Within(oldFolder,publicRoot) && Path.GetFileName(oldFolder)==clip.Id)) try { Directory.Delete(oldFolder, true); } catch (Exception x) { Store.Log("Original staging cleanup: " + x.Message); }
    }
    catch
    {
      // Cleanup errors are swallowed so that the original exception is the one rethrown.
      if (!committed)
      {
        clip.Folder = oldFolder; clip.PublicRoot = oldRoot;
        clip.PublicFiles = oldPublic; clip.Videos = original.ToList();
        foreach (var p in pending)
        {
          try { if (File.Exists(p.Temp)) File.Delete(p.Temp); if (ownedPublic.Contains(p.Final) && File.Exists(p.Final)) File.Delete(p.Final); } catch { }
        }
        try {
          if (stageCreated && Directory.Exists(archiveStage)) Directory.Delete(archiveStage, true);
          if (archiveCreated && Directory.Exists(archive)) Directory.Delete(archive, true);
        } catch { }
      }
      throw;
    }
    finally { if (encodedMix != null && File.Exists(encodedMix)) { try { File.Delete(encodedMix); } catch (Exception x) { Store.Log("Temporary mix cleanup: "+x.Message); } } publishing.Release(); }
  }
  public static void Rename(Clip clip, string name)
  {
    Interlocked.Increment(ref Version70);
    // With no published files, only the metadata changes.
    if (clip.PublicFiles.Count == 0) { clip.Name = name; Write(clip); return; }
    if (!Within(clip.Folder, ArchiveRoot) || !Guid.TryParseExact(clip.Id, "N", out _)) throw new IOException("Invalid clip location.");
    var operation = new RenameOperation { Name = name };
    foreach (var t in clip.Videos)
    {
      string old = Path.GetFullPath(t.File);
      // Each video must be one of the clip's published files inside its public root.
      if (!clip.PublicFiles.Contains(old) || !Within(old, clip.PublicRoot)) throw new IOException("Invalid clip file.");
      string leaf = DesktopContext.SafeFolder($"{name} {clip.Created:yyyy-MM-dd HH-mm-ss} - {t.Name}");
      string final = Path.Combine(Path.GetDirectoryName(old)!, leaf + ".mp4"); int n = 1;
      // A file whose name is unchanged keeps its path. Otherwise the same numbered-suffix search
      // as in Publish runs.
      while (!final.Equals(old, StringComparison.OrdinalIgnoreCase) && (File.Exists(final) || operation.Files.Any(p => p.Final.Equals(final, StringComparison.OrdinalIgnoreCase))))
        final = Path.Combine(Path.GetDirectoryName(old)!, leaf + $" ({n++}).mp4");
      operation.Files.Add(new PublicationFile { Temp = old, Final = final });
    }
    string journal = Path.Combine(clip.Folder, "rename.json");
    // The journal is written before any move, so an interrupted rename can be finished by
    // RecoverPublications.
    Store.Write(journal, operation);
    CompleteRename(clip, operation);
    File.Delete(journal);
  }
  /// <summary>
  /// Validates the journal, then makes each move. It can be run again: a missing source with an
  /// existing destination counts as already moved.
  /// </summary>
  static void CompleteRename(Clip clip, RenameOperation operation)
  {
    if (operation.Files.Count != clip.PublicFiles.Count || operation.Files.Any(
      p => !clip.PublicFiles.Contains(p.Temp) || !Within(p.Temp,clip.PublicRoot) || !Within(p.Final,clip.PublicRoot) || Path.GetExtension(p.Final)!=".mp4"))
      throw new IOException("Invalid rename journal.");
    foreach (var p in operation.Files)
    {
      if (p.Temp.Equals(p.Final, StringComparison.OrdinalIgnoreCase)) continue;
      if (File.Exists(p.Temp))
      {
        if (File.Exists(p.Final)) throw new IOException("A destination file already exists.");
        File.Move(p.Temp, p.Final, false);
      }
      else if (!File.Exists(p.Final))
        throw new IOException("A clip file is missing.");
    }
    var map = operation.Files.ToDictionary(p => p.Temp, p => p.Final, StringComparer.OrdinalIgnoreCase);
    // Every video path must be a journal source, or the dictionary lookup throws.
    clip.Videos = clip.Videos.Select(v => v with { File=map[v.File] }).ToList();
    clip.PublicFiles = operation.Files.Select(p => p.Final).ToList();
    clip.Name = operation.Name; Write(clip);
  }
  public static int RecoverPublications()
  {
    Interlocked.Increment(ref Version70);
    int recovered = 0;
    if (!Directory.Exists(ArchiveRoot)) return 0;
    // Only folders named as an "N"-format Guid are treated as archived clips.
    foreach (string folder in Directory.EnumerateDirectories(ArchiveRoot).Where(p => Guid.TryParseExact(Path.GetFileName(p), "N", out _)))
    {
      string journal = Path.Combine(folder, "rename.json");
      if (File.Exists(journal)) try
      {
        var clip = Store.Read<Clip>(Path.Combine(folder, "clip.json"));
        var operation = Store.Read<RenameOperation>(journal);
        if (clip == null || operation == null) continue;
        // If clip.json already has the new name and the final paths in order, the rename finished
        // before the crash, and only the journal remains to delete.
        clip.Folder=folder; if (clip.Name==operation.Name && clip.PublicFiles.SequenceEqual(operation.Files.Select(f=>f.Final))) { File.Delete(journal); continue; }
        CompleteRename(clip, operation); File.Delete(journal); recovered++;
      }
      catch (Exception x) { Store.Log("Rename recovery: " + x); }
    }
    // The listing is copied first because Directory.Move changes the folders being enumerated.
    foreach (string stage in Directory.EnumerateDirectories(ArchiveRoot, ".import-*").ToArray())
      try
      {
        var clip = Store.Read<Clip>(Path.Combine(stage, "clip.json"));
        var files = Store.Read<List<PublicationFile>>(Path.Combine(stage, "publish.json"), new List<PublicationFile>());
        // The stage name, the id and the journal must agree, with one journal entry per published
        // file.
        if (clip == null || !Guid.TryParseExact(clip.Id, "N", out _) || Path.GetFileName(stage) != ".import-" + clip.Id || files.Count == 0 || files.Count != clip.PublicFiles.Count) continue;
        string folder = Path.Combine(ArchiveRoot, clip.Id);
        // An existing archive folder for the id means this stage is left alone.
        if (Directory.Exists(folder)) continue;
        if (files.Any(f => !Within(f.Final, clip.PublicRoot) || !Within(f.Temp, clip.PublicRoot) ||
          Path.GetExtension(f.Final) != ".mp4" || !Path.GetFileName(f.Temp).StartsWith(".lanraro-" + clip.Id + "-", StringComparison.Ordinal) ||
          !clip.PublicFiles.Contains(f.Final) || (!File.Exists(f.Final) && !File.Exists(f.Temp)))) continue;
        if (clip.Videos.Any(v => !clip.PublicFiles.Contains(v.File)) ||
          clip.Audio.Any(a => !Within(Path.Combine(stage,a.File),stage))) continue;
        // Finishes only the moves that had not happened yet.
        foreach (var f in files) if (!File.Exists(f.Final)) File.Move(f.Temp, f.Final, false);
        // The stage is promoted only if every audio file it names is present.
        if (clip.Audio.Any(t => !File.Exists(Path.Combine(stage, t.File)))) continue;
        Directory.Move(stage, folder);
        File.Delete(Path.Combine(folder,"publish.json"));
        recovered++;
      }
      catch (Exception x) { Store.Log("Publication recovery: " + x); }
    return recovered;
  }
  public static void Delete(Clip clip, string publicRoot)
  {
    Interlocked.Increment(ref Version70);
    if (!Guid.TryParseExact(clip.Id, "N", out _)) throw new IOException("Invalid clip identity.");
    if (clip.Kind == "Screenshot")
    {
      // Every screenshot must be a PNG under the public Screenshots folder, and all are checked
      // before any is deleted.
      if (clip.Videos.Count == 0 || clip.Videos.Any(v => !Within(v.File, Path.Combine(publicRoot,"Screenshots")) || Path.GetExtension(v.File)!=".png")) throw new IOException("Invalid screenshot path.");
      foreach (var video in clip.Videos) File.Delete(video.File);
      string metadata = Path.Combine(Path.GetDirectoryName(clip.Videos[0].File)!, "screenshot.json");
      // The sidecar metadata is deleted only when it belongs to this same id.
      if (Store.Read<Clip>(metadata)?.Id==clip.Id) File.Delete(metadata);
      if (Within(clip.Folder,Path.Combine(Store.Root,"screenshots")) && Directory.Exists(clip.Folder)) Directory.Delete(clip.Folder,true);
      return;
    }
    // A clip may be deleted only from an id-named folder directly in the archive or public
    // library.
    bool archived = Within(clip.Folder, ArchiveRoot) && Path.GetFileName(clip.Folder) == clip.Id;
    bool published = Within(clip.Folder, publicRoot) && Path.GetFileName(clip.Folder) == clip.Id;
    if (!archived && !published) throw new IOException("This clip is outside the library.");
    // Every published path is validated before any deletion, so a bad reference deletes nothing.
    if (clip.PublicFiles.Any(p => !Within(p, publicRoot) || Path.GetExtension(p)!=".mp4")) throw new IOException("This clip has an invalid file reference.");
    foreach (string file in clip.PublicFiles) if (File.Exists(file)) File.Delete(file);
    Directory.Delete(clip.Folder, true);
  }
  /// <summary>
  /// In a rename journal, Temp holds the file's current path rather than a temporary export.
  /// </summary>
  public sealed class PublicationFile { public string Temp{get;set;}="";public string Final{get;set;}="";}
  public sealed class RenameOperation { public string Name{get;set;}="";public List<PublicationFile> Files{get;set;}=new();}
}
