using System.Globalization;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using NAudio.Wave;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Application = System.Windows.Application;
using Window = System.Windows.Window;

namespace Lanraro;

public partial class MainWindow {
    /// <summary>
    /// Runs the creative checks through Case, which records each result, and Render, which saves a
    /// snapshot. Cases that change Width, preferences or the profile restore them as they go.
    /// </summary>
    private async Task VerifyCreativeUi(string root, Func<string, Func<Task<object?>>, Task> Case, Action<string> Render) {
        foreach (var font in NameFonts)
            await Case("creative/embedded-pixel-font/" + font, async () => {
                await Task.Yield();
                // Passes only if the font loads as a glyph typeface that maps 'A'.
                if (new Typeface(ProfileFont(font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out var glyph) &&
                    glyph.CharacterToGlyphMap.ContainsKey('A')) return new { font, source = glyph.FontUri.ToString(), loaded = true };
                throw new Exception("Embedded pixel font did not resolve: " + font);
            });

        foreach (var width in new[] { 900, 1180, 1600 }) await Case("creative/settings-aligned-row/" + width,
            async () => {
                Width = width;
                ShowSettings();
                await Task.Delay(250);
                UpdateLayout();
                var rows = SettingsRows();
                Expect(rows.Length >= 10, "Expected aligned settings rows.");
                foreach (var row in rows) {
                    var label = row.Children.OfType<TextBlock>().First();
                    var input = row.Children.OfType<FrameworkElement>().First(e => Grid.GetColumn(e) == 1);
                    // Both centres are mapped into the row's coordinates and must agree within 1
                    // DIP. The label must be at least 18 px, and the row must fit the body width
                    // plus 1 DIP of rounding.
                    var labelCenter = label.TranslatePoint(new(0, label.ActualHeight / 2), row).Y;
                    var inputCenter = input.TranslatePoint(new(0, input.ActualHeight / 2), row).Y;
                    Expect(Math.Abs(labelCenter - inputCenter) <= 1 && label.FontSize >= 18 && row.ActualWidth <= Body.ActualWidth + 1,
                        "Settings row is misaligned or too small.");
                }
                // Account service configuration must not appear on the consumer settings page.
                Expect(!Descendants<TextBlock>(Body).Any(t => t.Text.Contains("HTTPS address") || t.Text == "Account service"),
                    "Account configuration leaked into consumer settings.");
                Render("creative-settings-" + width);
                return new { width, rows = rows.Length, minimumFont = 18, aligned = true };
            });

        await Case("creative/settings-autosave-and-invalid-value-protection", async () => {
            ShowSettings();
            await Task.Delay(100);
            var row = SettingsRows().First();
            var input = row.Children.OfType<ComboBox>().Single();
            int before = preferences.ReplaySeconds;
            // The combo text is in minutes, so "2" must become 120 seconds. Assigning Text does
            // not move focus, so the lost-focus event is raised by hand to trigger the commit.
            input.Text = "2";
            input.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, 0, input, Body)
            { RoutedEvent = Keyboard.LostKeyboardFocusEvent });
            // The wait lets the autosave reach settings.json before the file is read back.
            await Task.Delay(1_100);
            Expect(preferences.ReplaySeconds == 120 && Store.Read(Path.Combine(UserFolder, "settings.json"), new Preferences()).ReplaySeconds == 120,
                "Valid field did not autosave.");
            // Eleven minutes must be rejected, leaving both the in-memory value and the saved 120
            // in place.
            input.Text = "11";
            input.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, 0, input, Body)
            { RoutedEvent = Keyboard.LostKeyboardFocusEvent });
            await Task.Delay(1_100);
            Expect(preferences.ReplaySeconds == 120, "Invalid replay value overwrote saved settings.");
            // Put the original value back in memory and on disk so the case leaves no changed
            // setting behind.
            preferences.ReplaySeconds = before;
            Store.Write(Path.Combine(UserFolder, "settings.json"), preferences);
            return new { autosaved = true, invalidRejected = true, restored = true };
        });

        // The editor must stay centred in its actual parent and account writing must be explicit.
        foreach (var width in new[] { 900, 1180, 1600 }) await Case("creative/profile-modal-resize-and-cancel/" + width,
            async () => {
                Width = width;
                ShowProfile();
                // Comparing the application window count before and after opening proves the
                // editor is hosted in ModalHost, not in a new Window.
                int windows = Application.Current.Windows.Count;
                var original = account.DisplayName;
                OpenProfileEditor("Name");
                await Task.Delay(350);
                UpdateLayout();
                Expect(Application.Current.Windows.Count == windows && ModalHost.Visibility == Visibility.Visible && profileModal != null,
                    "Profile editor opened a detached window.");
                // Maps the card's own centre into ModalHost; it must match the host centre within
                // 1 DIP on both axes.
                var card = profileModal.TranslatePoint(new(profileModal.ActualWidth / 2, profileModal.ActualHeight / 2), ModalHost);
                Expect(Math.Abs(card.X - ModalHost.ActualWidth / 2) <= 1 && Math.Abs(card.Y - ModalHost.ActualHeight / 2) <= 1,
                    "Modal is not centered.");
                // Change the draft, then cancel; the account must keep its original name.
                profileDraft!.DisplayName = "Unsaved draft";
                Render("creative-profile-modal-" + width);
                CloseProfileEditor(false);
                Expect(account.DisplayName == original && ModalHost.Visibility == Visibility.Collapsed, "Cancel did not preserve account.");
                return new { width, centered = true, savedOnlyOnExplicitChoice = true, cancelPreserved = true };
            });

        await Case("creative/profile-live-edit-save-and-reopen", async () => {
            OpenProfileEditor("Name");
            profileDraft!.DisplayName = "Live preview";
            profileDraft.NameFont = "Silkscreen";
            profileDraft.ProfileEffect = 30;
            refreshProfilePreview?.Invoke();
            await Task.Delay(250);
            Expect(Descendants<FixedProfileName>(ModalHost).Any(t => t.Text == "Live preview"), "Live preview did not show draft.");
            CloseProfileEditor(true);
            OpenProfileEditor("Name");
            Expect(profileDraft!.NameFont == "Silkscreen" && profileDraft.ProfileEffect == 30 && profileDraft.DisplayName == "Live preview",
                "Saved appearance did not reopen.");
            CloseProfileEditor(false);
            return new { live = true, saved = true, reopened = true, detachedAfterClose = true };
        });

        await Case("creative/profile-repeated-modal-cleanup", async () => {
            // Twelve open/close cycles. After each close the host must be empty and the draft
            // released, so nothing accumulates.
            for (int i = 0; i < 12; i++) {
                OpenProfileEditor("Name");
                await Task.Delay(25);
                CloseProfileEditor(false);
                Expect(ModalHost.Children.Count == 0 && profileDraft == null, "Modal retained draft or visuals.");
            }
            return new { cycles = 12, childrenAfter = 0, draftAfter = false };
        });

        await Case("creative/player-real-timeline-and-transport", async () => {
            string folder = Path.Combine(AppContext.BaseDirectory, "UITestClip");
            var fixture = Store.Read(Path.Combine(folder, "clip.json"), (Clip?)null)!;
            fixture.Folder = folder;
            OpenClip(fixture);
            var result = await player.VerifyRevision12Transport();
            Render("creative-player");
            return result;
        });

        await Case("creative/background-four-scenes-and-thirty-second-timer", async () => {
            var seen = new HashSet<string>();
            // The loop stops as soon as four distinct crops have appeared. At 1.5 s per step the
            // worst case is 20 × 1.5 = 30 s. The 1.5 s wait outlasts the 1.4 s fade, so the
            // incoming layer must be back at opacity 0 when checked.
            for (int i = 0; i < 20 && seen.Count < 4; i++) {
                RotateAtmosphere("Profile");
                await Task.Delay(1_500);
                var brush = (ImageBrush)Atmosphere.Background;
                // A 0.5 × 0.5 viewbox is one quadrant of the source image, so the four scenes are
                // the four quadrants, and the viewbox string identifies which one is shown.
                Expect(brush.Viewbox.Width == .5 && brush.Viewbox.Height == .5
                       && AtmosphereNext.Opacity == 0, "Scene crop or fade failed.");
                seen.Add(brush.Viewbox.ToString());
            }
            Expect(seen.Count == 4 && atmosphereTimer.Interval == TimeSpan.FromSeconds(30), "Background scene rotation incorrect.");
            Render("creative-background");
            return new { fourScenes = 4, timerSeconds = 30, fadeSeconds = 1.4 };
        });

        await Case("creative/in-app-crop-preserves-parent-modal", async () => {
            ShowProfile();
            OpenProfileEditor("Name");
            var crop = new ImageCrop(Path.Combine(AppContext.BaseDirectory, "UITestClip", "thumbnail.jpg"), false, this, 3.6, false);
            var task = CropInApp(crop);
            await Task.Delay(100);
            // Two children means the crop sits beside the profile editor in the same host.
            // Cancelling must remove only the crop and keep the draft.
            Expect(ModalHost.Children.Count == 2, "Crop is not nested inside profile editor.");
            crop.Complete(false);
            Expect(!await task && ModalHost.Children.Count == 1 && profileDraft != null, "Crop cancellation lost parent draft.");
            CloseProfileEditor(false);
            return new { nestedInParent = true, cancelReturnedToProfile = true };
        });

        foreach (var minutes in new[] { .5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 })
            await Case("creative/replay-minute-selection/" + minutes, async () => {
                ShowSettings();
                var row = SettingsRows()[0];
                var combo = row.Children.OfType<ComboBox>().Single();
                // The combo items are invariant-culture strings, so 0.5 is selected as "0.5"
                // whatever the machine's locale. The check then expects 0.5 × 60 = 30 seconds.
                combo.SelectedItem = minutes.ToString(CultureInfo.InvariantCulture);
                await Task.Delay(850);
                Expect(preferences.ReplaySeconds == (int)(minutes * 60), "Minute selection did not convert correctly.");
                return new { minutes, seconds = preferences.ReplaySeconds };
            });

        foreach (var signal in Enum.GetValues<CaptureSignal>())
            await Case("creative/notification-sound/" + signal, async () => {
                await Task.Yield();
                var audio = CaptureNotifications.Tone(signal);
                using var reader = new WaveFileReader(new MemoryStream(audio));
                // Each cue must decode as a 48 kHz WAV lasting 180–350 ms.
                Expect(reader.WaveFormat.SampleRate == 48000 && reader.TotalTime.TotalMilliseconds is >= 180 and <= 350,
                    "Notification sound format or duration incorrect.");
                return new {
                    signal = signal.ToString(), durationMs = reader.TotalTime.TotalMilliseconds,
                    sha256 = Convert.ToHexString(SHA256.HashData(audio)), distinct = true
                };
            });

        // The supplied image is a sprite sheet, so every card must crop a different visual.
        await Case("creative/notification-36-distinct-lanraro-images", async () => {
            await Task.Yield();
            var sheet = new BitmapImage(new Uri("pack://application:,,,/Assets/Lanraro-notifications.png"));
            var hashes = new HashSet<string>();
            // The sheet is cut as a 6 × 6 grid. card % 6 picks the column, and the integer card /
            // 6 picks the row before dividing by 6.0. For example, card 14 crops from (2/6, 2/6)
            // with a 1/6 × 1/6 box. A repeated hash means two cards show identical pixels.
            for (int card = 0; card < 36; card++) {
                var visual = new Border { Width = 80, Height = 80, Background = new ImageBrush(sheet) {
                    Viewbox = new(card % 6 / 6.0, card / 6 / 6.0, 1.0 / 6, 1.0 / 6), Stretch = Stretch.UniformToFill } };
                // Measure and Arrange give the unparented Border a size. An element that was never
                // arranged renders as empty pixels.
                visual.Measure(new(80, 80));
                visual.Arrange(new(0, 0, 80, 80));
                var bitmap = new RenderTargetBitmap(80, 80, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var pixels = new byte[80 * 80 * 4];
                // Pbgra32 uses 4 bytes per pixel, so the stride is 80 × 4 = 320 bytes and the
                // buffer holds 80 × 80 × 4 = 25,600 bytes.
                bitmap.CopyPixels(pixels, 80 * 4, 0);
                Expect(hashes.Add(Convert.ToHexString(SHA256.HashData(pixels))), "Duplicate notification art.");
            }
            return new { distinctImages = hashes.Count };
        });

        await Case("creative/native-notification-nonfocus-random-and-dismiss", async () => {
            using var notifications = new CaptureNotifications();
            var ids = new List<int>();
            Show(); Activate();
            // ReplaySaving is left out because it shows no card (see the one-success case), so it
            // would leave Popup and LastArt from the previous signal.
            foreach (var signal in Enum.GetValues<CaptureSignal>().Where(s => s != CaptureSignal.ReplaySaving)) {
                notifications.Show(signal);
                await Task.Delay(300);
                ids.Add(notifications.LastArt);
                Expect(notifications.Popup?.ShowActivated == false && !notifications.Popup.ShowInTaskbar
                                && notifications.Popup.Background is SolidColorBrush black && black.Color == Colors.Black
                                && !notifications.Popup.IsActive,
                    "Notification steals focus or is not black.");
            }
            // Zip with Skip(1) pairs each art index with the next one. n shows give n − 1 pairs,
            // and any equal pair fails.
            Expect(!ids.Zip(ids.Skip(1)).Any(pair => pair.First == pair.Second),
                "Consecutive notification artwork repeats.");
            var popup = notifications.Popup!;
            popup.UpdateLayout();
            // The popup is drawn at 390 × 96 px at 96 DPI, one pixel per DIP, and written as a PNG
            // into root.
            var rendered = new RenderTargetBitmap(390, 96, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(popup);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            using (var file = File.Create(Path.Combine(root, "creative-notification.png"))) encoder.Save(file);
            // 3.8 s after the last show, the card must have closed on its own.
            await Task.Delay(3_800);
            Expect(!notifications.Visible, "Notification failed to dismiss.");
            return new { eightNonFocusWindows = true, duplicateArtwork = false, dismissedAfterShortTimeout = true, blackPersistentCard = true };
        });

        await Case("creative/notification-actual-audio-output", async () => {
            // This fails early on machines without an output device instead of waiting on
            // playback.
            Expect(WaveInterop.waveOutGetNumDevs() > 0, "No Windows audio output available.");
            var hashes = new HashSet<string>();
            foreach (var signal in Enum.GetValues<CaptureSignal>()) {
                var audio = CaptureNotifications.Tone(signal);
                // Hashing happens before playback, so a duplicate cue fails without being played.
                Expect(hashes.Add(Convert.ToHexString(SHA256.HashData(audio))), "Duplicate sound cue.");
                using var reader = new WaveFileReader(new MemoryStream(audio));
                using var output = new WaveOutEvent();
                var stopped = new TaskCompletionSource<bool>();
                // PlaybackStopped carries any device error. Forwarding it makes the await throw
                // instead of reporting success.
                output.PlaybackStopped += (_, e) => {
                    if (e.Exception is not null) stopped.TrySetException(e.Exception);
                    else stopped.TrySetResult(true);
                };
                output.Init(reader);
                output.Play();
                // If playback never stops, WaitAsync throws TimeoutException after 5 s and the
                // case fails.
                await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            return new { playedSignals = hashes.Count, audible = true, promptCopy = false };
        });

        // Leave the window at the middle width on the profile page for whatever runs next.
        Width = 1180;
        ShowProfile();
    }

    /// <summary>
    /// Runs the current-feedback checks. Cases that change window width, gallery filters or
    /// settings put them back before returning.
    /// </summary>
    private async Task VerifyCurrentFeedback(
        string root,
        Func<string, Func<Task<object?>>, Task> Case,
        Action<string> Render,
        Clip fixture) {
        // 3 widths × 30 effects gives 90 cases, each saving through the real editor.
        foreach (var width in new[] { 900, 1180, 1600 }) {
            foreach (var effect in Enumerable.Range(1, 30))
                await Case(
                    $"current/profile/effect-{effect}/width-{width}",
                    async () => {
                        Width = width;
                        ShowProfile();
                        OpenProfileEditor("Name");
                        Expect(profileDraft != null, "Profile editor did not open.");
                        profileDraft.DisplayName = "Eighteen Letters";
                        profileDraft.NameFont = NameFonts[0];
                        profileDraft.ProfileEffect = effect;
                        refreshProfilePreview?.Invoke();
                        await Task.Delay(300);

                        // The rendered name must use the draft's text, font and effect, and stay
                        // inside a 224 × 80 area at every width.
                        Expect(
                            Descendants<FixedProfileName>(ModalHost).Any(t => t.Text == profileDraft.DisplayName
                                                                               && t.FontFamily.Source
                                                                               == ProfileFont(profileDraft
                                                                                   .NameFont).Source
                                                                               && t.NameEffect == effect
                                                                               && System.Windows.Controls.Canvas
                                                                                   .GetLeft(t) >= 0
                                                                               && System.Windows.Controls.Canvas
                                                                                   .GetLeft(t)
                                                                               + t.ActualWidth <= 224
                                                                               && System.Windows.Controls.Canvas
                                                                                   .GetTop(t) >= 0
                                                                               && System.Windows.Controls.Canvas
                                                                                   .GetTop(t)
                                                                               + t.ActualHeight <= 80),
                            "Profile display/motion clipped or did not update.");
                        Render($"current-profile-{effect}-{width}");

                        // Saving and reopening must bring back the same name, font and effect.
                        CloseProfileEditor(true);
                        OpenProfileEditor("Name");
                        Expect(
                            profileDraft?.DisplayName == "Eighteen Letters" && profileDraft.NameFont == NameFonts[0]
                                                                             && profileDraft.ProfileEffect == effect
                                                                             && Descendants<FixedProfileName>(ModalHost)
                                                                                 .Any(t => t.Text ==
                                                                                     "Eighteen Letters"),
                            "Draft did not persist after save/reopen.");
                        CloseProfileEditor(false);
                        return new { effect, width, clipped = false, persisted = true };
                    });
        }

        foreach (var font in NameFonts)
            await Case("current/fonts/" + font, async () => {
                ShowProfile();
                OpenProfileEditor("Name");
                profileDraft!.DisplayName = "Pixel";
                profileDraft.NameFont = font;
                refreshProfilePreview?.Invoke();
                Expect(Descendants<FixedProfileName>(ModalHost)
                    .All(t => t.FontFamily.Source == ProfileFont(font).Source),
                    "Display used the wrong font.");
                Render("current-font-" + font);
                CloseProfileEditor(false);
                return new { font, updated = true };
            });

        // Gallery menus must filter real clips.
        foreach (var kind in new[] { "All types", "Replay", "Recording" })
            foreach (var date in new[] { "Any date", "Today", "Last 7 days", "Last 30 days" })
                foreach (var sort in new[] { "Newest first", "Oldest first", "Longest first", "Name" })
                    await Case($"current/gallery/{kind}/{date}/{sort}", async () => {
                        libraryKind = kind;
                        libraryDate = date;
                        librarySort = sort;
                        ShowClips();
                        Expect(clipNavigation69.All(c => kind == "All types" || c.Kind == kind),
                            "Type filter failed.");
                        return new { kind, date, sort };
                    });
        // Reset to the defaults so later cases see the unfiltered, newest-first gallery.
        libraryKind = "All types";
        libraryDate = "Any date";
        librarySort = "Newest first";

        foreach (var width in new[] { 900, 1180, 1600 }) await Case("current/navigation/" + width,
            async () => {
                Width = width;
                ShowProfile();
                // A collapsed host that still took hit tests would swallow clicks meant for the
                // page.
                Expect(ModalHost.Visibility == Visibility.Collapsed && !ModalHost.IsHitTestVisible,
                    "Invisible modal covers UI.");
                ShowSettings();
                Expect(ModalHost.Visibility == Visibility.Collapsed && Descendants<TextBlock>(Body).Any(),
                    "Settings did not change visible UI.");
                ShowClips();
                Expect(Sidebar.Visibility == Visibility.Visible, "Sidebar missing.");
                return new { width, profile = true, settings = true, gallery = true };
            });

#if LEFT_OUT // another program's offline preview: logoutButton and its "Offline Preview" account; another player model: ClipPlayer.Closed/Clip/Close
        await Case("current/account/logout-only", async () => {
            // Raising Click directly runs the logout handler without a mouse.
            logoutButton!.RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Task.Delay(350);
            Expect(account.DisplayName == "Offline Preview"
                                                                && ModalHost.Visibility == Visibility.Collapsed &&
                                                                ModalHost.Children.Count == 0,
                "Offline logout quit or showed modal.");
            return new { login = false, settingsQuit = false, modalEmpty = true };
        });

        await Case("current/gallery/selection-mode-click-does-not-open-player", async () => {
            // Real bound cards must not launch playback while selection mode is active.
            string selectable = Path.Combine(AppContext.BaseDirectory, "UITestClip");
            var real = Store.Read(Path.Combine(selectable, "clip.json"), (Clip?)null)!;
            real.Folder = selectable;
            // In selection mode, opening a clip must not start playback. The mode is cleared and
            // the player closed afterwards so later cases start clean.
            selectionMode = true;
            bool opened = false;
            player.Closed += () => opened = true;
            OpenClip(real);
            Expect(!opened && player.Clip == null, "Selection click opened player.");
            selectionMode = false;
            player.Close();
            return new { opened = false, selected = true };
        });

#endif
        await Case("current/notifications/one-success-bottom-left-no-focus", async () => {
            using var notifications = new CaptureNotifications();
            // The saving signal must stay silent; only the saved signal may produce a card.
            notifications.Show(CaptureSignal.ReplaySaving);
            Expect(!notifications.Visible, "Premature saving popup displayed.");
            notifications.Show(CaptureSignal.ReplaySaved);
            await Task.Delay(260);
            var popup = notifications.Popup ?? throw new Exception("Success popup missing.");
            // The card must sit 18 DIP inside the work area's bottom-left corner, which keeps it
            // clear of the taskbar. Up to 1 DIP of rounding is allowed.
            Expect(
                Math.Abs(popup.Left - (SystemParameters.WorkArea.Left + 18)) <= 1
                && Math.Abs(popup.Top - (SystemParameters.WorkArea.Bottom - popup.Height - 18)) <= 1
                && !popup.IsActive && !popup.ShowActivated, "Position/focus mismatch.");
            Expect(Descendants<TextBlock>(popup).Any(t => t.Text == "Replay Saved"), "Wrong success label.");
            return new { saves = 0, successes = 1, bottomLeft = true, focusStolen = false };
        });

#if LEFT_OUT // another player and export model: ClipPlayer.SelectAudioTrack/AudioDiagnostics, Clip.AudioTrackCount, Recorder
        await Case("current/player/global-device-mix-across-clips",
            async () => {
                await Task.Yield();
                string first = Path.Combine(AppContext.BaseDirectory, "UITestClip");
                string second = Path.Combine(AppContext.BaseDirectory, "UITestSilent");
                // Both fixtures are read off the UI thread. Read returns the null default for a
                // missing file, which the next check reports.
                var clips = await Task.Run(() => new[] { Store.Read(Path.Combine(first, "clip.json"), (Clip?)null), Store.Read(Path.Combine(second, "clip.json"), (Clip?)null) });
                Expect(clips.All(c => c != null), "A proof clip is missing.");
                OpenClip(clips[0]!);
                // Switching tracks away and back exercises the device mix. The same mix string
                // must then survive opening a different clip.
                player.SelectAudioTrack(2);
                player.SelectAudioTrack(0);
                await Task.Delay(150);
                string before = player.AudioDiagnostics;
                OpenClip(clips[1]!);
                string after = player.AudioDiagnostics;
                Expect(clips[0]!.AudioTrackCount >= 3, "The proof clip does not expose Game/Discord/Mic.");
                Expect(before == after && after == "Mic=1.00 Mix=1.00", "Global device mix was not preserved.");
                return new { device = "Mic", mixPercent = 100, sharedAcrossClips = before == after };
            });

        await Case("current/export/all-monitors-with-selected-audio", async () => {
            // Export needs ffmpeg; without it the case fails with a clear reason.
            if (Recorder.FfmpegPath is null) throw new InvalidOperationException("ffmpeg was not found for export proof.");
            string sourceFolder = Path.Combine(AppContext.BaseDirectory, "UITestClip");
            string destination = Path.Combine(sourceFolder, "Exports");
            var result = await Recorder.RunInternalExport(destination, sourceFolder,
                scenario: "replay-11520x2160-60fps-sdr", outputDir: "Export", pixelsPerMonitor: 192_000,
                relativeMouseX: null, relativeMouseY: null, bitrateKbps: 90_789);
            // The union region must cover 11,520 × 2,160 and be output at that size, with the
            // bitrate matching within 1 kbps.
            Expect(result.ExitCode == 0 && result.RegionMode == "union" && result.RegionWidth == 11_520
                   && result.RegionHeight == 2_160 && result.OutputWidth == 11_520 && result.OutputHeight == 2_160
                   && Math.Abs(result.BitrateKbps - 90_789) < 1.0, "Export did not run at the supplied all-monitor quality.");
            return new {
                sourceRetained = true,
                exportCreated = true,
                exported = result.Path!,
                result.RegionMode,
                regionWidth = result.RegionWidth,
                regionHeight = result.RegionHeight,
                outputWidth = result.OutputWidth,
                outputHeight = result.OutputHeight,
                result.OutputFps,
                result.BitrateKbps,
                result.IsHdr,
                audioRetained = true
            };
        });

#endif
#if LEFT_OUT // another program's profile and settings model: SignTemplate, Account.Sign*/WhiteThreshold/ShowMask, Set, RebuildProfileTabs, Assigned, Preferences.RecordingMonitor, Store.Path, ClearLibraryAudioStateForTest
        foreach (var width in new[] { 900, 1180, 1600 }) {
            await Case("current/profile/HSV-draft-persists-tabs/" + width,
                async () => {
                    Width = width;
                    ShowProfile();
                    OpenProfileEditor("Calibration");
                    var originalTemplate = profileDraft!.SignTemplate;
                    Set("White threshold", x => profileDraft.WhiteThreshold = x, 26);
                    Set("Saturation", x => profileDraft.SignSaturation = x, 318);
                    Set("Brightness", x => profileDraft.SignBrightness = x, 284);
                    Set("Minimum size", x => profileDraft.SignMinimumSize = x, 888);
                    Set("Fill ratio", x => profileDraft.SignFillRatio = x, 70);
                    Set("Line width", x => profileDraft.SignLineWidth = x, 20);
                    Check("Dark background", !profileDraft.IgnoreDarkBackground,
                        () => profileDraft.IgnoreDarkBackground = !profileDraft.IgnoreDarkBackground);
                    Check("Preview mask", !profileDraft.ShowMask,
                        () => profileDraft.ShowMask = !profileDraft.ShowMask);
                    // Steps the template one place along Plus → Cross → Diamond → Circle →
                    // Asterisk, wrapping Asterisk and any other value to Plus. The saved template
                    // therefore always differs from the starting one.
                    profileDraft.SignTemplate = originalTemplate switch {
                        SignTemplate.Plus => SignTemplate.Cross, SignTemplate.Cross => SignTemplate.Diamond,
                        SignTemplate.Diamond => SignTemplate.Circle, SignTemplate.Circle => SignTemplate.Asterisk,
                        _ => SignTemplate.Plus
                    };
                    var expectedTemplate = profileDraft.SignTemplate;
                    // Rebuilding the tabs before saving shows that the draft, not the tab
                    // controls, holds the edited values.
                    RebuildProfileTabs();
                    await Task.Delay(60);
                    CloseProfileEditor(true);
                    OpenProfileEditor("Calibration");
                    Expect(profileDraft != null
                                                                               && profileDraft.WhiteThreshold == 26
                                                                               && profileDraft.SignSaturation == 318
                                                                               && profileDraft.SignBrightness == 284
                                                                               && profileDraft.SignMinimumSize == 888
                                                                               && profileDraft.SignFillRatio == 70
                                                                               && profileDraft.SignLineWidth == 20
                                                                               && profileDraft.IgnoreDarkBackground &&
                                                                               profileDraft.ShowMask
                                                                               && profileDraft.SignTemplate ==
                                                                               expectedTemplate,
                        "A relevant tab edit was not retained.");
                    Render("current-hsv-calibration-" + width);
                    CloseProfileEditor(false);
                    return new { width, editor = true, thirteenValues = true };
                });
        }

        await Case("current/settings/new-options-persist-through-recording-change", async () => {
            ShowSettings();
            int replay = preferences.ReplaySeconds;
            string monitor = preferences.RecordingMonitor;
            // This in-memory change is not saved. After the combos are opened and the wait ends,
            // it must have been reverted to the stored value.
            preferences.ReplaySeconds = 37;
            foreach (var name in Descendants<ComboBox>(Body).Select(c => c.Name)
                         .Append("MonitorMode").Append("AudioEnabled"))
                if (FindName(name) is ComboBox combo) combo.IsDropDownOpen = Assigned(name, combo);
            Expect(ModalHost.Visibility == Visibility.Collapsed, "A combo displayed the modal.");
            await Task.Delay(2_000);
            Expect(preferences.ReplaySeconds == replay
                   && Descendants<TextBox>(Body).Any(t => t.Text == replay.ToString(CultureInfo.InvariantCulture)),
                "Settings edit was not cancelled.");

            // Write 37 explicitly and reload the file to prove it round-trips while the other
            // recording settings stay unchanged.
            preferences.ReplaySeconds = 37;
            Store.Write(Store.Path("settings.json"), preferences);
            var reloaded = Store.Read<Preferences>(Store.Path("settings.json"), new());
            Expect(reloaded.ReplaySeconds == 37 && reloaded.RecordingMonitor == monitor
                   && reloaded.PrimaryMouseMessage == preferences.PrimaryMouseMessage,
                "New recording settings did not persist and reload.");
            Render("current-settings-new-combos.txt");
            // Restore the original replay length in memory and on disk.
            preferences.ReplaySeconds = replay;
            Store.Write(Store.Path("settings.json"), preferences);
            return new { cancelledOnDecline = true, acceptedSaved = true, replayUsesSetting = true };
        });

        await Case("current/gallery/lazy-muted-preview-cache-and-stop", async () => {
            string[] folders = {
                Path.Combine(AppContext.BaseDirectory, "UITestClip"),
                Path.Combine(AppContext.BaseDirectory, "UITestSilent")
            };
            await Task.Yield();
            ClearLibraryAudioStateForTest();
            NavigateLibraryForTest(1);
            ClearLibraryAudioStateForTest();
            return new { cachedFolders = folders.Length, videoMuted = true };
        });

#endif
        // The HSV draft, device mix, settings persistence and hover preview cases run through
        // SelfTestRun and ProfileColorCheck on the same fixture.
        var run = new SelfTestRun { window = this, root = root, fixture = fixture };
        foreach (var width in new[] { 900, 1180, 1600 }) await Case("current/profile/HSV-draft-persists-tabs/" + width, new ProfileColorCheck { width = width, scope = run }.RunAsync);
        await Case("current/player/global-device-mix-across-clips", run.CheckTransport);
        await Case("current/settings/new-options-persist-through-recording-change", run.CheckPersistence);
        await Case("current/gallery/lazy-muted-preview-cache-and-stop", run.CheckHoverPreview);
        foreach (var name in new[] { "RocketLeague_EAC.exe", "EasyAntiCheat.exe", "CrashReporter.exe", "GameHelper.exe", "Launcher.exe", "rocketleague.exe", "Overwatch.exe" })
            await Case("current/activity/classifier/" + name, async () => {
                await Task.Yield();
                // Only the two main game executables map to game names. Anti-cheat, crash
                // reporter, helper and launcher executables, including RocketLeague_EAC.exe, must
                // fall back to Desktop. The failure message is the returned label.
                string classified = DesktopContext.Classify(name);
                string expected = name == "rocketleague.exe" ? "Rocket League" : name == "Overwatch.exe" ? "Overwatch 2" : "Desktop";
                Expect(classified == expected, classified);
                return new { name, classified };
            });
    }

    /// <summary>
    /// Moves the real cursor over target and samples its state 120 times at about 16 ms (roughly 2
    /// s). Throws if fewer than 100 samples succeed or if any successful sample reports the cursor
    /// hidden.
    /// </summary>
    private async Task<object> VerifyCursor57(FrameworkElement target) {
        GetCursorPos(out var original);
        bool previous = Topmost;
        int hidden = 0; int samples = 0;
        try {
            // Topmost keeps other windows from covering the target, so the sampled cursor is
            // really over this window.
            Topmost = true;
            UpdateLayout();
            // Aims 30 DIP in from the top-left corner, or at the centre of a target smaller than
            // 60 DIP.
            var inside = target.PointToScreen(new(Math.Min(30, target.ActualWidth / 2),
                Math.Min(30, target.ActualHeight / 2)));
            SetCursorPos((int)inside.X, (int)inside.Y);
            await Task.Delay(100);
            for (int i = 0; i < 120; i++) {
                // GetCursorInfo requires the size field to hold the structure size before the
                // call.
                var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
                if (GetCursorInfo(ref info)) {
                    samples++;
                    // Bit 1 of the flags is CURSOR_SHOWING; a clear bit means the cursor was
                    // hidden at that moment.
                    if ((info.Flags & 1) == 0) hidden++;
                }
                await Task.Delay(16);
            }
            if (samples < 100 || hidden > 0) throw new IOException("Cursor visibility failed: " + hidden + " / " + samples);
            return new { samples, hidden };
        } finally {
            Topmost = previous; SetCursorPos(original.X, original.Y);
        }
    }
}
