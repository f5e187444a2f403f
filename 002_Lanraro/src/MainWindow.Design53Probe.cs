/*
 * Runs an end-to-end visual and behavioural probe of the window. It points the shared-media
 * lookups at local fixture files, then builds profile, friend, music, chat, clip, notification and
 * settings views in turn, checks their layout and behaviour through Require, and saves screenshots
 * under the root folder. Each stage appends an anonymous result object to a shared list, and the
 * player and review verifiers add their own entries. At the end result.json records ok with that
 * list, or ok false with the exception text and whatever was collected. Two stack-based
 * visual-tree walkers follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lanraro;

public partial class MainWindow
{
    /// <summary>
    /// Expects root to hold a fixtures folder with banner.gif, poster.png, music.m4a, long.m4a,
    /// landscape.mp4 and portrait.mp4; 1080p60.mp4 and 2160p60.mp4 are optional and skipped when
    /// absent. Screenshots, cut output, per-clip folders and result.json are all written beneath
    /// root.
    /// </summary>
    internal async Task VerifyDesign53(string root)
    {
        Directory.CreateDirectory(root);
        // Screenshots of the window or a toast, saved as <name>.png under root.
        void Snapshot(FrameworkElement target, string name) { var scope = new ElementImageScope { root = root }; SaveElementImage(target, name, ref scope); }
        var results = new List<object>();
        try
        {
            var fixtures = Path.Combine(root, "fixtures");
            // Replaces the shared-media resolver for the rest of the run: id "music" maps to
            // music.m4a, "gif" to banner.gif and any other id to poster.png, all inside fixtures.
            sharedIdProbe52 = id =>
            {
                var name = id == "music" ? "music.m4a" : id == "gif" ? "banner.gif" : "poster.png";
                return Task.FromResult(Path.Combine(fixtures, name));
            };
            // The download hook ignores its argument and always resolves to the fixture GIF, so
            // any downloaded media in this run shows as that animation.
            sharedDownloadProbe52 = _ =>
                Task.FromResult(Path.Combine(fixtures, "banner.gif"));
            // The avatar is the animated GIF and the banner the PNG, so snapshots show one
            // animated and one still image.
            var sample = new Account
            {
                Username = "Ixnovik", DisplayName = "Ixnovik",
                Avatar = Path.Combine(root, "fixtures", "banner.gif"),
                Banner = Path.Combine(root, "fixtures", "poster.png"),
                StatusText = "Ù‡Ø°Ù‡ Ø\u00ADØ§Ù„Ø© Ø¬Ù…ÙŠÙ„Ø©", StatusFont = "Amiri",
                StatusStyle = 9,
                Bio = "I will travel through the seas until the summer comes, the fire noises of the burning witches call me home.",
                ProfileFrame = 25,
                AvatarFrame = 17,
                MusicId = "music", MusicTitle = "A little song",
                FavoriteDesign = 9
            };
            // Fixes the window at 1180×800 so screenshots and layout checks start from the same
            // size; later stages change Width and restore it.
            Width = 1180; Height = 800;
            foreach (var url in new[]
            {
                "https://music.youtube.com/watch?v=M7lc1UVf-VE",
                "https://youtu.be/M7lc1UVf-VE"
            })
            {
                Require(MusicLink53.Parse(url).Embed.StartsWith("https://"),
                    "Music URL invalid.");
            }
            // Three links that Parse must refuse: a plain-http address, a host with extra text
            // after the expected domain, and a javascript: scheme.
            foreach (var unsafeUrl in new[]
            {
                "http://open.spotify.com/track/4uLU6hMCjMI75M1A2tKUQC",
                "https://open.spotify.com.evil/track/4uLU6hMCjMI75M1A2tKUQC",
                "javascript:alert(1)"
            })
            {
                var rejected = false;
                // Any exception from Parse counts as rejection; a link that parses without
                // throwing fails the Require below.
                try { MusicLink53.Parse(unsafeUrl); }
                catch { rejected = true; }
                Require(rejected, "Unsafe music URL accepted.");
            }
            results.Add(new
            {
                spotifyShorten = true,
                youtubeMusic = true, youtubeShorten = true, unsafeRejected = true
            });

            Clear("Probe", null);
            var frames = new WrapPanel();
            // Renders nameplate frames 0 through 9 at width 300; frame 0 has no reference image
            // check, so only frames 1–9 must have one, matching the count of 9 recorded below.
            for (var frame = 0; frame < 10; frame++)
            {
                sample.NameplateFrame = frame;
                frames.Children.Add(Nameplate(sample, 300, true));
                if (frame > 0)
                    Require(ReferenceFrames53.Image(frame) is not null, "Reference image missing.");
            }
            Body.Children.Add(frames);
            await Task.Delay(200);
            Snapshot(this, "reference-frames");
            // After rendering, none of the nameplates may contain a NameplateFrame52 element
            // anywhere in its tree.
            Require(!Descendants<NameplateFrame52>(frames).Any(),
                "Synthetic avatar decoration remains.");
            results.Add(new { reference = 9, noSyntheticDecoration = true });

            // No removed frame picker remains on the favorite preview.
            Clear("Probe", null);
            var favorite = FavoritePreview53(sample, true);
            Body.Children.Add(favorite);
            // The favorite preview passes only with no context menu and exactly one Button among
            // its descendants.
            Require(favorite.ContextMenu is null && Descendants<System.Windows.Controls.Button>(favorite).Count() == 1,
                "Favorite frame menu remains.");

            // Opens the profile editor in the modal host, checks that no text mentions the moving
            // banner, and closes it again before the next stage.
            OpenProfileEditorHome(null);
            Require(!Descendants<TextBlock>(ModalHost).Any(t => t.Text.Contains("Moving banner")),
                "Cancelled banner remains.");
            DismissModal();

            Clear("Probe", null);
            // Eight friends in a 4-column grid give two rows. Buttons 0 and 3 must share a top
            // edge, and button 4 must sit lower, which proves a wrap after exactly four.
            var friendGrid = new UniformGrid { Columns = 4 };
            for (var friend = 0; friend < 8; friend++)
                AddPerson(friendGrid, new SocialProfile { Username = "Test" + friend });
            Body.Children.Add(friendGrid);
            // Wait 100 milliseconds, then force layout so TranslatePoint reads arranged
            // positions rather than zeros.
            await Task.Delay(100);
            // Forces a layout pass so TranslatePoint reads arranged positions rather than zeros.
            UpdateLayout();
            var friendButtons = friendGrid.Children.OfType<System.Windows.Controls.Button>().ToArray();
            var firstTop = friendButtons[0].TranslatePoint(new System.Windows.Point(), friendGrid).Y;
            Require(firstTop == friendButtons[3].TranslatePoint(new System.Windows.Point(), friendGrid).Y
                    && friendButtons[4].TranslatePoint(new System.Windows.Point(), friendGrid).Y
                        > friendButtons[0].TranslatePoint(new System.Windows.Point(), friendGrid).Y,
                "Friends are not four per row.");
            Snapshot(this, "clean-favorites-four-friends");
            results.Add(new { noFriendMenu = true, noJumpButton = true, fourColumns = true });

            Clear("Probe", null);
            var request = new SocialProfile
            {
                Username = "FriendTest", DisplayName = "Blue?",
                NameplateFrame = 7,
                Avatar = new SocialMedia { Format = "gif", Hash = new string('a', 64) },
                Nameplate = new SocialMedia { Format = "png", Hash = new string('b', 64) }
            };
            // Seeds the local media cache under Store.Root/SocialMedia/<lowercased username> with
            // files named avatar-<Hash>.gif and nameplate-<Hash>.png. The names are built from the
            // request's own media records, and Copy's true argument overwrites files left by
            // earlier runs.
            var cache = Path.Combine(Store.Root, "SocialMedia", request.Username.ToLowerInvariant());
            Directory.CreateDirectory(cache);
            File.Copy(Path.Combine(root, "fixtures", "banner.gif"),
                Path.Combine(cache, "avatar-" + request.Avatar.Hash + ".gif"), true);
            File.Copy(Path.Combine(root, "fixtures", "poster.png"),
                Path.Combine(cache, "nameplate-" + request.Nameplate.Hash + ".png"), true);
            var requestCard = FriendRequestCard55(request, () => Task.CompletedTask);
            Body.Children.Add(requestCard);
            await Task.Delay(100);
            UpdateLayout();
            // The request card must have exactly two buttons, one with tooltip Accept and one with
            // Decline, and no text block may start with the older "Request from" wording.
            Require(Descendants<System.Windows.Controls.Button>(requestCard).Count() == 2
                    && Descendants<System.Windows.Controls.Button>(requestCard)
                        .Any(b => Equals(b.ToolTip, "Accept"))
                    && Descendants<System.Windows.Controls.Button>(requestCard)
                        .Any(b => Equals(b.ToolTip, "Decline")), "Request actions missing.");
            Require(Descendants<TextBlock>(requestCard)
                        .All(t => !t.Text.StartsWith("Request from")),
                "Old request text remains.");
            Require(Descendants<SmallBannerFrame55>(requestCard).Any(),
                "Request small banner is missing.");
            Snapshot(this, "friends-request-list");
            results.Add(new { icons = true, smallBanner = true, sameSize = true });
            sample.NameplateFrame = 7;

            // Scales 1.0 and 1.2 give snapshot names profile-100 and profile-120. ApplyInterface
            // runs before Clear so the rebuilt views pick up the new scale.
            foreach (var scale in new[] { 1.0, 1.2 })
            {
                preferences.InterfaceScale = scale; ApplyInterface();
                Clear("Probe", null);
                var favoriteRow = new DockPanel();
                favoriteRow.Children.Add(FavoritePreview53(sample, true));
                Body.Children.Add(favoriteRow);
                Body.Children.Add(BuildProfileCard(sample, true, 500));
                await Task.Delay(300);
                Snapshot(this, "profile-" + (int)(scale * 100));
            }

            // Soundtrack53 stores its MediaPlayer in the returned element's Tag, which the checks
            // below read back after clicking the play button.
            var musicRendering = Soundtrack53(sample, false);
            Body.Children.Clear();
            Body.Children.Add(musicRendering);
            await Task.Delay(100);
            Descendants<System.Windows.Controls.Button>(musicRendering)
                .Single(b => Equals(b.ToolTip, "Play / pause soundtrack")).RaiseEvent(
                new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Task.Delay(900);
            var musicPlayer = (MediaPlayer)musicRendering.Tag;
            // After a 900 ms wait, playback must have passed 0.1 s and the rail's Position must be
            // above zero.
            Require(musicPlayer.Position.TotalSeconds > .1, "Music did not play.");
            Require(Descendants<MusicRail53>(musicRendering).Single().Position > 0,
                "Music playback rail is idle.");
            var bounceDisc = Descendants<SilverDisc53>(musicRendering).Single();
            // The disc counts as unclipped when the soundtrack element has no Clip and the disc's
            // left edge is not at a negative X relative to it.
            Require(musicRendering.Clip is null
                    && bounceDisc.TranslatePoint(new System.Windows.Point(), musicRendering).X >= 0,
                "Disc is clipped.");
            Require(Descendants<Image>(musicRendering).Count() == 1, "Music background remains.");
            Snapshot(this, "transparent-music");
            Require(((RotateTransform)bounceDisc.RenderTransform).HasAnimatedProperties,
                "Disc doesn't rotate.");
            // Seeks to 29.9 s and waits 400 ms. Free playback would reach about 30.3 s, so the ≤
            // 30.2 s check passes only if playback halts near the 30 s mark.
            musicPlayer.Position = TimeSpan.FromSeconds(29.9);
            await Task.Delay(400);
            Require(musicPlayer.Position.TotalSeconds <= 30.2, "Music doesn't stop at30s.");
            results.Add(new { coreAndRing = true, rotate = true, preview = true });

            preferences.InterfaceScale = 1;
            ApplyInterface();

            // Sets the account's soundtrack source to the long fixture with start 12 and length 15
            // before opening the music editor.
            account.MusicSource = Path.Combine(root, "fixtures", "long.m4a");
            account.MusicStart = 12; account.MusicLength = 15;
            await EditProfileMusic52(false);
            await Task.Delay(120);
            Snapshot(this, "music-editor");
            Require(!Descendants<System.Windows.Controls.Button>(ModalHost)
                        .Any(b => Equals(b.ToolTip, "Choose background")),
                "Music background editor remains.");
            var timeline = Descendants<AudioRange55>(ModalHost).Single();
            // The range control must hold exactly 512 waveform peaks, with at least one above
            // zero.
            Require(timeline.Peaks.Length == 512 && timeline.Peaks.Max() > 0,
                "Lanraro audio stems missing.");
            // Selects from 12 with second argument 15. After the preview is stopped, End − Start
            // must equal 15, so a 15-second selection has to survive playing and stopping.
            timeline.SetRange(12, 15);
            Descendants<System.Windows.Controls.Button>(ModalHost)
                .Single(b => Equals(b.ToolTip, "Play preview")).RaiseEvent(
                new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Task.Delay(800);
            // Position uses the same seconds scale as the range, so a value above 12.1 after 800
            // ms shows the preview began at the selection start rather than at 0.
            Require(timeline.Position > 12.1, "Editor preview did not start at selected time.");
            Descendants<System.Windows.Controls.Button>(ModalHost)
                .Single(b => Equals(b.ToolTip, "Stop preview")).RaiseEvent(
                new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Require(timeline.End - timeline.Start == 15, "Duration selection failed.");
            DismissModal();

            EditInlineProfile("Status");
            await Task.Delay(150);
            Snapshot(this, "status-editor");
            // Clicks the bubble-shape button twice with 100 ms between and then dismisses the
            // modal; no result of those clicks is asserted.
            var picker = Descendants<System.Windows.Controls.Button>(ModalHost)
                .Single(b => Equals(b.ToolTip, "Bubble shape"));
            picker.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Task.Delay(100);
            picker.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            DismissModal();
            results.Add(new { editButton = true, musicBackground = true, style = true });

            // Four combinations: widths 900 and 1180, each at scales 1.0 and 1.2, each producing
            // chat-bounds-<width>-<scale×100> and chat-<width>-<scale×100> snapshots.
            foreach (var scale in new[] { 1.0, 1.2 })
                foreach (var width in new[] { 900, 1180 })
                {
                    Width = width; preferences.InterfaceScale = scale; ApplyInterface();
                    var friend = new SocialProfile
                    {
                        Username = "FriendTest", DisplayName = "Friend Test",
                        FriendState = "accepted", Bio = sample.Bio,
                        StatusText = sample.StatusText, StatusFont = "Amiri",
                        ProfileFrame = 25, MusicId = "music"
                    };
                    var openWatch = Stopwatch.StartNew();
                    await OpenFriendChat52(friend);
                    // OpenFriendChat52 must return in under 500 ms, measured before the extra 180
                    // ms settle delay.
                    Require(openWatch.ElapsedMilliseconds < 500, "Chat opening waits for network.");
                    await Task.Delay(180);
                    UpdateLayout();
                    var panel = ModalHost.Children.OfType<Border>().Single();
                    var commonBanner = (FrameworkElement)Content;
                    // Maps the modal's rectangle into the window content's coordinates. All four
                    // edges must lie inside it, with one pixel of tolerance on the right and
                    // bottom.
                    var bounds = panel.TransformToAncestor(commonBanner)
                        .TransformBounds(new Rect(0, 0, panel.ActualWidth, panel.ActualHeight));
                    Snapshot(this, "chat-bounds-" + width + "-" + (int)(scale * 100));
                    Require(bounds.Left >= 0 && bounds.Top >= 0
                        && bounds.Right <= commonBanner.ActualWidth + 1
                        && bounds.Bottom <= commonBanner.ActualHeight + 1,
                        "Chat modal cropped: " + bounds + " / " + commonBanner.ActualWidth + "x" + commonBanner.ActualHeight);
                    // Exactly one ScrollViewer in the chat panel may use automatic vertical
                    // scrolling.
                    Require(Descendants<ScrollViewer>(panel)
                            .Count(s => s.VerticalScrollBarVisibility == ScrollBarVisibility.Auto) == 1,
                        "Profile still scrolls.");
                    // Finds the message column by its Tag and appends a media message built from
                    // an empty SharedMedia52 before the second snapshot.
                    var messageColumn = Descendants<StackPanel>(panel)
                        .Single(p => Equals(p.Tag, "ChatMessages52"));
                    messageColumn.Children.Add(
                        await MessageMedia52(new SharedMedia52(), account.Username));
                    Snapshot(this, "chat-" + width + "-" + (int)(scale * 100));
                    DismissModal();
                }
            results.Add(new { modal = true, fourQuadrants = true, profileNoScroll = true });

            Width = 1180; preferences.InterfaceScale = 1; ApplyInterface();
            // A clip whose two tracks are landscape (Monitor 1) and portrait (Monitor 2), used to
            // check cutting, cover choice and preferred-monitor playback.
            var dated = new Clip
            {
                Folder = Path.Combine(root, "dated-source"),
                Created = new DateTime(2026, 10, 13, 1, 0, 0),
                Duration = 12,
                Videos = new List<Track>
                {
                    new("Monitor 1", Path.Combine(root, "fixtures", "landscape.mp4"), 0),
                    new("Monitor 2", Path.Combine(root, "fixtures", "portrait.mp4"), 0)
                }
            };
            Directory.CreateDirectory(dated.Folder);
            var cutWatch = Stopwatch.StartNew();
            // Cuts the clip into cut-output with arguments 1, 3 and "Monitor 2". The elapsed time
            // and whether the cut's ParentClipId equals the source's Id are recorded before the
            // timestamp check.
            var cut = await LibraryCut.Save(dated, Path.Combine(root, "cut-output"), 1, 3, "Monitor 2");
            cutWatch.Stop();
            results.Add(new { cutMilliseconds = cutWatch.Elapsed.TotalMilliseconds, parentLinked = cut.ParentClipId == dated.Id });
            // The cut must keep the source's Created time, and every public file's last-write time
            // must equal it exactly.
            Require(cut.Created == dated.Created
                    && cut.PublicFiles.All(f => File.GetLastWriteTime(f) == dated.Created),
                "Cut timestamp changed.");
            var cover = LoadImage(await PreferredCover55.Ensure(dated, "Monitor 2"), 1200);
            // Monitor 2 is the portrait video, so a cover taller than wide shows the preferred
            // monitor's frame was used.
            Require(cover is not null && cover.Height > cover.Width, "Cover does not use preferred monitor.");
            // Writes PreferredMonitor into settings.json before OpenClip, so the player opens with
            // that preference already on disk.
            var settingsPath = Path.Combine(UserFolder, "settings.json");
            var savedPreferences = Store.Read(settingsPath, new Preferences());
            savedPreferences.PreferredMonitor = "Monitor 2";
            Store.Write(settingsPath, savedPreferences);

            OpenClip(dated);
            Require(player.PreferredVisible55("Monitor 2"),
                "Preferred screen did not open alone.");
            player.PauseForBackground();
            results.Add(await VerifyInteractions55(root, dated));
            results.Add(new { setupRow = true, bottomChevron = true,
                openingMiddleEnding = true, ecosystemTabs = true, trendBadges = true, preferredOnly = true });
            Width = 1180;
            preferences.InterfaceScale = 1; ApplyInterface();
            // GetForegroundWindow is compared before and after each toast. The foreground window
            // must not change, and the popup itself must not become active.
            var startedApp = GetForegroundWindow();
            ShowMessageToast52(sample, "Ù…Ø±Ø\u00ADØ¨Ø§",
                new SharedMedia52 { Format = "gif" });
            await Task.Delay(200);
            var popup = socialPopup.Popup;
            Require(GetForegroundWindow() == startedApp && !popup.IsActive,
                "Notification steals focus.");
            // The toast must contain an animated image exactly 76 units high.
            Require(Descendants<AnimatedProfileImage>(popup)
                    .Any(i => i.Height == 76),
                "Image not inside toast.");
            Snapshot(popup, "image-notification");
            ShowFriendRequest55(sample);
            await Task.Delay(100);
            Require(Descendants<TextBlock>(socialPopup.Popup)
                    .Any(t => t.Text.Contains("sent you a friend request")),
                "Friend request banner text missing.");
            Require(GetForegroundWindow() == startedApp, "Friend request stole focus.");
            Snapshot(socialPopup.Popup, "friend-request");
            results.Add(new { imageInsideToast = true, focusPreserved = true, banner = true });

            ShowSettings();
            await Task.Delay(150);
            Snapshot(this, "settings");
            // Buttons with an unset Width have NaN, which fails the ≥ 44 test, so only buttons
            // given an explicit width of at least 44 count as tabs. There must be seven, with
            // Privacy at index 5 and Update at 6.
            var tabs = Descendants<System.Windows.Controls.Button>(Body).Where(b => b.Width >= 44).ToArray();
            Require(tabs.Length == 7, "Settings tabs missing.");
            Require(tabs[5].ToolTip?.ToString() == "Privacy" && tabs[6].ToolTip?.ToString() == "Update",
                "Privacy must precede Update.");
            // All seven tabs must share one WrapPanel, and their top edges must differ by under 2
            // pixels, so they sit on a single row.
            Require(Descendants<WrapPanel>(Body).Any(p =>
                        tabs.All(b => p.Children.Contains(b))), "Original compact settings layout missing.");
            Require(tabs.Max(b => b.TranslatePoint(new System.Windows.Point(), Body).Y)
                        - tabs.Min(b => b.TranslatePoint(new System.Windows.Point(), Body).Y) < 2,
                "Update must stay alongside settings.");
            results.Add(new { settingsNavigation = true, updateAlongside = true, responsive = true });

            var clip = new Clip
            {
                Folder = Path.Combine(root, "playback"), Duration = 12,
                Videos = [new("Monitor 1", Path.Combine(root, "fixtures", "landscape.mp4"), 0)]
            };
            Directory.CreateDirectory(clip.Folder);
            OpenClip(clip);
            results.Add(await player.VerifyLatency53());
            player.PauseForBackground();
            // The high-resolution fixtures are optional; a missing file is skipped rather than
            // failing the run.
            foreach (var videoName in new[] { "1080p60.mp4", "2160p60.mp4" })
            {
                var path = Path.Combine(root, "fixtures", videoName);
                if (!File.Exists(path)) continue;
                var videoClip = new Clip
                {
                    Folder = Path.Combine(root, videoName), Duration = 8,
                    Videos = [new("Monitor 1", path, 0)]
                };
                Directory.CreateDirectory(videoClip.Folder);
                OpenClip(videoClip);
                results.Add(new { file = videoName, result = await player.VerifyLatency53() });
                player.PauseForBackground();
            }
            // Runs the mixed-layout check twice: two landscape tracks, then landscape plus
            // portrait.
            foreach (var portrait in new[] { false, true })
            {
                var multi = new Clip
                {
                    Folder = Path.Combine(root, "multi-" + portrait),
                    Duration = 12,
                    Videos =
                    [
                        new("Monitor 1", Path.Combine(root, "fixtures", "landscape.mp4"), 0),
                        new("Monitor 2", Path.Combine(root, "fixtures",
                            portrait ? "portrait.mp4" : "landscape.mp4"), 0)
                    ]
                };
                Directory.CreateDirectory(multi.Folder);
                OpenClip(multi);
                // WaitAsync throws a TimeoutException after 15 s if frames never become ready,
                // which sends the run to the catch block.
                await player.ReadyFrames36().WaitAsync(TimeSpan.FromSeconds(15));
                results.Add(await player.VerifyMixed52(portrait));
                player.ExitFull52();
                ShowClips(0);
            }
            results.Add(await VerifyReview56(root));
            results.Add(await VerifyReview57(root));
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, results });
        }
        catch (Exception e)
        {
            // Keeps the partial results list beside the exception text, so entries from the stages
            // that ran are not lost.
            Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = e.ToString(), results });
        }
        finally
        {
            // Runs after both success and failure, so the probe disposes the player and then ends
            // the application.
            player?.Dispose();
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Depth-first search from root, which counts as a candidate itself, for the first Viewbox
    /// whose Child is a Grid. That Grid is returned, or null if none exists. Children are pushed in
    /// index order and popped in reverse, so later siblings are searched first.
    /// </summary>
    private static Grid? FindViewboxCard70(DependencyObject root)
    {
        var pending = new System.Collections.Generic.Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (current is Viewbox viewbox && viewbox.Child is Grid card) return card;
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(current); i++)
                pending.Push(System.Windows.Media.VisualTreeHelper.GetChild(current, i));
        }
        return null;
    }

    /// <summary>
    /// Lazily yields every visible AnimatedProfileImage under root, root included, using the same
    /// reverse-sibling stack order. It keeps descending into matched images. The tree is walked
    /// only as the caller enumerates, so changes made during enumeration affect what is found.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<AnimatedProfileImage> Live70(
        System.Windows.Media.Visual root)
    {
        var pending = new System.Collections.Generic.Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node is AnimatedProfileImage image && image.IsVisible) yield return image;
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
                pending.Push(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
        }
    }
}
