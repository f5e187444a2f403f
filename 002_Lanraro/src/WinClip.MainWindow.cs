/*
 * Holds small helper objects for the main window. Start-up tasks write sync and device reports and
 * route status text. The settings page builds setting rows and turns control values into new
 * preferences. Other helpers measure the timing offset between sound and picture.
 * SettingsPage.Apply is the central path: it validates the controls, checks that the clip folder
 * is writable, swaps hotkeys, stops and restarts the capture engine when capture settings change,
 * saves settings.json and resets the change baseline. The sync helpers share state through
 * SyncFixture: Flash lights a marker from the sound's position, SampleScreen timestamps each time
 * a screen pixel turns bright, and the offset methods pair those times with nearby ones.
 */
namespace Lanraro;

using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

public partial class MainWindow
{
    sealed partial class LaunchContext
    {
        /// <summary>The window whose start-up tasks these are, and whether it runs in smoke mode.</summary>
        public MainWindow window = null!;
        public bool smoke;

        /// <summary>
        /// Creates the SyncReport folder outside the try, so a failure there propagates instead of
        /// being recorded; any failure of the sync check itself is written into complete.json as ok
        /// = false with the full exception text.
        /// </summary>
        internal async Task VerifySyncReport()
        {
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "SyncReport"));
            try
            {
                Store.Write(Path.Combine(AppContext.BaseDirectory, "SyncReport", "complete.json"), new { ok = true, result = await window.VerifyCapturedSync(Path.Combine(AppContext.BaseDirectory, "SyncReport"), 30, 0, "Auto", 6.2) });
            }
            catch (Exception e)
            {
                Store.Write(Path.Combine(AppContext.BaseDirectory, "SyncReport", "complete.json"), new { ok = false, error = e.ToString() });
            }
        }

        /// <summary>
        /// Runs the hardware tests into DeviceReport; a null result means no clip came back, so
        /// nothing is opened or written. Otherwise the clip is loaded into the player before
        /// VerifyPlayback, whose report goes to native-player.json.
        /// </summary>
        internal async Task NativeDeviceProof()
        {
            var captured = await DeviceHardwareTests.Run(window.engine, Path.Combine(AppContext.BaseDirectory, "DeviceReport"));
            if (captured == null)
            {
                return;
            }
            window.OpenClip(captured);
            var report = await window.player.VerifyPlayback();
            Store.Write(Path.Combine(AppContext.BaseDirectory, "DeviceReport", "native-player.json"), report);
        }

        /// <summary>
        /// Every message is shown and logged. Outside smoke mode, a few exact texts also raise a
        /// capture notification, and messages mentioning "unavailable" or "Low disk" (any case)
        /// reach Notify even in smoke mode.
        /// </summary>
        void ReportStatus(string s)
        {
            window.Status.Text = s;
            Store.Log(s);
            if (!smoke)
            {
                // Maps messages to signals, e.g. "Buffering 30s" gives ReplayOn and "Replay off"
                // gives ReplayOff; any other text gives null and shows no notification.
                var signal = s switch
                {
                    "Saving replay..." => CaptureSignal.ReplaySaved,
                    "Replay off" => CaptureSignal.ReplayOff,
                    _ when s.StartsWith("Buffering ") => CaptureSignal.ReplayOn,
                    _ => (CaptureSignal?)null
                };
                if (signal.HasValue)
                {
                    window.captureNotifications.Show(signal.Value, window.preferences.NotificationSounds, null, null, null);
                }
            }

            if (s.Contains("unavailable", StringComparison.OrdinalIgnoreCase) || s.Contains("Low disk", StringComparison.OrdinalIgnoreCase))
            {
                window.Notify(s);
            }
        }

        /// <summary>
        /// Sets the status text and returns it without logging or notifying, unlike ReportStatus.
        /// </summary>
        string ShowStatus(string s) => window.Status.Text = s;
    }

    sealed class SupervisedCapture
    {
        public int healthyPid;
        public VideoCapture failed;

        /// <summary>
        /// Identifies the healthy capture by its process id only.
        /// </summary>
        internal bool IsHealthy(VideoCapture v) => v.Process.Id == healthyPid;
        /// <summary>
        /// Matches the failed output by name, not by object identity.
        /// </summary>
        internal bool IsFailedOutput(VideoCapture v) => v.Name == failed.Name;
    }

    sealed class SettingsPage
    {
        public MainWindow window;
        public TextBox folder;
        public Dictionary<string, CheckBox> displayChecks;
        public TextBox replay;
        public TextBox record;
        public TextBox screenshot;
        public ComboBox duration;
        public TextBlock settingsFeedback;
        public TextBox bitrate;
        public CheckBox replayOnlyNew;
        public ComboBox fps;
        public ComboBox quality;
        public ComboBox encoder;
        public CheckBox auto;
        public CheckBox deleteCutOriginal;
        public CheckBox minimized;
        public CheckBox separateAudio;
        public CheckBox soundCues;
        public ComboBox preferredDisplay;
        public ComboBox codec;
        public ComboBox resolution;
        public CheckBox startup;
        public Dictionary<string, (CheckBox, bool, bool)> audioChecks;
        public bool applying;

        /// <summary>
        /// Creates an 18-point box, adds it as a labelled row to the window body and returns it so
        /// the caller can keep the control for Apply to read later.
        /// </summary>
        internal TextBox AddText(string label, string value)
        {
            var box = new TextBox { Text = value, FontSize = 18 };
            SettingRow(window.Body, label, box);
            return box;
        }

        internal ComboBox AddChoice(string label, string[] choices, string value)
        {
            var box = new ComboBox { ItemsSource = choices, SelectedItem = value, FontSize = 18 };
            SettingRow(window.Body, label, box);
            return box;
        }

        /// <summary>
        /// Only fills the folder box when the dialog is confirmed; nothing is saved until Apply
        /// runs.
        /// </summary>
        internal void BrowseFolder(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { InitialDirectory = window.ClipFolder };
            if (dialog.ShowDialog(window) == true)
            {
                folder.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// Resets the text boxes only; hotkeys are re-registered when Apply sees the lists differ.
        /// </summary>
        internal void ResetKeys(object sender, RoutedEventArgs e)
        {
            replay.Text = "Alt+F10";
            record.Text = "Alt+F9";
            screenshot.Text = "Alt+F1";
        }

        /// <summary>
        /// Returns false without doing anything while another apply is in progress; every failure
        /// is shown in settingsFeedback and returns false, leaving the saved preferences unchanged
        /// unless the failure comes after they are replaced.
        /// </summary>
        internal async Task<bool> Apply()
        {
            if (window.settingsApplying)
            {
                return false;
            }
            window.settingsApplying = true;
            try
            {
                if (!TryReplayDuration(duration.Text, out int replaySeconds))
                {
                    settingsFeedback.Text = "Choose a replay length up to 10 minutes.";
                    return false;
                }

                int bufferSeconds = 600;
                int mbps = 0;
                // "Auto" (trimmed, any case) leaves mbps at 0; any other text must parse as an
                // integer from 0 to BitrateMax70 inclusive.
                if (!bitrate.Text.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase)
                    && (!int.TryParse(bitrate.Text, out mbps) || mbps < 0 || mbps > BitrateMax70))
                {
                    settingsFeedback.Text = "Choose Auto or enter 1–100 Mbps.";
                    return false;
                }

                var next = new Preferences
                {
                    ReplaySeconds = replaySeconds,
                    ReplayOnlyNew = replayOnlyNew.IsChecked == true,
                    BufferSeconds = bufferSeconds,
                    Fps = int.Parse((string)fps.SelectedItem),
                    Quality = (string)quality.SelectedItem switch { "High" => 19, "Small" => 28, _ => 23 },
                    Encoder = (string)encoder.SelectedItem,
                    ClipFolder = StoragePaths.ClipFolder(folder.Text.Trim(), window.ClipFolder),
                    AutoBuffer = auto.IsChecked == true,
                    ReplayKeys = replay.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                    RecordKeys = record.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                    ScreenshotKeys = screenshot.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                };
                next.Validate();

                // Writes and deletes a uniquely named empty file, so an unwritable folder throws
                // here, before hotkeys, the engine or settings.json are touched.
                Directory.CreateDirectory(next.ClipFolder);
                string probe = Path.Combine(next.ClipFolder, ".lanraro-write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);

                // These appearance and account values come from settingsDraft, not from controls
                // on this page.
                next.HideFriends = window.settingsDraft.HideFriends;
                next.DeleteOriginalAfterCut = deleteCutOriginal.IsChecked == true;
                next.StartMinimized = minimized.IsChecked == true;
                next.ExportFolder = window.settingsDraft.ExportFolder;
                next.SeparateAudioTracks = separateAudio.IsChecked == true;
                next.DiscordPresence = window.settingsDraft.DiscordPresence;
                next.InterfaceBold = window.settingsDraft.InterfaceBold;
                next.ReducedMotion = window.settingsDraft.ReducedMotion;
                next.InterfaceFont = window.settingsDraft.InterfaceFont;
                next.InterfaceFontFile = window.settingsDraft.InterfaceFontFile;
                next.InterfaceScale = window.settingsDraft.InterfaceScale;
                next.ButtonShape = window.settingsDraft.ButtonShape;
                next.NotificationSounds = soundCues.IsChecked == true;
                // Falls back to "Monitor 1" when no display is selected.
                next.PreferredMonitor = preferredDisplay.SelectedItem?.ToString() ?? "Monitor 1";
                next.Codec = (string)codec.SelectedItem;
                next.BitrateMbps = mbps;
                // An unrecognised resolution choice becomes 0.
                next.Resolution = (string)resolution.SelectedItem switch
                {
                    "720p" => 720,
                    "1080p" => 1080,
                    "1440p" => 1440,
                    "4K" => 2160,
                    _ => 0
                };
                next.StartWithWindows = startup.IsChecked == true;
                // Stores the names of unchecked displays, so a display missing from the list
                // counts as enabled.
                next.DisabledDisplays = displayChecks.Where(d => d.Value.IsChecked != true).Select(d => d.Key).ToList();
                AudioDeviceSelection69.Apply(window.preferences, next, audioChecks.Select(a => new AudioDeviceSelection69.Choice(a.Key, a.Value.Item2, a.Value.Item3, a.Value.Item1.IsChecked == true)).ToArray());
                // Validates a second time because the fields set after the first check were not
                // covered by it.
                next.Validate();
                if (next.DisabledDisplays.Count == displayChecks.Count)
                {
                    throw new ArgumentException("Enable at least one monitor.");
                }

                // Re-registers hotkeys only when a list differs in content or order. On failure it
                // calls ApplyKeys while window.preferences still holds the old settings, then
                // rethrows so the outer catch reports the error and nothing is saved.
                if (!next.ReplayKeys.SequenceEqual(window.preferences.ReplayKeys)
                    || !next.RecordKeys.SequenceEqual(window.preferences.RecordKeys)
                    || !next.ScreenshotKeys.SequenceEqual(window.preferences.ScreenshotKeys))
                {
                    try
                    {
                        window.hotkeys?.Apply(next, window.Replay, window.Record, window.Screenshot);
                    }
                    catch
                    {
                        window.ApplyKeys();
                        throw;
                    }
                }

                // Decides how capture changes take effect. For example, running with no recording
                // and a changed signature gives restart = true. If a recording is in progress, the
                // change is deferred instead: no restart, and captureSettingsPending is set.
                bool running = window.engine.Running;
                bool captureChanged = CaptureSignature(next) != CaptureSignature(window.engine.Settings);
                bool deferred = window.engine.Recording && captureChanged;
                bool restart = running && captureChanged && !deferred;
                if (restart)
                {
                    // Stops the engine before preferences are swapped, so StartBuffer below starts
                    // with the new settings.
                    await window.engine.Stop();
                }

                window.preferences = next;
                if (window.account.HideFriends != next.HideFriends)
                {
                    window.account.HideFriends = next.HideFriends;
                    window.SaveProfile();
                }
                // These two engine settings and separate audio are updated at once, even when no
                // restart happens.
                window.engine.Settings.PreferredMonitor = next.PreferredMonitor;
                window.engine.Settings.ReplayOnlyNew = next.ReplayOnlyNew;
                window.engine.SetSeparateAudio(next.SeparateAudioTracks);
                Store.Write(Path.Combine(window.UserFolder, "settings.json"), window.preferences);
                // Rewrites the box with the folder path Apply resolved, so the box shows what was
                // saved.
                folder.Text = window.preferences.ClipFolder;
                window.SetStartup(next.StartWithWindows);
                window.ApplyInterface();
                if (restart)
                {
                    await window.StartBuffer();
                }

                window.captureSettingsPending = deferred;
                window.UpdateStatus();
                settingsFeedback.Text = deferred ? "Saved · capture changes after this recording" : "Saved";
                // Resets the baseline so HasChanges reports false until the controls change again.
                window.settingsBaseline = window.SettingsFingerprint();
                return true;
            }
            catch (Exception e)
            {
                Store.Log(e.ToString());
                settingsFeedback.Text = e.Message;
                return false;
            }
            finally
            {
                window.settingsApplying = false;
                // Re-applies hotkeys on the way out only when the focused element is neither a
                // TextBox nor a PasswordBox.
                IInputElement focused = Keyboard.FocusedElement;
                if (focused is not TextBox && focused is not PasswordBox)
                {
                    window.ApplyKeys();
                }
            }
        }

        /// <summary>
        /// Its own applying flag drops repeated clicks. Clearing focus first leaves no TextBox
        /// focused, so the finally block in Apply calls ApplyKeys.
        /// </summary>
        internal async void ApplyClicked(object sender, RoutedEventArgs e)
        {
            if (applying)
            {
                return;
            }
            Keyboard.ClearFocus();
            applying = true;
            try
            {
                await Apply();
            }
            finally
            {
                applying = false;
            }
        }

        /// <summary>
        /// True when the current fingerprint differs from the one taken after the last successful
        /// apply.
        /// </summary>
        internal bool HasChanges() => window.SettingsFingerprint() != window.settingsBaseline;
    }

    sealed class DisplayChoice
    {
        public CheckBox choice;
        public SettingsPage page;

        /// <summary>
        /// When the last checked display is unchecked, re-checks the first other box, or this box
        /// itself if it is the only one.
        /// </summary>
        internal void KeepOneChecked(object sender, RoutedEventArgs e)
        {
            if (!page.displayChecks.Values.Any(c => c.IsChecked == true))
            {
                (page.displayChecks.Values.FirstOrDefault(c => c != choice) ?? choice).IsChecked = true;
            }
        }
    }

    sealed class CaptureClock
    {
        public Engine capture;

        /// <summary>
        /// Reads the engine's current capture time in seconds.
        /// </summary>
        internal double Seconds() => capture.CaptureSeconds44;
    }

    sealed class MicrophoneMatch
    {
        public AudioCapture mic;

        /// <summary>
        /// A track belongs to the microphone when their device ids are equal.
        /// </summary>
        internal bool Matches(Track a) => a.DeviceId == mic.DeviceId;
    }

    sealed class SyncFixture
    {
        public Clip captured;
        public WaveOutEvent sound;
        public Border marker;
        public List<double> realVisual;
        public Stopwatch fixtureClock;
        public CancellationTokenSource visualStop;
        public List<double> realAudio;

        /// <summary>
        /// Only clips of kind "Recording" are kept; a later one replaces an earlier one.
        /// </summary>
        internal void KeepRecording(Clip c)
        {
            if (c.Kind == "Recording")
            {
                captured = c;
            }
        }

        /// <summary>
        /// Converts the sound's byte position to seconds at 192000 bytes per second and lights the
        /// marker while the fractional second is in [0.2, 0.5). For example, 3.35 s gives white and
        /// 3.6 s gives black, one flash per second.
        /// </summary>
        internal void Flash(object sender, EventArgs e)
        {
            double position = sound.GetPosition() / 192000d;
            bool lit = position % 1 >= 0.2 && position % 1 < 0.5;
            marker.Background = lit ? Brushes.White : Brushes.Black;
        }

        /// <summary>
        /// Returns the nearest real audio time minus v; for example, {1.0, 2.02} with v = 2.0 gives
        /// 0.02. An empty list makes First throw.
        /// </summary>
        internal double AudioOffset(double v) => realAudio.OrderBy(a => Math.Abs(a - v)).First() - v;
    }

    sealed class SyncProbe
    {
        public System.Windows.Point point;
        public int monitor;
        public List<double> audible;
        public double fixtureSkew;
        public SyncFixture fixture;

        /// <summary>
        /// The point is truncated to whole pixels before the bounds test.
        /// </summary>
        internal bool OnScreen(System.Windows.Forms.Screen s) => s.Bounds.Contains((int)point.X, (int)point.Y);

        /// <summary>
        /// Blocks its thread, sampling one pixel about every 5 ms until visualStop is cancelled.
        /// </summary>
        internal void SampleScreen()
        {
            using var pixel = new System.Drawing.Bitmap(1, 1);
            using var graphics = System.Drawing.Graphics.FromImage(pixel);
            bool wasLit = false;
            while (!fixture.visualStop.IsCancellationRequested)
            {
                graphics.CopyFromScreen((int)point.X, (int)point.Y, 0, 0, new System.Drawing.Size(1, 1));
                bool lit = pixel.GetPixel(0, 0).R > 190;
                // Records only dark-to-bright edges, so a flash that spans many samples is counted
                // once.
                if (lit && !wasLit)
                {
                    fixture.realVisual.Add(fixture.fixtureClock.Elapsed.TotalSeconds);
                }
                wasLit = lit;
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// The monitor index is zero-based while track names are one-based: index 0 matches
        /// "Monitor 1".
        /// </summary>
        internal bool IsMonitor(Track v) => v.Name == "Monitor " + (monitor + 1).ToString();

        /// <summary>
        /// Same nearest-time rule as AudioOffset, applied to the audible times.
        /// </summary>
        internal double AudibleOffset(double v) => audible.OrderBy(a => Math.Abs(a - v)).First() - v;

        /// <summary>
        /// Removes the fixture's own skew, e.g. 0.05 - 0.01 gives 0.04.
        /// </summary>
        internal double Deskew(double d) => d - fixtureSkew;
    }
}
