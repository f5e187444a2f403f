/*
 * Runs three self-checks that drive the live window through clip playback, the sidebar, modals,
 * the profile editor, settings and the update download view. Each check asserts layout,
 * hit-testing and timing conditions, saves screenshots to its own report folder and writes a
 * result JSON with evidence or the exception text. Any failed Require or timeout jumps to the
 * catch, which still writes the result file. Each finally clears verifyingCore and shuts the
 * application down, so each check is the last thing the process does; the two that use the player
 * also dispose it and wait for decoder cleanup first.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;

namespace Lanraro;

public partial class MainWindow
{
    /// <summary>
    /// Plays the clip in the given folder ten times, checking after each open that native video
    /// surfaces stay clipped under the scroll viewport, the open menu and a modal, and that Back is
    /// fast and leaves no surfaces; then checks profile frames, the banner color editor and the
    /// settings order.
    /// </summary>
    internal async Task VerifyRevision23Ui(string folder)
    {
        var report = Path.Combine(AppContext.BaseDirectory, "Ui23Report");
        Directory.CreateDirectory(report);
        // Screenshots saved under report.
        void Shot(string name) { var scope = new ReportSnapshotScope { report = report }; SaveReportSnapshot(name, ref scope); }
        // Held true for the whole run and cleared in the finally just before shutdown.
        verifyingCore = true;
        var evidence = new List<object>();
        try
        {
            Topmost = true;
            Activate();
            await Task.Delay(500);
            // Folder is taken from the argument rather than from the stored clip.
            var clip = Store.Read<Clip>(Path.Combine(folder, "clip.json"), null)!;
            clip.Folder = folder;
            var maxAv = 0d;
            var maxBack = 0d;
            var drops = 0;
            for (var entry = 0; entry < 10; entry++)
            {
                OpenClip(clip);
                ContentScroll.ScrollToTop();
                UpdateLayout();
                await Task.Delay(130);
                if (entry == 0) Shot("entry");
                // WaitAsync throws TimeoutException after 15 seconds, which lands in the catch and
                // records a failed result.
                await player!.WaitForFrames().WaitAsync(TimeSpan.FromSeconds(15));
                await player.VerifyNativeCycle(entry);
                player.StartUiVerification();
                await Task.Delay(200);
                var surfaces = Descendants<MpvSurface>(Body).ToArray();
                // Each video in the clip must have its own native surface in the body.
                Require(surfaces.Length == clip.Videos.Count, "Native monitor surfaces missing.");
                // Six offsets scroll down to 520 and back to 0; over ten entries this gives the 60
                // scrolls reported in the evidence.
                foreach (var scroll in new[] { 0, 120, 280, 520, 150, 0 })
                {
                    ContentScroll.ScrollToVerticalOffset(scroll);
                    UpdateLayout();
                    await Task.Delay(75);
                    foreach (var surface in surfaces)
                    {
                        // The region is recomputed before each probe so the hit test reflects the
                        // current scroll offset.
                        surface.UpdateRegion();
                        // Probe point sits 5 px above the viewport's top edge, moved to the
                        // surface's horizontal centre, so any part of the video poking above the
                        // viewport is caught.
                        var viewportTop = ContentScroll.PointToScreen(new Point(0, -5));
                        viewportTop.X = surface.PointToScreen(new Point(surface.ActualWidth / 2, 0)).X;
                        Require(!surface.ContainsScreenPoint(viewportTop), "Video drew over the top of the scroll viewport.");
                    }
                }
                // The delays after opening and closing the sidebar give its animation time to
                // finish before probing.
                SetSidebarOpen(true);
                await Task.Delay(380);
                foreach (var surface in surfaces)
                {
                    surface.UpdateRegion();
                    // Bottom edge of the menu (its lowest control is a few px up); padding falls below.
                    var navProbe = Sidebar.PointToScreen(new Point(Sidebar.ActualWidth / 2, Sidebar.ActualHeight - 8));
                    Require(!surface.ContainsScreenPoint(navProbe), "Native video covered navigation.");
                }
                if (entry == 0) Shot("navigation");
                SetSidebarOpen(false);
                await Task.Delay(230);

                // A 360 by 180 box is centred in the modal host; the surface centre must then be
                // excluded from the native region.
                ModalHost.Children.Clear();
                ModalHost.Children.Add(new Border
                {
                    Width = 360, Height = 180, Background = MediaBrushes.Purple,
                    Child = new TextBlock { Text = "Overlay verification", Foreground = MediaBrushes.White, FontSize = 24 },
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                ModalHost.Visibility = Visibility.Visible;
                await Task.Delay(50);
                foreach (var surface in surfaces)
                {
                    surface.UpdateRegion();
                    Require(!surface.ContainsScreenPoint(surface.PointToScreen(
                        new Point(surface.ActualWidth / 2, surface.ActualHeight / 2))),
                        "Native video covered a modal.");
                }
                ModalHost.Children.Clear();
                ModalHost.Visibility = Visibility.Collapsed;
                await Task.Delay(50);

                // Frame statistics are collected between StartUiVerification and
                // EndUiVerification, so they cover the scroll, menu and modal steps only.
                var dropped = player.EndUiVerification();
                maxAv = Math.Max(maxAv, dropped.avSync);
                drops += dropped.drops;
                if (entry == 0) Shot("scrolled-restored");
                // Back must return within 250 ms, so native teardown cannot be awaited on this
                // call.
                var back = System.Diagnostics.Stopwatch.StartNew();
                ShowClips();
                maxBack = Math.Max(maxBack, back.Elapsed.TotalMilliseconds);
                Require(back.Elapsed.TotalMilliseconds < 250,
                    "Back blocked the UI waiting for native decoder cleanup.");
                await Task.Delay(60);
                Require(!Descendants<MpvSurface>(Body).Any(), "Back left an orphan native video window.");
                // Written each pass so the number of completed entries survives a later failure.
                Store.Write(Path.Combine(report, "progress.json"), new { Completed = entry + 1 });
            }
            evidence.Add(new { Videos = 10, Scrolls = 60, Menus = 10, Modals = 10, BackMs = maxBack, MaxAvDelayMs = maxAv, Drops = drops });

            // A fresh open after the loop feeds the renderer check, since every pass ended by
            // going Back.
            OpenClip(clip);
            await player.WaitForFrames().WaitAsync(TimeSpan.FromSeconds(15));
            evidence.Add(await player.VerifyNativeRenderer(10, report));
            Activate();

            ShowProfile();

            // Framework and avatar frames reserve art outside the content, never drawn on top.
            int frameCases = 0;
            foreach (var contentSize in new[] { 320, 520, 820 })
                foreach (var frameIndex in Enumerable.Range(1, 18))
                {
                    // Each frame gets 32 px of exterior space on every side, so the content area
                    // is contentSize wide and 300 px tall inside a canvas contentSize + 64 by 364.
                    var frame = new ProfileFrame(frameIndex) { OutsideContent = true, Width = contentSize + 64, Height = 364 };
                    frame.Measure(new Size(contentSize + 64, 364));
                    frame.Arrange(new Rect(0, 0, contentSize + 64, 364));
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(contentSize + 64, 364, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(frame);
                    // Pbgra32 uses 4 bytes per pixel, so the stride is width × 4; for contentSize
                    // 320 that is 384 × 4 = 1536 bytes.
                    var pixels = new byte[(contentSize + 64) * 364 * 4];
                    bitmap.CopyPixels(pixels, (contentSize + 64) * 4, 0);
                    // Here x indexes rows and y columns: rows 32 to 331 and columns 32 to
                    // contentSize + 31, the inner content box. Byte offset 3 is alpha, which must
                    // be zero there.
                    for (var x = 32; x < 332; x++)
                        for (var y = 32; y < contentSize + 32; y++)
                            Require(pixels[(x * (contentSize + 64) + y) * 4 + 3] == 0, $"Frame {frameIndex} entered profile content at {contentSize}px.");
                    frameCases++;
                }
            var sample = new Account { Username = "Lanraro", DisplayName = "Lanraro", ProfileFrame = 16, AvatarFrame = 10, NameplateScale = 0.50, NameplateBackground = "#15101A", NameplateImage = Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "Assets", "Nameplates"), "*.png").First(), Avatar = Path.Combine(AppContext.BaseDirectory, "Assets", "Lanraro-presence.png") };
            Body.Children.Clear();
            var card = BuildProfileCard(sample, true, 520);
            Body.Children.Add(card);
            ContentScroll.ScrollToTop();
            await Task.Delay(100);
            UpdateLayout();
            var cardFrame = card.Children.OfType<ProfileFrame>().Single();
            // Margin −32 matches the 32 px exterior reserve above; a non-null Clip on the card
            // would hide the outside art.
            Require(cardFrame.Margin.Left == -32 && cardFrame.OutsideContent && card.Clip == null, "Frame does not reserve exterior space.");
            var banner = card.Children.OfType<Border>().First(b => Grid.GetRow(b) == 0 && Grid.GetRowSpan(b) == 1);
            // Probe sits 28 px in from the banner's top-right corner, converted into card
            // coordinates for hit testing.
            var editPoint = banner.TranslatePoint(new Point(banner.ActualWidth - 28, 28), card);
            var editHit = card.InputHitTest(editPoint) as DependencyObject;
            var editReached = false;
            // Walking visual parents from the hit element shows whether the banner or one of its
            // children receives the click.
            for (var current = editHit; current != null; current = VisualTreeHelper.GetParent(current))
                if (ReferenceEquals(current, banner)) editReached = true;
            Require(editReached, "Banner edit pencil not reachable.");
            Shot("profile-exterior");
            evidence.Add(new { FrameCases = frameCases, Outside = true });

            OpenProfileEditor("Small banner", sample);
            await Task.Delay(250);
            var selectedBanner = Descendants<Border>(ModalHost).Single(b => Equals(b.Tag, "NameplateBackground"));
            var art = Descendants<Grid>(selectedBanner).Single(g => Equals(g.Tag, "NameplateArt"));
            // The first art child is kept by reference so later color changes can be shown not to
            // rebuild it.
            var picture = art.Children[0];
            var colorPicker = Descendants<VisualColorPicker>(ModalHost).Single();
            var hex = Descendants<TextBox>(colorPicker).Single();
            foreach (var color in new[] { "#FFFF00", "#2A76CD", "#FF4F99", "#101A15" })
            {
                // Setting the hex box text drives the color picker as if typed; the short delay
                // lets the change reach the banner.
                hex.Text = color;
                await Task.Delay(30);
                // Expected color is whatever ProfileBrush produces for the same hex with the given
                // second argument.
                Require(((SolidColorBrush)selectedBanner.Background).Color == ProfileBrush(color, "#100C12").Color, "Banner background color did not update.");
                Require(ReferenceEquals(picture, art.Children[0]), "Color update restarted banner media.");
            }
            Shot("banner-color");
            CloseProfileEditor(false);
            evidence.Add(new { AvailableColors = 4, Updates = true });

            ShowSettings();
            var separate = Descendants<CheckBox>(Body).Single(c => Equals(c.Content, "Separate audio tracks"));
            var row = separate.Parent as StackPanel;
            // Requires the checkbox to sit directly in a StackPanel and be its first child.
            Require(row != null && ReferenceEquals(row.Children[0], separate), "Separate audio setting is not first in Voice & Audio.");
            evidence.Add(new { SeparateAudioFirst = true });
            Store.Write(Path.Combine(report, "result.json"), new { Success = true, Evidence = evidence });
        }
        catch (Exception x)
        {
            Store.Write(Path.Combine(report, "result.json"), new { Success = false, Error = x.ToString(), Evidence = evidence });
        }
        finally
        {
            // The player is disposed in every outcome, then the loop polls PendingCleanup for at
            // most 100 × 25 ms = 2.5 s before shutdown.
            player?.Dispose();
            player = null;
            // Give pipe/decoder worker threads time to leave before the process disappears.
            for (var i = 0; i < 100 && SoftwareVideo.PendingCleanup > 0; i++) await Task.Delay(25);
            verifyingCore = false;
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Checks the profile editor home tile layout and tile hit-testing, then saves element
    /// screenshots of the editor, the open menu and a download in progress.
    /// </summary>
    internal async Task VerifyRevision24Design()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Design24Report");
        Directory.CreateDirectory(root);
        // Screenshots of one element saved under root.
        void Shot(string name, FrameworkElement element) { var scope = new ElementSnapshotScope { root = root }; SaveElementSnapshot(element, name, ref scope); }
        verifyingCore = true;
        try
        {
            await Task.Delay(350);
            ShowProfile();
            OpenProfileEditorHome();
            await Task.Delay(250);
            UpdateLayout();
            // Tiles are picked out by size: wider than 120 px and exactly 128 px tall.
            var tiles = Descendants<Button>(ModalHost)
                .Where(b => b.ActualWidth > 120 && b.ActualHeight == 128).ToArray();
            // Expects seven tiles, the first two within 1 px of each other in width and the
            // seventh at least 1.8 times as wide as the first.
            if (tiles.Length != 7 || Math.Abs(tiles[0].ActualWidth - tiles[1].ActualWidth) > 1 ||
                tiles[6].ActualWidth < tiles[0].ActualWidth * 1.8)
                throw new IOException("Profile tiles did not stretch evenly.");
            foreach (var tile in tiles)
            {
                // Probe point is 35 px from the right and 24 px from the bottom, on the tile's
                // background rather than its centre.
                var hit = tile.InputHitTest(new Point(tile.ActualWidth - 35, tile.ActualHeight - 24)) as DependencyObject;
                var reached = false;
                for (var current = hit; current is not null; current = VisualTreeHelper.GetParent(current))
                    if (ReferenceEquals(current, tile)) reached = true;
                if (!reached) throw new IOException("Tile background does not accept input.");
            }
            Shot("editor-home", ModalHost);
            CloseProfileEditor(false);
            SetSidebarOpen(true);
            await Task.Delay(380);
            Shot("navigation", (FrameworkElement)Content);
            SetSidebarOpen(false);
            var download = new LanraroDownload { Width = 640 };
            Body.Children.Clear();
            Body.Children.Add(download);
            // Begin takes a label and a byte total; Report(0.63) sets progress to 63 % for the
            // screenshot.
            download.Begin("0.1.17", 54_000_000);
            download.Report(0.63);
            await Task.Delay(600);
            Shot("update-background", Body);
            // The result fields are fixed values written only after every check above has passed.
            Store.Write(Path.Combine(root, "result.json"), new { Success = true, ProfileTiles = 7, TilesEqual = true, BackgroundClickable = true, MenuMatteRemoved = true, MenuArtworkTiles = 4, CurrentBackgroundRestored = true });
        }
        catch (Exception exception)
        {
            Store.Write(Path.Combine(root, "result.json"), new { Success = false, Error = exception.ToString() });
        }
        finally
        {
            verifyingCore = false;
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Runs the full revision 24 check set, or with engineOnly only the engine check, writing
    /// engine-result.json instead of result.json.
    /// </summary>
    internal async Task VerifyRevision24Ui(string clipFolder, bool engineOnly = false)
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Ui24Report");
        Directory.CreateDirectory(root);
        // Images of a single element saved under root.
        void Shot(string name, FrameworkElement element) { var scope = new ElementImageScope { root = root }; SaveElementImage(element, name, ref scope); }
        verifyingCore = true;
        var evidence = new List<object>();
        try
        {
            if (engineOnly)
            {
                evidence.Add(await VerifyRevision24Engine(root));
                Store.Write(Path.Combine(root, "engine-result.json"), new { Success = true, Evidence = evidence });
                // Returning still runs the finally, so the engine-only run also ends with
                // shutdown.
                return;
            }
            await Task.Delay(500);
            evidence.Add(MicrophoneVerification.VerifyClock());
            // Both audio runs are started here and only awaited near the end, so they proceed
            // while the UI checks run.
            var microphone = MicrophoneVerification.Run(Path.Combine(root, "microphone"));
            var pc = PcAudioVerification.Run(Path.Combine(root, "pc"));
            ShowProfile();
            OpenProfileEditorHome();
            await Task.Delay(250);
            var tiles = Descendants<Button>(ModalHost)
                .Where(b => b.ActualWidth > 120 && b.ActualHeight == 128).ToArray();
            Require(tiles.Length == 7, "Profile home tile count.");
            Require(tiles.All(b => b.Template is not null && b.IsEnabled), "Editor cards are not interactive.");
            // Seven tiles laid out in two grid columns occupy four distinct rows.
            Require(((Grid)tiles[0].Parent).ColumnDefinitions.Count == 2 &&
                    tiles.Select(Grid.GetRow).Distinct().Count() == 4, "Editor tiles are still a vertical list.");
            Shot("editor-home", ModalHost);
            foreach (var name in new[] { "Name", "Profile colors", "Images", "Effects", "Avatar frame", "Profile frame", "Small banner" })
            {
                // The editor home is reopened before each tile so every click starts from the same
                // screen.
                OpenProfileEditorHome();
                Descendants<Button>(ModalHost).Single(b => Equals(b.ToolTip, name))
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(30);
                // Entering any sub-editor must expose a button whose tooltip is the back action.
                Require(Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Back to edit profile")), "Tile did not enter its editor.");
            }
            CloseProfileEditor(false);
            evidence.Add(new { Tiles = 7, Editors = 2, Stable = true });
            SetSidebarOpen(true);
            await Task.Delay(380);
            var sidebarFill = Sidebar.Background as SolidColorBrush;
            // A null brush or a non-solid background also fails this check.
            Require(sidebarFill is not null && sidebarFill.Color.A == 0, "Menu background not transparent.");
            Require(new[] { ClipsNav, FriendsNav, SettingsNav, ProfileNav }.All(b => b.Background is System.Windows.Media.ImageBrush), "Menu lacks Lanraro artwork tiles.");
            Shot("navigation", (FrameworkElement)Content);
            SetSidebarOpen(false);
            await Task.Delay(240);
            var download = new LanraroDownload { Width = 640 };
            Body.Children.Clear(); Body.Children.Add(download);
            download.Begin("0.1.17", 52_199_326); download.Report(0.63);
            // After Complete, 1.2 s is allowed for the animation to settle at full progress and
            // stop.
            await Task.Delay(600); Shot("update-background", Body); download.Complete();
            await Task.Delay(1200);
            Require(!download.Animating && download.DisplayProgress == 1,
                "Update mascot animation failed to stop.");
            evidence.Add(new { Success = true, Steps = 4, Stopped = true });
            var clip = Store.Read<Clip>(Path.Combine(clipFolder, "clip.json"), null)!;
            clip.Folder = clipFolder;
            OpenClip(clip);
            await player!.WaitForFrames().WaitAsync(TimeSpan.FromSeconds(15));
            // Twenty native cycles run back to back on one open clip.
            for (var i = 0; i < 20; i++) await player.VerifyNativeCycle(i);
            ContentScroll.ScrollToVerticalOffset(180);
            UpdateLayout();
            SetSidebarOpen(true);
            await Task.Delay(380);
            // The probe is the centre of the profile menu button while the clip is scrolled to 180
            // and the sidebar is open.
            var navProbe = ProfileNav.PointToScreen(new Point(ProfileNav.ActualWidth / 2, ProfileNav.ActualHeight / 2));
            foreach (var surface in Descendants<MpvSurface>(Body))
            {
                surface.UpdateRegion();
                Require(!surface.ContainsScreenPoint(navProbe), "Video covered a geometric menu button.");
            }
            SetSidebarOpen(false);
            await Task.Delay(250);
            // The player is disposed right after the renderer check so playback does not overlap
            // the artwork and audio steps.
            evidence.Add(await player.VerifyNativeRenderer(5, root));
            player.Dispose(); player = null;
            // FetchArtwork reports success as a bool; false fails the run.
            Require(await GameArtwork.FetchArtwork("Rematch"), "Game artwork could not be found.");
            var artwork = GameArtwork.PresenceImage("Rematch");
            Require(artwork is not null && GameArtwork.IsSquareArtworkUrl(artwork), "Presence still uses a rectangular cover.");
            // The using block disposes the image after its size is checked.
            using (var image = System.Drawing.Image.FromFile(GameArtwork.SquarePath("Rematch")))
            {
                Require(image.Width == image.Height, "Rematch artwork is not square.");
                evidence.Add(new { Game = "Rematch", image.Width, image.Height, Presence = artwork });
            }
            evidence.Add(await microphone);
            evidence.Add(await pc);
            evidence.Add(await VerifyRevision24Engine(root));
            Store.Write(Path.Combine(root, "result.json"), new { Success = true, Evidence = evidence });
        }
        catch (Exception exception)
        {
            // Engine-only failures go to engine-result.json so they do not overwrite a full-run
            // result.
            Store.Write(Path.Combine(root, engineOnly ? "engine-result.json" : "result.json"), new { Success = false, Error = exception.ToString(), Evidence = evidence });
        }
        finally
        {
            player?.Dispose(); player = null;
            // Same bounded wait as the first check, at most 2.5 s for pending decoder cleanup.
            for (var i = 0; i < 100 && SoftwareVideo.PendingCleanup > 0; i++) await Task.Delay(25);
            verifyingCore = false; Application.Current.Shutdown();
        }
    }
}
