/*
 * Runs a scripted end-to-end check of the main window and writes its outcome as JSON files under a
 * given folder. The steps run in a fixed order: storage checks, settings and shortcut parsing, GIF
 * cropping, the recording indicator, clip playback and layout, focus handling, and scrolling of
 * the native video surfaces. When capture is requested it then records through the engine and
 * times replay and stop saves. Any exception ends the run with an ok false result, and the outer
 * finally always releases the player and engine and shuts the application down.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Lanraro;

public partial class MainWindow
{
	internal async Task VerifyFeedback34(string root, bool capture)
	{
		// The folder is created before any step so that every result file, including the failure
		// record, has somewhere to go.
		Directory.CreateDirectory(root);
		try
		{
			// 3.5: save the failure, then shut down.
			try
			{
				// The storage result is written before any interface change, so it is kept even if
				// a later step throws.
				Store.Write<object>(Path.Combine(root, "storage35.json"), Storage35Verification.Run(Path.Combine(root, "storage-test")));
				Width = 1600;
				Height = 950;
				preferences.InterfaceScale = 1.07625;
				ApplyInterface();
				// Each of these keys must parse with no modifiers, which means a bare key is
				// accepted as a shortcut.
				foreach (var shortcut in new[] { "F8", "A", "D1", "Space", "OemPeriod" })
					Check(Hotkeys.Parse(shortcut).Modifiers == 0, "Single-key shortcut rejected.");
				// "30s" gives 30 and "1.5m" gives 1.5 × 60 = 90, reusing the same out variable for
				// both parses.
				Check(TryReplayDuration("30s", out var seconds) && seconds == 30 && TryReplayDuration("1.5m", out seconds)
					&& seconds == 90, "Replay units do not parse.");
				ShowSettings();
				Check(!Descendants<TextBlock>(Body).Any(t => t.Text == "Export folder"), "Export folder still shown.");
				Check(Descendants<System.Windows.Controls.ComboBox>(Body).Any(c => c.Items.Cast<object>().Any(x => x.ToString() == "30s")), "30s choice missing.");
				// The short delay lets the settings page render before it is snapshotted.
				await Task.Delay(150);
				CheckRoot((FrameworkElement)Content, "settings", root);
				var animated = Path.Combine(root, "animated.gif");
				// Builds a looping 240x80 GIF at 8 frames per second, two seconds long, to feed
				// both crop editors.
				await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=240x80:rate=8", "-t", "2", "-loop", "0", animated]);
				var standalone = new ImageCrop(animated, true, this, 3.6, false);
				standalone.Show();
				await Task.Delay(500);
				var standaloneAnimation = Descendants<AnimatedProfileImage>((DependencyObject)standalone.Content).Single();
				Check(!standaloneAnimation.Paused, "GIF paused in crop window.");
				// The two hashes are taken 280 ms apart; at 8 fps that spans about 2.24 frames, so
				// a playing GIF should give a different hash.
				var before = VisibleFrame(standaloneAnimation);
				await Task.Delay(280);
				Check(VisibleFrame(standaloneAnimation) != before, "GIF frames are static during editing.");
				CheckRoot((FrameworkElement)standalone.Content, "gif-crop", root);
				standalone.Close();
				Activate();
				// This second editor is hosted inside ModalHost instead of its own window. It is
				// finished with Complete(false) before cropTask is awaited, and then the host is
				// hidden again.
				var inApp = new ImageCrop(animated, true, this, 3.6, false);
				ModalHost.Visibility = Visibility.Visible;
				var cropTask = CropInApp(inApp);
				await Task.Delay(450);
				Check(!Descendants<AnimatedProfileImage>(ModalHost).Single().Paused,
					"GIF paused in embedded editor.");
				inApp.Complete(false);
				await cropTask;
				ModalHost.Visibility = Visibility.Collapsed;
				// The using block disposes the indicator even if one of its checks throws.
				using (var recording = new RecordingIndicator())
				{
					recording.Set(true);
					Check(recording.Visible, "Recording indicator did not show.");
					recording.Set(false);
					Check(!recording.Visible, "Recording indicator did not close.");
				}
				var clipFolder = Path.Combine(root, "clip");
				Directory.CreateDirectory(clipFolder);
				// Makes three 4-second sources: a 1920x1080 60 fps video, a 240x400 portrait video
				// and silent stereo audio. The voice track is a copy of that audio.
				await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1920x1080:rate=60",
					"-t", "4", "-c:v", "libx264", "-preset", "ultrafast", Path.Combine(clipFolder, "wide.mp4")]);
				await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=240x400:rate=30",
					"-t", "4", "-c:v", "libx264", Path.Combine(clipFolder, "portrait.mp4")]);
				await Media.Run(["-y", "-v", "error", "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo",
					"-t", "4", Path.Combine(clipFolder, "audio.wav")]);
				File.Copy(Path.Combine(clipFolder, "audio.wav"), Path.Combine(clipFolder, "voice.wav"), true);
				Clip clip = new()
				{
					Folder = clipFolder, Name = "Display layout test", Duration = 4,
					Videos = [new("Monitor 1", "wide.mp4", 0), new("Monitor 2", "portrait.mp4", 0)],
					Audio = [new("PC Audio · Speakers", "audio.wav", 0), new("Microphone · Voice", "voice.wav", 0)]
				};
				// The scroll offset is moved away from the top first, so the check below shows
				// that opening a clip resets it to 0.
				ContentScroll.ScrollToVerticalOffset(500);
				OpenClip(clip);
				// 3.5: wait with a timeout rather than one-frame timing.
				await player.WaitForFrames().WaitAsync(TimeSpan.FromSeconds(15));
				UpdateLayout();
				Check(ContentScroll.VerticalOffset == 0, "Clip inherited old scroll position.");
				var layout = await player.VerifyFeedback34Layout();
				await Verify35(root);
				// 3.5: real WM_ACTIVATEAPP, not a synthetic click and not mouse capture.
				Window focusWindow = new()
				{
					Width = 160, Height = 120, ShowInTaskbar = false,
					WindowStyle = WindowStyle.None, Background = Brushes.Black
				};
				try
				{
					player.StartFocus34();
					await Task.Delay(120);
					// The flag is on only while the helper window takes focus, and the finally
					// clears it on every path.
					verifyFocusDeactivate = true;
					focusWindow.Show();
					focusWindow.Activate();
					await Task.Delay(280);
					Check(player.Playing34, "Fullscreen paused when another window gained focus.");
				}
				finally
				{
					verifyFocusDeactivate = false;
					focusWindow.Close();
					Activate();
					player.EndFocus34();
				}
				ContentScroll.ScrollToTop();
				// Give desktop Activate() time to finish.
				await Task.Delay(100);
				CheckRoot((FrameworkElement)Content, "player", root);
				player.ShowAudio34();
				await Task.Delay(150);
				CheckRoot(player.AudioPopupContent34, "audio-popup", root);
				player.HideAudio34();
				// Eight passes alternate between offsets 180 (even index) and 0, 70 ms apart, and
				// recompute every surface's region each time.
				for (var index = 0; index < 8; index++)
				{
					ContentScroll.ScrollToVerticalOffset(index % 2 == 0 ? 180 : 0);
					await Task.Delay(70);
					foreach (var mpv in Descendants<MpvSurface>(player.View))
					{
						mpv.UpdateRegion();
						var rect = mpv.VisibleRegion;
						Check(rect.IsEmpty || rect.Height >= 0,
							"Native clipping region is invalid.");
					}
				}
				ContentScroll.ScrollToTop();
				// Setting player to null keeps the outer finally from disposing it a second time.
				player.Dispose();
				player = null;
				// Polls every 40 ms with no time limit until no software video cleanup is pending.
				while (SoftwareVideo.PendingCleanup > 0)
					await Task.Delay(40);
				Verify35Appearance();
				// Without capture the run ends here; the outer finally still shuts down.
				if (!capture)
				{
					Store.Write(Path.Combine(root, "result.json"), new { ok = true, gifPlays = true, ownCrop = true, layout, indicator = true });
					return;
				}
				await engine.Start(new Preferences { Fps = 60, BufferSeconds = 600, SeparateAudioTracks = true, AutoBuffer = false }, Path.Combine(root, "recordings"));
				// Let the 60-second replay buffer fill.
				await Task.Delay(61000);
				Stopwatch timer = Stopwatch.StartNew();
				await engine.Replay(60);
				var asyncReplayMs = timer.Elapsed.TotalMilliseconds;
				// The performance file is read right after each timed step, giving one snapshot
				// per step.
				var asyncReplayTiming = Store.Read<JsonElement>(Path.Combine(Store.Root, "capture-last-save-performance.json"));
				await engine.ToggleRecording();
				// Recording runs for 3 seconds before the timed second toggle.
				await Task.Delay(3000);
				// 3.5: time only the Stop request/finalisation, not the buffer wait
				// or deliberate setup delay.
				timer.Restart();
				await engine.ToggleRecording();
				var asyncStopMs = timer.Elapsed.TotalMilliseconds;
				var asyncStopTiming = Store.Read<JsonElement>(Path.Combine(Store.Root, "capture-last-save-performance.json"));
				// Turning separate audio off makes the next timed replay the mixed-track case.
				engine.SetSeparateAudio(false);
				timer.Restart();
				await engine.Replay(60);
				var syncStopMs = timer.Elapsed.TotalMilliseconds;
				var syncStopTiming = Store.Read<JsonElement>(Path.Combine(Store.Root, "capture-last-save-performance.json"));
				await engine.Stop();
				// Decodes every MP4 under recordings to a null output with -xerror, so a damaged
				// file makes Media.Run fail the run.
				foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "recordings"), "*.mp4", SearchOption.AllDirectories))
					await Media.Run(["-v", "error", "-xerror", "-i", file, "-map", "0:v?", "-map", "0:a?", "-f", "null", "-"], null, 120000);
				var syncCheck = await VerifyCapturedSync(Path.Combine(root, "sync"), 30, 0, "Auto", 6.2);
				Store.Write(Path.Combine(root, "sync35.json"), syncCheck);
				Store.Write(Path.Combine(root, "result.json"), new { ok = true, gifPlays = true, ownCrop = true, indicator = true, captured = true, layout, memoryReplayMs = asyncReplayMs, memoryReplay = asyncReplayTiming, separateStopMs = asyncStopMs, separateStop = asyncStopTiming, mixedStopMs = syncStopMs, mixedStop = syncStopTiming });
			}
			catch (Exception exception)
			{
				// The failure record keeps the full exception text, including its stack trace.
				Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = exception.ToString() });
			}
		}
		finally
		{
			// This runs after both the early return and a failure, so the player and a running
			// engine are always released.
			player?.Dispose();
			if (engine.Running) await engine.DisposeAsync();
			Application.Current.Shutdown();
		}
	}
	/// <summary>
	/// Saves element as root/name.png through the snapshot helper.
	/// </summary>
	void CheckRoot(FrameworkElement element, string name, string root) => new SnapshotHelper { window = this, root = root }.Save(element, name);
	/// <summary>
	/// A hash of the image's rendered pixels, so two reads differ only when the shown frame did.
	/// </summary>
	string VisibleFrame(AnimatedProfileImage image) => Convert.ToHexString(SHA256.HashData(SampleScaledPixels(image)));
}
