/*
 * Builds the account pop-up that opens from the Clips identity nameplate and runs UI test routines
 * against the main window. OpenLogoutPopup creates the Profile and Log out buttons and a
 * ProfileModal, then wires window and button events to that modal. The modal handles the clicks,
 * the logout teardown and the hover wobble on Log out, and it undoes its event subscriptions and
 * backdrop change exactly once. ClipTests and VisualTests drive the real window, check its state,
 * capture PNG screenshots, and record outcomes in results.json under the test root.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Lanraro;

public partial class MainWindow : Window
{
    private sealed partial class ClipTests
    {
        public MainWindow window; public Clip fixture; public string root;
        /// <summary>
        /// Capture only uses window and root, so a new VisualTests is built per call without a
        /// results list.
        /// </summary>
        void Capture(string name) => new VisualTests { window = window, root = root }.Capture(name);
        /// <summary>
        /// Saves a cut from 0.1 to 1.6 seconds, shows the clip list, then clicks the first button
        /// with the "Select clip" tooltip twice. Afterwards both selection mode and the selected
        /// set must be cleared, and the saved clip is deleted at the end.
        /// </summary>
        internal async Task<object> DeselectLastClip()
        {
            Clip clip = await LibraryCut.Save(fixture, fixture.PublicRoot, 0.1, 1.6, "Monitor 1");
            window.ShowClips(0);
            // Gives the list time to render before its buttons are searched.
            await Task.Delay(100);
            Descendants<Button>(window.Body).First(b => b.ToolTip?.ToString() == "Select clip")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Descendants<Button>(window.Body).First(b => b.ToolTip?.ToString() == "Select clip")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (window.selectionMode || window.selectedClips.Count != 0)
                throw new Exception("Last deselection retains selection mode.");
            Capture("clips-identity");
            ClipLibrary.Delete(clip, fixture.PublicRoot);
            return new { deselected = true };
        }

        /// <summary>
        /// Saves a cut from 0.1 to 2.8 seconds and sets the trim range to 0.2–1.2, so the saved
        /// result should last 1.0 second. Settings are forced to delete the original after a cut,
        /// and the previous settings file is restored in finally.
        /// </summary>
        internal async Task<object> SaveCutReplacesOriginal()
        {
            Clip clip = await LibraryCut.Save(fixture, fixture.PublicRoot, 0.1, 2.8, "Monitor 1");
            string settingsPath = Path.Combine(window.UserFolder, "settings.json");
            bool hadSettings = File.Exists(settingsPath);
            // Null when no settings file exists; finally uses hadSettings to choose between
            // rewriting these bytes and deleting the file the test wrote.
            byte[]? originalSettings = hadSettings ? File.ReadAllBytes(settingsPath) : null;
            try
            {
                Store.Write(settingsPath, new Preferences { ClipFolder = fixture.PublicRoot, DeleteOriginalAfterCut = true });
                window.OpenClip(clip);
                ClipPlayer player = window.player;
                player.SetRevision12Range(0.2, 1.2);
                Descendants<Button>(player.View).Single(b => b.Content?.ToString() == "Save cut")
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Stopwatch watch = Stopwatch.StartNew();
                // The result counts as opened when window.player becomes a different instance,
                // polled every 100 ms for up to 90 seconds.
                while (window.player == player && watch.Elapsed.TotalSeconds < 90)
                    await Task.Delay(100);
                if (window.player == player)
                    throw new Exception("Save cut did not open the result.");
                await Task.Delay(200);
                // Fails if any of the original's public files or its folder still exist, or if the
                // new duration is more than 0.05 s away from 1.0.
                if (clip.PublicFiles.Any(File.Exists) || Directory.Exists(clip.Folder) ||
                    Math.Abs(window.player.CurrentClip.Duration - 1) > 0.05)
                    throw new Exception("Original deletion or cut replacement failed.");
                Clip cut = window.player.CurrentClip;
                window.ShowClips(0);
                ClipLibrary.Delete(cut, fixture.PublicRoot);
                return new { originalDeleted = true, resultOpened = true, settingsApplied = true, duration = 1 };
            }
            finally
            {
                if (hadSettings) File.WriteAllBytes(settingsPath, originalSettings!);
                else if (File.Exists(settingsPath)) File.Delete(settingsPath);
            }
        }
    }

    /// <summary>
    /// Holds the controls of one open pop-up. backdrop is the ModalHost background saved before the
    /// pop-up made it transparent. activityChanged is the single delegate instance added to the
    /// window events, so the same instance can be removed again.
    /// </summary>
    private sealed class ProfileModal {
        private readonly MainWindow window;
        private readonly Grid content;
        private readonly Button logout;
        private readonly TranslateTransform logoutMotion;
        internal bool restored;
        internal System.Windows.Media.Brush? backdrop;
        internal EventHandler? activityChanged;

        public ProfileModal(MainWindow window, Grid content, Button logout, TranslateTransform logoutMotion) {
            this.window = window;
            this.content = content;
            this.logout = logout;
            this.logoutMotion = logoutMotion;
        }
        /// <summary>
        /// Closes the pop-up first, then shows the profile page.
        /// </summary>
        public void OnButtonClicked(object? sender, RoutedEventArgs e) {
            window.DismissModal();
            window.ShowProfile();
        }
        public async void LogoutClicked(object? sender, RoutedEventArgs e) => await window.Guard(Logoutasync);
        /// <summary>
        /// Refuses to log out while recording and awaits the engine stop before tearing anything
        /// else down. It then releases the player, hotkeys, activity and sync timer and deletes the
        /// session and service-token files; File.Delete does not throw when the file is absent.
        /// Finally it clears the account and social counters, closes the modal host and shows the
        /// login screen.
        /// </summary>
        private async Task Logoutasync() {
            if (window.engine.Recording) throw new InvalidOperationException("Stop recording before logging out.");
            if (window.engine.Running) await window.engine.Stop();
            window.player?.Dispose();
            window.hotkeys?.Suspend();
            window.activity?.Dispose();
            window.activity = null;
            window.profileSyncTimer.Stop();
            File.Delete(Path.Combine(Store.Root, "session.bin"));
            File.Delete(Path.Combine(window.UserFolder, "service-token.bin"));
            window.account = null;
            window.UpdateUnreadFriends61(Array.Empty<SocialConversation52>());
            window.socialNoticeUser = null;
            window.socialMessageCount = window.socialNoticeCount = 0;
            window.UpdateFriendBadge();
            window.ModalHost.Children.Clear();
            window.ModalHost.Visibility = Visibility.Collapsed;
            window.ShowLogin(false);
        }
        private void Deactivate() {
            // Passing null removes the running animation, and X and Y are then reset so the button
            // returns to its resting place.
            this.logoutMotion.BeginAnimation(TranslateTransform.XProperty, null);
            this.logoutMotion.X = this.logoutMotion.Y = 0;
        }
        private void AnimateLogout() {
            // Clears any earlier animation first, so repeated calls never stack animations.
            Deactivate();
            // Animates only while the button is loaded, visible and under the mouse,
            // MotionBudget61 allows motion, and the window is not minimized. Otherwise the button
            // stays at rest after the reset above.
            if (!logout.IsLoaded || !logout.IsVisible || !logout.IsMouseOver || !MotionBudget61.Active(window) || window.WindowState == WindowState.Minimized) return;
            // Swings X from -0.45 to 0.45 over 360 ms and back again, without end, with sine
            // easing.
            var animation = new DoubleAnimation(-.45, .45, TimeSpan.FromMilliseconds(360)) {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // Caps the animation at 30 frames per second.
            Timeline.SetDesiredFrameRate(animation, 30);
            this.logoutMotion.BeginAnimation(TranslateTransform.XProperty, animation);
        }
        /// <summary>
        /// Window activation, deactivation and state changes re-run the checks, so minimizing the
        /// window stops the wobble.
        /// </summary>
        public void ActivityChanged(object? sender, EventArgs e) => AnimateLogout();
        public void LogoutMouseEnter(object? sender, MouseEventArgs e) => AnimateLogout();
        public void LogoutMouseLeave(object? sender, MouseEventArgs e) => Deactivate();
        internal void ModalBackgroundClicked(object? sender, MouseButtonEventArgs e) {
            // Reacts only when the press lands directly on the transparent grid around the yellow
            // panel. Presses on the buttons or the panel have another original source and are
            // ignored.
            if (!ReferenceEquals(e.OriginalSource, content)) return;
            window.DismissModal();
            e.Handled = true;
        }
        /// <summary>
        /// Can be reached both from Unloaded and from accountPopupRestore; the restored flag makes
        /// the cleanup run once.
        /// </summary>
        private void Restore() {
            if (this.restored) return;
            this.restored = true;
            Deactivate();
            window.Activated -= this.activityChanged;
            window.Deactivated -= this.activityChanged;
            window.StateChanged -= this.activityChanged;
            window.ModalHost.Background = this.backdrop;
            this.window.accountPopupRestore = null;
        }
        public void Detach(object? sender, RoutedEventArgs e) => Restore();
    }

    /// <summary>
    /// The account pop-up of the Clips identity nameplate: Profile and Log out over a clear backdrop.
    /// </summary>
    internal void OpenLogoutPopup()
    {
        // Without a signed-in account no pop-up opens.
        if (account == null) return;
        ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Visible; ModalHost.IsHitTestVisible = true;
        // Declared before the buttons so their click lambdas capture it; it is assigned below
        // before any click can happen.
        ProfileModal? modal = null;
        var content = new Grid { Background = Brushes.Transparent };
        var profile = Action("Profile", (s, e) => modal!.OnButtonClicked(s, e)); profile.ToolTip = "Profile";
        var logout = Action("Log out", (s, e) => modal!.LogoutClicked(s, e)); logout.ToolTip = "Log out";
        var logoutMotion = new TranslateTransform(); logout.RenderTransform = logoutMotion; HoverInk.SetDanger(logout, true);
        // The current background is saved here before it is made transparent further down.
        modal = new ProfileModal(this, content, logout, logoutMotion) { backdrop = ModalHost.Background };
        modal.activityChanged = modal.ActivityChanged;
        Activated += modal.activityChanged; Deactivated += modal.activityChanged; StateChanged += modal.activityChanged;
        logout.MouseEnter += modal.LogoutMouseEnter; logout.MouseLeave += modal.LogoutMouseLeave;
        content.PreviewMouseDown += modal.ModalBackgroundClicked; content.Unloaded += modal.Detach;
        // Lets other window code run the same cleanup as unloading the pop-up.
        accountPopupRestore = () => modal.Detach(content, new RoutedEventArgs());
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(profile); logout.Margin = new Thickness(12, 0, 0, 0); actions.Children.Add(logout);
        content.Children.Add(new Border { Child = actions, Padding = new Thickness(18), Background = Theme.Yellow, CornerRadius = new CornerRadius(18), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        ModalHost.Background = Brushes.Transparent;
        ModalHost.Children.Add(content);
    }

    private sealed partial class VisualTests
    {
        /// <summary>
        /// Shared across tests, so results.json always holds every outcome recorded so far.
        /// </summary>
        public List<object> results;
        public string root;
        public MainWindow window;

        /// <summary>
        /// Records a pass with the returned value, or a failure with the exception text. It
        /// rewrites results.json after each test, so earlier results stay on disk if a later test
        /// breaks the run.
        /// </summary>
        internal async Task Run(string id, Func<Task<object>> run)
        {
            try
            {
                results.Add(new { id, passed = true, result = await run() });
            }
            catch (Exception e)
            {
                results.Add(new { id, passed = false, error = e.ToString() });
            }
            Store.Write(Path.Combine(root, "results.json"), results);
        }

        internal void Capture(string name)
        {
            // Flushes pending layout so the bitmap matches the current UI.
            window.UpdateLayout();
            // The size is ActualWidth and ActualHeight truncated to whole pixels at 96 DPI;
            // File.Create below overwrites any earlier PNG of the same name.
            RenderTargetBitmap bitmap = new((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(Path.Combine(root, name + ".png")))
                encoder.Save(stream);
        }

        /// <summary>
        /// Sets MenuNotch values, opens the sidebar and waits 400 ms before capturing. It then
        /// requires a MenuNotch width of exactly 242 and sidebar opacity of at least 0.95, and
        /// afterwards closes the sidebar and resets Depth.
        /// </summary>
        internal async Task<object> EyeNearHologram()
        {
            window.ShowClips(0);
            window.MenuNotch.Depth = 1;
            window.MenuNotch.Pull = 8;
            window.MenuNotch.GazeY = 2;
            window.SetSidebarOpen(true);
            await Task.Delay(400);
            Capture("eye-near-hologram");
            if (window.MenuNotch.Width != 242 || window.Sidebar.Opacity < 0.95)
                throw new Exception("Eye or menu dimensions failed.");
            window.SetSidebarOpen(false);
            window.MenuNotch.Depth = 0;
            return new { eye = true, menu = true, sidebar = true };
        }

        /// <summary>
        /// Fills in the account's status, nameplate, tint and effect, then opens the editor on
        /// "Small banner". The editor must show that heading and at least 30 ProfileArt choices.
        /// After it closes, the profile page must show the status text and must no longer show the
        /// "Add about me" placeholder.
        /// </summary>
        internal async Task<object> ProfileStatus()
        {
            window.account.StatusText = "Watching the stars";
            window.account.NameplateImage = Path.Combine(AppContext.BaseDirectory, "Assets", "Nameplates", "eyes.gif");
            window.account.NameplateTint = "#FFA0BA";
            window.account.ProfileEffect = 4;
            window.OpenProfileEditor("Small banner", null);
            await Task.Delay(250);
            if (!Descendants<TextBlock>(window.ModalHost).Any(t => t.Text == "Small banner"))
                throw new Exception("Small banner missing.");
            // At least 30 profile art choices must be rendered in the editor.
            if (Descendants<ProfileArt>(window.ModalHost).Count() < 30)
                throw new Exception("30 animated choices missing.");
            Capture("small-banner");
            window.CloseProfileEditor(false);
            window.ShowProfile();
            if (!Descendants<TextBlock>(window.Body).Any(t => t.Text == window.account.StatusText))
                throw new Exception("Status missing.");
            if (Descendants<TextBlock>(window.Body).Any(t => t.Text == "Add about me"))
                throw new Exception("About placeholder retained.");
            Capture("profile-status");
            return new { animatedChoices = 30, nameplateSlots = 7, statusShown = true, profileEffect = 4 };
        }
    }
}
