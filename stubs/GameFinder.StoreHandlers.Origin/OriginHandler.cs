// Stand-in for the GameFinder.StoreHandlers.Origin package, which no package registry serves. It keeps only what
// Lanraro's InstalledGames calls: OriginHandler(IFileSystem).FindAllGames(), and it does the real work: Origin leaves
// a manifest (*.mfst) per game under ProgramData\Origin\LocalContent\<game>, a URL query holding the game's id and
// its install folder (dipinstallpath).
using System.Web;
using GameFinder.Common;
using NexusMods.Paths;
using OneOf;

namespace GameFinder.StoreHandlers.Origin;

/// <summary>A game installed with Origin; the name is its LocalContent folder's.</summary>
public sealed record OriginGame(string GameId, string Name, AbsolutePath InstallPath);

public sealed class OriginHandler(IFileSystem fileSystem)
{
    public IEnumerable<OneOf<OriginGame, ErrorMessage>> FindAllGames()
    {
        var folder = fileSystem.GetKnownPath(KnownPath.CommonApplicationDataDirectory) / "Origin" / "LocalContent";
        if (!fileSystem.DirectoryExists(folder)) { yield return new ErrorMessage($"The Origin content folder {folder} does not exist."); yield break; }
        foreach (var file in fileSystem.EnumerateFiles(folder, "*.mfst", recursive: true))
        {
            OneOf<OriginGame, ErrorMessage> result;
            try
            {
                using var reader = new StreamReader(fileSystem.ReadFile(file));
                var query = HttpUtility.ParseQueryString(reader.ReadToEnd().Trim());
                string id = query["id"] ?? "", install = query["dipinstallpath"] ?? "";
                // A manifest without an install folder belongs to a game that is not (or no longer) installed.
                result = install.Length > 0 ? new OriginGame(id, file.Parent.FileName, fileSystem.FromUnsanitizedFullPath(install))
                    : new ErrorMessage($"The Origin manifest {file} names no install folder.");
            }
            catch (Exception e) { result = new ErrorMessage(e, $"The Origin manifest {file} could not be read."); }
            yield return result;
        }
    }
}
