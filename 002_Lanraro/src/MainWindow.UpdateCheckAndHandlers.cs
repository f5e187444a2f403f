using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace Lanraro;

public partial class MainWindow {
    async Task CheckForAppUpdates(UIElement refresh, Selector versions, UIElement install, TextBlock status) {
        // Disabled so checks cannot overlap; re-enabled in finally even on failure.
        refresh.IsEnabled = false;
        try {
            var feed = await AppUpdates.Check();
            Latest = feed;
            SetUpdateAvailability61(feed);
            foreach (var release in feed.Releases)
                release.IsLatest44 = release.Version == feed.Latest;
            // Keeps the running version in the list when the feed omits it.
            if (!feed.Releases.Any(r => r.Version == AppUpdates.Current)
                && AppUpdates.CurrentRelease.Version == AppUpdates.Current)
                feed.Releases.Add(AppUpdates.CurrentRelease);
            // Newest first, so index 0 is the newest; a malformed version throws and lands in the
            // catch.
            versions.ItemsSource = feed.Releases.OrderByDescending(r => Version.Parse(r.Version)).ToArray();
            versions.SelectedIndex = 0;
            versions.Visibility = feed.Releases.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            install.Visibility = Version.Parse(feed.Latest) > Version.Parse(AppUpdates.Current)
                ? Visibility.Visible : Visibility.Collapsed;
            status.Text = Version.Parse(feed.Latest) > Version.Parse(AppUpdates.Current)
                ? "New version available" : "You're up to date";
        } catch (Exception ex) {
            status.Text = "Couldn't check updates. Try again.";
            Store.Log("Update check: " + ex.Message);
        } finally { refresh.IsEnabled = true; }
    }

    static string PrepareInstall(string archive) {
        AppUpdates.CheckInstallAccess68(archive, AppContext.BaseDirectory);
        return AppUpdates.PrepareAgent();
    }

    sealed class MusicLinkPrompt {
        public bool opening;
        public bool closed;
        public TextBox input = null!;
        public MainWindow window = null!;
        public TextBlock hint = null!;
        public int generation;

        internal async Task Open() {
            if (opening | closed) return;
            try {
                var link = MusicLink53.Parse(input.Text);
                // Set only after parsing succeeds, so a bad link leaves the prompt open for
                // another try.
                opening = true;
                await window.EditSong55(false, link.Url);
            } catch (Exception ex) {
                hint.Text = ex.Message;
                opening = false;
            }
        }

        internal async void InputChanged(object sender, TextChangedEventArgs e) {
            // Each keystroke bumps the generation, so after the 500 ms wait only the latest
            // keystroke continues; Close also bumps it so pending waits give up.
            var current = ++generation;
            await Task.Delay(500);
            // Texts under 25 characters are not tried as links.
            if (closed || current != generation || input.Text.Length < 25) return;
            try {
                MusicLink53.Parse(input.Text);
            } catch {
                return;
            }
            await Open();
        }

        internal async void OpenClick(object sender, RoutedEventArgs e) => await Open();

        internal void ShowOptions() => window.OpenMusicOptions56();

        internal void Close() {
            closed = true;
            generation++;
        }
    }

    async Task PollLiveMessages(string user, CancellationTokenSource cancel) {
        // Resume after the highest message id already notified, or 0 when there is none.
        var after = messageNotified52.Values.DefaultIfEmpty(0L).Max();
        try {
            while (!cancel.IsCancellationRequested && account?.Username == user) {
                try {
                    var events = await SocialService.Get<SocialEvent53>(user, "/social/events?after=" + after, cancel.Token);
                    if (events.LatestId > after) {
                        after = events.LatestId;
                        await RefreshSocialNotifications();
                    }
                } catch (OperationCanceledException) {
                    break;
                } catch (Exception ex) {
                    // Errors that look like a missing route mark live messages unavailable and
                    // stop polling; any other error is logged and retried after 1.5 s.
                    if (ex.Message.Contains("404")
                        || ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase)
                        || ex.Message.Contains("Unknown route", StringComparison.OrdinalIgnoreCase)) {
                        socialLiveUnavailable54 = true;
                        break;
                    }
                    Store.Log("Live messages: " + ex.Message);
                    await Task.Delay(1500, cancel.Token);
                }
            }
        } catch (OperationCanceledException) {
        } finally {
            // Clear the shared fields only if they still belong to this poll, since a newer poll
            // may have replaced them; the source itself is always disposed here.
            if (socialLiveCancel53 == cancel) {
                socialLiveCancel53 = null;
                socialLiveUser53 = null;
            }
            cancel.Dispose();
        }
    }

    sealed class BitratePicker {
        public MainWindow window = null!;
        public Slider slider = null!;
        public TextBlock number = null!;
        public TextBlock hint = null!;
        public TextBox field = null!;
        public Border shell = null!;

        internal void Update() {
            var mbps = (int)slider.Value;
            number.Text = mbps == 0 ? "Auto" : mbps + " Mbps";
            // Megabits per second times 60 seconds, divided by 8 bits per byte, gives megabytes
            // per minute, truncated; for example 20 Mbps shows 150 MB / min and 1 Mbps shows 7.
            hint.Text = mbps == 0 ? "Quality-based" : $"up to {mbps * 60 / 8} MB / min";
            field.Text = BitrateText70(mbps);
        }

        internal void SliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => Update();

        internal void Opened(object? sender, EventArgs e) {
            window.AnimatePopup(shell);
            slider.Focus();
        }
    }

    async void UploadProfileTick(object? sender, EventArgs e) => await UploadProfile();

    void SidebarCloseTick(object? sender, EventArgs e) {
        sidebarCloseTimer.Stop();
        var root = (Grid)Content;
        var mouse = Mouse.GetPosition(root);
        var notch = MenuNotch.TransformToAncestor(root).Transform(new Point(0, 0));
        var bar = Sidebar.TransformToAncestor(root).Transform(new Point(0, 0));
        // The zone covers the notch and the sidebar with 16 px to each side, 8 px above and 16 px
        // below the bar's bottom edge.
        var zone = new Rect(Math.Min(notch.X, bar.X) - 16, notch.Y - 8,
            Math.Max(MenuNotch.ActualWidth, Sidebar.ActualWidth) + 32,
            bar.Y + Sidebar.ActualHeight - notch.Y + 24);
        if (!zone.Contains(mouse)) {
            SetSidebarOpen(false);
            return;
        }
        // While navigation stays open and the pointer is inside, keep re-checking.
        if (navigationOpen) sidebarCloseTimer.Start();
    }

    void CreateHotkeys(bool smoke) {
        if (!smoke) hotkeys = new Hotkeys(new WindowInteropHelper(this).Handle);
        if (account != null) ApplyKeys();
    }

    void HideToast(object? sender, EventArgs e) {
        Toast.Visibility = Visibility.Collapsed;
        Toast.HorizontalAlignment = HorizontalAlignment.Left;
        toastTimer.Stop();
    }

    /// <summary>
    /// May be raised off the UI thread, so the refresh is marshalled to the dispatcher.
    /// </summary>
    void ClipSaved(Clip clip) =>
        Dispatcher.BeginInvoke(new Action(() => {
            if (page == "Clips" && player == null) ShowClips(0);
        }));

    void DisposePresence(object? sender, EventArgs e) => discordPresence?.Dispose();

    void StatusTick(object? sender, EventArgs e) {
        UpdateStatus();
        activity?.Tick();
    }

    void WindowStateChanged(object? sender, EventArgs e) {
        if (WindowState != WindowState.Minimized) return;
        // While the core is verifying, a minimize is undone.
        if (verifyingCore) {
            WindowState = WindowState.Normal;
            return;
        }
        player?.PauseForBackground();
        SetSidebarOpen(false);
    }

    void WindowDeactivated(object? sender, EventArgs e) {
        StopGalleryPreview();
        SetSidebarOpen(false);
        // Deferred so IsActive and owned windows reflect the new activation; owned windows and
        // fullscreen playback keep the player running.
        Dispatcher.BeginInvoke(new Action(() => {
            if ((!testMode || verifyFocusDeactivate) && !IsActive && player?.IsFullscreen != true
                && !OwnedWindows.Cast<Window>().Any(w => w.IsActive))
                player?.PauseForBackground();
        }));
    }

    Task RunProfileTests() =>
        ProfileHardwareTests.Run(engine, Path.Combine(AppContext.BaseDirectory, "ProfileReport"));

    Task RunHardwareTests() =>
        HardwareTests.Run(engine, Path.Combine(AppContext.BaseDirectory, "HardwareReport"), ShowTestStatus,
            File.Exists(Path.Combine(AppContext.BaseDirectory, "long-test.flag")));

    void ShowTestStatus(string s) =>
        Dispatcher.BeginInvoke(new Func<string>(() => Status.Text = s));

#if LEFT_OUT // FeedbackCaptureTests is a class the program has nowhere
    Task RunSpeedTests() =>
        FeedbackCaptureTests.Run(engine, Path.Combine(AppContext.BaseDirectory, "SpeedReport"));
#endif
}
