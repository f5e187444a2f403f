/*
 * Drives the main window through scripted UI checks. Each public async method sets up state on the
 * window, its capture engine, the Store or the account, then waits fixed delays for rendering or
 * animation. It then throws an exception on any mismatch, or returns an anonymous summary object.
 * Both fields must be assigned before any method runs. Two methods restore Store.Root or the
 * engine and window in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace Lanraro;

public partial class MainWindow {
    private sealed partial class UiTestHost {
        /// <summary>
        /// Both are set by the caller after construction; null! only silences nullable warnings, so
        /// using either before assignment fails at runtime.
        /// </summary>
        public MainWindow window = null!; public string root = null!;
        void Capture(string name) => window.Shot(root, name);
        /// <summary>
        /// Loads a clip from a UITestClip folder beside the executable and points its Folder at
        /// that directory. It waits 300 ms before asking the player to verify playback and then
        /// takes a screenshot.
        /// </summary>
        public async Task<object> Seed() { string home = Path.Combine(AppContext.BaseDirectory, "UITestClip"); Clip clip = Store.Read<Clip>(Path.Combine(home, "clip.json"), null) ?? throw new Exception("Missing test clip."); clip.Folder = home; window.OpenClip(clip); await Task.Delay(300); object playback = await window.player.VerifyPlayback(); Capture("player"); return playback; }
        /// <summary>
        /// Same sequence as Seed against the UIHevcClip folder, without a screenshot.
        /// </summary>
        public async Task<object> SeedHevc() { string home = Path.Combine(AppContext.BaseDirectory, "UIHevcClip"); Clip clip = Store.Read<Clip>(Path.Combine(home, "clip.json"), null) ?? throw new Exception("Missing HEVC test clip."); clip.Folder = home; window.OpenClip(clip); await Task.Delay(300); return await window.player.VerifyPlayback(); }
        /// <summary>
        /// For each of the eight required distinct fonts, saves the profile and rereads
        /// account.json to confirm font and colors round-trip. The brush check expects red 185,
        /// since #B987A4 has red byte B9. Finally resets to fixed defaults and captures the profile
        /// view.
        /// </summary>
        public async Task<object> VerifyProfileAppearance() { if (NameFonts.Length != 8 || NameFonts.Distinct().Count() != 8) throw new Exception("Expected eight name fonts."); foreach (string font in NameFonts) { window.account.NameFont = font; window.account.NameColor = "#B987A4"; window.account.ProfileColor = "#110C17"; window.SaveProfile(); window.ShowProfile(); await Task.Delay(20); Account saved = Store.Read<Account>(Path.Combine(window.UserFolder, "account.json"), null); if (saved?.NameFont != font || saved.NameColor != "#B987A4" || saved.ProfileColor != "#110C17") throw new Exception("Profile appearance was not saved."); if (ProfileBrush(saved.NameColor, "#100C12").Color.R != 185) throw new Exception("Incorrect RGB color."); } window.account.NameFont = "Minecraft"; window.account.NameColor = "#EEE7EA"; window.account.ProfileColor = "#100C12"; window.SaveProfile(); window.ShowProfile(); Capture("profile"); return new { Fonts = NameFonts, Preview = true, Persisted = true }; }
        public async Task<object> VerifyTrayRecording() {
            try {
                // Starts capture at 30 fps into a TrayClips folder under root, then turns
                // recording on.
                await window.engine.Start(new() { Fps = 30 }, Path.Combine(root, "TrayClips"));
                await window.engine.ToggleRecording();
                // Closing must only hide the window; after 3.5 s the engine must still be running
                // and recording, with the tray icon visible.
                window.Close();
                await Task.Delay(3500);
                if (window.IsVisible || !window.engine.Running || !window.engine.Recording || window.tray?.Visible != true) throw new Exception("Close did not retain tray capture.");
                // While hidden, requests a replay, then stops recording and the engine before
                // reshowing the window.
                await window.engine.Replay(1);
                await window.engine.ToggleRecording();
                await window.engine.Stop();
                window.Show(); window.WindowState = WindowState.Normal;
                object result = new { Hidden = true, Retained = true, Replayed = true, Stopped = true };
                return result;
            }
            finally {
                // Disposes the engine only if an earlier step threw before Stop, so capture never
                // outlives the test; the window is reshown either way.
                if (window.engine.Running) await window.engine.DisposeAsync();
                window.Show(); window.WindowState = WindowState.Normal;
            }
        }
        public async Task<object> VerifySidebarInteraction() {
            window.SetSidebarOpen(false);
            await Task.Delay(250);
            // An X offset of -178 counts as hidden and 0 as open, each within 1 pixel.
            if (Math.Abs(window.SidebarSlide.X + 178) > 1) throw new Exception("Sidebar is not hidden initially.");
            Capture("sidebar-hidden");
            // Hover is simulated by raising MouseEnter directly on the sidebar rather than moving
            // the pointer.
            window.Sidebar.RaiseEvent(new System.Windows.Input.MouseEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0) { RoutedEvent = UIElement.MouseEnterEvent });
            await Task.Delay(250);
            if (Math.Abs(window.SidebarSlide.X) > 1) throw new Exception("Hover did not open sidebar.");
            Capture("sidebar-open");
            window.ShowSettings();
            // Navigating while the pointer is over the sidebar must leave it open.
            if (Math.Abs(window.SidebarSlide.X) > 1) throw new Exception("Navigation unexpectedly closed the hovered menu.");
            window.Sidebar.RaiseEvent(new System.Windows.Input.MouseEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0) { RoutedEvent = UIElement.MouseLeaveEvent });
            await Task.Delay(400);
            if (Math.Abs(window.SidebarSlide.X + 178) > 1) throw new Exception("Pointer leave did not hide sidebar.");
            window.SetSidebarOpen(true);
            await Task.Delay(250);
            // Minimizing an open sidebar must slide it back to hidden.
            window.WindowState = WindowState.Minimized;
            await Task.Delay(250);
            if (Math.Abs(window.SidebarSlide.X + 178) > 1) throw new Exception("Minimized sidebar stayed open.");
            window.WindowState = WindowState.Normal;
            // CollapsedWidth is a fixed value here, not measured.
            return new { CollapsedWidth = 12, Hidden = true, Opened = true, HidOnLeave = true, HidOnMinimize = true };
        }
        public async Task<object> VerifyFirstLaunchAuth() {
            await Task.Yield();
            Account existing = window.account;
            string oldRoot = Store.Root;
            try {
                // An empty scratch root makes ShowLogin behave as if no account exists; the first
                // Body child is assumed to be a StackPanel.
                Store.Root = Path.Combine(root, "FirstLaunchStore");
                window.ShowLogin();
                if (!((StackPanel)window.Body.Children[0]).Children.OfType<TextBlock>().Any(t => t.Text == "Create account")) throw new Exception("First launch did not offer account creation.");
                Store.Root = oldRoot;
                Store.Remember(existing);
                // Session is read three times so repeated restores must all return the remembered
                // user.
                for (int n = 0; n < 3; n++) if (Store.Session()?.Username != existing.Username) throw new Exception("Persistent account session was not restored.");
                window.ShowLogin();
                if (!((StackPanel)window.Body.Children[0]).Children.OfType<TextBlock>().Any(t => t.Text == "Log in")) throw new Exception("Existing account did not default to backup login.");
                return new { AccountCreation = true, PersistedSessionRestored = true, DefaultBackupLogin = true };
            }
            finally {
                // Restores the original root and account, then reloads it so later checks see
                // normal state.
                Store.Root = oldRoot; window.account = existing; window.LoadAccount();
            }
        }
        /// <summary>
        /// Opens the clips view, captures it, requires the Status and Identity labels collapsed,
        /// and reports current fps, resolution name and stats text.
        /// </summary>
        public async Task<object> VerifyCleanFooter() { window.ShowClips(0); await Task.Delay(300); Capture("clips"); if (window.Status.Visibility != Visibility.Collapsed || window.Identity.Visibility != Visibility.Collapsed) throw new Exception("Unwanted footer labels visible."); return new { window.preferences.Fps, Resolution = ResolutionName(window.preferences.Resolution), Stats = window.Stats.Text }; }
    }
}
