/*
 * Automated window checks that drive the main window through library, settings, player and storage
 * scenarios. Each check throws an Exception when a condition fails and otherwise returns an
 * anonymous object summarising what it saw. Most checks need the shared published clip to be set
 * first. The rename check replaces it with the copy reloaded from disk, so checks run after it see
 * the renamed files. Capture saves screenshots of the window under root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using XamlAnimatedGif;

namespace Lanraro;

public partial class MainWindow {
    private sealed partial class FixtureRun {
        /// <summary>
        /// published is the clip shared across checks; publicRoot is the library folder given to
        /// recovery and listing, and root is where screenshots go.
        /// </summary>
        public MainWindow window = null!; public Clip? published; public string publicRoot = null!, root = null!;
        void Capture(string name) => window.Shot(root, name);
        internal async Task<object> VerifySharpDesktopArtworkAsync() {
            window.ShowClips();
            window.Body.Children.Clear();
            var cells = new WrapPanel();
            window.Body.Children.Add(cells);
            var icon = GameArtwork.Source("Desktop");
            // A tolerance of 0.01 lets a square drawing pass despite floating-point rounding in
            // its bounds.
            if (Math.Abs(icon.Width - icon.Height) > 0.01) throw new Exception("Desktop drawing bounds aren't square.");
            foreach (var size in new[] { 16, 24, 36, 64, 96, 128 }) {
                var cell = GameArtwork.Badge("Desktop", size);
                // Single also throws when the badge holds no image or more than one, so each badge
                // must contain exactly one image that scales uniformly.
                if (Descendants<System.Windows.Controls.Image>(cell).Single().Stretch != Stretch.Uniform)
                    throw new Exception("Desktop artwork crops to fill.");
                cells.Children.Add(cell);
            }
            // The short delay gives the new cells time to lay out before the screenshot.
            await Task.Delay(100);
            Capture("desktop-icon-six-sizes");
            return new { sizes = new[] { 16, 24, 36, 64, 96, 128 }, square = true, six = true };
        }

        internal async Task<object> VerifyPublicationRenameAsync() {
            // Yielding keeps the method asynchronous even though everything after it runs
            // synchronously.
            await Task.Yield();
            if (published == null) throw new Exception("Storage fixture unavailable.");
            // The old paths are copied before Rename so the check can confirm afterwards that none
            // of them still exists.
            var oldNames = published.PublicFiles.ToArray();
            ClipLibrary.Rename(published, "Rocket highlights");
            if (published.PublicFiles.Any(p => !File.Exists(p) || !Path.GetFileName(p).StartsWith("Rocket highlights")) || oldNames.Any(File.Exists))
                throw new Exception("Rename files mismatch.");
            // Builds a rename journal by hand: each current file becomes Temp and gets a Final in
            // the same directory, so index 0 maps to "Recovered highlight - Monitor 0.mp4".
            var operation = new ClipLibrary.RenameOperation {
                Name = "Recovered highlight"
            };
            for (var i = 0; i < published.PublicFiles.Count; i++)
                operation.Files.Add(new() {
                    Temp = published.PublicFiles[i],
                    Final = Path.Combine(Path.GetDirectoryName(published.PublicFiles[i])!, "Recovered highlight - Monitor " + i + ".mp4")
                });
            // The journal is written first and then only the first file is moved, which leaves a
            // rename that is half done on disk for recovery to finish.
            Store.Write(Path.Combine(published.Folder, "rename.json"), operation);
            File.Move(operation.Files[0].Temp, operation.Files[0].Final);
            // Exactly one recovered publication is required; zero or several fail the check.
            if (ClipLibrary.RecoverPublications() != 1) throw new Exception("Partial rename didn't recover.");
            // The clip is reloaded from clip.json so the check tests the saved metadata rather
            // than the object in memory.
            var recovered = Store.Read<Clip>(Path.Combine(published.Folder, "clip.json"), null);
            // Recovery must adopt the journal's name, leave every public file present and delete
            // rename.json.
            if (recovered.Name != operation.Name || recovered.PublicFiles.Any(p => !File.Exists(p)) || File.Exists(Path.Combine(recovered.Folder, "rename.json")))
                throw new Exception("Recovered rename metadata mismatch.");
            published = recovered;
            // preservedAudio is reported but not enforced; it is true only when every audio
            // track's file is still in the clip folder.
            return new { ok = true, rotation = true, preservedAudio = recovered.Audio.All(t => File.Exists(Path.Combine(recovered.Folder, t.File))) };
        }

        internal async Task<object> VerifyPendingRecoveryAsync() {
            if (published == null) throw new Exception("Storage fixture unavailable.");
            // A staging folder with the ".saving-" prefix and a copy of a real published video
            // acts as a save that was interrupted but can still be restored.
            var pending = new Clip {
                Folder = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N")),
                Name = "Pending recovery",
                Duration = 3,
                Videos = [new("Monitor 1", "monitor.mp4", 0)]
            };
            Directory.CreateDirectory(pending.Folder);
            File.Copy(published.PublicFiles[0], Path.Combine(pending.Folder, "monitor.mp4"));
            ClipLibrary.Write(pending);
            // A second staging folder points at missing.mp4, which is never created, so it has no
            // source to restore.
            var incomplete = Path.Combine(ClipLibrary.StagingRoot, ".saving-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(incomplete);
            ClipLibrary.Write(new() {
                Folder = incomplete,
                Duration = 3,
                Videos = [new("Monitor 1", "missing.mp4", 0)]
            });
            // The check passes only if exactly one clip is restored, the incomplete folder keeps
            // its clip.json, and a second run restores nothing.
            var recovered = await Recovery.RestorePending(publicRoot);
            var clips = ClipLibrary.List(publicRoot);
            var recoveredClip = clips.SingleOrDefault(c => c.Id == pending.Id);
            if (recovered != 1 || recoveredClip == null ||
                recoveredClip.PublicFiles.Any(p => !File.Exists(p)) ||
                !File.Exists(Path.Combine(incomplete, "clip.json")) ||
                await Recovery.RestorePending(publicRoot) != 0)
                throw new Exception("Pending recovery duplicated or lost incomplete source.");
            return new { recovered, twice = true, missingSource = true };
        }

        internal async Task<object> VerifyStorageIntegrationAsync() {
            if (published == null) throw new Exception("Storage fixture unavailable.");
            window.OpenClip(published);
            await window.player!.VerifyRevision12Transport();
            // Records each frame file's last write time after the first open so that a rewrite on
            // reopen can be detected.
            var timelineFolder = Path.Combine(published.Folder, "timeline");
            var timelineStamps = Directory.EnumerateFiles(timelineFolder, "frame-*.jpg")
                .ToDictionary(f => Path.GetFileName(f), f => File.GetLastWriteTimeUtc(f));
            window.ShowClips();
            window.OpenClip(published);
            await window.player!.VerifyRevision12Transport();
            // Exactly 16 frames must exist, and after the reopen every frame must keep its name
            // and timestamp; an added or rewritten frame fails the check.
            if (timelineStamps.Count != 16 ||
                Directory.EnumerateFiles(timelineFolder, "frame-*.jpg").Any(f =>
                    !timelineStamps.TryGetValue(Path.GetFileName(f), out var time) ||
                    time != File.GetLastWriteTimeUtc(f)))
                throw new Exception("Timeline frames were regenerated on reopen.");
            return new { frameCount = 16, reused = 0 };
        }

        internal async Task<object> VerifyLibraryFiltersDesignAsync() {
            if (published == null) throw new Exception("Storage fixture unavailable.");
            // The library is pointed at publicRoot and the clip is saved as a favorite so that the
            // filtered view has something to show.
            window.preferences.ClipFolder = publicRoot;
            published.Favorite = true;
            ClipLibrary.Write(published);
            window.Width = 1180;
            window.Height = 800;
            window.ShowClips();
            await Task.Delay(250);
            // The game filter must offer "Desktop" as a choice.
            if (!Descendants<ComboBox>(window.Body).Any(c => c.Items.Contains("Desktop"))) throw new Exception("Game filter missing.");
            if (!Descendants<Button>(window.Body).Any(b => b.ToolTip?.ToString() == "Favorite")) throw new Exception("Favorite control missing.");
            Capture("library");
            // With only favorites shown, the favorited clip must still appear, which is detected
            // by its "Desktop" text.
            window.favoritesOnly = true;
            window.ShowClips();
            await Task.Delay(100);
            if (!Descendants<TextBlock>(window.Body).Any(t => t.Text == "Desktop")) throw new Exception("Favorite filter lost selected clip.");
            // The filter is reset so that later views list every clip.
            window.favoritesOnly = false;
            return new { games = true, favorites = true, filteredVisible = true };
        }

        internal async Task<object> VerifyProfessionalSettingsAsync() {
            window.Width = 1180;
            window.ShowSettings();
            // Raising ClickEvent simulates pressing the Interface tab; First throws if that tab is
            // missing.
            Descendants<Button>(window.Body).First(b => b.ToolTip?.ToString() == "Interface").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Task.Delay(100);
            // The Upload font button must be visible and the account area must hold exactly one
            // child.
            if (!Descendants<Button>(window.Body).Any(b => b.IsVisible && b.ToolTip?.ToString() == "Upload font") || window.AccountControl.Children.Count != 1)
                throw new Exception("Interface/account controls missing.");
            window.SetSidebarOpen(true);
            await Task.Delay(300);
            // After the sidebar opens and its 300 ms settle, the content margin must be at least
            // 129 so that the menu does not cover the page.
            if (window.ContentScroll.Margin.Left < 129) throw new Exception("Menu still covers page content.");
            Capture("interface-sidebar");
            window.SetSidebarOpen(false);
            return new { interfaceTab = true, uploadFont = true, account = true, sidebar = true };
        }

        internal async Task<object> VerifyStabilizedPlayerDesignAsync() {
            if (published == null) throw new Exception("Storage fixture unavailable.");
            window.ShowClips();
            window.OpenClip(published);
            await Task.Delay(300);
            var player = window.player ?? throw new Exception("Player missing.");
            // Collects the labels of the ticked audio tracks; the default must be exactly two
            // tracks, without "Extra microphone".
            var checkedAudio = Descendants<CheckBox>(player.View)
                .Where(c => c.IsChecked == true)
                .Select(c => c.Content?.ToString()!)
                .ToArray();
            if (checkedAudio.Length != 2 || checkedAudio.Contains("Extra microphone"))
                throw new Exception("Default player audio is wrong.");
            var playback = await player.VerifyPlayback();
            var transport = await player.VerifyRevision12Transport();
            Capture("player");
            return new { audio = checkedAudio, playback, transport };
        }
    }
}
