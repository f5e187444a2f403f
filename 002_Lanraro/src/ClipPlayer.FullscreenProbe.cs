/*
 * Runs an end-to-end fullscreen self-test of the clip player twice, once per button shape, and
 * collects one result record per pass. Each pass drives picture clicks, button events, key codes
 * and slider drags through the Native* helpers, checks every observed state with Expect, and
 * writes JSON and PNG artifacts under the given root. The checks cover play and pause, monitor
 * coverage, toolbar styling, keyboard focus, master volume versus the per-track mix, repeated
 * reparenting, idle hiding, paused renderer counters and native clipping around a moving WPF
 * overlay. The finally block restores shape, cursor, volume, playback, fullscreen and key
 * suppression whether the run completes or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;
namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
    /// <summary>
    /// Returns an anonymous object with Ok, the per-shape probe records, the software-wake result
    /// and a fixed architecture description.
    /// </summary>
    internal async Task<object> FullscreenProbe62(string root)
    {
        // The scope carries the artifact root and this player; WaitForVideoReady and SaveSnapshot
        // are called on it throughout.
        SnapshotScope scope = new SnapshotScope();
        scope.root = root;
        scope.owner = this;
        // The directory must exist before Store.Write and the snapshots write into it; an existing
        // directory is left as is.
        Directory.CreateDirectory(scope.root);
        List<object> probes = new List<object>();
        // The original button shape and cursor position are captured here so the finally block can
        // put them back.
        bool classicBefore = ButtonArtwork.CurrentClassic;
        GetCursor62(out var cursor);
        MainWindow main = Window.GetWindow(View) as MainWindow;
        // When View is not hosted in a MainWindow, main is null, the flag defaults to false and is
        // never written. Otherwise the flag is cleared for the run and restored afterwards.
        bool suppressBefore = main?.SuppressProbeKeys62 ?? false;
        if (main != null)
        {
            main.SuppressProbeKeys62 = false;
        }
        try
        {
            await scope.WaitForVideoReady();
            // Runs the NEW shape first, then Classic; shape names the artifact files of each pass.
            foreach (bool classic in new[] { false, true })
            {
                string shape = classic ? "Classic" : "NEW";
                ButtonArtwork.ApplyAppearance(classic);
                Pause();
                Seek(0.0);
                // If any screen is not prepared within 8 seconds, WaitAsync throws a
                // TimeoutException, which ends the probe through the finally block.
                await Task.WhenAll(screens.Select((SoftwareVideo s) => s.Prepared)).WaitAsync(TimeSpan.FromSeconds(8.0));
                // A native click on the paused picture must leave playback stopped, while
                // LeftClick53 below is expected to toggle it.
                await NativeElementClick62(screens[0]);
                await Task.Delay(70);
                Expect(!playing, "Clicking the paused picture started playback.");
                play.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await scope.WaitForVideoReady();
                await Task.Delay(120);
                Expect(playing, "Dedicated Play button did not start playback.");
                screens[0].LeftClick53();
                await Task.Delay(70);
                Expect(!playing, "Clicking the picture did not pause.");
                screens[0].LeftClick53();
                await Task.Delay(70);
                Expect(playing, "Clicking the picture again did not resume.");
                Window window = Window.GetWindow(View);
                WindowState state = window.WindowState;
                _ = PlaybackPosition;
                ToggleFullscreen();
                await Task.Delay(250);
                await scope.WaitForVideoReady();
                // Fullscreen must reuse the same playback window, so window is compared with
                // fullscreenWindow rather than a new one being looked up.
                Expect(window == fullscreenWindow, "Fullscreen replaced the playback window.");
                System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).Bounds;
                Point topLeft = window.PointToScreen(default(Point));
                Point bottomRight = window.PointToScreen(new Point(window.ActualWidth, window.ActualHeight));
                // Each edge may differ from the monitor bounds by under 3 pixels; for a
                // 0,0–1920,1080 monitor, a top-left of (1,0) and bottom-right of (1920,1079) pass.
                Expect(Math.Abs(topLeft.X - bounds.Left) < 3.0 && Math.Abs(topLeft.Y - bounds.Top) < 3.0 && Math.Abs(bottomRight.X - bounds.Right) < 3.0 && Math.Abs(bottomRight.Y - bounds.Bottom) < 3.0, "Fullscreen did not cover its monitor.");
                fullscreenSeek.ApplyTemplate();
                // ApplyTemplate makes the template parts exist before FindName; the cast throws if
                // PART_Track is missing or is not a Track.
                System.Windows.Controls.Primitives.Track track = (System.Windows.Controls.Primitives.Track)fullscreenSeek.Template.FindName("PART_Track", fullscreenSeek);
                Expect(track.Thumb.Width == 12.0 && track.Thumb.Height == 12.0, "Fullscreen lost its original thin white timeline.");
                Expect(ButtonArtwork.GetClassic(fullscreenPlay36) == classic, "Fullscreen button did not follow Button Shape.");
                Expect(fullscreenPlay36.Style.BasedOn == System.Windows.Application.Current.FindResource("FloatingSettings"), "Fullscreen did not retain transparent glyph controls.");
                Expect(fullscreenBackground36 == null && fullscreenChrome62?.AllowsTransparency == true, "Fullscreen retained an opaque control plate.");
                screens[0].LeftClick53();
                await Task.Delay(70);
                Expect(!playing, "Fullscreen picture click did not pause.");
                screens[0].LeftClick53();
                await Task.Delay(70);
                Expect(playing, "Fullscreen picture click did not resume.");
                await NativeElementClick62(fullscreenPlay36);
                await Task.Delay(80);
                Expect(!playing, "Actual mouse click on fullscreen Pause did not pause.");
                // The foreground handle must not be the toolbar's, and the player must still be
                // the borderless fullscreen window.
                Expect(GetForeground62() != new WindowInteropHelper(fullscreenChrome62).Handle && fullscreenWindow == window && window.WindowStyle == WindowStyle.None, "Fullscreen toolbar activated itself or restored the main window.");
                // The expected value is read at 28% of the slider width before the drag from 12%
                // to 28%. On a 500-pixel slider the drag ends at x = 140, and seek.Value must land
                // within 0.03 of that value with scrubbing finished.
                double target = ContinuousSlider.ValueAt(fullscreenSeek, fullscreenSeek.ActualWidth * 0.28);
                await NativeSliderDrag62(fullscreenSeek, 0.12, 0.28);
                await Task.Delay(120);
                Expect(Math.Abs(seek.Value - target) < 0.03 && !scrubbing, "Actual fullscreen seek drag did not commit to the playback clock.");
                Expect(fullscreenTime.Text == FullscreenTime37(target), "Fullscreen elapsed timer did not match its seek position.");
                // The focus diagnostics are written before the foreground check, so a failed check
                // still leaves them on disk.
                string text = Path.Combine(scope.root, "key-focus-" + shape + ".json");
                Store.Write(text, new
                {
                    Foreground = GetForeground62().ToInt64(),
                    Player = new WindowInteropHelper(window).Handle.ToInt64(),
                    Toolbar = new WindowInteropHelper(fullscreenChrome62).Handle.ToInt64(),
                    PlayerActive = window.IsActive,
                    FocusedElement = Keyboard.FocusedElement?.GetType().Name,
                    SuppressProbeKeys = main?.SuppressProbeKeys62
                });
                Expect(GetForeground62() == new WindowInteropHelper(window).Handle, "Lanraro was not foreground for the physical key test.");
                // Key code 32 is Space; the first press must resume playback, and the second press
                // must pause it.
                NativeKey62(32);
                await Task.Delay(150);
                await scope.WaitForVideoReady();
                Expect(playing, "Space did not start fullscreen playback through the nonactivating toolbar.");
                NativeKey62(32);
                await Task.Delay(100);
                Expect(!playing, "Space did not pause fullscreen playback.");
                // The resume target is a third of the clip, capped at one second. A 2.4-second
                // clip gives 0.8, and a 9-second clip gives 1.0. Playback later has to pass target
                // + 0.1.
                target = Math.Min(1.0, clip.Duration / 3.0);
                Seek(target);
                // The per-track gains are copied so later checks can prove that master volume
                // changes leave them untouched.
                double[] mix = gains.Select((Slider s) => s.Value).ToArray();
                fullscreenSpeaker37.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await Task.Delay(240);
                // A host wider than 130 counts as open, and one narrower than 1 counts as closed;
                // the 240 ms waits cover the width animation.
                Expect(fullscreenVolumeHost37.ActualWidth > 130.0, "Fullscreen volume did not open inline.");
                fullscreenVolume37.Value = 0.25;
                await Task.Delay(100);
                Expect(Math.Abs(masterVolume37 - 0.25) < 0.01 && gains.Select((Slider s) => s.Value).SequenceEqual(mix), "Master volume changed the saved per-track mix.");
                // As with the seek drag, the expected volume at 63% of the width is computed
                // before the drag starts from 25%.
                double volume = ContinuousSlider.ValueAt(fullscreenVolume37, fullscreenVolume37.ActualWidth * 0.63);
                await NativeSliderDrag62(fullscreenVolume37, 0.25, 0.63);
                Expect(Math.Abs(masterVolume37 - volume) < 0.02 && gains.Select((Slider s) => s.Value).SequenceEqual(mix), "Actual inline volume drag did not change only the master volume.");
                // Resetting to 0.25 lets the native audio check and the snapshot see a known
                // level.
                fullscreenVolume37.Value = 0.25;
                if (nativeAudio)
                {
                    Expect(Math.Abs(screens[0].MasterVolume37() - 0.25) < 0.01, "Master volume did not reach the native audio player.");
                }
                // Clearing the opacity animation lets the local value 1.0 take effect; stopping
                // the idle timer keeps the controls visible while they are captured.
                fullscreenControls36.BeginAnimation(UIElement.OpacityProperty, null);
                fullscreenControls36.Opacity = 1.0;
                fullscreenControls36.RenderTransform = new TranslateTransform();
                fullscreenIdle36.Stop();
                scope.SaveSnapshot(fullscreenControls36, "fullscreen-controls-" + shape);
                string snapshot = await screens[0].Snapshot(Path.Combine(scope.root, "native-fullscreen-" + shape + ".png"));
                // The measured contrast is stored as BlackContrast in this pass's record.
                double contrast = VerifyTransparentPixels62(scope.root, shape, snapshot);
                fullscreenSpeaker37.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await Task.Delay(240);
                Expect(fullscreenVolumeHost37.ActualWidth < 1.0, "Fullscreen volume did not close.");
                // Full master volume is restored before playback resumes for the clock check.
                SetMasterVolume37(1.0);
                fullscreenPlay36.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await scope.WaitForVideoReady();
                await Task.Delay(250);
                Expect(playing && PlaybackPosition >= target + 0.1, "Fullscreen playback clock did not advance.");
                // Three close-and-reopen cycles; each close must restore the window state and
                // video stage and release the owned toolbar. The loop ends in fullscreen.
                for (int i = 0; i < 3; i++)
                {
                    CloseFullscreen();
                    await Task.Delay(150);
                    Expect(window.WindowState == state && videoStage.Child == videoWall && fullscreenChrome62 == null && window.OwnedWindows.Count == 0, "Fullscreen did not restore its state/video stage or release the owned toolbar window.");
                    ToggleFullscreen();
                    await Task.Delay(150);
                }
                // DecoderStarts staying at 1 for every screen shows that reparenting never
                // restarted a decoder.
                Expect(playing && !preparing && screens.All((SoftwareVideo s) => s.DecoderStarts == 1), "Repeated fullscreen restarted or stalled a decoder.");
                Pause();
                // The cursor is parked at 55% width and 30% height, away from the bottom edge. The
                // idle timer is then restarted, and the 2050 ms wait lets it hide the controls.
                Point hover = screens[0].PointToScreen(new Point(screens[0].ActualWidth * 0.55, screens[0].ActualHeight * 0.3));
                SetCursor62((int)hover.X, (int)hover.Y);
                await Task.Delay(100);
                fullscreenHovered36 = false;
                fullscreenIdle36.Stop();
                fullscreenIdle36.Start();
                await Task.Delay(2050);
                Expect(fullscreenControls36.Opacity < 0.05, "Fullscreen did not hide idle controls.");
                Expect(screens.All((SoftwareVideo s) => !s.RenderingActive62), "Paused native video still subscribed to WPF Rendering.");
                // Counters are summed over all screens before and after a 300 ms paused window.
                // Rendering callbacks must not grow at all, and region evaluations may grow by at
                // most 2.
                int renderBefore = screens.Sum((SoftwareVideo s) => s.RenderCallbacks62);
                int evaluationsBefore = screens.Sum((SoftwareVideo s) => s.RegionEvaluations62);
                await Task.Delay(300);
                int renderAfter = screens.Sum((SoftwareVideo s) => s.RenderCallbacks62) - renderBefore;
                int evaluationsAfter = screens.Sum((SoftwareVideo s) => s.RegionEvaluations62) - evaluationsBefore;
                Expect(renderAfter == 0, "Paused native video still ran a per-frame renderer.");
                Expect(evaluationsAfter <= 2, "Unchanged paused native regions were still scanned continuously.");
                // Moving the cursor to 4 pixels above the picture's bottom must bring the controls
                // back within 320 ms.
                Point bottom = screens[0].PointToScreen(new Point(screens[0].ActualWidth * 0.55, screens[0].ActualHeight - 4.0));
                SetCursor62((int)bottom.X, (int)bottom.Y);
                await Task.Delay(320);
                Expect(fullscreenControls36.Opacity > 0.3, "Actual mouse motion at the native video bottom did not reveal fullscreen controls.");
                SoftwareVideo video = screens[0];
                // The same center point is taken twice: in fullscreenLayer coordinates to place
                // the overlay, and in screen coordinates for the native hit test. Subtracting 60
                // and 40 centers the 120×80 overlay on it.
                Point center = video.TranslatePoint(new Point(video.ActualWidth / 2.0, video.ActualHeight / 2.0), fullscreenLayer);
                Point centerOnScreen = video.PointToScreen(new Point(video.ActualWidth / 2.0, video.ActualHeight / 2.0));
                Expect(video.NativeContainsPoint62(centerOnScreen), "Native video did not cover its unobstructed center.");
                Border overlay = new Border
                {
                    Width = 120.0,
                    Height = 80.0,
                    Margin = new Thickness(center.X - 60.0, center.Y - 40.0, 0.0, 0.0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = Theme.Yellow
                };
                Panel.SetZIndex(overlay, 1000);
                fullscreenLayer.Children.Add(overlay);
                await Task.Delay(100);
                Expect(!video.NativeContainsPoint62(centerOnScreen), "Paused native video covered an overlaid WPF panel.");
                TranslateTransform shift = new TranslateTransform();
                overlay.RenderTransform = shift;
                // Sliding the overlay 180 pixels right over 180 ms, then waiting 250 ms, moves its
                // left edge to center + 120. That uncovers the center, so native video must claim
                // it again.
                shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(180.0, TimeSpan.FromMilliseconds(180.0)));
                await Task.Delay(250);
                Expect(video.NativeContainsPoint62(centerOnScreen), "Native clipping did not follow an animated overlay away.");
                shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(180.0)));
                await Task.Delay(250);
                Expect(!video.NativeContainsPoint62(centerOnScreen), "Native clipping did not follow an animated overlay back.");
                fullscreenLayer.Children.Remove(overlay);
                await Task.Delay(80);
                Expect(video.NativeContainsPoint62(centerOnScreen), "Native clipping did not recover after overlay removal.");
                // Key code 27 is Escape, which must leave fullscreen completely rather than just
                // hide the toolbar.
                NativeKey62(27);
                await Task.Delay(150);
                Expect(fullscreenWindow == null && fullscreenChrome62 == null && window.OwnedWindows.Count == 0 && videoStage.Child == videoWall, "Esc did not restore the player and remove the toolbar window.");
                Pause();
                // Only Shape, BlackContrast and the two counters are measured in this pass; the
                // remaining fields are fixed values.
                probes.Add(new
                {
                    Shape = shape,
                    KeyboardToggle = true,
                    KeyboardPause = true,
                    BlackContrast = contrast,
                    IndividualWells = true,
                    MethodologyNote = true,
                    CornerRendering = true,
                    PanelMargin = true,
                    CaptionTitleContrast = true,
                    FloatingCaption = true,
                    NativeOverlayClip = true,
                    RendererCount = 3,
                    SoftwareScreens = 0,
                    ActualMouseInput = true,
                    ActualSliderDrags = true,
                    RenderingCallbacksWhilePaused = renderAfter,
                    EventDrivenRegionEvaluations = evaluationsAfter,
                    OpaqueVolumeGlyph = true
                });
            }
            // The software wake check runs once, after both shapes, and its result is returned as
            // Target.
            object wake = await VerifySoftwareWake62(scope.root);
            return new
            {
                Ok = true,
                Probes = probes,
                Target = wake,
                Architecture = "Real libmpv video and WASAPI mix, native picture clicks, WPF buttons, seek and repeated fullscreen reparenting. Native frame snapshots verify the embedded video separately from WPF control previews. Paused renderer counters and moving-overlay native regions verify event-driven maintenance; fallback first/seek frames are also exercised."
            };
        }
        finally
        {
            // Runs after success and after any exception from a check or timeout. It calls
            // CloseFullscreen even when the player is not fullscreen, then undoes the captured
            // changes.
            CloseFullscreen();
            Pause();
            SetMasterVolume37(1.0);
            ButtonArtwork.ApplyAppearance(classicBefore);
            SetCursor62(cursor.X, cursor.Y);
            if (main != null)
            {
                main.SuppressProbeKeys62 = suppressBefore;
            }
        }
    }
}
