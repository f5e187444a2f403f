/*
 * Holds the small handler objects the main window wires to showcase, preview and test events. Each
 * handler gets its window, often through a ShowcaseEditor, as a field before any method runs.
 * Showcase edits follow one pattern: change account.Showcase, call SaveProfile, sync or upload the
 * profile, then redraw with OpenShowcase52. ClipPreview's playback, timer and button handlers
 * share the closed and playing flags, so an awaited step can tell when the preview was closed or
 * paused while it waited. The remaining classes are helpers that check button hit areas, save
 * element screenshots as PNG files and record player test results to JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
namespace Lanraro;

public partial class MainWindow : Window
{
    private sealed partial class ClipRemoveHandler
    {
        /// <summary>
        /// Removes the entry, saves locally and queues a background sync instead of waiting for an
        /// upload, then redraws the showcase. The catch shows failures as a notification, because
        /// an exception escaping an async void handler would be raised on the dispatcher.
        /// </summary>
        internal async void RemoveAndRefresh(object sender, RoutedEventArgs e)
        {
            try
            {
                editor.window.account.Showcase.Remove(id);
                editor.window.SaveProfile();
                editor.window.QueueProfileSync();
                await editor.window.OpenShowcase52(editor.window.account, true);
            }
            catch (Exception ex)
            {
                editor.window.Notify(ex.Message);
            }
        }

        /// <summary>
        /// Unlike RemoveAndRefresh, this waits for the profile upload. If the upload fails, the
        /// refresh is skipped and the user is notified, but the entry is already removed and saved
        /// locally.
        /// </summary>
        internal async void RemoveAndUpload(object sender, RoutedEventArgs e)
        {
            try
            {
                editor.window.account.Showcase.Remove(id);
                editor.window.SaveProfile();
                await SocialService.UploadProfile(editor.window.account);
                await editor.window.OpenShowcase52(editor.window.account, true);
            }
            catch (Exception ex)
            {
                editor.window.Notify(ex.Message);
            }
        }
    }

    // The favourite-clips panel these handlers belong to: the window and its open panel; IsOpen tells whether it is still shown.
    private sealed class ShowcaseEditor
    {
        public MainWindow window;
        public Border modal;

        internal bool IsOpen() => window.ModalHost.Children.Contains(modal);
    }

    private sealed partial class ClipRemoveHandler
    {
        /// <summary>
        /// The showcase entry both remove handlers delete; it must be set along with editor before
        /// either handler runs.
        /// </summary>
        public ShowcaseEditor editor;
        public string id;
    }

    private sealed class ClipUploadHandler
    {
        public Button upload;
        public ShowcaseEditor editor;

        // Encodes a chosen clip, uploads it with a thumbnail and adds it to the shared showcase.
        internal async void UploadClip(object sender, RoutedEventArgs e)
        {
            OpenFileDialog picker = new OpenFileDialog { Filter = "Video clips|*.mp4;*.mkv;*.mov;*.webm" };
            // A cancelled or closed dialog gives null or false, and nothing happens.
            if (!picker.ShowDialog(editor.window).GetValueOrDefault()) return;
            // The limit is checked only after a file is chosen. With six entries already, Count is
            // 6 and the upload is refused.
            if (editor.window.account.Showcase.Count >= 6)
            {
                editor.window.Notify("You can share up to six favorite clips.");
                return;
            }
            // The button stays disabled while the work runs. The finally block re-enables it and
            // restores its label on success and on failure alike.
            upload.IsEnabled = false;
            try
            {
                try
                {
                    SetActionLabel(upload, "Preparing…");
                    // The "N" format gives 32 hex digits without hyphens, so each encoded clip
                    // gets its own file in the user folder.
                    string clipPath = Path.Combine(editor.window.UserFolder, "featured-" + Guid.NewGuid().ToString("N") + ".mp4");
                    await EncodeFavorite52(picker.FileName, clipPath);
                    // 26214400 bytes is 25 × 1024 × 1024. The limit applies to the encoded output,
                    // not the picked file, and the thrown IOException ends up in the notification
                    // below.
                    if (new FileInfo(clipPath).Length > 26214400L) throw new IOException("Choose a shorter clip. Shared clips can be up to 25 MB.");
                    SetActionLabel(upload, "Uploading…");
                    // The clip goes up first because its returned Id becomes the thumbnail's
                    // parent and the showcase entry.
                    SharedMedia52 shared = await SocialService.UploadShared52(editor.window.account.Username, "clip", clipPath, "");
                    string thumbnailPath = clipPath + ".png";
                    // These read as ffmpeg options: overwrite, log only errors, and write one
                    // frame as a PNG. The scale filter caps the width at min(480, input width),
                    // and a height of -1 keeps the aspect ratio.
                    await Media.Run(new string[] { "-y", "-v", "error", "-i", clipPath, "-vf", "scale=w='min(480,iw)':h=-1", "-frames:v", "1", thumbnailPath }, null, 180000, default);
                    await SocialService.UploadShared52(editor.window.account.Username, "clip-thumbnail", thumbnailPath, shared.Id);
                    // The entry is added only after both uploads have succeeded.
                    editor.window.account.Showcase.Add(shared.Id);
                    editor.window.SaveProfile();
                    await SocialService.UploadProfile(editor.window.account);
                    // The user may have closed the panel during the upload, so it is redrawn only
                    // if it is still shown.
                    if (editor.IsOpen())
                        await editor.window.OpenShowcase52(editor.window.account, true);
                }
                catch (Exception ex)
                {
                    editor.window.Notify(ex.Message);
                }
            }
            finally
            {
                upload.IsEnabled = true;
                SetActionLabel(upload, "Upload clip");
            }
        }
    }

    private sealed class ClipPreview
    {
        public bool closed;
        public SoftwareVideo video;
        public bool playing;
        public TextBlock status;
        public DispatcherTimer timer;
        public MainWindow window;
        public string file;
        public Clip clip;

        /// <summary>
        /// Waits up to eight seconds for Prepared. WaitAsync throws a TimeoutException after that,
        /// and its message appears in status. closed is checked again after the await because Close
        /// may run while it waits.
        /// </summary>
        internal async Task PlayAsync()
        {
            try
            {
                if (closed) return;
                video.Play();
                await video.Prepared.WaitAsync(TimeSpan.FromSeconds(8));
                if (!closed)
                {
                    video.ResumeNative();
                    playing = true;
                    status.Text = "";
                }
            }
            catch (Exception e)
            {
                if (!closed) status.Text = e.Message;
            }
        }

        internal void OnTimerTick(object sender, EventArgs e)
        {
            // Loops the clip. For a 12-second clip, a tick at 11.9 s meets the 0.1 s margin, so
            // playback rewinds and restarts. Pausing clears playing, which stops this check.
            // PlayAsync handles its own exceptions, so the task is discarded.
            if (playing && video.NaturalDuration.HasTimeSpan && video.Position.TotalSeconds >= video.NaturalDuration.TimeSpan.TotalSeconds - 0.1)
            {
                video.Position = TimeSpan.Zero;
                _ = PlayAsync();
            }
        }

        /// <summary>
        /// The timer starts even when the first play attempt failed.
        /// </summary>
        internal async void OnVideoReady(object sender, EventArgs e)
        {
            await PlayAsync();
            timer.Start();
        }

        internal void ShowStatus(string message)
        {
            status.Text = message;
        }

        internal async void OnPlayClick(object sender, RoutedEventArgs e)
        {
            await PlayAsync();
        }

        internal void OnPauseClick(object sender, RoutedEventArgs e)
        {
            // playing is cleared first so a timer tick cannot restart playback after the pause.
            playing = false;
            video.Pause();
        }

        internal async void OnUploadClick(object sender, RoutedEventArgs e)
        {
            video.Pause();
            playing = false;
            // The showcase is redrawn after the upload only if the preview is still open and an
            // account is present.
            await window.UploadFavorite53(file);
            if (!closed && window.account != null)
                await window.OpenShowcase52(window.account, true);
        }

        internal void ChooseTarget()
        {
            // Counts distinct video names. Two videos both named the same give a count of 1, so
            // ChooseFavorite55 is used.
            if (clip.Videos.Select(v => v.Name).Distinct().Count() > 1) window.ChooseMonitor55(clip);
            else window.ChooseFavorite55();
        }

        internal void Close()
        {
            // closed is set before stopping anything so in-flight PlayAsync calls leave status and
            // playback alone.
            closed = true;
            timer.Stop();
            video.Close();
        }
    }

    private sealed class CardWidthMatch
    {
        public Grid card;

        /// <summary>
        /// Allows less than one unit of difference to absorb layout rounding. For example, 299.6
        /// against 300.4 differ by 0.8 and match.
        /// </summary>
        internal bool MatchesCardWidth(ProfileArt art) => Math.Abs(art.ActualWidth - card.ActualWidth) < 1;
    }

    private sealed class ClassicFilter
    {
        public bool classic;

        /// <summary>
        /// Equals(object, object) matches only when ToolTip is the exact string "Classic" or "NEW".
        /// </summary>
        internal bool MatchesButton(Button b) => Equals(b.ToolTip, classic ? "Classic" : "NEW");
        internal bool MatchesSurface(LanraroTileSurface s) => ButtonArtwork.GetClassic(s) == classic;
        internal bool MatchesOtherSurface(LanraroTileSurface s) => ButtonArtwork.GetClassic(s) == classic;
    }

    private sealed class ButtonPaddingCheck
    {
        public MainWindow window;
        public int hits;

        /// <summary>
        /// Calls UpdateLayout first so the actual sizes are current. It tests four points, each 4
        /// units inside the midpoint of one edge, on visible buttons larger than 30 by 20. A point
        /// passes when the button is among the hit element's visual ancestors. hits grows by four
        /// per button checked.
        /// </summary>
        internal void CheckButtonPadding()
        {
            window.UpdateLayout();
            foreach (Button b in Descendants<Button>((DependencyObject)window.Content).Where(b => b.IsVisible && b.ActualWidth > 30 && b.ActualHeight > 20))
            {
                Point[] points = { new Point(4, b.ActualHeight / 2), new Point(b.ActualWidth - 4, b.ActualHeight / 2), new Point(b.ActualWidth / 2, 4), new Point(b.ActualWidth / 2, b.ActualHeight - 4) };
                foreach (Point p in points)
                {
                    DependencyObject hit = b.InputHitTest(p) as DependencyObject;
                    bool belongs = false;
                    for (DependencyObject x = hit; x != null; x = VisualTreeHelper.GetParent(x))
                        if (ReferenceEquals(x, b)) { belongs = true; break; }
                    ExpectButtonPadding(belongs, $"Settings or profile button has a dead padding area: {b.ToolTip}");
                    hits++;
                }
            }
        }

        /// <summary>
        /// Compares by reference against the "FrameChoice" style resource.
        /// </summary>
        internal bool IsFrameChoice(Button b) => ReferenceEquals(b.Style, window.FindResource("FrameChoice"));
    }

    private sealed class ScreenshotCapture
    {
        public MainWindow window;
        public string root;

        /// <summary>
        /// Saves name.png in root at 96 DPI. The Math.Max calls keep the bitmap at least 1 by 1
        /// pixel when the element has zero size. The window content and Grids are rendered
        /// directly, and other elements through a VisualBrush sized to their ActualWidth and
        /// ActualHeight.
        /// </summary>
        internal void Capture(FrameworkElement element, string name)
        {
            element.UpdateLayout();
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
                context.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            RenderTargetBitmap bmp = new RenderTargetBitmap(Math.Max(1, (int)element.ActualWidth), Math.Max(1, (int)element.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            if (element == window.Content || element is Grid) bmp.Render(element);
            else bmp.Render(visual);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using FileStream fs = File.Create(Path.Combine(root, name + ".png"));
            encoder.Save(fs);
        }
    }

    private sealed partial class PlayerTestRun
    {
        public List<object> results;
        public string root;
        public MainWindow window;
        public Clip fixture;

        /// <summary>
        /// Records either the result or the full exception text. results.json is rewritten after
        /// every test, so the file lists each test finished so far.
        /// </summary>
        internal async Task RunTest(string id, Func<Task<object>> test)
        {
            try
            {
                results.Add(new { id, ok = true, result = await test() });
            }
            catch (Exception ex)
            {
                results.Add(new { id, ok = false, error = ex.ToString() });
            }
            Store.Write(Path.Combine(root, "results.json"), results);
        }

        /// <summary>
        /// Waits 500 ms after opening the fixture before verifying. If verification throws,
        /// ShowClips is skipped and RunTest records the error.
        /// </summary>
        internal async Task<object> VerifyClipPlayer()
        {
            window.Show();
            window.Activate();
            window.OpenClip(fixture);
            await Task.Delay(500);
            object result = await window.player.VerifyLatestPlayer();
            window.ShowClips(0);
            return result;
        }
    }
}
