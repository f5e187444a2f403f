using NAudio.CoreAudioApi;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Media.Animation;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Web.WebView2.Wpf;
using XamlAnimatedGif;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using GameFinder.Common;
using GameFinder.RegistryUtils;
using GameFinder.StoreHandlers.EADesktop;
using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.Xbox;
using NexusMods.Paths;
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Interop;
using System.Threading.Tasks;
using NAudio.Wave;
using System.ComponentModel;
using Lanraro;

namespace Lanraro;

public partial class MainWindow : Window
{
    internal async void BuildLibrary(int offset = 0)
    {
        if (account == null) return;
        if (!Clear("Clips", () => BuildLibrary(offset))) return;
        // The page's handlers that outlive this call live on its scope (LibraryPage).
        var scope = new LibraryPage { window = this, offset = offset };
        ClipsIdentity58.Child = BuildClipsIdentity();
        ClipsIdentity58.Visibility = Visibility.Visible;
        Body.Children.Add(Text("Clips", 36));
        var controls = new WrapPanel { Margin = new Thickness(0, 10, 0, 12) };
        bufferButton = Action(engine.Running ? "Replay ON" : "Enable replay",
            async (_, _) =>
            {
                if (engine.Running) await engine.Stop();
                else await StartBuffer();
                BuildLibrary(offset);
            });
        controls.Children.Add(bufferButton);
        controls.Children.Add(Action("Save replay", async (_, _) =>
        {
            // Saving requires either the replay buffer or a recording to be active.
            if (!engine.Running && !engine.Recording)
            {
                Notify("Enable replay or start recording before saving a clip.");
                return;
            }
            var toast = ShowToast("Saving clip...");
            try
            {
                await engine.Replay(preferences.ReplaySeconds);
                HideToast(toast, EventArgs.Empty);
                captureNotifications.Show(CaptureSignal.ReplaySaved, preferences.NotificationSounds, "Clip saved");
                BuildLibrary(offset);
            }
            catch (Exception error)
            {
                // Any FileNotFoundException from Save is reported as interrupted FFmpeg setup.
                var message = error is FileNotFoundException ? "FFmpeg setup was interrupted. Restart Lanraro to repair it." : error.Message;
                Notify("Could not save clip\n" + message);
            }
        }));
        recordButton = Action(engine.Recording ? "Stop recording" : "Record", async (_, _) =>
        {
            if (engine.Recording) Record();
            else
            {
                if (!await StartRecording()) return;
            }
            BuildLibrary(offset);
        });
        controls.Children.Add(recordButton);
        controls.Children.Add(Action("Refresh", (_, _) => BuildLibrary(offset)));
        Body.Children.Add(controls);
        captureLabel = Text("", 17, true);
        captureLabel.Visibility = Visibility.Collapsed;
        Body.Children.Add(captureLabel);
        var quickSettings = new WrapPanel();
        quickFps = Action("", scope.OnFrameRateClick);
        quickDisplays = Action("", scope.OnDisplaysClick);
        quickQuality = Action("", scope.OnResolutionClick);
        foreach (var quickButton in new[] { quickFps, quickDisplays, quickQuality })
        {
            quickButton.FontSize = 16;
            quickButton.Padding = new Thickness(10, 7, 10, 7);
            quickSettings.Children.Add(quickButton);
        }
        Body.Children.Add(quickSettings);
        UpdateStatus();
        // Capture the navigation version and clip folder before the await, so the result can be
        // checked and the index stays tied to the folder that was current when the build started.
        var libraryVersion = navigationVersion;
        var libraryRoot = ClipFolder;
        var loaded = LibraryFromCache70(libraryRoot, libraryVersion, offset)
            ?? await Task.Run(() => LoadLibrary70(libraryRoot));
        // Indexing runs off the UI thread. If the user left the page or another build started
        // meanwhile, this result is dropped so it cannot add controls to a newer page.
        if (page != "Clips" || navigationVersion != libraryVersion) return;
        List<Clip> all = loaded.Clips;
        // Drop selected ids that no longer exist in the library, such as clips deleted outside
        // this page.
        selectedClips.RemoveWhere(id => all.All(clip => clip.Id != id));

        var filters = new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
        string[] games = new[] { "All games" }
            .Concat(all.Select(c => c.Category).Distinct().OrderBy(x => x)).ToArray();
        // If the chosen game no longer has clips, fall back to all games so SelectedItem matches
        // an entry.
        if (!games.Contains(libraryCategory)) libraryCategory = "All games";
        var filter = new ComboBox { ItemsSource = games, SelectedItem = libraryCategory, Width = 240,
            FontSize = 18, Margin = new Thickness(0, 0, 8, 10), MinHeight = 46, ToolTip = "Filter by game" };
        // A new filter can shrink the list below the current offset, so start again from the first
        // page.
        filter.SelectionChanged += (_,_) => { libraryCategory = (string)filter.SelectedItem; BuildLibrary(0); };
        filters.Children.Add(filter);
        (scope.libraryRoot, scope.all, scope.filter, scope.filters) = (libraryRoot, all, filter, filters);
        // Like the game filter, a change starts again from the first page.
        scope.AddFilter(["All types", "Replay", "Recording", "Screenshot"], libraryKind, value => { libraryKind = value; BuildLibrary(0); });
        scope.AddFilter(["Any date", "Today", "Last 7 days", "Last 30 days"], libraryDate, value => { libraryDate = value; BuildLibrary(0); });
        scope.AddFilter(["Newest first", "Oldest first", "Longest first", "Name"], librarySort, value => { librarySort = value; BuildLibrary(0); });
        var favorites = Action(favoritesOnly ? "All clips" : "Favorites", (_, _) =>
        {
            favoritesOnly = !favoritesOnly;
            BuildLibrary();
        });
        filters.Children.Add(favorites);
        var selectionButton = Action(selectionMode ? "Done selecting" : "Select clips", (_, _) =>
        {
            selectionMode = !selectionMode;
            BuildLibrary(offset);
        });
        filters.Children.Add(selectionButton);
        Body.Children.Add(filters);
        var visible = FilterLibrary(all).ToList();
        CacheClipNavigation69(visible);
        var selectionBar = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 12) };
        Body.Children.Add(selectionBar);
        (scope.selectionBar, scope.visible) = (selectionBar, visible);
        scope.BuildSelectionBar();
        Body.Children.Add(Text($"{visible.Count} clips", 18, true));
        var cards = new WrapPanel();
        Body.Children.Add(cards);
        var faces = scope.faces = new List<Grid>();
        var materialized = 0;
        cards.Loaded += scope.OnCardsLoaded;
        cards.SizeChanged += scope.OnCardsSizeChanged;
        // Each page shows 24 cards. The pager below uses the same step, so the two must change
        // together. Example: offset 24 with 30 visible clips shows clips 25–30 and only a Previous
        // button.
        foreach (var clip in visible.Skip(offset).Take(24))
        {
            var selected = selectedClips.Contains(clip.Id);
            var panel = new StackPanel { Margin = new Thickness(0) };
            // A screenshot is its own thumbnail. Other kinds read thumbnail.jpg from the clip
            // folder.
            var thumb = clip.Kind == "Screenshot" ? clip.Videos[0].File : Path.Combine(clip.Folder, "thumbnail.jpg");
            if (File.Exists(thumb))
            {
                var image = ClipPoster(thumb);
                panel.Children.Add(image);
                if (clip.Kind != "Screenshot")
                {
                    AttachGalleryPreview(image, clip);
                    if (image is Grid posterGrid) LoadPreferredCover55(posterGrid, clip);
                }
            }
            else panel.Children.Add(new Border { Height = 160, Background = Theme.Yellow, Child = GameArtwork.Badge(clip.Category, 60) });
            var name = Text(ClipLibrary.DisplayName(clip), 19);
            name.TextWrapping = TextWrapping.Wrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(name);
            var details = new DockPanel { Margin = new Thickness(0, 4, 0, 6) };
            var detailGame = GameArtwork.Badge(clip.Category, 30);
            detailGame.Margin = new Thickness(0, 0, 10, 0);
            details.Children.Add(detailGame);
            details.Children.Add(Text($"{ClipPlayer.Format(clip.Duration)}  ·  {ClipLibrary.SizeText70(loaded.Sizes.GetValueOrDefault(clip.Id))}", 14, true));
            panel.Children.Add(details);
            panel.Children.Add(Text(clip.Created.ToString("MMM dd, yyyy  ·  HH:mm"), 14, true));
            var card = new Grid { Width = 320, Margin = new Thickness(0, 0, 18, 20) };
            var open = new Button { Content = panel, Padding = new Thickness(12), Margin = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderBrush = selected ? ProfileBrush("#F0B9D2", "#100C12") : Theme.Pink };
            // In selection mode a click toggles selection. Otherwise it opens the player, and
            // closing the player clears player and GalleryFocus and rebuilds at the same offset.
            open.Click += (_,_) => { if (selectionMode) ToggleClipSelection(clip, offset); else OpenClip(clip); };
            card.Children.Add(open);
            var actions = new Grid { Height = 48, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(18), Opacity = selectionMode || clip.Favorite || selected ? 1 : 0 };
            var select = new Button { Style = (Style)FindResource("ClipOverlayIcon"), Content = selected ? "✓" : "○", FontSize = 34,
                Foreground = selected ? ProfileBrush("#F9B9DC", "#100C12") : Brushes.White,
                Width = 48, Height = 48, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "Select clip", Margin = new Thickness(0) };
            select.Click += (_, _) => ToggleClipSelection(clip, offset);
            actions.Children.Add(select);
            var star = new Button { Style = (Style)FindResource("ClipOverlayIcon"), Foreground = clip.Favorite ? ProfileBrush("#FFD76C", "#100C12") : Brushes.White,
                Content = clip.Favorite ? "★" : "☆", Width = 48, Height = 48, FontSize = 34, Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right, ToolTip = "Favorite", Margin = new Thickness(0) };
            star.Click += (_,_) =>
            {
                // Toggling a favorite rebuilds from the first page. With the favorites filter on,
                // the clip may drop out of the list.
                clip.Favorite = !clip.Favorite; ClipLibrary.Write(clip);
                BuildLibrary(0);
            };
            actions.Children.Add(star);
            card.Children.Add(actions);
            var more = new Button { Style = (Style)FindResource("ClipOverlayIcon"), Content = "⋮",
                FontSize = 30, Width = 40, Height = 44,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 14, 16), ToolTip = "Clip options" };
            var menu = ClipOptionsMenu62(FontFamily);
            menu.Opened += (_,_) => PromoteFront(card);
            var folder = new MenuItem { Header = "Open file location", Tag = MenuCommand.OpenClipFolder };
            folder.Click += (_,_) => OpenWindowsPath(clip.Kind == "Screenshot" ? Path.GetDirectoryName(clip.Videos[0].File)! : clip.PublicFiles.Count > 0 ? Path.GetDirectoryName(clip.PublicFiles[0])! : clip.Folder);
            menu.Items.Add(folder);
            // Screenshots are a separate media type and are not included in the video playlist.
            if (!clip.Kind.Contains("Screenshot", StringComparison.OrdinalIgnoreCase))
            {
                var added = new MenuItem { Header = "Add to Favorite clips", Tag = MenuCommand.AddToFavoriteClips };
                added.Click += async (_,_) => await AddFavoriteFromLibrary53(clip);
                menu.Items.Add(added);
            }
            var delete = new MenuItem { Header = "Delete", Tag = MenuCommand.Delete };
            delete.Click += async (_,_) =>
            {
                var what = clip.Kind == "Screenshot" ? "screenshot" : "clip";
                if (!await Confirm($"Delete {what}?", $"This {what} will be deleted permanently."))
                {
                    // Wait for the dispatcher to reach idle so PromoteFront runs after the work
                    // queued by the closed dialog.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                    PromoteFront(card);
                    return;
                }
#if LEFT_OUT // the phone-gallery (Android) backup and undo of deletes belong to another program's model: nothing here makes Android backups
                var videoFile = clip.Videos[0].File;
                var videoFolder = Path.GetDirectoryName(videoFile)!;
                // Screenshots with a separate source video back up only that source. Other
                // screenshots back up every file under their folder except the archive root. Clips
                // back up their video file.
                var backups = BackupAndroidDeletion(clip.Kind == "Screenshot" && GameVideoFromScreenshot(videoFile) is { } source && source != videoFile
                    ? new[] { source }
                    : clip.Kind == "Screenshot"
                        ? Directory.EnumerateFiles(videoFolder, "*.*", SearchOption.AllDirectories)
                            .Where(path => !ClipLibrary.Within(path, ClipLibrary.ArchiveRoot)).ToArray()
                        : new[] { videoFile });
                // Only the first backup is stored on the Undo record. The undo callback below
                // restores every path in the captured backups list.
                var undo = new Lanraro.Undo { Path = videoFile,
                    Kind = clip.Kind.Contains("Screenshot", StringComparison.OrdinalIgnoreCase) ? "Screenshot" : "Clip",
                    DeletedClipBackup = backups.FirstOrDefault() };
                Store.Log($"delete requested kind={undo.Kind} path={videoFile} folder={videoFolder} androidBackups={backups.Count}");
                ShowUndoableUpdate($"{undo.Kind} deleted", async () =>
                {
                    await RestoreDeletedClipFile(videoFile);
                    foreach (var backup in backups)
                    {
                        // Each backup is restored only if it still matches the deleted file.
                        // Otherwise it is logged and left alone.
                        if (await InvokeAsync(() => PhoneGalleryMatches(videoFile, backup)))
                            Lanraro.AppWindows.RestoreAndroidScreenshotFile(undo.Kind, backup, videoFile,
                                err => Store.Log($"Android restore after undo: {err}"));
                        else Store.Log($"Android restore after undo skipped because saved deleted backup changed: {backup}");
                    }
                    await InvokeAsync(() => BuildLibrary());
                }, () => InvokeAsync(() => CleanupDeletedSupportFiles(clip), DispatcherPriority.Background));
                BuildLibrary(offset);
                await DeleteSupportFiles(clip);
                await DeleteClipMedia(videoFile, undo.Kind);
                // Remove the folder only when the video is actually gone, so a failed media delete
                // leaves its folder in place.
                if (!File.Exists(videoFile)) await DeleteIfEmpty(videoFolder);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                PromoteFront(card);
#else
                await Guard(() => { ClipLibrary.Delete(clip, ClipFolder); BuildLibrary(offset); return Task.CompletedTask; });
#endif
            };
            menu.Items.Add(delete);
            more.ContextMenu = menu;
            more.Click += (_, e) => { menu.PlacementTarget = more; PromoteFront(card);
                menu.IsOpen = true; e.Handled = true; };
            card.Children.Add(more);
            card.MouseEnter += (_,_) => { actions.Opacity = 1; };
            // This must stay in step with the initial Opacity condition above: the overlay stays
            // visible in selection mode, for favorites and for selected clips.
            card.MouseLeave += (_,_) => { if (!selectionMode && !clip.Favorite && !selectedClips.Contains(clip.Id)) actions.Opacity = 0; };
            cards.Children.Add(card);
            faces.Add(card);
            scope.BuildSelectionBar();
            // After the tenth card, yield 16 ms every fourth card (12, 16, 20, 24) so the UI can
            // render. Then check again whether a newer build has taken over before adding more
            // cards.
            if (++materialized >= 10 && materialized % 4 == 0)
            {
                await Task.Delay(16);
                // Returning here skips the empty state and pager, which is fine because this page
                // has already been replaced.
                if (page != "Clips" || navigationVersion != libraryVersion) return;
            }
        }
        if (visible.Count == 0)
        {
            var empty = new StackPanel { Children = { GameArtwork.Badge("Desktop", 72), Text(all.Count == 0 ? "No clips yet" : "No matching clips", 24) } };
            // ReplayKeys must hold at least one entry, or this index throws.
            if (all.Count == 0) empty.Children.Add(Text(preferences.ReplayKeys[0] + "  ·  Save replay", 17, true));
            Body.Children.Add(new Border { Background = Theme.Yellow, BorderBrush = Theme.Pink, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(30), Margin = new Thickness(0, 20, 0, 0), Child = empty });
        }
        var pager = new WrapPanel();
        if (offset > 0) pager.Children.Add(Action("Previous", (_, _) => BuildLibrary(offset - 24)));
        if (offset + 24 < visible.Count) pager.Children.Add(Action("Next", (_, _) => BuildLibrary(offset + 24)));
        Body.Children.Add(pager);
    }

    /// <summary>Hovering a clip's poster plays its preview over it; leaving stops it.</summary>
    void AttachGalleryPreview(FrameworkElement poster, Clip clip)
    {
        if (poster is not Grid card) return;
        poster.MouseEnter += (_, _) => _ = StartGalleryPreview(card, clip, false);
        poster.MouseLeave += (_, _) => StopGalleryPreview();
    }

    /// <summary>
    /// Plays hover.mp4 muted and looping over the card: the clip's first screen, made small once by
    /// ffmpeg beside clip.json, one encode at a time. Unless immediate, the pointer must rest 350 ms
    /// first. Any earlier preview is stopped, so one decoder runs at most.
    /// </summary>
    internal async Task StartGalleryPreview(Grid card, Clip clip, bool immediate)
    {
        StopGalleryPreview();
        var job = galleryPreviewJob = new CancellationTokenSource();
        try
        {
            if (!immediate) await Task.Delay(350, job.Token);
            var path = Path.Combine(clip.Folder, "hover.mp4");
            if (!File.Exists(path))
            {
                await galleryEncoder.WaitAsync(job.Token);
                try { if (!File.Exists(path)) { await Media.Run(["-y", "-v", "error", "-i", Path.Combine(clip.Folder, clip.Videos[0].File), "-t", "6", "-an", "-vf", "scale=-2:180", "-c:v", "libx264", "-preset", "veryfast", "-crf", "30", "-pix_fmt", "yuv420p", path + ".part.mp4"]); File.Move(path + ".part.mp4", path, true); } }
                finally { galleryEncoder.Release(); }
            }
            if (job.IsCancellationRequested) return;
            var media = new MediaElement { Source = new Uri(path), LoadedBehavior = MediaState.Manual, IsMuted = true, Volume = 0,
                Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
            media.MediaEnded += (_, _) => { media.Position = TimeSpan.Zero; media.Play(); };
            card.Children.Add(media);
            galleryPreview = media; galleryPreviewHost = card;
            media.Play();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Store.Log("Gallery preview: " + error.Message); }
    }

    internal void StopGalleryPreview()
    {
        galleryPreviewJob?.Cancel(); galleryPreviewJob = null;
        if (galleryPreview == null) return;
        galleryPreview.Close();
        galleryPreviewHost?.Children.Remove(galleryPreview);
        galleryPreview = null; galleryPreviewHost = null;
    }

    /// <summary>What a card menu item does (its Tag).</summary>
    enum MenuCommand { OpenClipFolder, AddToFavoriteClips, Delete }

    /// <summary>Shows the text in the window's toast until toastTimer hides it.</summary>
    Border ShowToast(string text)
    {
        Toast.Child = Text(text, 17);
        Toast.Visibility = Visibility.Visible;
        toastTimer.Stop(); toastTimer.Start();
        return Toast;
    }

    /// <summary>Starts the buffer when it is off, then a recording; false, with the reason shown, when either fails.</summary>
    async Task<bool> StartRecording()
    {
        try { if (!engine.Running) await StartBuffer(); await engine.ToggleRecording(); UpdateStatus(); return true; }
        catch (Exception error) { Notify(error.Message); Store.Log(error.ToString()); return false; }
    }

    void ToggleClipSelection(Clip clip, int offset)
    {
        if (!selectedClips.Remove(clip.Id)) selectedClips.Add(clip.Id);
        BuildLibrary(offset);
    }

    /// <summary>Draws the card above its neighbours, so its open menu and overlay are not covered.</summary>
    static void PromoteFront(FrameworkElement card)
    {
        if (card.Parent is Panel panel) Panel.SetZIndex(card, panel.Children.OfType<UIElement>().Max(Panel.GetZIndex) + 1);
    }

    /// <summary>Opens the folder in Explorer; the quotes keep a path with spaces one argument.</summary>
    static void OpenWindowsPath(string path) => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });

    internal static ContextMenu ClipOptionsMenu62(FontFamily font)
    {
        var menu = new ContextMenu { Background = Brushes.Transparent, Foreground = Theme.Ink, Width = 240, FontFamily = font };
        PlaceMenuRight62(menu);
        return menu;
    }

    internal static void PlaceMenuRight62(ContextMenu menu)
    {
        menu.Placement = PlacementMode.Custom;
        menu.HorizontalOffset = 8;
        menu.VerticalOffset = 0;
        // WPF tries the candidates in order: first to the right of the target, shifted by
        // HorizontalOffset, then mirrored to the left when the right side does not fit on screen.
        menu.CustomPopupPlacementCallback = (popup, target, offset) =>
        [new CustomPopupPlacement(new Point(target.Width + offset.X, offset.Y), PopupPrimaryAxis.Horizontal),
         new CustomPopupPlacement(new Point(-popup.Width - offset.X, offset.Y), PopupPrimaryAxis.Horizontal)];
    }

    internal IEnumerable<Clip> FilterLibrary(IEnumerable<Clip> source)
    {
        // "Today" starts at local midnight, while the others are rolling windows from now.
        // Example: at 15:00, "Last 7 days" starts at 15:00 seven days earlier. Any other label
        // applies no date limit.
        var from = libraryDate switch
        {
            "Today" => DateTime.Today,
            "Last 7 days" => DateTime.Now.AddDays(-7),
            "Last 30 days" => DateTime.Now.AddDays(-30),
            _ => DateTime.MinValue
        };
        // Comparisons are exact and case-sensitive, so the strings must match the combo box labels
        // and Clip.Kind values as written.
        var result = source.Where(c => (libraryCategory == "All games" || c.Category == libraryCategory) &&
            (!favoritesOnly || c.Favorite) && (libraryKind == "All types" || c.Kind == libraryKind) && c.Created >= from);
        // An unrecognized sort label falls back to newest first.
        return librarySort switch
        {
            "Oldest first" => result.OrderBy(c => c.Created),
            "Longest first" => result.OrderByDescending(c => c.Duration),
            "Name" => result.OrderBy(ClipLibrary.DisplayName, StringComparer.OrdinalIgnoreCase),
            _ => result.OrderByDescending(c => c.Created)
        };
    }

    /// <summary>
    /// The tick handler is async, so migratingLibrary stops a new tick from starting a second
    /// migration while one is still awaiting. Migration runs only while the window is active, no
    /// player is open, replay and recording are off and no game is detected.
    /// </summary>
    void InitializeLibraryMigration()
    {
        if (testMode) return;
        libraryMigrationTimer.Tick += async (_, _) =>
        {
            if (migratingLibrary || account == null || !IsActive || player != null || engine.Recording ||
                engine.Running || !string.IsNullOrEmpty(activity?.CurrentGame)) return;
            migratingLibrary = true;
            try { await MigrateLibrary(); }
            catch (Exception error) { Store.Log("Library migration: " + error); }
            finally { migratingLibrary = false; }
        };
        libraryMigrationTimer.Start();
    }

    async Task MigrateLibrary()
    {
        if (account == null) return;
        var root = ClipFolder;
        // Legacy clips are non-screenshot clips with no public files that sit outside the archive
        // root.
        var legacy = ClipLibrary.List(root).Where(c => c.Kind != "Screenshot" &&
            c.PublicFiles.Count == 0 && !ClipLibrary.Within(c.Folder, ClipLibrary.ArchiveRoot)).ToArray();
        // With nothing left to move, the timer stops for good.
        if (legacy.Length == 0) { libraryMigrationTimer.Stop(); return; }
        foreach (var clip in legacy)
        {
            // Idle conditions are checked again before each clip. Leaving mid-batch leaves the
            // rest for a later tick. A clip that fails is logged and stays legacy, so it is
            // retried on a later tick.
            try { if (!IsActive || engine.Recording || engine.Running ||
                    !string.IsNullOrEmpty(activity?.CurrentGame)) return; await ClipLibrary.Publish(clip, root); }
            catch (Exception error) { Store.Log("Library migration: " + error); }
        }
        // Reached only when the loop finished. The Clips page refreshes only if it is showing and
        // no player is open.
        if (legacy.Length > 0 && page == "Clips" && player == null) ShowClips();
    }
}
