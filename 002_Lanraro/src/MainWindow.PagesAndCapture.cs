/*
 * Builds the window's pages (login, account creation, recovery, recovery code, clip player) and
 * runs the capture actions (replay buffer, instant replay, recording), keeping buttons, meters and
 * the tray text in step with the engine. Each page builder first calls Clear with a callback that
 * rebuilds the same page. If Clear returns false, the navigation was deferred and the builder
 * stops without touching the page. Clear resets the per-page fields that UpdateStatus checks for
 * null, so a status refresh only touches controls on the current page. Capture actions run through
 * Guard, which reports failures, and the starting and changingRecord flags drop calls made while
 * one is still running.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.CoreAudioApi;

namespace Lanraro;

public partial class MainWindow : Window
{
    internal static void SetActionLabel(Button b, string text)
    {
        // The tooltip holds the last text applied, so a repeat call with the same text returns
        // before rebuilding any content. UpdateStatus calls this on every refresh.
        if (Equals(b.ToolTip, text)) return;
        // These are quick-setting labels, such as "60 FPS", "2 screens", "Native" or any text
        // ending in "p", and they are shown as plain text with no icon.
        if (text.EndsWith(" FPS") || text.EndsWith(" screens") || text == "Native" || text.EndsWith("p"))
        {
            b.Content = text;
            b.ToolTip = text;
            System.Windows.Automation.AutomationProperties.SetName(b, text);
            return;
        }
        // The close glyph becomes an icon-only button whose tooltip and accessible name are
        // "Close" rather than the glyph itself.
        if (text == "×" || text == "x")
        {
            b.Content = new LanraroMenuIcon { Kind = "×", Width = 19, Height = 19 };
            b.ToolTip = "Close";
            System.Windows.Automation.AutomationProperties.SetName(b, "Close");
            return;
        }
        // An existing icon-plus-label panel is reused. Only the label text and icon kind change,
        // and InvalidateVisual makes the icon redraw for its new Kind.
        if (b.Content is StackPanel panel && panel.Children.Count == 2 && panel.Children[0] is LanraroMenuIcon icon && panel.Children[1] is TextBlock label)
        {
            if (label.Text != text) { label.Text = text; icon.Kind = text; icon.InvalidateVisual(); }
        }
        else
        {
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new LanraroMenuIcon { Kind = text, Width = 19, Height = 19, Margin = new Thickness(0, 0, 9, 0) });
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            b.Content = content;
        }
        // Setting both the tooltip and the automation name keeps screen readers and the
        // early-return check at the top in step with the shown text.
        b.ToolTip = text;
        System.Windows.Automation.AutomationProperties.SetName(b, text);
    }

    /// <summary>
    /// Returns false when DeferSettingsNavigation takes the resume callback, and callers must then
    /// return at once. On true, it tears down everything owned by the previous page before `page`
    /// is switched to `next`.
    /// </summary>
    bool Clear(string next, Action? resume = null)
    {
        if (DeferSettingsNavigation(resume)) return false;
        ContentScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Drops the settings page's pending-change delegates so they are not invoked after leaving
        // that page.
        settingsChanged = null; savePendingSettings = null; settingsDraft = null;
        using var _ = EntryTrace.Measure("page/Clear");
        ClearClipNavigation69();
        profileFriendsHost = profileActivityHost = null;
        StopGalleryPreview();
        // Each successful navigation gets a new number.
        navigationVersion++;
        SettingsFooter.Visibility = Visibility.Collapsed; SettingsFooter.Child = null;
        ContentScroll.Margin = new Thickness(0, 88, 0, 0);
        // The Profile page gets a 12 px top margin, and every other page gets 28 px.
        Body.Margin = new Thickness(32, next == "Profile" ? 12 : 28, 32, 30);
        friendsPoll?.Stop(); refreshCurrentChat = null;
        // The clip player is disposed before its view is removed from Body.
        player?.Dispose(); player = null;
        // RememberNavigation runs while `page` still holds the previous page's name.
        RememberNavigation(next);
        page = next;
        UpdatePageMotion65();
        RotateAtmosphere(next);
        Body.Children.Clear();
        // The back control shows on every page except Clips, and the clips identity panel shows
        // only on Clips.
        ProfileBack55.Visibility = next != "Clips" ? Visibility.Visible : Visibility.Collapsed;
        ClipsIdentity58.Visibility = next == "Clips" ? Visibility.Visible : Visibility.Collapsed;
        ClipsIdentity58.Child = null;
        ContentScroll.ScrollToTop();
        // Passing null removes any running opacity animation, so the assignment below actually
        // takes effect.
        Body.BeginAnimation(OpacityProperty, null);
        Body.Opacity = 1;
        // These per-page references are cleared so UpdateStatus skips them until the new page
        // creates its own.
        inputMeters.Clear();
        bufferButton = null;
        recordButton = null;
        captureLabel = null;
        return true;
    }

    void Header(string title, string subtitle)
    {
        Body.Children.Add(Text(title, 36, false));
        Body.Children.Add(Text(subtitle, 14, true));
    }

    /// <summary>
    /// Awaits the action and turns any exception into a notification plus a full log entry. Nothing
    /// is rethrown, so callers carry on after a failure.
    /// </summary>
    async Task Guard(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { Notify(ex.Message); Store.Log(ex.ToString()); }
    }
    void ShowLogin(bool? registration = null)
    {
        // With no explicit mode, the page opens in create mode when no accounts are stored. The
        // resume callback passes the original argument, so this choice is made again on resume.
        var create = registration ?? !Store.HasAccounts();
        if (!Clear("Login", () => ShowLogin(registration))) return;
        Sidebar.IsEnabled = false;
        Identity.Text = "";
        var card = new StackPanel { Width = 390, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 80, 0, 0) };
        Body.Children.Add(card);
        card.Children.Add(Text(create ? "Create account" : "Log in", 36, false));
        card.Children.Add(Text("Username", 15, false));
        var username = new TextBox { MaxLength = 24 }; card.Children.Add(username);
        card.Children.Add(Text("Password", 15, false));
        var password = new PasswordBox { MaxLength = 128 }; card.Children.Add(password);
        PasswordBox? confirmation = null;
        if (create) { card.Children.Add(Text("Confirm password", 15, false)); confirmation = new PasswordBox { MaxLength = 128 }; card.Children.Add(confirmation); }
        var note = Text("", 13, true); card.Children.Add(note);
        card.Children.Add(Action(create ? "Create account" : "Log in", async (_, _) =>
        {
            // The confirmation box exists only in create mode, and the create check guarantees
            // that here.
            if (create && password.Password != confirmation!.Password) { note.Text = "Passwords do not match."; return; }
            try
            {
                var name = username.Text.Trim(); var secret = password.Password;
                account = create ? await AccountService.Register(name, secret) : await AccountService.Login(name, secret);
                Store.Remember(account);
                // A new account sees its recovery code before the account is loaded. A returning
                // login loads straight away.
                if (create) ShowRecoveryCode(account); else LoadAccount();
                // Auto-buffer runs through Guard, so a capture failure becomes a notification
                // instead of text in the login note.
                if (preferences.AutoBuffer) await Guard(StartBuffer);
            }
            catch (IOException ex) { note.Text = ex.Message; }
            catch (Exception ex) { note.Text = ex.Message; }
        }));
        // Rebuilds this page in the opposite mode.
        card.Children.Add(Action(create ? "Already have an account?" : "Create an account", (_, _) => ShowLogin(!create)));
        if (!create) card.Children.Add(Action("Recover account", (_, _) => ShowRecovery()));
        card.Children.Add(Text(AccountService.Online ? "Username reserved by your account service." : "Accounts are currently reserved on this device.", 12, true));
    }

    void ShowRecoveryCode(Account a)
    {
        if (!Clear("Recovery", () => ShowRecoveryCode(a))) return;
        Header("Recovery code", "Save this one-time code to recover your account.");
        var box = new TextBox { Text = a.RecoveryCode, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
        Body.Children.Add(box);
        // The code is blanked on the account object once the user continues, so it is only shown
        // this once.
        Body.Children.Add(Action("Continue", (_, _) => { a.RecoveryCode = ""; LoadAccount(); }));
    }

    void ShowRecovery()
    {
        if (!Clear("Recovery", ShowRecovery)) return;
        Header("Recover your account.", "Use your one-time recovery code.");
        var user = new TextBox(); Body.Children.Add(Text("Username", 15, false)); Body.Children.Add(user);
        var code = new TextBox(); Body.Children.Add(Text("Recovery code", 15, false)); Body.Children.Add(code);
        var password = new PasswordBox(); Body.Children.Add(Text("New password", 15, false)); Body.Children.Add(password);
        Body.Children.Add(Action("Recover", async (_, _) =>
        {
            try
            {
                var recovered = await AccountService.Recover(user.Text.Trim(), code.Text, password.Password);
                // A recovered account is remembered and receives a fresh recovery code page. A
                // null result returns to the login form.
                if (recovered is not null) { account = recovered; Store.Remember(account); ShowRecoveryCode(account); }
                else ShowLogin(false);
                Status.Text = "Password updated.";
            }
            catch (Exception ex) { Notify(ex.Message); }
        }));
        Body.Children.Add(Action("Back", (_, _) => ShowLogin(false)));
    }
    void ShowClips(int offset = 0) => BuildLibrary(offset);

    void OpenClip(Clip clip)
    {
        using var build = EntryTrace.Measure("OpenClip.build");
        // Screenshots go to their own viewer before any page clearing happens.
        if (clip.Kind == "Screenshot") { OpenScreenshot(clip); return; }
        if (!Clear("Player", () => OpenClip(clip))) return;
        Body.Margin = new Thickness(24, 8, 24, 20);
        var back = Action("< Clips", (_, _) => ShowClips(0));
        back.Visibility = Visibility.Collapsed;
        back.Padding = new Thickness(14, 6, 14, 6);
        using (EntryTrace.Measure("player/new-total")) player = new ClipPlayer(clip, UserFolder, false);
        // A "Cut saved" message plays the replay-saved capture signal, and every other message
        // becomes a plain notification.
        player.Notice += message =>
        {
            if (message == "Cut saved")
                captureNotifications.Show(CaptureSignal.ReplaySaved, preferences.NotificationSounds, "Cut saved");
            else Notify(message);
        };
        // Opening the cut runs Clear, which disposes this player and replaces the page.
        player.CutSaved += cut => OpenClip(cut);
        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        back.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(back);
        var info = new WrapPanel { Margin = new Thickness(8, 0, 20, 0), Orientation = System.Windows.Controls.Orientation.Horizontal };
        Grid.SetColumn(info, 1);
        info.Children.Add(new TextBlock { Text = ClipLibrary.DisplayName(clip), FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) });
        // Screens are counted by distinct video track names. For example, tracks named A, A and B
        // count as 2 screens.
        info.Children.Add(new TextBlock { Text = $"{ClipPlayer.Format(clip.Duration)} / {clip.Videos.Select(v => v.Name).Distinct().Count()} screens / {clip.Audio.Count} audio tracks", FontSize = 16, Padding = new Thickness(0, 4, 0, 4), LineHeight = 24, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center });
        // A third auto-width column holds the export button on the right of the header.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(info);
        Body.Children.Add(header);
        var tools = player.PopupTools36;
        var exportButton = player.ExportButton();
        Grid.SetColumn(exportButton, 2);
        exportButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        header.Children.Add(exportButton);
        Body.Children.Add(player.View);
        ContentScroll.ScrollToTop();
        // Page scrolling is disabled while the player is shown. Clear sets it back to Auto on the
        // next navigation.
        ContentScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        var row = new WrapPanel { Margin = new Thickness(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        row.Children.Add(Action("Rename", async (_, _) =>
        {
            // Playback pauses while the rename prompt is open. An empty or whitespace name leaves
            // the clip unchanged.
            player?.PauseForBackground();
            var name = await Prompt("Rename clip", clip.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            // The player is disposed before the rename, and the page is then rebuilt for the
            // renamed clip.
            player?.Dispose(); player = null;
            await Guard(() =>
            {
                ClipLibrary.Rename(clip, name.Trim());
                OpenClip(clip);
                return Task.CompletedTask;
            });
        }));
        // Opens the folder of the first public file if there is one, otherwise the clip's own
        // folder. The path is quoted for Explorer.
        row.Children.Add(Action("Open folder", (_, _) => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + (clip.PublicFiles.Count > 0 ? Path.GetDirectoryName(clip.PublicFiles[0])! : clip.Folder) + "\"") { UseShellExecute = true })));
        // Only after confirmation is the player disposed, the clip deleted and the library shown
        // from offset 0.
        row.Children.Add(Action("Delete", async (_, _) => { if (await Confirm("Delete this clip?", "This removes this clip and its original tracks.", "Delete")) { player?.Dispose(); player = null; ClipLibrary.Delete(clip, ClipFolder); ShowClips(0); } }));
        tools.Children.Add(row);
        InstallClipNavigation69(clip);
    }

    static BitmapImage LoadImage(string path, int width = 1200) => ProfileBitmap61.Load(path, width);

    async Task StartBuffer()
    {
        // Re-entrant calls return at once while a start is in progress. The finally block clears
        // the flag even when Start throws, and in that case the exception skips UpdateStatus.
        if (starting) return;
        starting = true;
        try { await engine.Start(preferences, ClipFolder); }
        finally { starting = false; }
        UpdateStatus();
    }

    /// <summary>
    /// This is async void, so everything runs inside Guard to keep exceptions from escaping. A
    /// failed replay plays the Failed signal and rethrows so Guard still notifies and logs.
    /// </summary>
    async void Replay()
    {
        await Guard(async () =>
        {
            if (!engine.Running) { Notify("Enable replay to start the buffer."); return; }
            try { await engine.Replay(preferences.ReplaySeconds); }
            catch { captureNotifications.Show(CaptureSignal.Failed, preferences.NotificationSounds); throw; }
        });
    }

    async void Record()
    {
        // Prevents overlapping toggles when the button or hotkey fires repeatedly.
        if (changingRecord) return;
        changingRecord = true;
        try
        {
            // The signal is chosen from the state before toggling: if recording is active now,
            // this press saves it. No signal plays in test mode.
            if (!testMode) captureNotifications.Show(engine.Recording ? CaptureSignal.RecordingSaved : CaptureSignal.RecordingStarted, preferences.NotificationSounds);
            await Guard(async () =>
            {
                try
                {
                    // Recording needs the buffer running, so it is started first if needed.
                    if (!engine.Running) await StartBuffer();
                    await engine.ToggleRecording();
                }
                catch { captureNotifications.Show(CaptureSignal.Failed, preferences.NotificationSounds); throw; }
                // Capture settings deferred during a recording are applied once it stops, by
                // restarting the engine.
                if (!engine.Recording && captureSettingsPending)
                {
                    captureSettingsPending = false;
                    await engine.Stop();
                    await StartBuffer();
                }
                UpdateStatus();
            });
        }
        finally { changingRecord = false; }
    }

    void UpdateStatus()
    {
        // The recording indicator always updates. Everything below it needs a signed-in account.
        recordingIndicator.Set(engine.Recording && !testMode);
        if (account == null) return;
        foreach (var meter in inputMeters)
        {
            // A meter whose device is absent from the engine reads 0. The percentage is clamped
            // and rounded, so a peak of 0.456 shows "46%" and 1.3 shows "100%".
            var value = (float)(engine.Audio.FirstOrDefault(a => a.DeviceId == meter.Key)?.Peak ?? 0);
            meter.Value.Item1.Value = value;
            var label = meter.Value.Item2;
            label.Text = $"{Math.Clamp(value * 100, 0, 100):0}%";
        }
        Stats.Text = engine.Running ? "Replay ON" : "Replay OFF";
        // Quick setting buttons are refreshed only on the Clips page and only when all three
        // exist.
        if (page == "Clips" && quickFps != null && quickDisplays != null && quickQuality != null)
        {
            SetActionLabel(quickFps, $"{preferences.Fps} FPS");
            SetActionLabel(quickDisplays, $"{System.Windows.Forms.Screen.AllScreens.Count(s => !preferences.DisabledDisplays.Contains(s.DeviceName))} screens");
            SetActionLabel(quickQuality, ResolutionName(preferences.Resolution));
        }
        // While running, the screen count comes from the engine's video sources. Otherwise it
        // counts the monitors that are not disabled in preferences.
        if (captureLabel != null) captureLabel.Text = $"{preferences.Fps} FPS  /  {(engine.Running ? engine.Videos.Count : System.Windows.Forms.Screen.AllScreens.Count(s => !preferences.DisabledDisplays.Contains(s.DeviceName)))} screens  /  {ResolutionName(preferences.Resolution)}";
        if (bufferButton != null) SetActionLabel(bufferButton, engine.Running ? "Replay ON" : "Enable replay");
        if (recordButton != null) SetActionLabel(recordButton, engine.Recording ? "Stop  " + ClipPlayer.Format(engine.RecordingSeconds) : "Record");
        // The tray text shows recording with elapsed time, otherwise replay on, otherwise just the
        // app name.
        if (tray != null) tray.Text = engine.Recording ? "Lanraro - Recording " + ClipPlayer.Format(engine.RecordingSeconds) : engine.Running ? "Lanraro - Replay on" : "Lanraro";
    }
}
