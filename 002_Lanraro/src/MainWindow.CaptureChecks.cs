/*
 * Self-checks for the main window. AppChecks builds small media fixtures with Media.Run, opens
 * them through the window and throws when the page, cards, player or toasts are not as expected;
 * otherwise it returns a result object. VerificationRun passes each check through Run, which
 * records a pass or a failure and writes progress files into root. Its hardware checks drive
 * window.engine: StartCapture starts it, and the later checks expect it to be running until
 * StopCapture. VerificationContext holds state that checks share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Lanraro;

public partial class MainWindow : Window
{
    sealed partial class AppChecks
    {
        /// <summary>
        /// Both fields start as null! and must be assigned before any check runs, because every
        /// method dereferences them.
        /// </summary>
        public MainWindow window = null!; public string root = null!;
        /// <summary>
        /// Passes root so each snapshot is written into the run's folder.
        /// </summary>
        void Snapshot(string name) => window.Shot(root, name);
        // The toasts' open actions: both lead to the friends page.
        void OnOnlineToastOpen() => window.ShowFriends(null);
        void OnMessageToastOpen() => window.ShowFriends(null);

        /// <summary>
        /// Yields once so the rest runs as a continuation after the caller. It then builds the
        /// history Clips → Settings → Profile and expects two GoBack calls to unwind it in reverse.
        /// </summary>
        internal async Task<object> VerifyBackHistory()
        {
            await Task.Yield();
            // Clearing the history first makes the expected pages independent of any navigation
            // done by earlier checks.
            window.pageHistory.Clear();
            window.ShowClips(0);
            window.ShowSettings();
            window.ShowProfile();
            window.GoBack(); // Profile → Settings
            if (window.page != "Settings")
            {
                throw new Exception("Back history lost settings.");
            }

            window.GoBack(); // Settings → Clips
            if (window.page != "Clips")
            {
                throw new Exception("Home fallback missing.");
            }

            return new { back = true, page = "Clips" };
        }

        /// <summary>
        /// Writes one PNG into the clip folder's Screenshots subfolder. It then expects exactly one
        /// Screenshot clip in the library, a card whose text contains "fixture", and an image view
        /// rather than the video player when it is opened.
        /// </summary>
        internal async Task<object> VerifyScreenshots()
        {
            string screenshots = Path.Combine(window.ClipFolder, "Screenshots");
            Directory.CreateDirectory(screenshots);
            string fixture = Path.Combine(screenshots, "Screenshot fixture.png");
            // The lavfi source renders a single 640x360 cyan frame. -y overwrites the file, so a
            // rerun replaces it instead of failing.
            await Media.Run([
                "-y",
                "-v",
                "error",
                "-f",
                "lavfi",
                "-i",
                "color=c=cyan:s=640x360",
                "-frames:v",
                "1",
                fixture
            ]);
            Clip[] found = ClipLibrary.List(window.ClipFolder).Where((Clip c) => c.Kind == "Screenshot").ToArray();
            // The count must be exactly one, so any other Screenshot-kind file in the folder makes
            // this check fail.
            if (found.Length != 1)
            {
                throw new Exception("Screenshot absent from library.");
            }

            window.ShowClips(0);
            // The short delay and UpdateLayout let the cards be built before the visual tree is
            // searched.
            await Task.Delay(150);
            window.UpdateLayout();
            if (!Descendants<TextBlock>(window.Body).Any((TextBlock t) => t.Text.Contains("fixture")))
            {
                throw new Exception("Screenshot absent from Clips cards.");
            }

            window.OpenClip(found[0]);
            // Passing requires both conditions: no player was created, and some Image in the body
            // holds a BitmapSource.
            if (window.player != null || !Descendants<Image>(window.Body).Any((Image i) => i.Source is BitmapSource))
            {
                throw new Exception("Screenshot sent to video player.");
            }

            return new { screenshots = 1, listed = true, image = true };
        }

        /// <summary>
        /// Renders a 4-second, 60 fps clip whose left half is yellow and whose right half is cyan
        /// (drawbox at x=320 with w=320 on a 640-wide frame). It plays the clip through the
        /// player's frame check and returns that result.
        /// </summary>
        internal async Task<object> VerifyFrameMessages()
        {
            string video = Path.Combine(root, "frame-fixture.mp4");
            await Media.Run([
                "-y",
                "-v",
                "error",
                "-f",
                "lavfi",
                "-i",
                "color=c=yellow:s=640x360:r=60,drawbox=x=320:y=0:w=320:h=360:color=cyan:t=fill",
                "-t",
                "4",
                "-c:v",
                "libx264",
                "-pix_fmt",
                "yuv420p",
                "-threads",
                "2",
                video
            ]);
            // The clip is built in memory with a single track at offset 0, so the library is not
            // involved.
            Clip clip = new Clip
            {
                Folder = root,
                Duration = 4.0,
                Videos = new List<Track>
                {
                    new Track("Monitor", video, 0.0)
                }
            };
            window.OpenClip(clip);
            // OpenClip sets window.player for video clips, and the player checks below run on that
            // instance.
            ClipPlayer player = window.player;
            object frames = await player.VerifyCompleteFrames();
            Snapshot("player-software-frames");
            await player.VerifyRevision14Pointer();
            // Returning to the Clips page leaves the player once the checks are done.
            window.ShowClips(0);
            return frames;
        }

        /// <summary>
        /// Copies a fixture shipped beside the executable into root, with overwrite enabled so
        /// reruns work. The duration is measured from the file, not hard-coded.
        /// </summary>
        internal async Task<object> VerifyRecordedPointer()
        {
            string fixture = Path.Combine(AppContext.BaseDirectory, "recorded-fixture.mp4");
            if (!File.Exists(fixture))
            {
                throw new IOException("Recorded clip fixture missing.");
            }

            string video = Path.Combine(root, "recorded.mp4");
            File.Copy(fixture, video, overwrite: true);
            Clip clip = new Clip
            {
                Folder = root,
                Duration = await Media.Duration(video),
                Videos = new List<Track> { new Track("Recorded monitor", video, 0.0) }
            };
            window.OpenClip(clip);
            ClipPlayer player = window.player;
            await player.WaitForFrames();
            // The snapshot and pointer check run only after frames have arrived and
            // PauseForBackground has been called.
            player.PauseForBackground();
            Snapshot("player-recorded");
            object result = await player.VerifyRevision14Pointer();
            window.ShowClips(0);
            return result;
        }

        /// <summary>
        /// Reads frame-fixture.mp4 from root without creating it, so VerifyFrameMessages must have
        /// run first with the same root. Only the 4-second, 440 Hz stereo WAV at 48 kHz is
        /// generated here.
        /// </summary>
        internal async Task<object> VerifyCaptureAudio()
        {
            string video = Path.Combine(root, "frame-fixture.mp4");
            string audio = Path.Combine(root, "audio-fixture.wav");
            await Media.Run([
                "-y",
                "-v",
                "error",
                "-f",
                "lavfi",
                "-i",
                "sine=frequency=440:sample_rate=48000",
                "-t",
                "4",
                "-ac",
                "2",
                audio
            ]);
            // Both video tracks point at the same file, which gives the player two monitors to
            // play at once.
            Clip clip = new Clip
            {
                Folder = root,
                Duration = 4.0,
                Videos = new List<Track>
                {
                    new Track("Monitor 1", video, 0.0),
                    new Track("Monitor 2", video, 0.0)
                },
                Audio = new List<Track>
                {
                    new Track("PC Audio", audio, 0.0)
                    {
                        // DefaultMix marks this track as part of the default mix.
                        DefaultMix = true
                    }
                }
            };
            window.OpenClip(clip);
            await window.player.WaitForFrames();
            object result = await window.player.VerifyPlayback();
            window.ShowClips(0);
            return result;
        }

        /// <summary>
        /// Raises two toasts, waits 250 ms, and then requires exactly two children anchored
        /// bottom-left. The toasts are cleared afterwards so later checks and snapshots start with
        /// none.
        /// </summary>
        internal async Task<object> VerifySocialNotices()
        {
            window.ShowSocialToast("Jordan is online", OnOnlineToastOpen);
            window.ShowSocialToast("New message", OnMessageToastOpen);
            await Task.Delay(250);
            if (window.SocialToasts.Children.Count != 2 || window.SocialToasts.HorizontalAlignment != HorizontalAlignment.Left || window.SocialToasts.VerticalAlignment != VerticalAlignment.Bottom)
            {
                throw new Exception("Social toasts not bottom-left.");
            }

            Snapshot("social-notices");
            window.SocialToasts.Children.Clear();
            return new { toasts = 2, bottomLeft = true };
        }
    }

    /// <summary>
    /// Carries the results and counters shared by all checks in one run.
    /// </summary>
    sealed class VerificationRun
    {
        /// <summary>
        /// One record per check, in run order, each with the id, ok, and either a result or the
        /// error text.
        /// </summary>
        public List<object> results;

        /// <summary>
        /// passed + failed is the number of checks done so far, reported as done.
        /// </summary>
        public int passed;

        public int failed;

        public string root;

        /// <summary>
        /// Supplies the elapsed seconds written to progress.json.
        /// </summary>
        public Stopwatch clock;

        public MainWindow window;

        public List<object> smooth;

        /// <summary>
        /// Catches every exception from the test, so a failing check is recorded rather than ending
        /// the run. ex.ToString() keeps the stack trace in the record.
        /// </summary>
        internal async Task Run(string id, Func<Task<object>> test)
        {
            try
            {
                results.Add(new { id, ok = true, result = await test() });
                passed++;
            }
            catch (Exception ex)
            {
                results.Add(new { id, ok = false, error = ex.ToString() });
                failed++;
            }

            // progress.json is rewritten after every check; current names the check that just
            // finished.
            Store.Write(Path.Combine(root, "progress.json"), new { done = passed + failed, passed, failed, seconds = clock.Elapsed.TotalSeconds, current = id });
            // results.json is flushed after the 20th, 40th and later multiples of 20, so between
            // flushes it can lag by up to 19 records.
            if ((passed + failed) % 20 == 0)
            {
                Store.Write(Path.Combine(root, "results.json"), results);
            }
        }

        /// <summary>
        /// Renders the whole window at 96 DPI into root/name.png. The int casts truncate fractional
        /// sizes, so a width of 1280.6 gives 1280 pixels.
        /// </summary>
        internal void Snapshot(string name)
        {
            // Forces a layout pass so ActualWidth, ActualHeight and the visuals are current before
            // rendering.
            window.UpdateLayout();
            RenderTargetBitmap renderTargetBitmap = new(
                (int)window.ActualWidth,
                (int)window.ActualHeight,
                96.0,
                96.0,
                PixelFormats.Pbgra32);
            renderTargetBitmap.Render(window);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using FileStream stream = File.Create(Path.Combine(root, name + ".png"));
            pngBitmapEncoder.Save(stream);
        }

        /// <summary>
        /// Starts the engine with fixed preferences, writing to root/capture. It expects one video
        /// capture per connected screen, then waits 3.5 seconds before reporting.
        /// </summary>
        internal async Task<object> StartCapture()
        {
            await window.engine.Start(new Preferences
            {
                AutoBuffer = false,
                NotificationSounds = false,
                Fps = 30,
                ReplaySeconds = 5,
                BufferSeconds = 30
            }, Path.Combine(root, "capture"));
            MainWindow.ExpectHardware(window.engine.Videos.Count == Forms.Screen.AllScreens.Length, "Missing capture monitor.");
            await Task.Delay(3500);
            return new { monitors = window.engine.Videos.Count, encoder = window.engine.Encoder };
        }

        internal Task<object> CheckCaptureLive()
        {
            // Fails unless the engine is running and every video worker reports IsLive.
            MainWindow.ExpectHardware(window.engine.Running && window.engine.Videos.All((VideoCapture v) => v.IsLive), "Capture workers stopped.");
            return Task.FromResult((object) new { monitors = window.engine.Videos.Count });
        }

        internal Task<object> CheckAudioLive()
        {
            // Needs at least one audio stream, with every stream live and none carrying a Failure;
            // mixed counts the streams flagged DefaultMix.
            MainWindow.ExpectHardware(window.engine.Audio.Count > 0 && window.engine.Audio.All((AudioCapture a) => a.IsLive && a.Failure == null), "No live audio streams.");
            return Task.FromResult((object) new
            {
                streams = window.engine.Audio.Count,
                mixed = window.engine.Audio.Count(a => a.DefaultMix)
            });
        }

        /// <summary>
        /// Expects at least one more screenshot than there are screens; two monitors, for example,
        /// need three. The last one is opened, and the player must stay null.
        /// </summary>
        internal Task<object> CheckScreenshots()
        {
            Clip[] array = ClipLibrary.List(window.ClipFolder).Where((Clip c) => c.Kind == "Screenshot").ToArray();
            MainWindow.ExpectHardware(array.Length >= Forms.Screen.AllScreens.Length + 1, "Screenshot missing from Clips.");
            window.OpenClip(array.Last());
            MainWindow.ExpectHardware(window.player == null, "Screenshot opened as video.");
            return Task.FromResult((object) new { screenshots = array.Length });
        }

        internal async Task<object> StartRecording()
        {
            await window.engine.ToggleRecording();
            MainWindow.ExpectHardware(window.engine.Recording, "Recording failed to start.");
            return new { recording = true };
        }

        /// <summary>
        /// Minimizes the window for 4 seconds and requires recording and every video worker to be
        /// live throughout before restoring the window.
        /// </summary>
        internal async Task<object> CheckMinimizedRecording()
        {
            window.WindowState = WindowState.Minimized;
            await Task.Delay(4000);
            MainWindow.ExpectHardware(
                window.engine.Recording &&
                window.engine.Videos.All((VideoCapture v) => v.IsLive),
                "Minimized capture stopped.");
            window.WindowState = WindowState.Normal;
            return new { seconds = window.engine.RecordingSeconds };
        }

        /// <summary>
        /// A successful stop must clear Running and empty both the video and audio lists.
        /// </summary>
        internal async Task<object> StopCapture()
        {
            await window.engine.Stop();
            MainWindow.ExpectHardware(!window.engine.Running && window.engine.Videos.Count == 0 && window.engine.Audio.Count == 0, "Capture workers survived stop.");
            return new { stopped = true };
        }
    }

    sealed partial class VerificationContext
    {
        public Grid card;

        public UIElement bannerImage;

        public Border banner;

        public Grid slot;

        public string[] fonts;

        public List<double> libraryTimes;

        public IReadOnlyList<InstalledGames.Entry> games;

        public List<Clip> captured;

        public string screenshots;

        /// <summary>
        /// Links the shared state back to the VerificationRun that owns the results and the window.
        /// </summary>
        public VerificationRun run;

        internal void AddCaptured(Clip c)
        {
            captured.Add(c);
        }
    }
}
