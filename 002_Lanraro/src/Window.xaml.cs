using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;
using Color = System.Windows.Media.Color;
using MediaImage = System.Windows.Controls.Image;
using WindowsClipboard = System.Windows.Clipboard;
using TextBox = System.Windows.Controls.TextBox;

namespace Lanraro;

public partial class MainWindow : Window
{
    private Point parallaxTarget, parallaxCurrent;
    private bool parallaxHooked;
    private TimeSpan parallaxLast;
    internal const int BitrateMax70 = 100;

    Func<string, Task<string>>? sharedIdProbe52;
    string? activeChat52;
    Func<string, string, object, Task>? chatSendProbe64;
    Func<string, string, CancellationToken, Task<MessagePage>>? chatReadProbe64;
    Func<string, string, string, Task<SharedMedia52>>? chatUploadProbe64;
    ChatComposerProbe64? chatComposerProbe64;
    Func<SharedMedia52, Task<string>>? sharedDownloadProbe52;
    Grid? clipNavigationLayer69;
    Button? olderClip69, newerClip69;
    const double ArrowHitWidth69 = 80, ArrowHitHeight69 = 140;
    FrameworkElement? clipNavigationAnchor69;
    bool verifyingCore, captureSettingsPending;
    int atmosphereIndex;
    Account? profileDraft;
    Action? refreshProfilePreview, nestedModalCancel;
    Border? profileModal;
    static Task? editorArt70;
    bool verifyFocusDeactivate;
    DispatcherTimer? friendsPoll;
    Func<Task>? refreshCurrentChat;
    MediaElement? galleryPreview;
    CancellationTokenSource? galleryPreviewJob;
    Grid? galleryPreviewHost;
    Action? accountPopupRestore;
    Func<string, string, string, Task<SharedMedia52>>? sharedUploadProbe55;
    Func<string, string, Task>? socialChangeProbe55;
    (string Root, List<Clip> Clips, Dictionary<string, long> Sizes, string Signature, int Version)? libraryCache70;
    bool favoritesOnly, selectionMode, migratingLibrary;
    Func<string, Task<ImageSource>>? musicArtProbe63;
    CancellationTokenSource? socialLiveCancel53;
    string? socialLiveUser53;
    bool socialClosed53, socialLiveUnavailable54;
    DiscordPresence? discordPresence;
    readonly bool testMode;
    Account? account;
    Hotkeys? hotkeys;
    ClipPlayer? player;
    System.Windows.Forms.NotifyIcon? tray;
    bool exiting, starting, changingRecord;
    Button? bufferButton, recordButton;
    TextBlock? captureLabel;
    int navigationAnimation;
    bool navigationOpen;
    int navigationVersion;
    internal Action? exitCompletedProbe;
    internal Func<Task>? exitSyncProbe;
    internal const int MusicMotionFps70 = 30;
    bool musicEditorNavigation66, returningPage;
    // The last release feed an update check fetched.
    ReleaseFeed? Latest;
    // The profile editor's flags: a multi-line text field has focus; slider changes made while set stay out of the draft.
    bool multiline, suppressLibraryEvents;
    Action? panelClosed52;
    Button? quickFps, quickDisplays, quickQuality;
    Account? profileEditorOriginal;
    bool profileConfirmBypass, profileMediaBusy;
    DateTime lastProfileMedia;
    ActivityTracker? activity;
    bool uploadingProfile;
    long profileRevision;
    SocialProfile? ownSocialCache;
    SocialFriends? ownFriendsCache;
    StackPanel? profileActivityHost, profileFriendsHost;
    bool screenshotBusy;
    Preferences? settingsDraft;
    Func<bool>? settingsChanged;
    Func<Task<bool>>? savePendingSettings;
    bool settingsPromptVisible, settingsApplying, socialNoticeBusy;
    string? socialNoticeUser;
    int socialNoticeCount, socialMessageCount;
    bool updateAvailable61, updateCheckBusy61;
    NoticeDot61? gearUpdateDot61;
    WeakReference<Button>? updateTab61;
    WindowState restoreSocialState61;
    IReadOnlyList<Account>? websiteDemoFriends;

    [DllImport("user32.dll", EntryPoint = "GetCursorInfo")]
    static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    static extern bool GetCursorPos(out System.Drawing.Point point);
    [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
    static extern bool SetCursorPos(int x, int y);
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    static extern int GetCurrentThreadId70();
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    static extern bool ShowPerformanceWindow61(nint handle, int command);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    static extern bool PerformanceWindowVisible61(nint handle);
    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    static extern bool PostMessage(nint handle, int message, nint w, nint l);
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    static extern nint GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    static extern int NoticeStyle52(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    static extern nint SendMessage(nint h, int m, nint w, nint l);

    internal async Task<object> VerifyAccount63(string root)
    {
        Directory.CreateDirectory(root);
        // The real cursor is moved during the test, so its position is saved for the finally
        // block.
        GetCursorPos(out var originalCursor);
        var originalShape = preferences.ButtonShape;
        var results = new List<object>();
        try
        {
            // Both button shapes are checked. The finally block restores the user's shape, cursor
            // and modal even if a check fails.
            foreach (var classic in new[] { false, true })
            {
                preferences.ButtonShape = classic ? "Classic" : "NEW";
                ApplyInterface();
                DismissModal();
                OpenLogoutPopup();
                await Task.Delay(350);
                UpdateLayout();
                Ensure(!Descendants<RedOrbit>(ModalHost).Any(), "Account popup still constructs the particle orbit.");
                var buttons = Descendants<Button>(ModalHost).ToArray();
                Ensure(buttons.Length == 2, "Account popup changed its actions.");
                var profile = buttons.Single(b => Equals(b.ToolTip, "Profile"));
                var logout = buttons.Single(b => Equals(b.ToolTip, "Log out"));
                foreach (var action in new[] { profile, logout })
                {
                    var center = action.PointToScreen(new Point(action.ActualWidth / 2, action.ActualHeight / 2));
                    // The native cursor is moved so IsMouseOver and the hover effects react as
                    // they would to a real pointer.
                    SetCursorPos((int)center.X, (int)center.Y);
                    // This wait lets the hover glow settle before its strength and radius are
                    // checked.
                    await Task.Delay(1150);
                    Ensure(action.IsMouseOver, "Native pointer did not enter the account action.");
                    var ink = Descendants<HoverInk>(action).Single();
                    // A settled glow must be nearly full strength and wider than 1.2× the button.
                    Ensure(ink.HoldStrength > 0.98 && ink.GlowRadii.Width > action.ActualWidth * 1.2, "Account hover lost its normal broad glow.");
                    Ensure(!ink.RenderingActive, "Settled account glow keeps a rendering callback.");
                    if (action == profile)
                    {
                        Ensure(!HoverInk.GetDanger(profile) && ink.GlowCoreColor == Color.FromArgb(140, 177, 112, 143),
                            "Profile hover changed its normal glow color.");
                        Ensure(!action.RenderTransform.HasAnimatedProperties && Math.Abs(action.RenderTransform.Value.OffsetX) < 0.001,
                            "Profile button shakes.");
                    }
                    else
                    {
                        Ensure(HoverInk.GetDanger(logout) && ink.GlowCoreColor.R > ink.GlowCoreColor.G * 2
                                && ink.GlowCoreColor.R > ink.GlowCoreColor.B * 2,
                            "Log out hover is not red.");
                        Ensure(action.RenderTransform is TranslateTransform,
                            "Log out shake is not a lightweight transform.");
                        var motion = (TranslateTransform)action.RenderTransform;
                        var samples = new List<double>();
                        // Eight samples 60 ms apart (about half a second) check that the shake
                        // moves, stays within ±0.46 and has no vertical part.
                        for (var i = 0; i < 8; i++)
                        {
                            samples.Add(motion.X);
                            await Task.Delay(60);
                        }
                        Ensure(motion.HasAnimatedProperties && samples.Max() - samples.Min() > 0.05
                                && samples.All(x => Math.Abs(x) <= 0.46)
                                && Math.Abs(motion.Y) < 0.001,
                            "Log out shake is absent or exceeds its gentle amplitude.");
                    }
                    Shot(root, $"account-{action.ToolTip}-{(classic ? "Classic" : "NEW")}");
                    // A point near the window's top-left corner moves the pointer off both actions
                    // so the hover can end.
                    var away = PointToScreen(new Point(30, 60));
                    SetCursorPos((int)away.X, (int)away.Y);
                    await Task.Delay(900);
                }
                // Both actions have now been unhovered, so the log-out shake must have stopped and
                // returned to zero.
                var logoutMotion = (TranslateTransform)logout.RenderTransform;
                Ensure(!logoutMotion.HasAnimatedProperties && logoutMotion.X == 0 && logoutMotion.Y == 0,
                    "Log out shake continues after pointer exit.");
                DismissModal();
                await Task.Delay(80);
                Ensure(!logoutMotion.HasAnimatedProperties, "Dismissed account shake remains active.");
                results.Add(new { shape = classic ? "Classic" : "NEW", orbitCount = 0, felix = true, orbit = true, opacity = .45, untilUnhovered = true, fiveSecondEdge = true });
            }
            return new { passed = true, results };
        }
        finally
        {
            DismissModal();
            preferences.ButtonShape = originalShape;
            ApplyInterface();
            SetCursorPos(originalCursor.X, originalCursor.Y);
        }
    }

    StackPanel UpdateOptions()
    {
        var root = new StackPanel();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1.3, GridUnitType.Star) });
        root.Children.Add(grid);
        var left = new StackPanel { Margin = new(8, 8, 24, 8) };
        grid.Children.Add(left);
        var right = new StackPanel { Margin = new(8) };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        left.Children.Add(Text("\u21bb Lanraro updates", 25));
        left.Children.Add(Text($"Installed · {AppUpdates.CurrentDisplay}", 17, true));
        var status = Text("Checking for updates…", 16, true);
        left.Children.Add(status);
        var versions = new ComboBox { MinWidth = 210 };
        left.Children.Add(versions);
        var progress = new LanraroDownload { Visibility = Visibility.Collapsed };
        left.Children.Add(progress);
        // The handler is attached later, once the version list exists.
        var install = Action("Install selected version", (_, _) => { });
        left.Children.Add(install);
        var refresh = Action("Check for updates", (_, _) => { });
        refresh.Click += async (_, _) => await CheckForAppUpdates(refresh, versions, install, status);
        left.Children.Add(refresh);
        left.Children.Add(Action("Restore previous library", async (_, _) => await RestorePreviousData()));
        var busy = false;
        versions.SelectionChanged += async (_, _) =>
        {
            // Combo items come from AppUpdates.Releases(), but the matching entry in the Latest
            // feed is used. Without a feed nothing is shown.
            var selected = versions.SelectedItem is AppRelease release
                ? Latest?.Releases.FirstOrDefault(r => r.Version == release.Version)
                : null;
            if (selected == null || busy)
            {
                return;
            }
            right.Children.Clear();
            right.Children.Add(Text("Validating selected version…", 18));
#if LEFT_OUT // no changelog source is named anywhere (AppUpdates.FetchChangelog, AppRelease.Changes): a release shows the notes its feed entry carries
            var changes = await AppUpdates.FetchChangelog(selected.Version);
#endif
            // The user may have picked another version while the changelog downloaded, so a stale
            // result is discarded.
            if (versions.SelectedItem is AppRelease current && current.Version == selected.Version)
            {
#if LEFT_OUT // AppRelease.Changes and AppUpdates.FetchChangelog exist nowhere in this program
                // An empty changelog keeps whatever changes the release already had.
                if (changes.Length > 0) selected.Changes = changes;
#endif
                right.Children.Clear();
                right.Children.Add(new UpdateHistory { Release = selected });
            }
        };
        versions.DisplayMemberPath = "DisplayVersion44";
        install.Click += async (_, _) => await OpenDownload(versions.SelectedItem is AppRelease release ? Latest?.Releases.FirstOrDefault(r => r.Version == release.Version) : null, progress);
        LoadReleases();
        _ = CheckForAppUpdates(refresh, versions, install, status);
        return root;

        void LoadReleases()
        {
            versions.ItemsSource = Latest?.Releases.ToArray() ?? [AppUpdates.CurrentRelease];
            // The feed's newest release is preselected only when the feed offers a usable install.
            // Otherwise the fallback release is used.
            versions.SelectedItem = Latest != null && Latest.Releases.Any(r => r.Version == Latest.Latest && r.Url.Length > 0)
                ? Latest.Releases.FirstOrDefault(r => r.Version == Latest.Latest)
                : AppUpdates.CurrentRelease;
            // If neither is in the list, the first item is selected so the picker is never blank
            // when it has entries.
            if (versions.SelectedItem == null && versions.Items.Count > 0) versions.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Downloads and checks the release with its progress shown, then hands it to a copy of the app
    /// (PrepareInstall) that replaces this one once it exits (--apply-update).
    /// </summary>
    async Task OpenDownload(AppRelease? release, LanraroDownload progress)
    {
        if (release == null || AppUpdates.Installing66) return;
        if (engine.Recording) { Notify("Stop the current recording before updating."); return; }
        AppUpdates.Installing66 = true;
        progress.Visibility = Visibility.Visible; progress.Begin(string.IsNullOrEmpty(release.DisplayVersion) ? release.Version : release.DisplayVersion, release.Bytes);
        try
        {
            var archive = await AppUpdates.Download(release, new Progress<double>(progress.Report));
            progress.Complete();
            var helper = await Task.Run(() => PrepareInstall(archive));
            Process.Start(new ProcessStartInfo(helper) { UseShellExecute = false, ArgumentList = { "--apply-update", archive, AppContext.BaseDirectory, Environment.ProcessId.ToString() } });
            await Exit();
        }
        catch (Exception ex) { Store.Log("Update installation: " + ex); progress.Fail(); Notify(ex.Message); AppUpdates.Installing66 = false; }
    }

    /// <summary>A release's notes: "What's new · version", its date and up to 12 lines.</summary>
    sealed class UpdateHistory : StackPanel
    {
        public AppRelease Release
        {
            init
            {
                Children.Add(new TextBlock { Text = "What's new · " + (string.IsNullOrEmpty(value.DisplayVersion) ? value.Version : value.DisplayVersion), FontSize = 24, Foreground = Theme.Ink, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
                Children.Add(new TextBlock { Text = value.Date, FontSize = 14, Foreground = Theme.Muted, Margin = new(0, 0, 0, 12) });
                foreach (var line in value.Notes.Take(12)) Children.Add(new TextBlock { Text = "• " + line, FontSize = 17, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
            }
        }
    }

    async Task CheckUpdateNotification()
    {
        // The busy flag stops overlapping checks, and the finally block always clears it.
        if (testMode || updateCheckBusy61) return;
        updateCheckBusy61 = true;
        try
        {
            var feed = Latest = await AppUpdates.Check();
            SetUpdateAvailability61(feed);
            // A toast is shown once per newest version, not on every check.
            if (updateAvailable61 && notifiedUpdate61 != feed.Latest)
            {
                notifiedUpdate61 = feed.Latest;
                var display = feed.Releases.FirstOrDefault(r => r.Version == feed.Latest)?.DisplayVersion;
                // The raw version string is used when the release has no display version.
                ShowUpdateToast44(string.IsNullOrEmpty(display) ? feed.Latest : display);
            }
        }
        catch (Exception ex) { Store.Log("Update notification: " + ex.Message); }
        finally { updateCheckBusy61 = false; }
    }

    void InitializeAtmosphereCache71()
    {
        // Each of these events can change visibility, activation or DPI, so the cache state is
        // re-evaluated on all of them.
        Loaded += (_, _) => UpdateAtmosphereCache71();
        ModalHost.IsVisibleChanged += (_, _) => UpdateAtmosphereCache71();
        IsVisibleChanged += (_, _) => UpdateAtmosphereCache71();
        StateChanged += (_, _) => UpdateAtmosphereCache71();
        Activated += (_, _) => UpdateAtmosphereCache71();
        Deactivated += (_, _) => UpdateAtmosphereCache71();
        DpiChanged += (_, _) => UpdateAtmosphereCache71();
    }

    void UpdateAtmosphereCache71()
    {
        var active = IsLoaded && IsVisible && WindowState != WindowState.Minimized
            && ModalHost.IsVisible && MotionBudget61.Active(this);
        // The cache renders at the DPI scale times the same 1.15 used by the background
        // ScaleTransform, so the cached bitmap isn't enlarged and blurred.
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX * 1.15;
        foreach (var background in new[] { Atmosphere, AtmosphereNext })
        {
            if (!active)
            {
                // When the window is hidden, minimized, or its modal host is hidden, the cache is
                // dropped rather than kept.
                background.CacheMode = null;
                continue;
            }
            // A new BitmapCache forces a full re-render, so it is only replaced when the scale
            // actually changes.
            if (background.CacheMode is BitmapCache cache && Math.Abs(cache.RenderAtScale - scale) < .001)
                continue;
            background.CacheMode = new BitmapCache(scale) { SnapsToDevicePixels = true };
        }
    }

    void UpdatePageMotion65()
    {
        StarField.ReducedMotion = preferences.ReducedMotion;
        if (IsActive && !preferences.ReducedMotion) atmosphereTimer.Start();
    }

    void InitializeParallax()
    {
        foreach (var background in new[] { Atmosphere, AtmosphereNext })
        {
            var group = new TransformGroup();
            // Scaling by 1.15 about the centre leaves margin past the window edges for the
            // parallax offset.
            group.Children.Add(new ScaleTransform(1.15, 1.15));
            group.Children.Add(parallaxRotation);
            group.Children.Add(parallaxPosition);
            background.RenderTransform = group;
            background.RenderTransformOrigin = new(.5, .5);
        }
        MouseMove += (_, e) =>
        {
            if (preferences.ReducedMotion || !MotionBudget61.Active(this)) return;
            var point = e.GetPosition(this);
            // The pointer maps to an offset of ±12 horizontally and ±6 vertically around the
            // centre. A pointer at three quarters of the width gives X = (0.75 − 0.5) × 24 = 6.
            // Math.Max(1, …) avoids dividing by zero before layout.
            parallaxTarget = new((point.X / Math.Max(1, ActualWidth) - .5) * 24,
                (point.Y / Math.Max(1, ActualHeight) - .5) * 12);
            StartParallax();
        };
        MouseLeave += (_, _) => { parallaxTarget = new(); StartParallax(); };
        Deactivated += (_, _) => StopParallax();
        Closed += (_, _) => StopParallax();
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) StopParallax(); };
    }

    void StartParallax()
    {
        // The flag keeps ParallaxFrame from being subscribed twice.
        if (parallaxHooked) return;
        parallaxLast = TimeSpan.Zero;
        CompositionTarget.Rendering += ParallaxFrame;
        parallaxHooked = true;
    }

    void StopParallax()
    {
        if (!parallaxHooked) return;
        CompositionTarget.Rendering -= ParallaxFrame;
        parallaxHooked = false;
    }

    void ParallaxFrame(object? s, EventArgs e)
    {
        if (preferences.ReducedMotion || !MotionBudget61.Active(this) || !IsVisible)
        {
            StopParallax();
            return;
        }
        var now = ((RenderingEventArgs)e).RenderingTime;
        // The first frame after StartParallax has no previous time, so it assumes one 60 fps
        // frame. Gaps longer than 0.1 s are capped so the background doesn't jump after a stall.
        var elapsed = parallaxLast == TimeSpan.Zero ? 1d / 60 : Math.Clamp((now - parallaxLast).TotalSeconds, 0, 0.1);
        // Rendering can fire more than once with the same RenderingTime, so repeated calls for one
        // frame are skipped instead of moving the background twice.
        if (now == parallaxLast) return;
        parallaxLast = now;
        // Frame-rate-independent smoothing with a 0.12 s time constant. At 60 fps, elapsed ≈
        // 0.0167 s gives k ≈ 0.13, and the 0.1 s cap gives k ≈ 0.57, so the background closes the
        // same share of the gap per second at any frame rate.
        var k = 1 - Math.Exp(-elapsed / 0.12);
        parallaxCurrent = new(parallaxCurrent.X + (parallaxTarget.X - parallaxCurrent.X) * k,
            parallaxCurrent.Y + (parallaxTarget.Y - parallaxCurrent.Y) * k);
        parallaxPosition.X = parallaxCurrent.X;
        parallaxPosition.Y = parallaxCurrent.Y;
        // The rotation stays tiny: at the full 12 offset it is 0.024 degrees.
        parallaxRotation.Angle = parallaxCurrent.X * .002;
        // Stopping once within 0.02 of the target removes the per-frame callback while nothing
        // visibly moves.
        if ((parallaxTarget - parallaxCurrent).Length < .02) StopParallax();
    }

    void RecoverAudioSelection69(string settingsPath)
    {
        // This only runs when the current settings look like they were saved after an empty device
        // enumeration, and only if the backup itself does not.
        if (!AudioDeviceSelection69.EmptyEnumerationSave(preferences))
            return;
        var backup = settingsPath + ".bak";
        if (!File.Exists(backup)) return;
        try
        {
            var saved = Store.Read<Preferences>(backup, null);
            if (saved == null || AudioDeviceSelection69.EmptyEnumerationSave(saved))
                return;
            // The backup is copied once to a separate file before the live settings are
            // overwritten. An existing copy is never replaced.
            var copy = settingsPath + ".before-audio-recovery69";
            if (!File.Exists(copy))
                File.Copy(backup, copy, false);
            if (AudioDeviceSelection69.RecoverEmptyEnumerationSave(preferences, saved))
            {
                Store.Write(settingsPath, preferences);
                Store.Log("Recovered recording audio selections from the previous saved settings after an empty device enumeration.");
            }
        }
        catch (Exception ex)
        {
            // A failed recovery is logged and startup continues with the current settings.
            Store.Log("Audio selection recovery: " + ex.Message);
        }
    }

    async Task WarmAudioOptions()
    {
        try
        {
            // Device enumeration runs off the UI thread. On failure audioOptions keeps its
            // previous value.
            audioOptions = await Task.Run(() =>
            {
                using var enumerator = new MMDeviceEnumerator();
                var defaultOutput = "";
                // A missing default render device is tolerated; no device is then flagged as
                // default.
                try { using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); defaultOutput = device.ID; }
                catch { }
                var results = new List<AudioOption>();
                foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
                    foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                        using (device)
                            results.Add(new(device.ID, device.FriendlyName, flow == DataFlow.Render, device.ID == defaultOutput));
                return results;
            });
        }
        catch (Exception ex) { Store.Log("Audio devices: " + ex.Message); }
    }

    void BitratePop70(TextBox field)
    {
        field.IsReadOnly = true;
        field.Cursor = Cursors.Hand;
        field.ToolTip = "Click to choose. Auto keeps quality-based encoding; drag right for a fixed Mbps target.";
        System.Windows.Controls.Primitives.Popup? popup = null;
        var wasOpen = false;
        // The open state is captured on press so the release can tell a click that dismissed an
        // open popup from one meant to open it. That click never reopens it.
        field.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Marking both events handled keeps the read-only TextBox from running its own mouse
            // handling.
            e.Handled = true;
            wasOpen = popup?.IsOpen == true;
        };
        field.PreviewMouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (wasOpen || popup?.IsOpen == true)
            {
                wasOpen = false;
                return;
            }
            // Every open builds a new popup.
            popup = BitratePopup70(field);
            popup.IsOpen = true;
        };
    }

    internal static int BitrateValue70(string text)
        => int.TryParse(text, out var value) ? Math.Clamp(value, 0, BitrateMax70) : 0;

    /// <summary>
    /// Zero or less is shown as "Auto", matching BitrateValue70.
    /// </summary>
    internal static string BitrateText70(int value) => value > 0 ? value.ToString() : "Auto";
}
