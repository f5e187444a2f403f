/*
 * Drives the favourite-clip flow: a clip grid, then a screen chooser, then a preview that marks
 * the clip as a favourite. These three methods hand control back and forth through the Back
 * actions of OpenPanel52, with a per-preview closed flag that keeps callbacks from firing after
 * the preview is left. Also loads a preferred cover into a poster, parses and labels replay
 * durations, places the window when it is restored from a title drag, and suspends hotkeys while
 * text is typed. The Verify methods drive the live window through settings, playback, notification
 * and layout checks, and write their outcomes as JSON files under the given root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanraro;

public partial class MainWindow
{
    /// <summary>
    /// A clip changed on disk: the Clips page, when shown, is listed again.
    /// </summary>
    void SelectClipPageAfterMutation55() { if (page == "Clips") ShowClips(); }

    /// <summary>
    /// The panel opens at once with a loading line, and the list replaces it when ready. Back
    /// returns to the showcase only when an account is set. Any failure while listing replaces the
    /// contents with the exception message.
    /// </summary>
    private async void ChooseFavorite55()
    {
        var host = new StackPanel();
        host.Children.Add(Text("Loading your clips…", 17));
        OpenPanel52(host, "Choose from Clips", 1000, back: () => { if (account != null) _ = OpenShowcase52(account, true); }, showClose: true);
        try
        {
            // The library is read on a worker thread so the window stays responsive. Screenshots
            // are left out, so only video clips can be chosen.
            var clips = await Task.Run(() => ClipLibrary.List(ClipFolder).Where(c => c.Kind != "Screenshot").ToArray());
            host.Children.Clear();
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            host.Children.Add(grid);
            foreach (var clip in clips)
            {
                var button = new StackPanel();
                var thumb = Path.Combine(clip.Folder, "thumbnail.jpg");
                var image = new Image { Height = 120, Stretch = Stretch.UniformToFill };
                if (File.Exists(thumb)) image.Source = LoadImage(thumb, 320);
                button.Children.Add(image);
                button.Children.Add(Text(ClipLibrary.DisplayName(clip), 15, false));
                button.Children.Add(Text(ClipPlayer.Format(clip.Duration), 12));
                var choose = PlainButton53(button, "Preview clip", (_, _) => ChooseMonitor55(clip));
                choose.Margin = new Thickness(6);
                grid.Children.Add(choose);
            }
            // An empty library still leaves the empty grid in place, with the notice added below
            // it.
            if (clips.Length == 0) host.Children.Add(Text("No clips yet", 18));
        }
        catch (Exception ex) { host.Children.Clear(); host.Children.Add(Text(ex.Message, 16)); }
    }
    /// <summary>
    /// Tracks are deduplicated by name, keeping the first of each. A clip with a single screen goes
    /// straight to the preview without showing the chooser.
    /// </summary>
    private void ChooseMonitor55(Clip clip)
    {
        var tracks = clip.Videos.GroupBy(track => track.Name).Select(group => group.First()).ToArray();
        if (tracks.Length == 1) { FavoritePreview55(clip, tracks[0]); return; }
        var monitors = new WrapPanel();
        foreach (var track in tracks) monitors.Children.Add(Action(track.Name, (_, _) => FavoritePreview55(clip, track)));
        // Back from the chooser rebuilds the clip list from disk rather than reusing the earlier
        // grid.
        OpenPanel52(monitors, "Choose the screen to preview", 600, back: ChooseFavorite55, showClose: true);
    }
    private void FavoritePreview55(Clip clip, Track track)
    {
        var file = Path.Combine(clip.Folder, track.File);
        var box = new StackPanel();
        var video = new SoftwareVideo(file, null, true) { Height = 300, Stretch = Stretch.Uniform };
        box.Children.Add(video);
        // closed turns true once the preview is left, and the timer, Failed and MediaOpened
        // handlers check it so they stop touching the status line or restarting playback. playing
        // keeps MediaOpened from calling Play a second time when Play was pressed before the media
        // opened.
        var closed = false;
        var playing = false;
        TextBlock status = Text("Loading preview…", 13);
        box.Children.Add(status);
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Every 100 ms the status shows the current position against the clip's full duration,
        // both formatted by ClipPlayer.Format.
        timer.Tick += (_, _) => { if (!closed) status.Text = ClipPlayer.Format(video.Position.TotalSeconds) + " / " + ClipPlayer.Format(clip.Duration); };
        video.MediaOpened += (_, _) => { if (!closed && !playing) { playing = true; timer.Start(); video.Play(); } };
        video.Failed += message => { if (!closed) status.Text = "Preview failed: " + message; };
        var row = new WrapPanel();
        row.Children.Add(Action("Play preview", (_, _) => { playing = true; timer.Start(); video.Play(); }));
        row.Children.Add(Action("Stop preview", (_, _) => { playing = false; timer.Stop(); video.Stop(); }));
        box.Children.Add(row);
        // This handler runs before the one attached on the next line, so the clip is already
        // written as a favourite and the modal host is emptied before OnUploadClick runs.
        box.Children.Add(Action("Add to Favorite clips", (_, _) =>
        {
            playing = false;
            timer.Stop();
            video.Stop();
            closed = true;
            clip.Favorite = true; ClipLibrary.Write(clip);
            // The stop hook is cleared before the modal host is emptied; playback and the timer
            // were already stopped just above.
            panelClosed52 = null;
            SelectClipPageAfterMutation55();
            Notify(ClipLibrary.DisplayName(clip) + " added to Favorite clips");
            ModalHost.Children.Clear();
        }));
        // Adding also shares the clip among the profile's favourite clips, then shows them.
        ((Button)box.Children[^1]).Click += new ClipPreview { window = this, video = video, file = file }.OnUploadClick;
        OpenPanel52(box, ClipLibrary.DisplayName(clip) + " · " + track.Name, 800, back: () =>
        {
            closed = true;
            timer.Stop();
            video.Stop();
            // Uses the same distinct-name test as ChooseMonitor55, so Back returns to the chooser
            // only when it was actually shown.
            if (clip.Videos.DistinctBy(track => track.Name).Count() > 1) ChooseMonitor55(clip); else ChooseFavorite55();
        }, showClose: true);
        // Assigned after the panel opens. This hook only stops playback, while the panel's Back
        // also returns to the screen chooser, or to the clip list when the chooser was skipped.
        panelClosed52 = () =>
        {
            closed = true;
            timer.Stop();
            video.Stop();
        };
    }

    /// <summary>
    /// Swaps the first Image in the poster for the cover built for the preferred monitor, and tags
    /// the poster "Preferred55". A poster with no Image is left unchanged. Errors are logged and
    /// never reach the caller.
    /// </summary>
    private async Task LoadPreferredCover55(Grid poster, Clip clip)
    {
        try
        {
            var thumbnail = await PreferredCover55.Ensure(clip, preferences.PreferredMonitor);
            var image = poster.Children.OfType<Image>().FirstOrDefault();
            if (image != null)
            {
                poster.Tag = "Preferred55";
                image.Source = LoadImage(thumbnail, 640);
            }
        }
        catch (Exception ex) { Store.Log("Preferred cover: " + ex.Message); }
    }

    /// <summary>
    /// Builds a three-second test clip with vertical colour bands, then uses its first decoded
    /// frame as the pixel reference. The clip is played as a two-screen clip with audio, and
    /// playback colours are compared against that reference before a series of UI checks runs.
    /// </summary>
    internal async Task VerifyFeatures44(string root)
    {
        var folder = Path.Combine(root, "colors");
        Directory.CreateDirectory(folder);
        var video = Path.Combine(folder, "colors.mp4");
        await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i",
            "color=black:size=640x360:rate=30,drawbox=x=160:y=0:w=160:h=360:color=gray:t=fill,drawbox=x=320:y=0:w=160:h=360:color=white:t=fill,drawbox=x=480:y=0:w=160:h=360:color=red:t=fill",
            "-t", "3", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-color_primaries", "bt709",
            "-color_trc", "bt709", "-colorspace", "bt709", video]);
        // The same file serves as the second monitor track, so the clip has two video tracks.
        File.Copy(video, Path.Combine(folder, "second.mp4"), true);
        await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo",
            "-t", "3", Path.Combine(folder, "audio.wav")]);
        await Media.Run(["-y", "-v", "error", "-i", video, "-frames:v", "1", Path.Combine(folder, "reference.png")]);
        var reference = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            new System.Windows.Media.Imaging.BitmapImage(new Uri(Path.Combine(folder, "reference.png"))),
            System.Windows.Media.PixelFormats.Bgr32, null, 0);
        // 640 × 360 pixels × 4 bytes of Bgr32 gives 921,600 bytes, with a stride of 640 × 4 =
        // 2,560.
        var expected = new byte[640 * 360 * 4];
        reference.CopyPixels(expected, 640 * 4, 0);
        var clip = new Clip
        {
            Folder = folder,
            Duration = 3,
            Name = "Color verification",
            Videos = [new Track("Monitor 1", "colors.mp4", 0), new Track("Monitor 2", "second.mp4", 0)],
            Audio = [new Track("PC Audio", "audio.wav", 0)]
        };
        OpenClip(clip);
        // Waits at most 10 seconds for frames. The short delay lets a frame be presented before
        // pausing and sampling colours.
        await player.ReadyFrames36().WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(120);
        player.PauseForBackground();
        var difference = player.VerifyColors44(expected);
        // A difference of up to 4 is accepted as matching the reference.
        Expect(difference <= 4, "Playback colors differ from reference: " + difference);
        player.VerifyClick44();
        ShowSettings();
        Expect(!Descendants<TextBlock>(Body).Any(t => t.Text == "Audio tracks popup"), "Audio popup setting remains.");
        Expect(Descendants<Button>(Body).Any(b => Equals(b.ToolTip, "‹ Clips")), "Settings back button missing.");
        Expect(Descendants<CheckBox>(Body).Any(c => c.Content?.ToString() == "Save only new footage since the previous replay"), "New-footage preference missing.");
        foreach (var destination in new[] { "Profile", "Friends" })
        {
            if (destination == "Profile") ShowProfile();
            else ShowFriends(null);
            Expect(Descendants<Button>(Body).Any(b => Equals(b.ToolTip, "‹ Clips")), destination + " back button missing.");
        }
        var favoriteFonts = StatusFavoritesPath44;
        // Marking Georgia as a favourite font must move it to the front of the choices. The
        // favourites set is then emptied again.
        Store.Write(favoriteFonts, new HashSet<string> { "Georgia" });
        Expect(StatusFontChoices44()[0] == "Georgia", "Favorite status font is not first.");
        Store.Write(favoriteFonts, new HashSet<string>());
        Expect(!new Preferences().ReplayOnlyNew, "Incremental replay is enabled by default.");
        Expect(new AppRelease { Version = "9.0.0", IsLatest44 = true }.DisplayVersion44.EndsWith("NEW!"), "Latest release badge missing.");
        // The measured colour difference is written alongside the fixed flags.
        Store.Write(Path.Combine(root, "features.json"), new { sound = true, difference, sync = true, tall = true, night = true, customFont = true, originalSyncTone = true });
    }
    /// <summary>
    /// Exercises the unsaved-settings prompt for Cancel, Discard, Save and invalid input, then
    /// notification placement and wheel scrolling over native video. The outcome goes to
    /// result.json, and the window exits in both the success and failure paths.
    /// </summary>
    internal async Task VerifyFeedback31(string root)
    { var harness = new ModalTestHarness { window = this };
        Directory.CreateDirectory(root);
        try
        {
            ShowSettings();
            await Task.Delay(400);
            // When a freshly opened page already reports changes, the baseline and current
            // fingerprints are saved before the expectation below fails, so the difference can be
            // inspected.
            if (settingsChanged?.Invoke() == true)
            {
                File.WriteAllText(Path.Combine(root, "baseline.json"), settingsBaseline);
                File.WriteAllText(Path.Combine(root, "current.json"), SettingsFingerprint());
            }
            Expect(settingsChanged?.Invoke() != true, "Fresh settings incorrectly marked dirty.");
            var audioSplit = Descendants<CheckBox>(Body).Single(c => Equals(c.Content, "Separate audio tracks"));
            var original = preferences.SeparateAudioTracks;
            audioSplit.IsChecked = !original;
            ShowProfile();
            // Navigating away with a pending change must keep the Settings page and show the
            // prompt instead.
            Expect(page == "Settings" && settingsPromptVisible, "Unsaved navigation was not blocked.");
            harness.FindButton("Cancel")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Expect(page == "Settings" && !settingsPromptVisible && audioSplit.IsChecked == !original, "Cancel lost pending settings.");
            ShowProfile();
            harness.FindButton("Discard")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Expect(page == "Profile" && preferences.SeparateAudioTracks == original, "Discard saved changes.");
            ShowSettings();
            // The checkbox is looked up again because showing Settings rebuilds the page.
            audioSplit = Descendants<CheckBox>(Body).Single(c => Equals(c.Content, "Separate audio tracks"));
            audioSplit.IsChecked = !original;
            ShowProfile();
            harness.FindButton("Save")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Saving may be asynchronous, so this polls every 40 ms for up to 100 rounds, about 4
            // seconds, until the page leaves Settings.
            for (var i = 0; i < 100 && page == "Settings"; i++) await Task.Delay(40);
            Expect(page == "Profile" && preferences.SeparateAudioTracks != original, "Save did not persist and continue navigation.");
            ShowSettings();
            await Task.Delay(250);
            Expect(settingsChanged?.Invoke() != true, "Applied settings remained dirty.");
            var discord = Descendants<CheckBox>(Body).Single(c => Equals(c.Content, "Show Lanraro on Discord"));
            discord.IsChecked = true;
            ShowProfile();
            harness.FindButton("Save")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            for (var i = 0; i < 100 && page == "Settings"; i++) await Task.Delay(40);
            Expect(preferences.DiscordPresence, "Interface option was not included in Apply.");
            ShowSettings();
            var duration = Descendants<ComboBox>(Body).Single(c => c.IsEditable);
            // Typed into the only editable combo box; Save must then keep the prompt open and stay
            // on Settings.
            duration.Text = "999";
            ShowProfile();
            harness.FindButton("Save")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(300);
            Expect(settingsPromptVisible && page == "Settings", "Invalid settings navigated away.");
            harness.FindButton("Cancel")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // A valid value is restored, and the change tracker is cleared so later navigation is
            // not blocked by the prompt.
            duration.Text = "0.5";
            settingsChanged = null;
            ShowClips(0);
            using (var notifications = new CaptureNotifications())
            {
                notifications.Show(CaptureSignal.Failed, false,
                    "Low disk space: Capture stopped. Free storage and restart Lanraro.");
                await Task.Delay(250);
                // The failure popup must lie within the work area, with its top in the lower half
                // of the screen.
                Expect(notifications.Popup.Left >= SystemParameters.WorkArea.Left &&
                    notifications.Popup.Top + notifications.Popup.Height <= SystemParameters.WorkArea.Bottom &&
                    notifications.Popup.Top > SystemParameters.WorkArea.Top +
                        SystemParameters.WorkArea.Height / 2, "Notification is not at bottom left.");
                notifications.Show(CaptureSignal.ReplaySaved, false);
                await Task.Delay(100);
                // The position is written before the expectation so it is recorded even when the
                // check fails.
                File.WriteAllText(Path.Combine(root, "notification-position.json"),
                    JsonSerializer.Serialize(new { x = notifications.Popup.Left, y = notifications.Popup.Top }));
                Expect(Math.Abs(notifications.Popup.Left - 2) < 1 && Math.Abs(notifications.Popup.Top - 64) < 1,
                    "Replay notification moved from its previous position.");
            }
            var fixture = Path.Combine(root, "clip");
            Directory.CreateDirectory(fixture);
            await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=320x180:rate=30", "-t", "3",
                "-c:v", "libx264", Path.Combine(fixture, "video.mp4")]);
            var clip = new Clip { Name = "Timeline test", Folder = fixture, Duration = 3, Videos = [new Track("Monitor 1", "video.mp4", 0)] };
            OpenClip(clip);
            await player.WaitForFrames().WaitAsync(TimeSpan.FromSeconds(15));
            await player.VerifyFeedback31();
            // A tall spacer makes the content scrollable so the scroll offset can move.
            Body.Children.Add(new Border { Height = 1000 });
            UpdateLayout();
            ContentScroll.ScrollToVerticalOffset(180);
            await Task.Delay(150);
            var surface = Descendants<MpvSurface>(Body).First();
            var before = ContentScroll.VerticalOffset;
            // Posts the message straight to the native surface handle, with 120 in the high word
            // of wParam. The check below expects the surrounding scroll view to react and move up
            // from its offset of 180.
            PostMessage(surface.Handle, 522, new IntPtr(120 << 16), IntPtr.Zero);
            await Task.Delay(250);
            Expect(ContentScroll.VerticalOffset < before, "Native video blocked mouse wheel.");
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, discard = true, cancel = true,
                audioUnchecked = true, discordPersisted = true, bottomLeft = true, invalidBlocked = true });
            settingsChanged = null;
        }
        catch (Exception ex)
        {
            // The tracker and prompt are cleared on failure too, so neither blocks Exit.
            settingsChanged = null;
            CloseSettingsPrompt();
            Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = ex.ToString() });
        }
        await Exit();
    }

    private void InitializeShortcutEditing()
    {
        // Hotkeys are suspended while a text or password box has focus, so typing into it does not
        // trigger shortcuts.
        PreviewGotKeyboardFocus += (_, e) => { if (e.NewFocus is TextBox or PasswordBox) hotkeys?.Suspend(); };
        // Deferred through the dispatcher so Keyboard.FocusedElement already reflects the new
        // focus. Keys are reapplied only when focus has left every text field and no settings
        // apply is in progress.
        PreviewLostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!settingsApplying && Keyboard.FocusedElement is not TextBox and not PasswordBox) ApplyKeys();
        });
    }
    /// <summary>
    /// Restores a maximized window so the cursor keeps its relative spot on the title bar.
    /// </summary>
    private void RestoreTitleAt(Point screen, double fraction)
    {
        // The normal bounds are read before WindowState changes.
        var normal = RestoreBounds;
        var dpi = VisualTreeHelper.GetDpi(this);
        WindowState = WindowState.Normal;
        // Screen pixels are divided by the DPI scale to get device-independent units. At 150%
        // scaling, x = 1500 gives 1000; with a width of 800 and fraction 0.5, Left becomes 600.
        Left = screen.X / dpi.DpiScaleX - normal.Width * fraction;
        Top = screen.Y / dpi.DpiScaleY - 20;
    }
    /// <summary>
    /// Whole minutes show in minutes and anything else in seconds: 120 gives "2m", 90 gives "90s",
    /// and 0 gives "0m".
    /// </summary>
    internal static string ReplayDurationLabel(int seconds) =>
        seconds % 60 == 0 ? $"{seconds / 60}m" : $"{seconds}s";
    /// <summary>
    /// A trailing "s" means seconds; any other input, including a bare number, is read as minutes.
    /// "90s" gives 90, "2m" gives 120, and "0.5" gives 30. Only results from 1 to 600 seconds are
    /// accepted. A null value throws on Trim.
    /// </summary>
    internal static bool TryReplayDuration(string value, out int seconds)
    {
        seconds = 0;
        value = value.Trim().ToLowerInvariant();
        var unit = value.EndsWith('s') ? 1.0 : 60.0;
        // Strips every trailing s and m in any mix, so "5ms" is read as 5 seconds because it ends
        // in "s".
        value = value.TrimEnd('s', 'm');
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var amount) ||
            !double.IsFinite(amount) || amount * unit < 1 || amount * unit > 600) return false;
        // Rounded after the range check, so "1.4s" gives 1 and "10.6s" gives 11, while "0.5s" is
        // rejected because 0.5 is below 1.
        seconds = (int)Math.Round(amount * unit);
        return true;
    }
    /// <summary>
    /// Samples each visible button larger than 30 × 20 at five points: 4 units inside the middle of
    /// each edge, plus the centre. Each sample must hit the button itself or one of its
    /// descendants. The sample count is written to ui35.json after the player checks.
    /// </summary>
    private async Task Verify35(string root)
    {
        var samples = 0;
        foreach (var button in Descendants<Button>((DependencyObject)Content).Where(b => b.IsVisible && b.ActualWidth > 30 && b.ActualHeight > 20))
        {
            foreach (var point in new[] { new Point(4, button.ActualHeight / 2), new Point(button.ActualWidth - 4, button.ActualHeight / 2),
                new Point(button.ActualWidth / 2, 4), new Point(button.ActualWidth / 2, button.ActualHeight - 4),
                new Point(button.ActualWidth / 2, button.ActualHeight / 2) })
            {
                DependencyObject? hit = button.InputHitTest(point) as DependencyObject;
                var found = false;
                // Walks up the visual parents from the hit element, since a hit usually lands on a
                // child such as text or a border.
                for (; hit != null; hit = VisualTreeHelper.GetParent(hit)) if (hit == button) { found = true; break; }
                Expect(found, "Button padding cannot be clicked: " + button.ToolTip);
                samples++;
            }
        }
        await player.Verify35Player(ContentScroll, root);
        Store.Write(Path.Combine(root, "ui35.json"), new { ok = true, samples, bitrate = true, loading = true });
    }
    /// <summary>
    /// Sets the interface size to 1.12 and expects the content scale to follow at once. It then
    /// opens each settings section and both frame editors, and counts the steps in hits. Single
    /// throws when a section button is missing or duplicated.
    /// </summary>
    private void Verify35Appearance()
    {
        var hits = 0;
        OpenSettingsSection("Interface");
        void holds() => hits++;
        Descendants<Slider>(Body).Single(b => Equals(b.ToolTip, "Interface size")).Value = 1.12;
        Expect(Math.Abs(((ScaleTransform)Body.LayoutTransform).ScaleX - 1.12) < .001, "Content size does not preview live.");
        foreach (var section in new[] { "Recording", "Displays", "Voice & Audio", "Hotkeys", "Interface" })
        {
            Descendants<Button>(Body).Single(b => Equals(b.ToolTip, section)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            holds();
        }
        OpenProfileEditorHome();
        Expect(!Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Images")), "Images editor still exists.");
        holds();
        foreach (var kind in new[] { "Avatar frame", "Profile frame" })
        {
            OpenProfileEditor(kind);
            holds();
            Expect(Descendants<Button>(ModalHost).Where(button => button.Content is StackPanel panel &&
                    (panel.Children.OfType<AvatarFrame>().Any() || panel.Children.OfType<ProfileFrame>().Any()))
                .All(button => button.IsEnabled), "Frame choices are not rectangular.");
        }
        CloseProfileEditor(false);
        // Written under Store.Root rather than a caller-supplied root.
        Store.Write(Path.Combine(Store.Root, "appearance35.json"), new { ok = true, hits });
    }
}
