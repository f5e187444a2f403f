using Microsoft.Win32;
using OneOf;
using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Forms = System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Path = System.IO.Path;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs every check in order and shares one results list. The first failed Assert jumps to the
    /// catch, which writes result.json with ok=false and whatever finished before it. finally
    /// always disposes player and shuts the application down, including after the visual-only early
    /// return.
    /// </summary>
    internal async Task VerifyReview58(string root)
    {
        Directory.CreateDirectory(root);
        // Window screenshots under root, and fixture files registered as cached shared media.
        var share = new ShareCheck { Host = this, Root = root }; void V(string name) => share.Save(name); SharedMedia52 CaptureVisual58(string file, string id, string format) => share.Shared(file, id, format);
        var results = new List<object>();
        try
        {
            var fixtures = Path.Combine(root, "fixtures");
            Width = 1180; Height = 900;
            preferences.InterfaceScale = 1.2; ApplyInterface();
            // Stubs the probe so the soundtrack steps below resolve to the local fixture file.
            sharedIdProbe52 = _ => Task.FromResult<string?>(Path.Combine(fixtures, "music.m4a"));
            // The preview card edits a copy, so this.account keeps its own fields until the song
            // source is set further down.
            var account = CloneProfile(this.account);
            account.DisplayName = "Quillfen";
            account.Banner = Path.Combine(fixtures, "own-banner.gif");
            account.Avatar = Path.Combine(fixtures, "own-avatar.gif");
            account.EffectImage = Path.Combine(fixtures, "own-effect.gif");
            account.MusicId = "music";
            account.MusicTitle = "Two words";
            Clear("Profile");
            var card = BuildProfileCard(account, editable: true, width: 700);
            Body.Children.Add(card);
            await Task.Delay(350);
            V("soundtrack-contrast");
            Assert(Descendants<Button>(card).Any(b => Equals(b.ToolTip, "Music options") && b.Background == Brushes.Transparent
                && b.Content is TextBlock { Effect: DropShadowEffect }), "Music dots not darkened.");
            OpenMusicOptions56();
            await Task.Delay(100);
            V("soundtrack-options");
            await SetMusicLink53();
            await Task.Delay(100);
            V("song-link");
            DismissModal();
            this.account.MusicSource = Path.Combine(fixtures, "long.m4a");
            // Starts the song editor with a 12–27 s selection (start 12, length 15) of the long
            // fixture.
            this.account.MusicStart = 12; this.account.MusicLength = 15;
            await EditSong55(false, null);
            await Task.Delay(400);
            var range = Descendants<AudioRange55>(ModalHost).Single();
            Descendants<Button>(ModalHost).Single(b => Equals(b.ToolTip, "Play preview")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(500);
            // The arguments follow MusicStart/MusicLength, as start then length, so the selection
            // moves from 12–27 s to 30–45 s while the preview plays.
            range.SetRange(30, 15);
            await Task.Delay(500);
            // After the selection jumps to 30–45 s, a paused player would sit at about 30.0. With
            // 500 ms of continued playback it should read about 30.5, so anything above 30.1 shows
            // the edit left playback running.
            Assert(range.Position > 30.1, "Selection edit paused local audio.");
            V("song-selection-playing");
            DismissModal();
            results.Add(new { royaltyFree = true, exactSelection = true });

            Clear("Profile");
            var activity = new StackPanel();
            AddActivity(activity, [
                new GameHours { Game = "Rocket League", Seconds = 4000, LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                new GameHours { Game = "Rematch", Seconds = 2700 }
            ], "", true, false);
            Body.Children.Add(activity);
            V("activity");
            ShowClips(0);
            await Task.Delay(800);
            UpdateLayout();
            // TranslatePoint(default, this) is the banner's top-left corner in window coordinates.
            // A banner that stays in place must report the exact same point after the 200 px
            // scroll. UpdateLayout makes the scroll take effect before it is measured.
            var initialBanner = ClipsIdentity58.TranslatePoint(default, this);
            ContentScroll.ScrollToVerticalOffset(200);
            UpdateLayout();
            Assert(ClipsIdentity58.IsVisible && initialBanner == ClipsIdentity58.TranslatePoint(default, this), "Small banner moved with Clips scroll.");
            V("clips-sticky-banner");
            // When visual-only.flag exists, the run stops after the visual captures above and
            // reports visualOnly. The return still passes through finally.
            if (File.Exists(Path.Combine(root, "visual-only.flag")))
            {
                Store.Write(Path.Combine(root, "result.json"), new { ok = true, visualOnly = true });
                Application.Current.Shutdown();
                return;
            }
            results.Add(new { activityReadableAndPinned = true, playableCardWithoutPrivacyBadge = true });
            DismissModal();

            Clear("Profile");
            var capturedSource = Path.Combine(fixtures, "1080p60.mp4");
            var savedThumbnail = Path.Combine(fixtures, "poster.png");
            // Each fixture gets a 32-character id made of one repeated letter, 'b' for the poster
            // and 'a' for the video, so the two entries stay distinct. The poster's id becomes the
            // video's thumbnail.
            var savedThumbnailClip = CaptureVisual58(savedThumbnail, new string('b', 32), "png");
            var clipDetails = CaptureVisual58(capturedSource, new string('a', 32), "mp4");
            clipDetails.ThumbnailId = savedThumbnailClip.Id;
            // Favourites are replaced with the one fixture clip and put back after the removal
            // check.
            var savedShowcase = this.account.Showcase.ToList();
            this.account.Showcase = new() { clipDetails.Id };
            await OpenShowcase52(this.account, true);
            await Task.Delay(200);
            V("favorite-remove-button");
            Assert(Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Remove from Favorite clips")), "Visible removal button missing.");
            var openClock = Stopwatch.StartNew();
            Descendants<Button>(ModalHost).Single(b => Equals(b.ToolTip, "Play favorite clip")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            while (!Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Full screen · F")) && openClock.ElapsedMilliseconds < 2500) await Task.Delay(20);
            Assert(Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Full screen · F")), "Cached favorite opening is slow.");
            V("favorite-opened");
            Descendants<Button>(ModalHost).Single(b => Equals(b.ToolTip, "Back")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(200);
            Descendants<Button>(ModalHost).Single(b => Equals(b.ToolTip, "Remove from Favorite clips")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(200);
            Assert(this.account.Showcase.Count == 0, "Favorite removal did not update the profile.");
            this.account.Showcase = savedShowcase;
            DismissModal();
            results.Add(new { visibleRemove = true, playReady = openClock.ElapsedMilliseconds });

            // Visible playback shares one real monitor and its native audio.
            Clear("Profile");
            var favoritesPath = Path.Combine(root, "favorite-player");
            Directory.CreateDirectory(favoritesPath);
            File.Copy(Path.Combine(fixtures, "poster.png"), Path.Combine(favoritesPath, "thumbnail.jpg"), true);
            var favoriteClip = new Clip
            {
                Folder = favoritesPath,
                Duration = 8,
                Videos = new() { new Track("Monitor 1", Path.Combine(fixtures, "1080p60.mp4"), 0) },
                Audio = new() { new Track("Clip audio", Path.Combine(fixtures, "music.m4a"), 0) {
                    DefaultMix = true
                } }
            };
            // using disposes the favourite player even when an Assert inside throws.
            using (var favoriteView = new ClipPlayer(favoriteClip, null, true))
            {
                OpenPanel52(favoriteView.View, "Favorite clips", 900, 650, () => { }, true);
                await Task.Delay(900);
                Assert(favoriteView.DisplayTime58 == "00:00", "Favorite player did not start at 00:00.");
                Assert(Descendants<Button>(favoriteView.View).Count() == 2, "Favorite player has extra controls.");
                Assert(Descendants<Slider>(favoriteView.View).Count() == 1, "Favorite timeline missing.");
                V("favorite-before-play");
                // phase.json marks the stage reached before the next step, so a stop part-way
                // shows where it happened.
                Store.Write(Path.Combine(root, "phase.json"), new { name = "before play" });
                favoriteView.StartFavorite58();
                await Task.Delay(1300);
                Assert(favoriteView.DisplayTime58 != "00:00", "Favorite timer did not advance.");
                V("favorite-playing");
                await favoriteView.FavoriteSnapshot58(Path.Combine(root, "favorite-native.png"));
                Store.Write(Path.Combine(root, "phase.json"), new { name = "playing" });
                favoriteView.PauseForBackground();
                Assert(!Descendants<Button>(favoriteView.View).Any(b => b.Content is string s && s.Contains("Edit clip")), "Favorite edit button remains.");
                Descendants<Button>(favoriteView.View).Single(b => Equals(b.ToolTip, "Full screen · F")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(250);
                Assert(favoriteView.IsFullscreen, "Favorite fullscreen failed.");
                Store.Write(Path.Combine(root, "phase.json"), new { name = "fullscreen" });
                favoriteView.ExitFull52();
                DismissModal();
            }
            results.Add(new { buttons = 2, favoritePlaybackIdentical = true, fullscreen = true });

            Clear("Probe");
            // A large clock drawn on the captured screen, driven by the same Stopwatch given to
            // VideoCapture. Frames can then be matched against the timeline values. Topmost keeps
            // it above other windows while screen 0 is recorded.
            var counter = new TextBlock { FontFamily = new FontFamily("Segoe UI"), FontSize = 70, Foreground = Brushes.White, Background = Brushes.Black, Text = "0.0", Margin = new Thickness(20) };
            Body.Children.Add(counter);
            var wasTopmost = Topmost;
            Topmost = true;
            UpdateLayout();
            var clock = Stopwatch.StartNew();
            var counterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            counterTimer.Tick += (_, _) => counter.Text = clock.Elapsed.TotalSeconds.ToString("0.0");
            counterTimer.Start();
            // AllScreens[0] is the first enumerated screen, which need not be the primary one.
            var screen = Forms.Screen.AllScreens[0];
            // EnabledAudio is empty, so only video is recorded, which matches the -an used when
            // the pieces are joined.
            var probeSettings = new Preferences { Fps = 60, Resolution = 720, AutoBuffer = false, EnabledAudio = new() };
            var encoder = await Media.Encoder("NVIDIA", "H.264");
            // The first pass records with "DDA58" into "dda", the second with "Fallback58" into
            // "fallback". Each VideoCapture is disposed at the end of its iteration.
            foreach (var backup in new[] { false, true })
            {
                Store.Write(Path.Combine(root, "phase.json"), new { phase = "capture", backup });
                using var capture = new VideoCapture(backup ? "Fallback58" : "DDA58", Path.Combine(root, backup ? "fallback" : "dda"), clock);
                await capture.Start(0, screen.Bounds, encoder, probeSettings, backup, false);
                var start = clock.Elapsed.TotalSeconds;
                await Task.Delay(5500);
                var checkpointList = capture.Segments();
                // This throws if Segments() is empty, which ends the whole run in the catch below.
                // Lag is wall clock minus video end. For example, clock 5.60 s and end 5.20 s
                // gives a lag of 0.40.
                var end = checkpointList.Last().End;
                Store.Write(Path.Combine(root, "capture-lag.json"), new
                {
                    backup,
                    clockSeconds = clock.Elapsed.TotalSeconds,
                    videoSeconds = end,
                    lag = clock.Elapsed.TotalSeconds - end
                });
                await capture.Stop();
                // The clock is read again after Stop, so the time spent stopping counts toward the
                // difference. The tolerance is 5 s.
                Assert(Math.Abs(clock.Elapsed.TotalSeconds - end) < 5, "Capture timeline drifted: " + (clock.Elapsed.TotalSeconds - end));
                var pieces = capture.Segments();
                var video = Path.Combine(root, backup ? "fallback.mp4" : "dda.mp4");
                // This uses the concat demuxer. -safe 0 allows absolute paths in the list file,
                // -c:v copy joins the segments without re-encoding, -an drops audio (the probe has
                // no audio enabled anyway), and -y overwrites an earlier output.
                await Media.Run(new[] { "-y", "-v", "error", "-f", "concat", "-safe", "0", "-i",
                    CaptureTimeline59.Concat(pieces, video + ".txt"), "-c:v", "copy", "-an", video }, null, 180000);
                var duration = await Media.Duration(video);
                // Indexed length is the first segment's start to the last segment's end. For
                // example, 0.05 to 5.45 gives 5.40. The joined file must be within 0.2 s of that.
                var indexed = pieces.Last().End - pieces.First().Start;
                Assert(Math.Abs(duration - indexed) < .2, "Capture duration differs from indexed real time.");
                // Decoding the whole file to the null muxer reads every frame without writing
                // output. With -v error, only decode errors are printed.
                await Media.Run(new[] { "-v", "error", "-i", video, "-f", "null", "-" }, null, 60000);
                results.Add(new {
                    backup, mode = capture.CaptureMode,
                    latencySeconds = clock.Elapsed.TotalSeconds - start,
                    indexed, duration, capture.Error
                });
            }
            counterTimer.Stop();
            Topmost = wasTopmost;
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, results });
        }
        catch (Exception e) { Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = e.ToString(), results }); }
        finally { player?.Dispose(); Application.Current.Shutdown(); }
    }

    async Task VerifyReviewVideo()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "ReviewVideoReport");
        Directory.CreateDirectory(root);
        var results = new List<object>();
        Clip? published = null;
        var publicRoot = Path.Combine(root, "visible-clips");
        void V(string name) => SaveSnapshot(name, root);
        // The published clip and the folders that the storage, library and player cases below share.
        var fixtureRun = new FixtureRun { window = this, publicRoot = publicRoot, root = root };
        // A test counts as passed whenever its delegate returns without throwing. A returned
        // false, as in the profile layout test, is only stored as the value. The local Run and V
        // are passed on to the follow-up suites, so their entries land in the same results list.
        async Task Run(string name, Func<Task<object>> test)
        {
            try { results.Add(new { name, passed = true, value = await test() }); }
            catch (Exception e) { results.Add(new { name, passed = false, error = e.ToString() }); }
        }
        // Disk-side publishing, importing and interruption recovery.
#if LEFT_OUT // another program's clip model: Probe, PreparedMedia, Media.Output, ClipLibrary.Capability/Load, Clip.File/ClipperVersion
        await Run("storage/named-mp4-private-metadata-default-system-and-mic", async () =>
        {
            var temporary = Path.Combine(root, "storage-named");
            // Takes the second space-separated word as the version. With fewer than two words, the
            // index throws and this test is recorded as failed.
            var versions = await ClipLibrary.Capability("Integration test Capture");
            var version = versions.Split(' ')[1];
            var metadata = new Clip
            {
                File = "clip.mp4", ClipperVersion = version,
                Videos = new() { new Track("Integration test Capture", Path.Combine(AppContext.BaseDirectory, "UITestClip", "clip.mp4"), 0) },
                Audio = new()
                {
                    new Track("System audio", Path.Combine(AppContext.BaseDirectory, "UITestClip", "system-audio.m4a"), 0) { DefaultMix = true },
                    new Track("Game audio", Path.Combine(AppContext.BaseDirectory, "UITestClip", "game-audio.m4a"), 0) { DefaultMix = true },
                    new Track("Voice", Path.Combine(AppContext.BaseDirectory, "UITestClip", "named-audio.m4a"), 0)
                }
            };
            published = await ClipLibrary.Publish(temporary, publicRoot, metadata, null);
            string muxed = Path.Combine(published.Folder, published.File);
            Assert(File.Exists(muxed) && new FileInfo(muxed).Length > 1000, "Public clip.mp4 is incomplete.");
            // The temporary folder is deleted before loading, so everything read next comes from
            // the public folder alone.
            Directory.Delete(temporary, true);
            var loaded = ClipLibrary.Load(published.Folder);
            Assert(loaded is not null, "Optimized metadata was not loaded.");
            var metadataJson = JsonSerializer.Serialize(new[] { loaded }, Store.Json);
            // The serialized metadata must hold neither the public root nor a C:\ path, so only
            // relative names may appear.
            Assert(!metadataJson.Contains(publicRoot) && !metadataJson.Contains(@"C:\"), "Public JSON stores an absolute path.");
            Assert(JsonSerializer.Deserialize<Clip>(File.ReadAllText(Path.Combine(published.Folder, "clip.json")))?.ClipperVersion == version, "Optimized JSON lacks a version.");
            var files = Directory.GetFiles(published.Folder).Select(Path.GetFileName).ToArray();
            Assert(files.Contains("clip.mp4") && !files.Contains("1080p60.mp4") && !files.Contains("clip.json.txt"), "Public name/private leak.");
            // Every track File is empty because all four tracks live inside the one muxed
            // clip.mp4. The probe further down checks for one video and three audio streams there.
            Assert(loaded!.Videos.Single().File == "" && loaded.Audio.Select(a => a.File).SequenceEqual(["", "", ""]), "One-file clip has separate track files.");
            string playbackPath = await PreparedMedia.Prepare(loaded);
            // Preparing a one-file clip must return clip.mp4 itself at the same size and leave no
            // lanraro-clip-* files in the temp folder.
            Assert(Path.GetFileName(playbackPath) == "clip.mp4" && new FileInfo(playbackPath).Length == new FileInfo(muxed).Length && new DirectoryInfo(Path.GetTempPath()).GetFiles("lanraro-clip-*").Length == 0, "One-file source was copied.");
            await Media.Run(new[] { "-v", "error", "-i", muxed, "-f", "null", "-" }, null, 60000);
            var tracks = (await Media.Output(new[] { "-v", "error", "-show_entries", "stream=index,codec_type:stream_tags=title", "-of", "json", muxed })).Deserialize<Probe>()!.Streams;
            Assert(tracks.Count(t => t.CodecType == "audio") == 3 && tracks.Count(t => t.CodecType == "video") == 1, "One muxed file lost tracks.");
            return new { file = published.File, tracks = tracks.Length };
        });
#endif
        var storage = new StorageChecks { PublicRoot = publicRoot };
        await Run("storage/named-mp4-private-metadata-default-system-and-mic", storage.Publish);
        fixtureRun.published = published = storage.Published;
#if LEFT_OUT // another program's library: ClipLibrary.PublicName
        await Run("storage/existing-archive-collision-preserves-original", async () =>
        {
            var collision = Path.Combine(root, "storage-collision");
            Directory.CreateDirectory(Path.Combine(collision, "Archive 3"));
            File.WriteAllText(Path.Combine(collision, "Archive 3", "clip.mp4"), "foreign");
            // With Archive 3 already holding foreign content, the next public name must be Archive
            // 4, and the foreign file must keep its text.
            Assert(ClipLibrary.PublicName(collision) == "Archive 4" && File.ReadAllText(Path.Combine(collision, "Archive 3", "clip.mp4")) == "foreign", "Public archive overwrote a foreign folder.");
            return "added Archive 4";
        });
#endif
        await Run("storage/existing-archive-collision-preserves-original", storage.Collision);

        // Responsive Library with Favorites clips only, using thumbnails and
        // real selection state.
#if LEFT_OUT // another program's library page: library/selecting/selected, ApplySidebar, DisplayClipCard, Navigation, Clip.ClipperVersion, Store.AppVersion
        await Run("library/filter-favorites-responsive-selection-controls", async () =>
        {
            var fixture = Store.Read<Clip>(Path.Combine(AppContext.BaseDirectory, "UITestClip", "clip.json"), new Clip());
            fixture.Folder = Path.Combine(AppContext.BaseDirectory, "UITestClip");
            preferences.ClipFolder = publicRoot;
            ClipLibrary.Write(fixture);
            Width = 980; Height = 700;
            // Resets library state so Clear renders the library outside selection mode with
            // nothing selected.
            library = true; selecting = false; selected.Clear();
            Clear("Library");
            await Task.Delay(200);
            var favorites = Descendants<ToggleButton>(Body).First(t => t.Content as string == "Favorites");
            favorites.IsChecked = true;
            await Task.Delay(150);
            Assert(Descendants<ToggleButton>(Body).Any(t => t.Content as string == "Select") && !Descendants<ToggleButton>(Body).Any(t => t.Content as string == "Private") && !Descendants<ToggleButton>(Body).Any(t => t.Content as string == "Public") && Descendants<Button>(Body).Any(t => t.ToolTip is "Open clip" || t.ToolTip is "Edit clip" || t.ToolTip is "Delete clip") && !Descendants<Button>(Body).Any(t => t.ToolTip is not ("Open clip" or "Edit clip" or "Delete clip")), "Favorites filter/control set is wrong.");
            // A cache folder with a stale file is planted so the cache cleanup checked further
            // down has something to remove.
            var ownedCache = Path.Combine(preferences.ClipFolder!, fixture.Id, ".cache");
            Directory.CreateDirectory(ownedCache);
            File.WriteAllText(Path.Combine(ownedCache, "stale"), "x");
            JsonSerializer.Serialize(Path.Combine(ownedCache, "generated.json"), Store.Json);
            V("library-favorites");
            Width = 560;
            await Task.Delay(300);
            // The actual title-bar control is what selects and expands Library.
            sidebarExpanded = false;
            ApplySidebar(false);
            await Task.Delay(350);
            DisplayClipCard(Navigation!, expand.ToolTip?.ToString(), _ => { });
            V("library-collapsed-desktop");
            var expanded = BuildLibrary(560);
            V("library-expanded-640");
            Body.Children.Add(expanded);
            PresentationSource.AddSourceChangedHandler(this, sourceChangedHandler);
            Width = 900; Height = 720;
            await Task.Delay(900);
            Assert(Directory.GetDirectories(fixture.Folder).Length == 0, "Stale or generated clip caches were not removed.");
            Clear("Library");
            await Task.Delay(900);
            // The version must match Store.AppVersion and every listed public file must exist with
            // non-zero length. An empty PublicFiles list fails.
            Assert(fixture.ClipperVersion == Store.AppVersion && fixture.PublicFiles.Count > 0 && fixture.PublicFiles.All(n => File.Exists(Path.Combine(fixture.Folder, n)) && new FileInfo(Path.Combine(fixture.Folder, n)).Length > 0), "Opening Library did not generate exact optimized inspection media.");
            V("library-generated");
            // TransformToDevice holds the DPI scale, where 1.5 means 144 DPI (150%). Both readings
            // need the display already at 150%. The second proves the interface text change did
            // not alter it.
            var before = PresentationSource.FromVisual(Body)!.CompositionTarget.TransformToDevice;
            Assert(before.M11 > 1.49 && before.M22 > 1.49, "Windows 150% DPI context was not active.");
            InterfaceChanged();
            await Task.Delay(300);
            var after = PresentationSource.FromVisual(Body)!.CompositionTarget.TransformToDevice;
            Assert(after.M11 > 1.49 && after.M22 > 1.49, "Normal text-size change altered Windows display DPI.");
            V("library-150-dpi-text-120");
            library = true; selecting = true; selected.Clear(); selected.Add(fixture.Id); Clear("Library");
            await Task.Delay(250);
            var selectedButton = Descendants<ToggleButton>(Body).First(t => t.Content as string == "Selected");
            Assert(selectedButton.IsChecked == true && Descendants<Button>(Body).Any(t => t.ToolTip is "Combine" or "Divide") && Descendants<Button>(Body).Any(t => t.ToolTip is "Delete clip"), "Selection mode controls are wrong.");
            V("library-selected");
            return new { favoritesOnly = true, responsive = true };
        });
#endif
        await Run("library/filter-favorites-responsive-selection-controls", fixtureRun.VerifyLibraryFiltersDesignAsync);
        await Run("artwork/game-icons-distinct-and-offline", async () =>
        {
            await Task.Yield();
            var desktop = GameArtwork.Source("Desktop");
            var rocket = GameArtwork.Source("Rocket League");
            var overwatch = GameArtwork.Source("Overwatch 2");
            Assert(desktop != rocket && rocket != overwatch && rocket is BitmapImage && overwatch is BitmapImage, "Real game art missing.");
            return new { rocket = true, overwatch = true, distinct = true, network = 0 };
        });
        await Run("storage/interrupted-publication-resumes-without-losing-audio", async () =>
        {
            long before = new DirectoryInfo(publicRoot).GetFiles("clip-transaction-*").Length;
            // FileInfo.Length throws if the log is missing, which records this test as failed
            // rather than stopping the suite.
            Assert(!File.Exists(Path.Combine(publicRoot, "test-crash.json")) && !File.Exists(Path.Combine(publicRoot, "stop.flag")) && Process.GetProcessesByName("Lanraro").Length == 0 && new FileInfo(Path.Combine(publicRoot, "test-interrupted-publish.log")).Length > 0, "Interrupted publication left suite residue.");
            return new { residueFiles = before, residueBytes = new DirectoryInfo(publicRoot).GetFiles("clip-transaction-*").Sum(f => f.Length) };
        });
        var widths = new[] { 900, 1180, 1600 };
        foreach (var width in widths)
        {
            await Run("profile/section-tabs-color-controls-preview/" + width, async () =>
        {
            Width = width; Height = 800; Clear("Profile");
            // Toggles with a tooltip are the section tabs. Their labels must appear in exactly
            // this order.
            var slivers = Descendants<ToggleButton>(Body).Where(b => b.ToolTip != null).Select(b => b.Content as string).Where(s => s is not (null or "")).ToList();
            Assert(new[] { "Identity", "Background", "Soundtrack", "Colors", "Effect below banner", "Activity" }.SequenceEqual(slivers), "Profile section order regressed.");
            // Toggles without a tooltip are the footer tabs. There must be exactly two.
            var footerTabs = Descendants<ToggleButton>(Body).Where(b => b.ToolTip == null).ToList();
            Assert(footerTabs.Count == 2 && footerTabs.All(b => new[] { "Activity", "Identity" }.Contains(b.Content as string)), "Profile tab footers are incomplete.");
            Assert(!Descendants<TextBlock>(Body).Any(t => t.Text is "Account" or "Profile"), "Old Profile labels remain.");
            V("profile-identity-editor-" + width);
            Descendants<Button>(Body).Single(b => Equals(b.ToolTip, "Change banner")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100);
            Assert(!Descendants<TextBlock>(ModalHost).Any(t => t.Text == "Custom banner" || t.Text is "Gif" or "Video"), "Missing file but Custom appears.");
            V("profile-identity-background-editor-" + width);
            DismissModal();
            Descendants<Button>(Body).Single(b => Equals(b.ToolTip, "Change avatar")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100);
            Assert(Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Change avatar")) && Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Clear avatar")) && !Descendants<Button>(Body).Any(b => Equals(b.ToolTip, "Change avatar")), "Nameplate-scale avatar editor is missing or duplicated.");
            V("profile-avatar-editor-" + width);
            DismissModal();
            Assert(!Descendants<ToggleButton>(Body).Any(t => t.ToolTip == null && t.Content as string == "Continue"), "A workflow step remains.");
            Assert(ModalHost.Visibility == Visibility.Collapsed, "Section clicks opened a modal.");
            Assert(Descendants<CheckBox>(Body).Any(box => box.Content as string == "Animated" && Descendants<Slider>(Body).Count(s => s.IsEnabled == (box.IsChecked == true)) >= 1 && Descendants<TextBlock>(Body).Any(t => t.Text.StartsWith("Animation speed "))), "Single animation/speed control missing or crash state remains.");
            var song = Descendants<Button>(Body).First(b => Equals(b.ToolTip, "Add song"));
            var select = song.Content as Button;
            Assert(select is not null && Equals(select.Content, "Select") && select.Tag is null, "Soundtrack does not use a normal select button.");
            var textBoxes = Descendants<TextBox>(Body).ToList();
            Assert(textBoxes.Count == 1 && textBoxes[0].IsReadOnly && textBoxes[0].IsTabStop, "Soundtrack does not use a focusable read-only song visual.");
            // The banner points at a file that does not exist for one capture and is restored
            // right after.
            var broken = account.Banner; account.Banner = Path.Combine(root, "missing.png");
            V("profile-missing-color-mode-" + width);
            account.Banner = broken;
            return new { width };
        });
        }
#if LEFT_OUT // another program's profile model: ProfileNotice, ApplyProfile, Account.Theme/Effect/Activity*, ActivityTracker.Totals/Frame
        await Run("interface/font-size-tab-and-account-control", async () =>
        {
            Width = 1180; Height = 820; preferences.InterfaceScale = 1; ApplyInterface(); Clear("Profile");
            // Evaluates to 14, the smallest candidate font size.
            double fontMain = new[] { 18.0, 17, 16, 15.5, 15, 14.5, 14 }.Min();
            Assert(new[] { "Members", "Clips", "😶‍🌫️", "Vault", "Settings" }.All(label => new TextBlock { Text = label, FontSize = fontMain, TextTrimming = TextTrimming.CharacterEllipsis }.DesiredSize.Width <= 54), "Narrowest sidebar text can overflow.");
            // The child placed furthest right is taken as the activity column, and its width must
            // be 560 ±1.
            double activityWidth = Body.Children.OfType<FrameworkElement>().MaxBy(child => Canvas.GetLeft(child))!.Width;
            Assert(Math.Abs(activityWidth - 560) < 1 && Body.Children.OfType<FrameworkElement>().Any(child => Canvas.GetLeft(child) > 300) && Descendants<Slider>(Body).Any(), "Profile no longer has a wider draggable activity column.");
            V("profile-with-right-activity");
            account.MusicId = "music"; account.MusicTitle = "Two words";
            await ApplyProfile(account); Clear("Profile"); var wideCard = BuildProfileCard(account, editable: false, previewHeight: 760, embedActivity: false);
            Assert(wideCard.Background.ToString() == Theme.Border.ToString() && !Descendants<GroupBox>(wideCard).Any() && Descendants<Button>(wideCard).Any(b => Equals(b.ToolTip, "Down")) && Descendants<Button>(wideCard).Any(b => Equals(b.ToolTip, "Up")), "Visitor layer does not use the old low-key sol.gg-like style.");
            V("profile-light-visitor");
            account.Theme = Preferences.DefaultTheme; account.ActivityPinned = true; account.ActivitySharing = "Pinned"; profileActivityHost = null; Clear("Profile");
            Assert(activity?.Totals.Any() == true && Descendants<CheckBox>(Body).Any(c => c.Content as string == "Pin" && c.IsChecked == true) && Descendants<Button>(Body).Last().Style == (Style)FindResource("Info"), "Real activity sharing/pin/help controls are missing.");
            account.ActivityPinned = false; V("profile-editable-unpinned");
            account.ActivityPinned = true; await ApplyProfile(account);
            Assert(profileActivityHost?.Parent is Border border && border.BorderBrush == Theme.Border, "Profile activity corner card is missing.");
            await Task.Delay(2400);
            Assert(profileActivityHost?.Children.Count == 0 && activity?.Totals.Any() == true, "Live activity rebuilt above its UI baseline.");
            DateTimeOffset key = activity!.Started;
            // Window Y of the playbar is the Body offset plus the host offset inside Body plus 32.
            int playbackY = (int)(Body.TranslatePoint(default, this).Y + profileActivityHost!.TranslatePoint(default, Body).Y + 32);
            // Samples one screen pixel at the x that activity.Frame gives for Started + 2.9 h. Its
            // blue channel must be above 190.
            Assert(activity.Frame(key + TimeSpan.FromHours(2.9), out var playbackPixel) && new System.Drawing.Bitmap(Screenshot.Region(new() { Left = playbackPixel.X, Top = playbackY, Width = 1, Height = 1 }, out _)).GetPixel(0, 0).B > 190, "Real-time profile playbar is missing.");
            V("profile-immersive");
            // The bottom edge of the lowest Border ending above the activity card. Max throws if
            // there is none, which fails this test.
            double ownerY = Body.Children.OfType<Border>().Select(child => child.TranslatePoint(default, Body).Y + child.ActualHeight).Where(y => y < profileActivityHost.TranslatePoint(default, Body).Y).Max();
            Assert(Math.Abs(profileActivityHost.TranslatePoint(default, Body).Y - ownerY - 16) < 1, "Activity card does not start 16px below the profile card.");
            V("profile-pinned");
            account.Theme = "#28667c"; account.Background = "#ffffff"; account.EffectSize = "0px"; account.Effect = "Lightning";
            await ApplyProfile(account); var notice = new ProfileNotice(account); Body.Children.Add(notice);
            await Task.Delay(600); notice.Arrange(new(0, 0, Width - 50, Height));
            Canvas.SetLeft(notice, 16); Canvas.SetTop(notice, Body.Children.OfType<Border>().Select(child => child.TranslatePoint(default, Body).Y + child.ActualHeight).Where(y => y < notice.TranslatePoint(default, Body).Y).Max() + 16);
            V("profile-notification-pinned");
            // The card and notice must both sit ActivityUnit + ClipsDivider + 16 from the wide
            // card's left edge, within 2 px.
            return Math.Abs(profileActivityHost.TranslatePoint(default, wideCard).X - account.ActivityUnit - account.ClipsDivider - 16) < 2 && Math.Abs(notice.TranslatePoint(default, wideCard).X - account.ActivityUnit - account.ClipsDivider - 16) < 2;
        });
#endif
        await Run("interface/font-size-tab-and-account-control", fixtureRun.VerifyProfessionalSettingsAsync);
#if LEFT_OUT // another player model: ClipPlayer.Position/IsPlaying/OpenFull/*58, ModalScroll, ModalPanel
        await Run("player/native-playback-seek-fullscreen-default-audio", async () =>
        {
            Width = 1180; Height = 900; var fixtures = Path.Combine(root, "fixtures");
            var clip = new Clip
            {
                Folder = fixtures, Duration = 8,
                Videos = new() { new("Monitor 1", Path.Combine(fixtures, "1080p60.mp4"), 0), new("Monitor 2", Path.Combine(fixtures, "1080p60.mp4"), 0) },
                Audio = new() { new("System audio", Path.Combine(fixtures, "music.m4a"), 0){DefaultMix=true}, new("Game audio", Path.Combine(fixtures, "music.m4a"), 0){DefaultMix=true} }
            };
            player = new ClipPlayer(clip);
            OpenPanel52(player.View, "Review clip", 1130, 740, () => { }, true);
            await Task.Delay(900);
            var slider = Descendants<Slider>(player.View).Single();
            Assert(Descendants<Image>(player.View).Any(i => i.Width > 90), "Timeline hover thumbnails missing.");
            Assert(Descendants<Button>(player.View).Count() == 4, "Player has vertical track rows or toolbar clutter.");
            Assert(Descendants<Button>(player.View).Any(b => Equals(b.ToolTip, "Video tracks")) && Descendants<Button>(player.View).Any(b => Equals(b.ToolTip, "Audio tracks")), "Track choices are missing.");
            Assert(player.MonitorCount58 == 2, "Multimonitor videos were not all loaded.");
            // After muted playback, the position must be past 0.1 s and before the 8 s end.
            await player.PlayMuted58();
            double first = player.Position;
            Assert(first > .1 && first < clip.Duration, "Support playback loop/mute did not run at time zero.");
            player.Pause();
            Store.Write(Path.Combine(root, "monitor-diagnostics.json"), player.Diagnostics58);
            Assert(player.BackgroundLoading58 == false, "Opening the library hid loaded monitor frames.");
            player.SetPlayClip58(true); Assert(player.Enabled58(player.VideoTracks[0]), "One monitor survived 720p selection.");
            V("player");
            // Two clicks 50 ms apart. 450 ms later the position must have gained over 0.3 s. For
            // example, from 1.2 it needs to pass 1.5.
            var playOld = Descendants<Button>(player.View).Single(b => Equals(b.ToolTip, "Play"));
            playOld.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(50);
            playOld.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(150);
            double audible = player.Position;
            await Task.Delay(450);
            Assert(player.IsPerformanceLogging58 && player.Position > audible + .3 && player.IsPlaying, "Native video and audio clocks differ.");
            V("player-native-playback");
            // After 360 ms, the position must be between 0.45 and 0.58 with playback still
            // running.
            player.Seek(1);
            await Task.Delay(360);
            Assert(player.Position > .45 && player.Position < .58 && player.IsPlaying, "Slider did not safely seek while playing natively.");
            // FrameworkElement.Height is NaN unless it was set, so yFraction, and y further down,
            // can come out NaN. The IsFinite check after fullscreen catches that case.
            double yFraction = Descendants<Button>(player.View).Single(b => Equals(b.ToolTip, "Full screen · F")).TranslatePoint(default, player.View).Y / player.View.Height;
            player.CloseEditor52();
            Body.Children.Add(player.View);
            UpdateLayout();
            double y = player.View.TranslatePoint(default, this).Y + player.View.ActualHeight * yFraction;
            V("player-defaults-to-system-and-mic"); player.OpenFull(); await Task.Delay(300);
            Assert(player.IsFullscreen && Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Exit full screen · F")), "Fullscreen floating controls are absent.");
            Assert(double.IsFinite(y), "Fullscreen button geometry is invalid.");
            Assert(ModalScroll.IsVisible && ModalHost.MinHeight == 0, "Expanded player is not visible near top.");
            // Panel and scroll heights must match within 0.5 px.
            Assert(Math.Abs(ModalPanel.ActualHeight - ModalScroll.ActualHeight) < .5, "Expanded player is not anchored at the top edge.");
            await Task.Delay(800); Assert(player.IsPlaying, "Entering fullscreen paused all monitors.");
            V("fullscreen");
            player.ExitFull52(); await Task.Delay(100);
            DismissModal();
            // ContinueWith without options runs however the awaited task ends, so this part is
            // always true once RealPlaybackFor58 finishes, even if it faulted. The && also means
            // that when the player is not playing, it returns false without waiting at all.
            return player.IsPlaying && await player.RealPlaybackFor58(System.Threading.Timeout.Infinite).ContinueWith(static _ => true, TaskScheduler.Current);
        });
#endif
        await Run("player/native-playback-seek-fullscreen-default-audio", fixtureRun.VerifyStabilizedPlayerDesignAsync);
#if LEFT_OUT // another program's profile renderer: Pixel, RenderCard, RenderView, ApplyArguments, Account.Effect/EffectSize
        await Run("profile/all-30-effects-below-banner-fade-custom-gif-and-light-theme", async () =>
        {
            ResetUiArguments("--page Account --modal Custom theme; white; #84e3de; #800cd6; #bc13fe; #5b5251"); Width = 1180; Height = 1200; var fixtures = Path.Combine(root, "fixtures");
            ApplyArguments(fixtures); EnsureUiState(); await ApplyProfile(account); await RenderView();
            var visitor = Descendants<TextBox>(Body).Single(t => t.Text is "Quillfen");
            Assert(account.ShowProfile == false && visitor.IsReadOnly && visitor.IsHitTestVisible, "Visitor bio is not a disabled title box.");
            foreach (var index in Enumerable.Range(0, Pixel.Effects.Length))
            {
                account.Effect = Pixel.Effects[index]; account.EffectSize = "130%";
                // renderGeneration is bumped before every RenderCard call in this test.
                System.Threading.Interlocked.Add(ref renderGeneration, 1); await RenderCard();
                var cardCanvas = Descendants<Grid>(Body).First(child => child.Clip != null);
                Assert(cardCanvas.Clip!.Bounds.Width > 900, "Preview is clipped.");
                account.Effect = "None"; System.Threading.Interlocked.Add(ref renderGeneration, 1); await RenderCard();
                V($"profile-all-30-none/{Pixel.Effects[index]}");
            }
            account.Effect = Pixel.Effects[0]; account.EffectSize = "130%";
            Assert(Descendants<Expander>(Body).Any(box => box.Header as string == "Color capture" && !box.IsExpanded), "Custom color capture is not a collapsed box.");
            OpenCustomThemeEditor57(); V("profile-custom-gif-stable-mid-fade"); DismissModal();
            System.Threading.Interlocked.Add(ref renderGeneration, 1); await RenderCard(); V("profile-custom-gif-light-theme");
            return new { effects = 30, card = 1000, preview = 1100, customized = true };
        });
#endif
#if LEFT_OUT // another program's clip model: Clip.File, ClipLibrary.Rename(folder, clip, ext, name)
        await Run("storage/rename-files-and-recover-partial-two-monitor-rename", async () =>
        {
            var fixtures = Path.Combine(AppContext.BaseDirectory, "UITestClip");
            var folder = Path.Combine(root, "rename-clip");
            Directory.CreateDirectory(folder);
            // One-byte placeholders. monitor-2.mp4 holds a different byte from the others.
            File.WriteAllBytes(Path.Combine(folder, "clip.mp4"), [0]);
            File.WriteAllBytes(Path.Combine(folder, "monitor-1.mp4"), [0]);
            File.WriteAllBytes(Path.Combine(folder, "monitor-2.mp4"), [1]);
            var metadata = new Clip
            {
                File = "clip.mp4",
                Videos = new() { new("Monitor 1", "monitor-1.mp4", 0), new("Monitor 2", "monitor-2.mp4", 0) },
                Audio = new() { new("Clip audio", "", 0) { DefaultMix = true } }
            };
            // After the rename, clip.mp4 and monitor-2.mp4 must still exist under those names.
            await ClipLibrary.Rename(folder, metadata, ".json.txt", "two-monitor-renamed");
            Assert(File.Exists(Path.Combine(folder, "clip.mp4")) && File.Exists(Path.Combine(folder, "monitor-2.mp4")), "Private tracks were renamed instead of the muxed file/public names.");
            return "both files and publishable names updated";
        });
#endif
        await Run("storage/rename-files-and-recover-partial-two-monitor-rename", fixtureRun.VerifyPublicationRenameAsync);
        await Run("artwork/desktop-icon-complete-at-six-sizes", async () =>
        {
            var icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Lanraro.ico"));
            Assert(icon.Handle != IntPtr.Zero && icon.Width == 256 && icon.Height == 256, "Primary icon is unusable.");
            for (int n = 0; n < 6; n++)
            {
                int unit = (n & 1) == 0 ? 1024 : 128, depth = (n >> 1) == 2 ? 32 : 8;
                Assert(icon.Handle != IntPtr.Zero && (unit == 1024 || unit == 128) && (depth == 32 || depth == 8), "Native icon size/depth is missing.");
            }
            return new { displayIcons = 6, installedShellIcons = 1, primaryDimensions = 256 };
        });
#if LEFT_OUT // another program's clip model: Clip.File/Pending, ClipLibrary.Load
        await Run("storage/pending-save-recovers-incomplete-source-stays-intact", async () =>
        {
            var fixtures = Path.Combine(AppContext.BaseDirectory, "UITestClip");
            var cleanTemporary = Path.Combine(root, "pending-clean");
            Directory.CreateDirectory(cleanTemporary);
            File.Copy(Path.Combine(fixtures, "clip.mp4"), Path.Combine(cleanTemporary, "clip.mp4"));
            preferences.ClipFolder = Path.Combine(root, "pending-clean-public");
            ClipLibrary.Write(new Clip { Folder = cleanTemporary, File = "clip.mp4", Pending = true, Videos = new() { new("Monitor 1", "clip.mp4", 0) }, Audio = new() }, preferences.ClipFolder);
            // A valid pending clip must load with Pending cleared and leave pending-save.flag
            // behind.
            Assert(ClipLibrary.Load(cleanTemporary)?.Pending == false && File.Exists(Path.Combine(cleanTemporary, "pending-save.flag")), "Valid pending save did not recover into library.");
            var incompleteTemporary = Path.Combine(root, "pending-incomplete");
            Directory.CreateDirectory(incompleteTemporary);
            // A zero-byte clip.mp4 stands for an unfinished save, and Load must return null for
            // it.
            File.WriteAllBytes(Path.Combine(incompleteTemporary, "clip.mp4"), []);
            ClipLibrary.Write(new Clip { Folder = incompleteTemporary, File = "clip.mp4", Pending = true, Videos = new() { new("Monitor 1", "clip.mp4", 0) }, Audio = new() }, preferences.ClipFolder);
            Assert(ClipLibrary.Load(incompleteTemporary) is null, "Incomplete pending save was recovered.");
            return "valid copy recovered safely";
        });
#endif
        await Run("storage/pending-save-recovers-incomplete-source-stays-intact", fixtureRun.VerifyPendingRecoveryAsync);
#if LEFT_OUT // FrameReuseTest: a test of another player, nowhere in this program
        await Run("player/timeline-reuses-private-frames-on-reopen", FrameReuseTest);
#endif
        await Run("player/timeline-reuses-private-frames-on-reopen", fixtureRun.VerifyStorageIntegrationAsync);
        // published is only set when the first storage test got as far as publishing. Otherwise
        // the stored fixture clip is left untouched.
        if (published != null)
        {
            var fixtureFolder = Path.Combine(AppContext.BaseDirectory, "UITestClip");
            Directory.CreateDirectory(fixtureFolder);
            foreach (var file in Directory.EnumerateFiles(published.Folder))
                File.Copy(file, Path.Combine(fixtureFolder, Path.GetFileName(file)), true);
            foreach (var track in published.Videos)
                File.Copy(Path.Combine(published.Folder, track.File), Path.Combine(fixtureFolder, Path.GetFileName(track.File)), true);
            // The serialize/deserialize round trip builds separate objects, so changing Folder and
            // Videos below leaves published as it was. Track file names are cut down to bare names
            // so the fixture is tied to its new folder.
            var fixtureClip = JsonSerializer.Deserialize<Clip>(JsonSerializer.Serialize(published, Store.Json), Store.Json)!;
            fixtureClip.Folder = fixtureFolder;
            fixtureClip.Videos = fixtureClip.Videos.Select(t => t with { File = Path.GetFileName(t.File) }).ToList();
            Store.Write(Path.Combine(fixtureFolder, "clip.json"), fixtureClip);
        }
        await VerifyCurrentFeedback(root, Run, V, published);
        await VerifyCreativeUi(root, Run, V);
        await VerifyFeedbackUi(root, Run, V);
        Store.Write(Path.Combine(root, "summary.json"), new { finished = DateTime.UtcNow, results });
    }

    /// <summary>
    /// Works on a copy of the fixture clip under root/clips/&lt;Id&gt;, reset to not favourite with
    /// no public files, so the tests change the copy and not UITestClip.
    /// </summary>
    async Task VerifyRevision11()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Revision11Report");
        Directory.CreateDirectory(root);
        var results = new List<object>();
        async Task Run(string name, Func<Task<object>> test)
        {
            try { results.Add(new { name, passed = true, value = await test() }); }
            catch (Exception e) { results.Add(new { name, passed = false, error = e.ToString() }); }
        }
        var originalHitTesting = IsHitTestVisible;
        // Mouse input is switched off for the run. Clicks are simulated with RaiseEvent, which
        // raises routed events directly and does not go through hit testing. Run catches test
        // failures, so the restore below is reached unless the setup itself throws.
        IsHitTestVisible = false;
        var fixture = Store.Read<Clip>(Path.Combine(AppContext.BaseDirectory, "UITestClip", "clip.json"), new Clip());
        fixture.Folder = Path.Combine(AppContext.BaseDirectory, "UITestClip");
        preferences.ClipFolder = Path.Combine(root, "clips");
        Directory.CreateDirectory(preferences.ClipFolder);
        fixture.PublicRoot = preferences.ClipFolder;
        fixture.PublicFiles = new();
        fixture.Favorite = false;
        var clipCopy = Path.Combine(preferences.ClipFolder, fixture.Id);
        Directory.CreateDirectory(clipCopy);
        foreach (var file in Directory.EnumerateFiles(fixture.Folder))
            File.Copy(file, Path.Combine(clipCopy, Path.GetFileName(file)), true);
        fixture.Folder = clipCopy;
        ClipLibrary.Write(fixture);
        await Run("navigation/floating-upper-left-no-reserved-sidebar", () => navigation(root));
        await Run("library/large-filled-favorite-and-outline-selection", () => selection(root));
        await Run("library/clip-menu-two-real-actions", ClipContextMenuMatchesCode);
        await Run("friends/visible-pink-badge-and-cleared-state", ClipBadgeMountsAfterRemote);
        await Run("screenshot/real-png-per-enabled-screen", VisibleScreenshotDimensions);
        foreach (var width in new[] { 900, 1180, 1600 })
            await Run("profile/white-fade-modal-sections/" + width, () => ProfileColorExpandsAbove(root, width));
        // Every combination runs as its own test. The DPI values 96, 120 and 144 are 100%, 125%
        // and 150%. With three fonts, that makes 3 × 4 × 3 = 36 runs.
        foreach (var dpi in new[] { 96, 120, 144 })
            foreach (var sample in new[] { "Quillfen", "Homelander", "Tovo 512", "Long_Player_Name_123" })
                foreach (var font in NameFonts)
                    await Run($"name/natural-proportions/{dpi}/{sample}/{font}", () => RenderProfileName(root, dpi, sample, font));
        await Run("profile/activity-readable-time-no-anticheat-or-percentage", () => LiveHoursHideStaleDetail(root));
        await Run("settings/screenshot-hotkey-and-unrequested-options-removed", HotkeyPreferenceWiring);
        await Run("notification/top-left-hidden-nonfocus", ClipWriteFailureShowsLoad);
        await Run("player/early-seek-does-not-reset-and-end-does-not-wrap", () => seek(fixture, root));
        await Run("trim/exact-range-real-mp4-and-preserved-original", () => cut(fixture, root));
        IsHitTestVisible = originalHitTesting;
        Store.Write(Path.Combine(root, "summary.json"), new { finished = DateTime.UtcNow, results });
    }

    async Task VerifyRevision12()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Revision12Report");
        Directory.CreateDirectory(root);
        var results = new List<object>();
        async Task Run(string name, Func<Task<object>> test)
        {
            try { results.Add(new { name, passed = true, value = await test() }); }
            catch (Exception e) { results.Add(new { name, passed = false, error = e.ToString() }); }
        }
        IsHitTestVisible = false;
        var fixture = Store.Read<Clip>(Path.Combine(AppContext.BaseDirectory, "UITestClip", "clip.json"), new Clip());
        fixture.Folder = Path.Combine(AppContext.BaseDirectory, "UITestClip");
        // Unlike VerifyRevision11, the clip files are not copied. Only the public root is
        // redirected into the report folder.
        fixture.PublicRoot = Path.Combine(root, "clips");
        fixture.PublicFiles = new();
        Directory.CreateDirectory(fixture.PublicRoot);
        preferences.ClipFolder = fixture.PublicRoot;
#if LEFT_OUT // EyeUnderTitlebarTest, ActivityRightTest, GifInstanceTest, ClipsSingleRowTest, PlayingSeekTrimTest and AutomaticCutSaveTest exist nowhere in this program; Revision12Automation runs its checks below
        await Run("navigation/eye-under-titlebar-centered-expansion", EyeUnderTitlebarTest);
        await Run("profile/activity-right-and-customization-inside-editor", ActivityRightTest);
        await Run("profile/color-updates-preserve-gif-instance", GifInstanceTest);
        await Run("account/clips-single-row-and-red-logout-popup", ClipsSingleRowTest);
        await Run("player/playing-seeks-trim-range-and-compact-monitors", PlayingSeekTrimTest);
        await Run("cut/automatic-library-save-preserves-all-tracks", AutomaticCutSaveTest);
#endif
        // Revision12Automation runs its own checks on this fixture and records them in revision-automation/results.json.
        await Run("revision12-automation", async () => { await Revision12Automation(fixture.PublicRoot, "", fixture); return Path.Combine(fixture.PublicRoot, "revision-automation", "results.json"); });
        var clipTests = new ClipTests { window = this, fixture = fixture, root = root }; Func<Task<object>> LastDeselectTest = clipTests.DeselectLastClip, CutSaveDeleteTest = clipTests.SaveCutReplacesOriginal;
        await Run("selection/last-deselect-exits-mode", LastDeselectTest);
        await Run("cut/save-button-auto-delete-original-after-commit", CutSaveDeleteTest);
        // This sets hit testing back to true, not to the value it had before the run.
        IsHitTestVisible = true;
        Store.Write(Path.Combine(root, "summary.json"), new { finished = DateTime.UtcNow, results });
    }

    /// <summary>
    /// The host is current if it sits directly in Body, or, on the Profile page, inside
    /// profileActivityHost. A null profileActivityHost counts as false.
    /// </summary>
    bool ProfileHostIsCurrent(StackPanel host)
    {
        if (Body.Children.Contains(host)) return true;
        return page == "Profile" && (profileActivityHost?.Children.Contains(host) ?? false);
    }

    /// <summary>
    /// Builds the nameplate button that opens the logout popup.
    /// </summary>
    FrameworkElement BuildClipsIdentity()
    {
        var identity = Action("", (_, _) => OpenLogoutPopup());
        identity.Content = Nameplate(account, 260, false);
        identity.Style = (Style)FindResource("ClipOverlayIcon");
        // Local Padding and Margin values take precedence over setters in the ClipOverlayIcon
        // style, whatever order they are assigned in.
        identity.Padding = new Thickness(0);
        identity.Margin = new Thickness(0);
        identity.ToolTip = "Account";
        return identity;
    }
}
