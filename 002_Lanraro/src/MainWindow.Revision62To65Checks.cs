/*
 * Runs self-checks inside the main window: each VerifyRevision method sizes and shows the window,
 * drives real UI surfaces (profile editor, account popup, playback, star field, soundtrack
 * decorations, identity banners), samples animation and rendering state after fixed delays, and
 * writes result.json under the given root. That file holds ok true with the collected result
 * objects, or ok false with the exception text and whatever results were gathered before the
 * failure. The methods share window state (account, preferences, profileConfirmBypass, the
 * parallax fields) and the process-wide update feed probe and OS cursor, restoring some of these
 * in finally. Every method shuts the application down when it ends, so each is the last thing a
 * run does.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Controls = System.Windows.Controls;
using WpfMedia = System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using XamlAnimatedGif;
using Thickness = System.Windows.Thickness;
using Keyboard = System.Windows.Input.Keyboard;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsCursor = System.Windows.Forms.Cursor;
using WinFormsCursors = System.Windows.Forms.Cursors;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks hover glow, account orbit particles and logout shake in both button shapes, then clip
    /// menus, soundtrack colors and fullscreen playback; playbackOnly skips everything before the
    /// playback section.
    /// </summary>
    internal async Task VerifyRevision62(string root, bool playbackOnly = false)
    {
        Directory.CreateDirectory(root);
        var results = new List<object>();
        // Saved so the real account can be put back at the start of the playback section, after
        // the UI checks.
        var original = account;
        // The test moves the native pointer, so its start position is kept and restored in
        // finally; if GetCursorPos fails, default (0,0) is used instead.
        var originalCursor = GetCursorPos(out var cursorPoint) ? cursorPoint : default;
        // Replaces the update feed with one that reports the current version as latest and lists
        // no releases, so update state stays fixed during the checks.
        AppUpdates.FeedProbe61 = () => Task.FromResult(new ReleaseFeed
        {
            Latest = AppUpdates.Current,
            Releases = []
        });
        try
        {
            verifyingCore = true;
            WindowState = WindowState.Normal;
            // A fixed window size keeps the width comparisons and snapshots reproducible from run
            // to run.
            Width = 1600;
            Height = 1000;
            // Keeps the window above others so the native pointer placed by SetCursorPos lands on
            // this window's buttons.
            Topmost = true;
            Show();
            Activate();
            await Task.Delay(250);

            if (!playbackOnly)
            {
                // Two passes, first with the "NEW" button shape and then with "Classic"; each
                // applies the shape before rebuilding the profile view.
                foreach (var classic in new[] { false, true })
                {
                    preferences.ButtonShape = classic ? "Classic" : "NEW";
                    ApplyInterface();

                    Clear("Profile");
                    Body.Children.Add(BuildProfileCard(account, true, 700));
                    OpenProfileEditorHome();
                    await Task.Delay(300);
                    // Forces a layout pass so ActualWidth values are current before they are
                    // compared.
                    UpdateLayout();
                    var song = Descendants<Button>(ModalHost)
                        .Single(button => Equals(button.ToolTip, "Soundtrack"));
                    // The Soundtrack button must span two grid columns and be within 2 pixels of
                    // its parent grid's width. For example, in a 500-pixel grid it must be wider
                    // than 498.
                    Expect(Controls.Grid.GetColumnSpan(song) == 2 &&
                        song.ActualWidth > ((Grid)song.Parent).ActualWidth - 2,
                        "Soundtrack does not fill the last Edit profile row.");
                    // Enumerable.Single throws unless exactly one HoverInk exists; that exception
                    // reaches the catch and produces an ok=false result.
                    var glow = Descendants<HoverInk>(song).Single();
                    glow.BeginHover(new Point(song.ActualWidth * 0.5, song.ActualHeight * 0.5));
                    // 1200 ms gives the glow time to reach full strength and stop its per-frame
                    // rendering.
                    await Task.Delay(1200);
                    Expect(glow.HoldStrength > 0.98, "Original hover glow did not brighten.");
                    Expect(glow.GlowRadii.Width > song.ActualWidth * 1.2 &&
                        glow.GlowRadii.Height > song.ActualHeight * 2,
                        "Hover glow lost its original broad spread.");
                    Expect(!glow.RenderingActive, "Settled hover still renders continuously.");
                    // The build count is recorded so the fade-out can be shown to reuse the
                    // existing gradients instead of rebuilding them.
                    var drawings = glow.DrawingBuildCount;
                    SaveSnapshot($"soundtrack-hover-{(classic ? "Classic" : "NEW")}",
                        root);
                    glow.EndHover();
                    await Task.Delay(600);
                    Expect(glow.DrawingBuildCount == drawings,
                        "Fading hover rebuilt its gradients.");

                    // The confirm bypass lets DismissModal close the editor without a prompt; the
                    // previous value is put back right after.
                    var previousProfileConfirmBypass = profileConfirmBypass;
                    profileConfirmBypass = true;
                    DismissModal();
                    profileConfirmBypass = previousProfileConfirmBypass;
                    OpenLogoutPopup();
                    await Task.Delay(150);
                    var orbit = Descendants<RedOrbit>(ModalHost).Single();
                    var actions = Descendants<Button>(ModalHost).ToArray();
                    Expect(orbit.ActiveParticles == 108,
                        "Account orbit lost its original particle density.");
                    // Each popup button is visited with the real OS pointer, not a simulated
                    // event, so IsMouseOver reflects actual hit testing.
                    foreach (var action in actions)
                    {
                        var point = action.PointToScreen(new Point(action.ActualWidth / 2,
                            action.ActualHeight / 2));
                        SetCursorPos((int)point.X, (int)point.Y);
                        await Task.Delay(180);
                        Expect(action.IsMouseOver,
                            "Native pointer did not enter the account action.");
                        // Particle position, frame count and drawing count are sampled, then
                        // sampled again 160 ms later. Frames must advance and the first particle
                        // must move more than 0.1, while the drawing count stays unchanged.
                        var firstParticle = orbit.FirstParticle;
                        var drawingCount = orbit.DrawingBuildCount;
                        var renderedFrames = orbit.RenderedFrames;
                        await Task.Delay(160);
                        Expect(orbit.RenderingActive &&
                            orbit.RenderedFrames > renderedFrames &&
                            (orbit.FirstParticle - firstParticle).Length > 0.1,
                            "Account particles are static.");
                        Expect(orbit.DrawingBuildCount == drawingCount,
                            "Account animation rebuilds its particle drawings.");
                        // Only the "Log out" action is expected to produce a nonzero shared shake.
                        if (Equals(action.ToolTip, "Log out"))
                            Expect(Math.Abs(orbit.SharedShake.X) +
                                Math.Abs(orbit.SharedShake.Y) > 0.01,
                                "Log out no longer shakes.");
                        SaveSnapshot(
                            $"account-{action.ToolTip}-{(classic ? "Classic" : "NEW")}", root);
                        // The pointer is moved to window point (30,60) between actions so the next
                        // action registers a fresh pointer entry.
                        var away = PointToScreen(new Point(30, 60));
                        SetCursorPos((int)away.X, (int)away.Y);
                        await Task.Delay(80);
                    }
                    DismissModal();
                    await Task.Delay(80);
                    // After the popup is dismissed, rendering must stop and the shake must return
                    // to exactly zero.
                    Expect(!orbit.RenderingActive && orbit.SharedShake.X == 0 &&
                        orbit.SharedShake.Y == 0,
                        "Dismissed account effects remain active.");
                    // These flags are fixed literals; they are only added once every check above
                    // in the pass has run through.
                    results.Add(new
                    {
                        surface = classic ? "Classic" : "NEW",
                        movingParticles = true,
                        accountParticles = 108,
                        logoutShake = true,
                        inactiveStopped = true
                    });
                }
                results.Add(await VerifyClipMenu62(Path.Combine(root, "menus")));
            }
            if (!playbackOnly)
                results.Add(await VerifySoundtrackColors62(Path.Combine(root, "colors")));
            // The account is restored here, before playback, so the playback section runs with the
            // original account.
            account = original;

            Clear("Playback");
            var fixtures = Path.Combine(root, "fixtures");
            // Playback length is capped at 15 seconds. A 40-second fixture gives 15, and a
            // 9-second fixture gives 9.
            var duration = Math.Min(15, await Media.Duration(Path.Combine(fixtures, "1080p60.mp4")));
            var clip = new Clip
            {
                Folder = fixtures,
                Duration = duration,
                Videos = [new Track("Monitor 1", Path.Combine(fixtures, "1080p60.mp4"), 0)],
                Audio = [new Track("Clip audio", Path.Combine(fixtures, "music.m4a"), 0)
                    { DefaultMix = true }]
            };
            player = new ClipPlayer(clip, null, false);
            Body.Children.Add(player.View);
            await Task.Delay(500);
            results.Add(await player.FullscreenProbe62(Path.Combine(root, "playback")));
            // The player is set to null after disposal so the finally block's player?.Dispose does
            // not run on it a second time. If a failure happens earlier, finally disposes it
            // instead.
            player.Dispose();
            player = null;
            Expect(AvailableStatusFonts.Length == 8, "Status font count regressed.");
            Store.Write(Path.Combine(root, "result.json"),
                new { ok = true, followups = results, rebuiltTwice = true });
        }
        catch (Exception exception)
        {
            // Results collected before the failure are still written next to the exception text.
            Store.Write(Path.Combine(root, "result.json"),
                new { ok = false, error = exception.ToString(), followups = results });
        }
        finally
        {
            player?.Dispose();
            SetCursorPos(originalCursor.X, originalCursor.Y);
            AppUpdates.FeedProbe61 = null;
            // The application always exits here, whether the checks passed or failed.
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Checks avatar bitmap bounds and caching, the Soundtrack editor row and glow in both shapes,
    /// then runs the account, viewport, music-cancel, artwork, menu and color checks in order.
    /// </summary>
    internal async Task VerifyRevision63(string root)
    {
        Directory.CreateDirectory(root);
        var results = new List<object>();
        // The button shape is changed by the loop below, so the original value is restored in
        // finally.
        var originalShape = preferences.ButtonShape;
        var originalCursor = GetCursorPos(out var cursorPoint) ? cursorPoint : default;
        AppUpdates.FeedProbe61 = () => Task.FromResult(new ReleaseFeed
        {
            Latest = AppUpdates.Current,
            Releases = []
        });
        try
        {
            verifyingCore = true;
            WindowState = WindowState.Normal;
            Width = 1600;
            Height = 1000;
            Topmost = true;
            Show();
            Activate();
            await Task.Delay(250);

            var small = Path.Combine(root, "bitmap-size.png");
            // Creates a 48×24 Bgra32 fixture whose stride is 48×4 = 192 bytes per row, and saves
            // it as a PNG.
            var colors = new byte[48 * 24 * 4];
            var source = WpfMedia.Imaging.BitmapSource.Create(48, 24, 96, 96,
                WpfMedia.PixelFormats.Bgra32, null, colors, 48 * 4);
            var encoder = new WpfMedia.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(WpfMedia.Imaging.BitmapFrame.Create(source));
            using (var stream = File.Create(small))
                encoder.Save(stream);
            // A 1200 bound must leave the 48×24 image at its own size. A 24 bound must give 24×12,
            // which keeps the 2:1 aspect ratio. Loading again with 1200 must return the very same
            // instance, which shows the cache is shared.
            var loaded = ProfileBitmap61.Load(small, 1200);
            var original = ProfileBitmap61.Load(small, 24);
            Expect(loaded.PixelWidth == 48 && loaded.PixelHeight == 24 &&
                loaded.IsFrozen, "Small static avatars were upscaled in memory.");
            Expect(original.PixelWidth == 24 && original.PixelHeight == 12 &&
                ReferenceEquals(loaded, ProfileBitmap61.Load(small, 1200)),
                "Static bitmap bounds or shared cache regressed.");
            results.Add(new
            {
                largeBounds = true,
                smallBounds = true,
                sharedBitmap = true
            });

            foreach (var classic in new[] { false, true })
            {
                preferences.ButtonShape = classic ? "Classic" : "NEW";
                ApplyInterface();
                Clear("Profile");
                Body.Children.Add(BuildProfileCard(account, true, 700));
                OpenProfileEditorHome();
                await Task.Delay(250);
                UpdateLayout();
                var song = Descendants<Button>(ModalHost)
                    .Single(button => Equals(button.ToolTip, "Soundtrack"));
                Expect(Controls.Grid.GetColumnSpan(song) == 2 &&
                    song.ActualWidth > ((Grid)song.Parent).ActualWidth - 2,
                    "Soundtrack does not fill its final Edit profile row.");
                var glow = Descendants<HoverInk>(song).Single();
                glow.BeginHover(new Point(song.ActualWidth * 0.5, song.ActualHeight * 0.5));
                await Task.Delay(1200);
                Expect(glow.HoldStrength > 0.98 &&
                    glow.GlowRadii.Width > song.ActualWidth * 1.2,
                    "Soundtrack lost its broad glow.");
                Expect(!glow.RenderingActive,
                    "Settled Soundtrack glow keeps a rendering callback.");
                // Renders the whole window at its current size into a bitmap and saves it as
                // editor-NEW.png or editor-Classic.png.
                var size = new WpfMedia.Imaging.RenderTargetBitmap(
                    (int)ActualWidth, (int)ActualHeight, 96, 96,
                    WpfMedia.PixelFormats.Pbgra32);
                size.Render(this);
                var renderPath = Path.Combine(root, $"editor-{(classic ? "Classic" : "NEW")}.png");
                encoder = new WpfMedia.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(WpfMedia.Imaging.BitmapFrame.Create(size));
                using (var stream = File.Create(renderPath))
                    encoder.Save(stream);
                glow.EndHover();
                // Unlike revision 62, the bypass is reset to false rather than to a saved previous
                // value.
                profileConfirmBypass = true;
                DismissModal();
                profileConfirmBypass = false;
                results.Add(new
                {
                    surface = classic ? "Classic" : "NEW",
                    visibleSoundtrack = true,
                    broadGlow = true,
                    rendered = true
                });
            }
            // The follow-up checks run one after another; a throw in any of them skips the rest
            // and goes to the catch.
            results.Add(await VerifyAccount63(Path.Combine(root, "account")));
            results.Add(await VerifyProfileViewport63(Path.Combine(root, "viewport"),
                Path.Combine(root, "fixtures", "own-banner.gif")));
            results.Add(await VerifyMusicEditorCancel63());
            results.Add(await GameArtwork.VerifyOfficialArtwork63(
                Path.Combine(root, "artwork-fixtures")));
            results.Add(await VerifyClipMenu62(Path.Combine(root, "menus")));
            results.Add(await VerifySoundtrackColors62(Path.Combine(root, "colors")));
            Expect(AvailableStatusFonts.Length == 8, "Status font count regressed.");
            Store.Write(Path.Combine(root, "result.json"),
                new { ok = true, followups = results, rebuiltTwice = true });
        }
        catch (Exception exception)
        {
            Store.Write(Path.Combine(root, "result.json"),
                new { ok = false, error = exception.ToString(), followups = results });
        }
        finally
        {
            // Closes any modal still open without a confirmation prompt, then restores the shape,
            // cursor and update feed.
            profileConfirmBypass = true;
            DismissModal();
            profileConfirmBypass = false;
            preferences.ButtonShape = originalShape;
            SetCursorPos(originalCursor.X, originalCursor.Y);
            AppUpdates.FeedProbe61 = null;
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Runs the chat and profile music layout checks and records the current update display text in
    /// the result.
    /// </summary>
    internal async Task VerifyRevision64(string root)
    {
        Directory.CreateDirectory(root);
        var results = new List<object>();
        // This feed sets only Latest, unlike the revision 62 and 63 feeds, which also set an empty
        // release list.
        AppUpdates.FeedProbe61 = () => Task.FromResult(new ReleaseFeed
        {
            Latest = AppUpdates.Current
        });
        try
        {
            verifyingCore = true;
            Width = 1600;
            Height = 1000;
            Topmost = true;
            Show();
            Activate();
            await Task.Delay(200);
            results.Add(await VerifyChat64(Path.Combine(root, "chat")));
            results.Add(await VerifyProfileMusicLayout64(Path.Combine(root, "layout")));
            // A font count other than eight throws, which turns the run into an ok=false result
            // through the catch.
            if (AvailableStatusFonts.Length != 8)
                throw new IOException("Status fonts must stay at eight.");
            Store.Write(Path.Combine(root, "result.json"), new
            {
                ok = true,
                followups = results,
                statusFonts = 8,
                updateDisplay = AppUpdates.CurrentDisplay
            });
        }
        catch (Exception exception)
        {
            Store.Write(Path.Combine(root, "result.json"),
                new { ok = false, error = exception.ToString(), followups = results });
        }
        finally
        {
            AppUpdates.FeedProbe61 = null;
            // profileConfirmBypass is left true here, since the application shuts down right
            // after.
            profileConfirmBypass = true;
            DismissModal();
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Checks that the profile view stops star, parallax and atmosphere motion while the clips view
    /// keeps it, that VisibleMotion65 pauses hidden or unloaded animations, that the soundtrack
    /// decorations freeze when collapsed, and that identity banners drop the native tooltip.
    /// </summary>
    internal async Task VerifyRevision65(string root)
    {
        Directory.CreateDirectory(root);
        var results = new List<object>();
        // Neither variable is assigned in this method, so the conditional cleanup in finally does
        // nothing for them.
        Window? sample = null;
        WebView2? browser = null;
        try
        {
            Width = 1180;
            Height = 900;
            ShowProfile();
            await Task.Delay(250);
            // The same stimuli (a star interaction plus a parallax target) are given on the
            // profile view and then on the clips view; only the clips view may respond.
            StarField.Interact(StarField.FirstStar);
            parallaxTarget = new Point(45, 15);
            StartParallax();
            await Task.Delay(350);
            // On the profile view, stars must be in reduced motion with no rendering and zero
            // displacement, and the parallax must be unhooked, at (0,0), with the atmosphere timer
            // off.
            Expect(StarField.ReducedMotion && !StarField.RenderingActive &&
                StarField.MaximumDisplacement == 0,
                "Profile stars still animate.");
            Expect(!parallaxHooked && parallaxPosition.X == 0 &&
                parallaxPosition.Y == 0 && !atmosphereTimer.IsEnabled,
                "Profile backdrop still schedules animation.");
            ShowClips(0);
            await Task.Delay(150);
            StarField.Interact(StarField.FirstStar);
            parallaxTarget = new Point(40, 15);
            StartParallax();
            await Task.Delay(250);
            Expect(!StarField.ReducedMotion && StarField.RenderedFrames > 0 &&
                StarField.MaximumDisplacement > 0,
                "Clips lost interactive stars.");
            Expect(parallaxPosition.X > 0,
                "Clips lost backdrop motion.");
            // There is no delay after ShowProfile, so entering the profile view must clear the
            // motion left over from the clips view immediately.
            ShowProfile();
            Expect(StarField.MaximumDisplacement == 0 &&
                !StarField.RenderingActive && !parallaxHooked,
                "Profile entry retained previous motion.");
            results.Add(new
            {
                starsStopped = true,
                backdropStopped = true,
                clipReturn = true
            });

            // A pink 100×30 border is inserted at index 0 of Body with its X translation animated
            // from 0 to 10 over one second, repeating forever, through an explicit clock that
            // VisibleMotion65 controls.
            var decorative = new Border
            {
                Width = 100,
                Height = 30,
                Background = WpfMedia.Brushes.Pink
            };
            Body.Children.Insert(0, decorative);
            await Task.Delay(100);
            var animatedTransform = new WpfMedia.TranslateTransform();
            decorative.RenderTransform = animatedTransform;
            var animation = new WpfMedia.Animation.DoubleAnimation(0, 10, TimeSpan.FromSeconds(1))
            {
                RepeatBehavior = WpfMedia.Animation.RepeatBehavior.Forever
            };
            var clock = animation.CreateClock();
            animatedTransform.ApplyAnimationClock(WpfMedia.TranslateTransform.XProperty, clock);
            // The clock must run while the element is visible, pause when it is Collapsed, resume
            // when it is shown again, and end paused with no owner once the element is removed
            // from the tree. The using block disposes the lifetime afterwards.
            using (var lifetime = new VisibleMotion65(decorative, clock))
            {
                await Task.Delay(50);
                Expect(lifetime.HasOwner && !clock.IsPaused,
                    "Visible decoration did not run.");
                decorative.Visibility = Visibility.Collapsed;
                await Task.Delay(50);
                Expect(clock.IsPaused, "Hidden decoration kept running.");
                decorative.Visibility = Visibility.Visible;
                await Task.Delay(50);
                Expect(!clock.IsPaused, "Visible decoration did not resume.");
                Body.Children.Remove(decorative);
                await Task.Delay(50);
                Expect(!lifetime.HasOwner && clock.IsPaused,
                    "Unloaded decoration retained its window.");
            }
            results.Add(new { visibleDecorationsRun = true, collapsedDecorationsStop = true });

            // Fills in music fields so the profile shows a spinning disc and a scrolling title.
            // The long title forces the marquee to move.
            account.MusicId = "isolated-test-song";
            account.MusicLink = "";
            account.MusicTitle =
                "A long soundtrack title used to verify motion at the visible playback bar";
            account.MusicLength = 30;
            // The probe ignores the id it receives and always resolves to the music.m4a fixture
            // under root.
            sharedIdProbe52 = _ => Task.FromResult<string?>(
                Path.GetFullPath(Path.Combine(root, "music.m4a")));
            ShowProfile();
            await Task.Delay(350);
            var disc = Descendants<SilverDisc53>(Body).Single();
            var spin = (WpfMedia.RotateTransform)disc.RenderTransform;
            var marquee = Descendants<SongMarquee55>(Body).Single();
            var title = marquee.Children.OfType<TextBlock>().First();
            var movement = (WpfMedia.TranslateTransform)title.RenderTransform;
            // Disc angle and title offset are sampled 300 ms apart, and both must change by more
            // than 0.1 while visible.
            var oldSpin = spin.Angle;
            var oldTitle = movement.X;
            await Task.Delay(300);
            Expect(Math.Abs(spin.Angle - oldSpin) > 0.1 &&
                Math.Abs(movement.X - oldTitle) > 0.1,
                "Visible soundtrack decorations stopped moving.");
            disc.Visibility = Visibility.Collapsed;
            marquee.Visibility = Visibility.Collapsed;
            // The extra 100 ms lets the collapse take effect before the new baseline is sampled.
            // Over the next 250 ms, neither value may move by 0.01 or more.
            await Task.Delay(100);
            oldSpin = spin.Angle;
            oldTitle = movement.X;
            await Task.Delay(250);
            Expect(Math.Abs(spin.Angle - oldSpin) < 0.01 &&
                Math.Abs(movement.X - oldTitle) < 0.01,
                "Hidden soundtrack decorations kept advancing.");
            results.Add(new { visibleProfileMotion = true, hiddenProfileMotionStopped = true });

            var bannerChecks = new List<object>();
            // Covers four banners: both appearances, each with a display name that differs from
            // the username ("Blue?"/"Wren") and one that matches it ("Tobin").
            foreach (var classic in new[] { false, true })
            {
                ButtonArtwork.ApplyAppearance(classic);
                foreach (var name in new[] { "Blue?", "Tobin" })
                {
                    var clicks = 0;
                    var identity = new Account
                    {
                        Username = name == "Tobin" ? "Tobin" : "Wren",
                        DisplayName = name
                    };
                    var tile = IdentityButton55(identity, 300, true, (_, _) => clicks++);
                    Body.Children.Insert(0, tile);
                    await Task.Delay(60);
                    // The template is applied before inspection so the tooltip and automation
                    // properties set by the template are present.
                    tile.ApplyTemplate();
                    Expect(tile.ToolTip == null && !ToolTipService.GetIsEnabled(tile),
                        "Identity banner still opens a redundant native tooltip.");
                    Expect(AutomationProperties.GetName(tile) == name,
                        "Identity banner lost its accessible name.");
                    // A raised Click must call the callback exactly once and leave the tile
                    // enabled and loaded.
                    tile.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Expect(clicks == 1 && tile.IsEnabled && tile.IsLoaded,
                        "Identity banner no longer opens its account.");
                    bannerChecks.Add(new
                    {
                        name,
                        classic,
                        accessible = true,
                        opens = true,
                        clicks
                    });
                    // Each tile is removed before the next is inserted at index 0, so only one
                    // banner is in Body at a time.
                    Body.Children.Remove(tile);
                }
            }
            results.Add(new { bannerNativeTooltipSuppressed = bannerChecks });
            Store.Write(Path.Combine(root, "result.json"),
                new { ok = true, followups = results });
        }
        catch (Exception exception)
        {
            Store.Write(Path.Combine(root, "result.json"),
                new { ok = false, error = exception.ToString(), followups = results });
        }
        finally
        {
            browser?.Dispose();
            sample?.Close();
            Application.Current.Shutdown();
        }
    }
}
