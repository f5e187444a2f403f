/*
 * Provides the trim workflow for the clip player: a trim mode that shows start and end handles on
 * a canvas, handle drags that move the range and scrub to it, and saving the range as a cut. The
 * ClipPlayer wrappers build a new TrimEditor or TrimHandleScope on each call and hand it only the
 * controls that call needs. All lasting state (trimStart, trimEnd, trimMode, scrubbing,
 * resumeAfterDrag) lives on the owning player. LayoutTrim and the drag handler use the same
 * time-to-pixel scale, so a handle stays under the cursor. SnapshotScope renders an element to a
 * PNG and polls until every video screen reports a frame size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
    // InstallTrimming's handlers run the bodies below (TrimEditor, TrimHandleScope), each given the
    // controls it works on; layoutHandles lays the handles out again.
    TrimEditor Trimming(Button edit, Button save, Grid layer, Border selected, Thumb start, Thumb end) => new() { owner = this, edit = edit, save = save, layer = layer, start = start, layoutHandles = () => LayoutTrim(layer, selected, start, end) };
    /// <summary>
    /// Only owner is set, because the scrub handlers touch no other field.
    /// </summary>
    void TrimDragStarted(object sender, DragStartedEventArgs e) => new TrimEditor { owner = this }.OnScrubDragStarted(sender, e);
    void TrimDragCompleted(object sender, DragCompletedEventArgs e) => new TrimEditor { owner = this }.OnScrubDragCompleted(sender, e);
    /// <summary>
    /// edit and save are passed as null because the drag path only reads layer, start and
    /// layoutHandles.
    /// </summary>
    void TrimDragDelta(Thumb handle, DragDeltaEventArgs e, Grid layer, Border selected, Thumb start, Thumb end) => new TrimHandleScope { handle = handle, editor = Trimming(null!, null!, layer, selected, start, end) }.OnHandleDragDelta(handle, e);
    void ToggleTrim(Button edit, Button save, Grid layer, Border selected, Thumb start, Thumb end) => Trimming(edit, save, layer, selected, start, end).OnEditClick(edit, new RoutedEventArgs());
    /// <summary>
    /// Only owner, edit and save are set, because OnSaveClick uses no layout fields.
    /// </summary>
    void SaveTrim(Button edit, Button save) => new TrimEditor { owner = this, edit = edit, save = save }.OnSaveClick(save, new RoutedEventArgs());

    /// <summary>A trim handle on the trim canvas, centred on its time by LayoutTrim.</summary>
    Thumb TrimHandle(string tip)
    {
        var handle = new Thumb { Width = 12, Height = 30, ToolTip = tip, Cursor = System.Windows.Input.Cursors.SizeWE };
        // Centres the handle vertically; for example, a 40-high canvas gives a top of (40 − 30) /
        // 2 = 5.
        Canvas.SetTop(handle, (trimCanvas.Height - handle.Height) / 2);
        trimCanvas.Children.Add(handle);
        return handle;
    }

    /// <summary>
    /// Places the handles and the selected band at x = 12 + t / Duration · (width − 24), the scale
    /// the handle drag uses, and shows the range in the label.
    /// </summary>
    void LayoutTrim(Grid layer, Border selected, Thumb start, Thumb end)
    {
        // Duration is floored at 0.1 so the division cannot be by zero, and 24 is taken off the
        // width to leave 12 px at each side. For example, width 224, Duration 10 and t = 5 give 12
        // + 0.5 · 200 = 112.
        double X(double t) => 12 + t / Math.Max(.1, clip.Duration) * Math.Max(0, layer.ActualWidth - 24);
        // Half the handle width is subtracted so the handle's centre, not its left edge, sits on
        // the time.
        Canvas.SetLeft(start, X(trimStart) - start.Width / 2); Canvas.SetLeft(end, X(trimEnd) - end.Width / 2);
        // The band width is clamped at 0 in case the end lies left of the start.
        Canvas.SetLeft(selected, X(trimStart)); Canvas.SetTop(selected, (trimCanvas.Height - selected.Height) / 2); selected.Width = Math.Max(0, X(trimEnd) - X(trimStart));
        trimLabel.Text = $"{Format(trimStart)} – {Format(trimEnd)}";
    }

    private sealed partial class TrimEditor
    {
        internal ClipPlayer owner = null!; internal Action layoutHandles = null!; internal Button edit = null!, save = null!; internal Grid layer = null!; internal Thumb start = null!;
        /// <summary>
        /// Remembers whether playback was running, so EndScrub resumes it after the drag.
        /// </summary>
        internal void OnScrubDragStarted(object sender, DragStartedEventArgs e)
        {
            // Captured before Pause runs, so it records the state from before the drag.
            owner.resumeAfterDrag = owner.playing;
            owner.Pause();
            owner.scrubbing = true;
        }

        internal void OnScrubDragCompleted(object sender, DragCompletedEventArgs e)
        {
            owner.EndScrub();
        }

        internal void OnTrimLayerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            layoutHandles();
        }

        internal void OnEditClick(object sender, RoutedEventArgs e)
        {
            owner.Pause();
            // Entering trim mode seeks to trimStart, so the view shows the frame where the cut
            // begins.
            owner.trimMode = !owner.trimMode;
            if (owner.trimMode)
            {
                owner.Seek(owner.trimStart);
            }
            var visibility = owner.trimMode ? Visibility.Visible : Visibility.Collapsed;
            owner.trimLabel.Visibility = visibility;
            save.Visibility = visibility;
            owner.trimCanvas.Visibility = visibility;
            edit.Content = owner.trimMode ? "Done editing" : "✂  Edit clip";
            layoutHandles();
        }

        internal async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            owner.Pause();
            // Disabled while the async save runs so it cannot be started twice; the finally block
            // re-enables it even when the save fails.
            save.IsEnabled = false;
            try
            {
                // The settings file is read from the directory that holds the playback preferences
                // path; defaults are used when there is no such path.
                var preferences = owner.playbackPreferences == null
                    ? new Preferences()
                    : Store.Read<Preferences>(Path.Combine(Path.GetDirectoryName(owner.playbackPreferences)!, "settings.json"), new Preferences());
                // Folder precedence is the clip's PublicRoot, then the ClipFolder preference, then
                // a Lanraro folder under My Videos.
                var folder = !string.IsNullOrEmpty(owner.clip.PublicRoot)
                    ? owner.clip.PublicRoot
                    : string.IsNullOrWhiteSpace(preferences.ClipFolder)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Lanraro")
                        : preferences.ClipFolder;
                var cut = await LibraryCut.Save(owner.clip, folder, owner.trimStart, owner.trimEnd, preferences.PreferredMonitor);
                owner.CutSaved?.Invoke(cut);
                owner.Notice?.Invoke("Cut saved");
                // The original is deleted only after the cut is saved and reported. The player is
                // disposed first unless it is already disposed.
                if (preferences.DeleteOriginalAfterCut)
                {
                    if (!owner.disposed)
                    {
                        owner.Dispose();
                    }
                    ClipLibrary.Delete(owner.clip, folder);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the awaited save, becomes a notice, and the full
                // exception text is logged.
                owner.Notice?.Invoke("Cut couldn't be saved: " + ex.Message);
                Store.Log(ex.ToString());
            }
            finally
            {
                save.IsEnabled = true;
            }
        }
    }

    private sealed class TrimHandleScope
    {
        public Thumb handle = null!;
        public TrimEditor editor = null!;

        internal void OnHandleDragDelta(object sender, DragDeltaEventArgs e)
        {
            var player = editor.owner;
            // Converts pixels to seconds on the same width − 24 scale as LayoutTrim, with the
            // divisor floored at 1. For example, a 20 px drag at width 224 and Duration 10 gives
            // 20 / 200 · 10 = 1 s.
            double delta = e.HorizontalChange / Math.Max(1d, editor.layer.ActualWidth - 24d) * player.clip.Duration;
            bool isStart = ReferenceEquals(handle, editor.start);
            if (isStart)
            {
                // Keeps the start at least 0.1 s before the end. If the end is under 0.1, the
                // upper bound falls to 0.
                player.trimStart = Math.Clamp(player.trimStart + delta, 0d, Math.Max(0d, player.trimEnd - 0.1));
            }
            else
            {
                // Keeps the end at least 0.1 s after the start, with that lower bound capped at
                // Duration.
                player.trimEnd = Math.Clamp(player.trimEnd + delta, Math.Min(player.clip.Duration, player.trimStart + 0.1), player.clip.Duration);
            }
            // Scrubs to the handle that moved, so the picture follows the drag.
            player.ScrubTo(isStart ? player.trimStart : player.trimEnd);
            editor.layoutHandles();
        }
    }

    private sealed class SnapshotScope
    {
        public string root = null!;
        public ClipPlayer owner = null!;

        internal void SaveSnapshot(FrameworkElement element, string name)
        {
            element.UpdateLayout();
            // The size is rounded up and kept at 1 px or more, so a collapsed element still yields
            // a valid bitmap. At 96 DPI, pixels match device-independent units.
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(element.ActualWidth)),
                Math.Max(1, (int)Math.Ceiling(element.ActualHeight)),
                96d, 96d, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Painting through a VisualBrush at the origin keeps the element's offset in its
                // parent out of the image.
                context.DrawRectangle(new VisualBrush(element), null, new Rect(0d, 0d, element.ActualWidth, element.ActualHeight));
            }
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create overwrites any existing snapshot with the same name.
            using var stream = File.Create(Path.Combine(root, name + ".png"));
            encoder.Save(stream);
        }

        internal async Task WaitForVideoReady()
        {
            var clock = Stopwatch.StartNew();
            // Polls every 20 ms, for at most 10 s, until preparation ends and every screen has a
            // nonzero NaturalVideoWidth.
            while ((owner.preparing || owner.screens.Any(s => s.NaturalVideoWidth == 0)) && clock.Elapsed.TotalSeconds < 10d)
            {
                await Task.Delay(20);
            }
            // Passes the readiness condition and its message to Check once polling stops, whether
            // it ended early or timed out.
            Check(!owner.preparing && owner.screens.All(s => s.NaturalVideoWidth > 0), "Native video did not become ready.");
        }
    }
}
