/*
 * Builds the settings page from a copy of the current preferences, and also builds the profile
 * page. ShowSettings deep-copies preferences into settingsDraft and lays out the recording,
 * display, audio and hotkey controls. It then hands every control to a SettingsPage object, whose
 * Apply validates and saves them. A fingerprint taken once layout is complete becomes the baseline
 * that settingsChanged compares against to show unsaved-change text, and savePendingSettings
 * applies pending edits on request. SetStartup writes or removes the per-user Windows Run registry
 * entry.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Lanraro;

public partial class MainWindow : Window
{
    private void ShowSettings()
    {
        if (account == null) return;
        // Clear is handed this method, and the page is only built when Clear returns true.
        if (!Clear("Settings", ShowSettings)) return;
        // Serializing and deserializing with Store.Json gives a separate object, so edits to the
        // draft leave preferences untouched until Apply; HideFriends is then taken from the
        // account rather than from preferences.
        settingsDraft = JsonSerializer.Deserialize<Preferences>(JsonSerializer.Serialize(preferences, Store.Json), Store.Json)!;
        settingsDraft.HideFriends = account.HideFriends;
        Body.Children.Add(Text("Settings", 36));
        Body.Children.Add(Text("Recording", 25));
        // The page's rows are added by AddChoice/AddText; its Apply validates, saves and applies them.
        var settingsPage = new SettingsPage { window = this };
        var deleteCutOriginal = new CheckBox { Content = "Delete original after saving a cut", IsChecked = preferences.DeleteOriginalAfterCut };
        Body.Children.Add(deleteCutOriginal);
        var duration = settingsPage.AddChoice("Replay length", ["30s", "1m", "2m", "3m", "4m", "5m", "6m", "7m", "8m", "9m", "10m"], ReplayDurationLabel(preferences.ReplaySeconds));
        // The length box is editable, so a value outside the listed labels can be typed; Text is
        // set after enabling editing so the current length appears in the edit box.
        duration.IsEditable = true;
        duration.Text = ReplayDurationLabel(preferences.ReplaySeconds);
        var replayOnlyNew = new CheckBox { Content = "Save only new footage since the previous replay", IsChecked = preferences.ReplayOnlyNew, ToolTip = "After the first replay, save only new footage up to the chosen replay length. Off saves the full replay length every time." };
        Body.Children.Add(replayOnlyNew);
        var fps = settingsPage.AddChoice("Frame rate", ["15", "30", "60", "120"], preferences.Fps.ToString());
        // Stored quality values map onto three labels: 20 or less is High, 21 to 25 is Balanced,
        // anything above is Small; for example 23 shows as Balanced.
        var quality = settingsPage.AddChoice("Quality", ["High", "Balanced", "Small"], preferences.Quality <= 20 ? "High" : preferences.Quality <= 25 ? "Balanced" : "Small");
        var encoder = settingsPage.AddChoice("Encoder", ["Auto", "NVIDIA", "Intel", "AMD", "Software"], preferences.Encoder);
        var resolution = settingsPage.AddChoice("Resolution", ["Native", "720p", "1080p", "1440p", "4K"], ResolutionName(preferences.Resolution));
        var codec = settingsPage.AddChoice("Codec", ["H.264", "HEVC", "AV1"], preferences.Codec);
        // A stored bitrate of 0 means automatic and is shown as the word Auto.
        var bitrate = settingsPage.AddText("Bitrate · Mbps", preferences.BitrateMbps == 0 ? "Auto" : preferences.BitrateMbps.ToString());
        bitrate.ToolTip = "Auto uses quality-based encoding with a resolution and frame-rate limit. Enter 1–100 for a fixed Mbps target.";
        BitratePop70(bitrate);
        var folder = settingsPage.AddText("Clip folder", ClipFolder);
        // The last child of Body is the Grid row AddText just created for the clip folder; a third
        // 140-wide column is added to it so Browse can sit at column 2.
        var row = (Grid)Body.Children[^1];
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        var browse = Action("Browse", (_, _) =>
        {
            // The dialog opens at whatever folder is typed, and only an OK result replaces the
            // text.
            var dialog = new Forms.FolderBrowserDialog { SelectedPath = folder.Text };
            if (dialog.ShowDialog() == Forms.DialogResult.OK) folder.Text = dialog.SelectedPath;
        });
        browse.Margin = new Thickness(12, 0, 0, 0);
        browse.FontSize = 16;
        Grid.SetColumn(browse, 2);
        row.Children.Add(browse);
        var auto = new CheckBox { Content = "Enable replay when Lanraro opens", IsChecked = preferences.AutoBuffer };
        Body.Children.Add(auto);
        var startup = new CheckBox { Content = "Start with Windows", IsChecked = preferences.StartWithWindows };
        Body.Children.Add(startup);
        var minimized = new CheckBox { Content = "Start minimized to tray", IsChecked = preferences.StartMinimized };
        Body.Children.Add(minimized);
        var soundCues = new CheckBox { Content = "Recording and replay sounds", IsChecked = preferences.NotificationSounds };
        Body.Children.Add(soundCues);
        Body.Children.Add(Text("Displays", 23));
        Body.Children.Add(Text("Preferred playback screen & clip cover"));
        // Items are 1-based "Monitor N" labels matched against the stored name.
        var preferredDisplay = new ComboBox { ItemsSource = Forms.Screen.AllScreens.Select((_, i) => $"Monitor {i + 1}").ToArray(), SelectedItem = preferences.PreferredMonitor, ToolTip = "Every screen records. This chooses which opens first and appears on clip covers." };
        // When the stored monitor is not among the current screens nothing is selected, so the
        // first screen is chosen instead.
        if (preferredDisplay.SelectedIndex < 0) preferredDisplay.SelectedIndex = 0;
        Body.Children.Add(preferredDisplay);
        var displayChecks = new Dictionary<string, CheckBox>();
        foreach (var (screen, index) in Forms.Screen.AllScreens.Select((s, i) => (s, i)))
        {
            // Boxes are keyed by device name and start checked unless that name is listed in
            // DisabledDisplays.
            var box = new CheckBox { Content = $"Monitor {index + 1}  /  {screen.Bounds.Width} x {screen.Bounds.Height}", IsChecked = !preferences.DisabledDisplays.Contains(screen.DeviceName) };
            displayChecks[screen.DeviceName] = box;
            Body.Children.Add(box);
        }
        foreach (var choice in displayChecks.Values)
            choice.Unchecked += (_, _) =>
            {
                // Unchecking the last checked display re-checks it when more than one screen is
                // connected; with a single screen its box can be cleared.
                if (Forms.Screen.AllScreens.Length > 1 && displayChecks.Values.Count(v => v.IsChecked == true) == 0)
                    choice.IsChecked = true;
            };
        Body.Children.Add(Text("Audio", 23));
        var separateAudio = new CheckBox { Content = "Separate audio tracks", IsChecked = preferences.SeparateAudioTracks, ToolTip = "Save each enabled PC audio device and microphone as an independent track directly in every new recording and replay", Margin = new Thickness(0, 0, 0, 16) };
        Body.Children.Add(separateAudio);
        Body.Children.Add(Text("Every enabled input stays separate in your clips.", 13, true));
        var audioChecks = new Dictionary<string, (CheckBox Check, bool Output, bool Default)>();
        bool? heading = null;
        // Sorting descending on Output puts output devices first, so the heading check adds "Audio
        // devices" once and then "Voice · Microphones" once when the inputs begin.
        foreach (var device in audioOptions.OrderByDescending(d => d.Output))
        {
            if (heading != device.Output) { Body.Children.Add(Text(device.Output ? "Audio devices" : "Voice · Microphones", 21)); heading = device.Output; }
            var output = device.Output;
            var isDefault = device.Default;
            // Output devices get a "PC Audio - " prefix, and the initial state comes from the
            // stored selection, the device id, its direction and whether it is the default.
            var check = new CheckBox { Content = (output ? "PC Audio - " : "") + device.Name, IsChecked = AudioDeviceSelection69.Selected(preferences, device.Id, output, isDefault) };
            audioChecks[device.Id] = (check, output, isDefault);
            Body.Children.Add(check);
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, MaxWidth = 500, HorizontalAlignment = HorizontalAlignment.Left, Width = 400, Margin = new Thickness(30, 0, 0, 10) };
            var readout = new TextBlock { Text = "0%", Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 10) };
            var meterRow = new StackPanel { Orientation = Orientation.Horizontal };
            meterRow.Children.Add(bar);
            meterRow.Children.Add(readout);
            // Each device's 0-to-1 level bar and percent readout are recorded in inputMeters under
            // its id.
            inputMeters[device.Id] = (bar, readout);
            Body.Children.Add(meterRow);
        }
        Body.Children.Add(Text("Hotkeys", 23));
        Body.Children.Add(Text("Click a shortcut, then press your key combination.", 13, true));
        // Replay and record read the first stored combination directly, while screenshot falls
        // back to Alt+F1 when its list is empty.
        var replay = ShortcutBox(preferences.ReplayKeys[0]);
        SettingRow(Body, "Save replay", replay);
        var record = ShortcutBox(preferences.RecordKeys[0]);
        SettingRow(Body, "Start / stop recording", record);
        var screenshot = ShortcutBox(preferences.ScreenshotKeys.FirstOrDefault() ?? "Alt+F1");
        SettingRow(Body, "Screenshot", screenshot);
        // Reset only rewrites the three boxes; nothing is saved until Apply.
        Body.Children.Add(Action("Reset shortcuts", (_, _) => { replay.Text = "Ctrl+F10"; record.Text = "Ctrl+F9"; screenshot.Text = "Alt+F1"; }));
        var feedback = Text("Press Apply to save changes", 16, true);
        Body.Children.Add(feedback);
        (settingsPage.folder, settingsPage.displayChecks, settingsPage.replay, settingsPage.record, settingsPage.screenshot, settingsPage.duration, settingsPage.settingsFeedback, settingsPage.bitrate) = (folder, displayChecks, replay, record, screenshot, duration, feedback, bitrate);
        (settingsPage.replayOnlyNew, settingsPage.fps, settingsPage.quality, settingsPage.encoder, settingsPage.auto, settingsPage.deleteCutOriginal, settingsPage.minimized, settingsPage.separateAudio) = (replayOnlyNew, fps, quality, encoder, auto, deleteCutOriginal, minimized, separateAudio);
        (settingsPage.soundCues, settingsPage.preferredDisplay, settingsPage.codec, settingsPage.resolution, settingsPage.startup, settingsPage.audioChecks) = (soundCues, preferredDisplay, codec, resolution, startup, audioChecks);
        // The keys are read from their boxes by the page; a failed save leaves its reason in the
        // feedback line and counts as an invalid config.
        async Task apply(IEnumerable<string> keys) { if (!await settingsPage.Apply()) throw new InvalidOperationException(feedback.Text); }
        // The flag ignores further clicks while an earlier Apply is still awaiting its save.
        var applying = false;
        var applyButton = Action("Apply", async (_, _) =>
        {
            if (applying) return;
            applying = true;
            try
            {
                await apply(from box in new[] { replay, record, screenshot } where box.Text.Length > 0 select box.Text);
                feedback.Text = "Applied";
                Title = $"Lanraro {AppUpdates.CurrentDisplay} Settings applied";
            }
            catch (InvalidOperationException ex)
            {
                // A failed apply shows its feedback text in a dialog, and the finally block clears
                // the flag so Apply can be pressed again.
                await Dialog("Invalid config", "Lanraro", ex.Message, "OK");
            }
            finally
            {
                applying = false;
            }
        });
        applyButton.ToolTip = "Apply settings";
        FinishSettingsLayout(applyButton);
        // The baseline is taken after every control is built, so an untouched page compares equal
        // to it.
        settingsBaseline = SettingsFingerprint();
        settingsChanged = () =>
        {
            // With no draft there is nothing to compare, so the page reports no change; otherwise
            // the result also drives the feedback line and window title.
            var draft = settingsDraft;
            if (draft == null) return false;
            var changed = SettingsFingerprint() != settingsBaseline;
            feedback.Text = changed ? "Changes not applied" : "Press Apply to save changes";
            Title = $"Lanraro {AppUpdates.CurrentDisplay}{(changed ? " Changes not applied" : " Settings")}";
            return changed;
        };
        savePendingSettings = async () =>
        {
            // Returns true at once when nothing changed; an InvalidOperationException from apply
            // is not caught here and passes to the caller.
            if (!settingsChanged()) return true;
            await apply(from box in new[] { replay, record, screenshot } where box.Text.Length > 0 select box.Text);
            feedback.Text = "Applied";
            Title = $"Lanraro {AppUpdates.CurrentDisplay} Settings applied";
            return true;
        };
    }
    /// <summary>
    /// 2160 becomes "4K", 0 becomes "Native", and any other height gets a p suffix, e.g. 1080 gives
    /// "1080p".
    /// </summary>
    private static string ResolutionName(int value) => value == 2160 ? "4K" : value == 0 ? "Native" : $"{value}p";
    private void SetStartup(bool enable)
    {
        // In test mode the registry is never touched.
        if (testMode) return;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (enable)
        {
            // When the Run key cannot be opened, enabling silently does nothing.
            if (key == null) return;
            // The value is the quoted executable path, plus --minimized when StartMinimized is set
            // at the time of the call, so preferences must already hold the new minimized choice.
            key.SetValue("Lanraro", $"\"{Environment.ProcessPath}\"{(preferences.StartMinimized ? " --minimized" : "")}");
        }
        else if (key != null)
            key.DeleteValue("Lanraro", false);
    }
    private void ShowProfile()
    {
        if (account == null) return;
        // As with settings, the page is only built when Clear accepts this method.
        if (!Clear("Profile", ShowProfile)) return;
        AddProfileHeader52(account, true);
        var columns = new Grid();
        // The left column is 1.12 star against 1 star on the right, giving the profile card
        // slightly more room than the activity column.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.12, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        // Card width is 52 percent of the window width less 120, clamped to 400–820; a 1400-wide
        // window gives 1280 × 0.52 = 665.6.
        var card = BuildProfileCard(account, true, Math.Clamp((ActualWidth - 120) * .52, 400, 820));
        var profile = new StackPanel();
        profile.Children.Add(card);
        FitProfileCard44(columns, card);
        // The friends host is added to Body below the two-column grid rather than inside it, so it
        // spans the full width.
        profileFriendsHost = new StackPanel { Margin = new Thickness(32, 0, 32, 0) };
        columns.Children.Add(profile);
        profileActivityHost = new StackPanel { Margin = new Thickness(28, 16, 0, 0) };
        Grid.SetColumn(profileActivityHost, 1);
        columns.Children.Add(profileActivityHost);
        Body.Children.Add(columns);
        Body.Children.Add(profileFriendsHost);
        // Social content is requested for the signed-in username after both hosts exist in the
        // tree.
        AddProfileSocial(account.Username, true);
    }
}
