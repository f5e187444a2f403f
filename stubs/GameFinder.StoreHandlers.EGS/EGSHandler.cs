// Stand-in for the GameFinder.StoreHandlers.EGS package, which no package registry serves. It keeps only what
// Lanraro's InstalledGames calls: EGSHandler(IRegistry, IFileSystem).FindAllGames(), and it does the real work:
// the Epic Games launcher leaves one JSON install manifest (*.item) per game in its Manifests folder.
using System.Text.Json;
using GameFinder.Common;
using GameFinder.RegistryUtils;
using NexusMods.Paths;
using OneOf;

namespace GameFinder.StoreHandlers.EGS;

/// <summary>A game installed with the Epic Games launcher, named as its install manifest names the fields.</summary>
public sealed record EGSGame(string CatalogItemId, string DisplayName, AbsolutePath InstallLocation);

public sealed class EGSHandler(IRegistry registry, IFileSystem fileSystem)
{
    sealed class Manifest { public string CatalogItemId { get; set; } = ""; public string DisplayName { get; set; } = ""; public string InstallLocation { get; set; } = ""; }

    public IEnumerable<OneOf<EGSGame, ErrorMessage>> FindAllGames()
    {
        // The launcher's manifests stand under ProgramData.
        var folder = fileSystem.GetKnownPath(KnownPath.CommonApplicationDataDirectory) / "Epic" / "EpicGamesLauncher" / "Data" / "Manifests";
        if (!fileSystem.DirectoryExists(folder)) { yield return new ErrorMessage($"The Epic Games manifest folder {folder} does not exist."); yield break; }
        foreach (var file in fileSystem.EnumerateFiles(folder, "*.item", recursive: false))
        {
            OneOf<EGSGame, ErrorMessage> result;
            try
            {
                using var stream = fileSystem.ReadFile(file);
                var manifest = JsonSerializer.Deserialize<Manifest>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                result = manifest is { DisplayName.Length: > 0, InstallLocation.Length: > 0 }
                    ? new EGSGame(manifest.CatalogItemId, manifest.DisplayName, fileSystem.FromUnsanitizedFullPath(manifest.InstallLocation))
                    : new ErrorMessage($"The Epic Games manifest {file} names no game or install folder.");
            }
            catch (Exception e) { result = new ErrorMessage(e, $"The Epic Games manifest {file} could not be read."); }
            yield return result;
        }
    }
}
