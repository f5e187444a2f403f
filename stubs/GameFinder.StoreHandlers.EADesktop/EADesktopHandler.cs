// Plain stand-in for the GameFinder.StoreHandlers.EADesktop package, which no package registry serves. It keeps only
// what Lanraro's InstalledGames calls. The EA app keeps its list of installed games in a file encrypted with a key
// derived from this machine's hardware, and no served package reads it, so this handler finds no game and says why;
// EA titles still come from the uninstall entries that InstalledGames reads itself.
using GameFinder.Common;
using NexusMods.Paths;
using OneOf;

namespace GameFinder.StoreHandlers.EADesktop.Crypto.Windows
{
    /// <summary>The machine's hardware details that the EA app's key is made from; unused by this stand-in.</summary>
    public sealed class HardwareInfoProvider;
}

namespace GameFinder.StoreHandlers.EADesktop
{
    public sealed class EADesktopGame;

    public sealed class EADesktopHandler
    {
        public EADesktopHandler(IFileSystem fileSystem, Crypto.Windows.HardwareInfoProvider hardwareInfo) { }
        public IEnumerable<OneOf<EADesktopGame, ErrorMessage>> FindAllGames()
        {
            yield return new ErrorMessage("The EA app's install list is encrypted per machine and this build cannot read it.");
        }
    }
}
