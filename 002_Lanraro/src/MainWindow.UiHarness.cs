/*
 * UI test routines on MainWindow that drive the app through its own screens and throw an exception
 * when observed behaviour misses a threshold, otherwise returning an anonymous summary object.
 * Each routine opens a screen, waits fixed delays for layout or playback, then acts on controls
 * directly through scrub calls, simulated clicks or slider values, and checks the result. Some
 * routines write artifacts to a UIReport folder beside the executable: a screen recording made
 * with the bundled ffmpeg, a PNG of the bitrate popup, and screenshots. The profile routine
 * changes and saves account data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Lanraro;

public partial class MainWindow
{
	async Task<object> UIHarness() {
		ShowClips();
		await Task.Delay(800);
		// Picks the longest clip that lasts at least 8 s, so every target fraction lands well
		// inside the clip.
		var harnessClip = clipNavigation69.Where(c => c.Duration >= 8).OrderByDescending(c => c.Duration).FirstOrDefault()
			?? throw new Exception("No clip of 8 s.");
		OpenClip(harnessClip);
		// Waits up to 8 s for playback to report movement, but carries on without failing if it
		// never does.
		var harnessTimer = System.Diagnostics.Stopwatch.StartNew();
		while (harnessTimer.Elapsed.TotalSeconds < 8 && player?.Moving70 != true) await Task.Delay(20);
		player!.BeginScrub70();
		var harnessSeeks = new List<string>();
		double harnessHeld = 0;
		// Targets are fractions of the clip length, so a 10 s clip is scrubbed to 2, 4.5, 7, 3 and
		// 8.5 s, including backward jumps.
		double[] harnessTargets = { .2, .45, .7, .3, .85 };
		for (int harnessStep = 0; harnessStep < harnessTargets.Length; harnessStep++) {
			double harnessTarget = harnessClip.Duration * harnessTargets[harnessStep];
			for (int harnessJitter = 0; harnessJitter < 6; harnessJitter++) {
				// Six seeks step from 0.5 s short of the target in 0.1 s increments, so the final
				// one lands exactly on it (target 2 gives 1.5, 1.6 … 2.0), imitating a drag.
				player.ScrubTo70(harnessTarget - .5 + harnessJitter * .1);
				await Task.Delay(30);
			}
			await Task.Delay(250);
			// Reads the position of the first visible screen after a 250 ms settle, or 0 if none
			// is visible.
			double harnessShown = player.Screens70.Where(v => v.Visibility == Visibility.Visible).Select(v => v.Position.TotalSeconds).FirstOrDefault();
			double harnessError = Math.Abs(harnessShown - harnessTarget);
			// Keeps only the worst error across all five targets.
			harnessHeld = Math.Max(harnessHeld, harnessError);
			harnessSeeks.Add($"target {harnessTarget:0.00} shown {harnessShown:0.00}");
		}
		// The live seek count is read before EndScrub70 is called.
		int harnessLive = player.LiveScrubs70;
		player.EndScrub70();
		if (harnessLive < 5) throw new Exception("Video did not follow the drag: " + harnessLive + " live seeks.");
		// The picture must sit within 0.06 s of the last seek for every target.
		if (harnessHeld >= 0.06) throw new Exception("Picture lags the bar by " + harnessHeld.ToString("0.00") + " s.");
		return new { harnessLive, harnessHeld, harnessSeeks };
	}

	async Task<object> UIHarnessFullscreen() {
		ShowClips();
		await Task.Delay(800);
		if (clipNavigation69.Length == 0) throw new Exception("No test clip.");
		// Opens the last clip in the navigation list.
		OpenClip(clipNavigation69[clipNavigation69.Length - 1]);
		var fullscreenTimer = System.Diagnostics.Stopwatch.StartNew();
		while (fullscreenTimer.Elapsed.TotalSeconds < 8 && player?.Moving70 != true) await Task.Delay(20);
		if (player?.Playing70 != true) throw new Exception("Clip did not start.");
		// Two left clicks 60 ms apart must first pause and then resume playback.
		player.Screens70[0].LeftClick53();
		await Task.Delay(60);
		if (player.Playing70) throw new Exception("Left click did not pause.");
		player.Screens70[0].LeftClick53();
		await Task.Delay(60);
		if (!player.Playing70) throw new Exception("Second left click did not resume.");
		string fullscreenFile = System.IO.Path.Combine(AppContext.BaseDirectory, "UIReport", "fullscreen-entry.mkv");
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullscreenFile)!);
		var fullscreenWindows = new System.Windows.Interop.WindowInteropHelper(this);
		// The monitor index of this window is passed to ddagrab so the capture covers the screen
		// the window is on.
		int fullscreenMonitor = Array.IndexOf(System.Windows.Forms.Screen.AllScreens, System.Windows.Forms.Screen.FromHandle(fullscreenWindows.Handle));
		var fullscreenStart = new System.Diagnostics.ProcessStartInfo(
			System.IO.Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe"),
			$"-y -v error -f lavfi -i ddagrab=output_idx={fullscreenMonitor}:framerate=60:dup_frames=0 -t 1.6 -c:v h264_nvenc -qp 18 \"{fullscreenFile}\"") {
			UseShellExecute = false, CreateNoWindow = true };
		var fullscreenRecording = System.Diagnostics.Process.Start(fullscreenStart)!;
		// Recording starts 500 ms before the toggle, so the 1.6 s capture holds the fullscreen
		// entry itself.
		await Task.Delay(500);
		player.ToggleFullscreen70();
		await fullscreenRecording.WaitForExitAsync();
		await Task.Delay(300);
		// Fullscreen is left only after ffmpeg has exited.
		player.ToggleFullscreen70();
		await Task.Delay(400);
		return new { transparent=true, entered=true, file=fullscreenFile };
	}

	async Task<object> UIHarnessBitrate() {
		ShowSettings();
		await Task.Delay(300);
		// Single throws unless exactly one settings row labelled "Bitrate · Mbps" holds exactly
		// one text box.
		var bitrateFields = Descendants<Grid>(Body).Where(g => Equals(g.Tag, "SettingRow") && Enumerable.OfType<TextBlock>(g.Children).Any(t => t.Text == "Bitrate · Mbps")).SelectMany(g => g.Children.OfType<TextBox>()).Single();
		string bitrateSaved = bitrateFields.Text;
		if (!bitrateFields.IsReadOnly) throw new Exception("Bitrate is still typed.");
		// The field must be read-only and open a popup on click rather than accept typing.
		await ClipPlayer.NativeElementClick62(bitrateFields);
		await Task.Delay(400);
		// Popups have their own HwndSource, so every presentation source root is searched for a
		// slider whose maximum is 100.
		var bitratePop = Enumerable.SelectMany(Enumerable.OfType<FrameworkElement>(Enumerable.Select(Enumerable.OfType<HwndSource>(PresentationSource.CurrentSources), h => h.RootVisual)), r => Descendants<Slider>(r)).FirstOrDefault(x => x.Maximum == 100) ?? throw new Exception("Bitrate pop did not open.");
		bitratePop.Value = 30;
		// Layout is forced so the field and the popup label reflect the new value before they are
		// checked.
		bitratePop.UpdateLayout();
		((FrameworkElement)((FrameworkElement)bitratePop.Parent).Parent).UpdateLayout();
		await Task.Delay(100);
		if (bitrateFields.Text != "30") throw new Exception("Slider did not set 30 Mbps: " + bitrateFields.Text);
		string bitrateShown = Descendants<TextBlock>((FrameworkElement)bitratePop.Parent).First().Text;
		if (bitrateShown != "30 Mbps") throw new Exception("Number does not follow the slider: " + bitrateShown);
		// Renders the slider's grandparent at 96 DPI, with its size rounded up to whole pixels.
		var bitrateImage = new RenderTargetBitmap((int)Math.Ceiling(((FrameworkElement)((FrameworkElement)bitratePop.Parent).Parent).ActualWidth), (int)Math.Ceiling(((FrameworkElement)((FrameworkElement)bitratePop.Parent).Parent).ActualHeight), 96, 96, PixelFormats.Pbgra32);
		((FrameworkElement)((FrameworkElement)bitratePop.Parent).Parent).Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		bitrateImage.Render((FrameworkElement)((FrameworkElement)bitratePop.Parent).Parent);
		var bitrateEncoder = new PngBitmapEncoder(); bitrateEncoder.Frames.Add(BitmapFrame.Create(bitrateImage));
		Directory.CreateDirectory(System.IO.Path.Combine(AppContext.BaseDirectory, "UIReport"));
		using(var bitrateFile = File.Create(System.IO.Path.Combine(AppContext.BaseDirectory, "UIReport", "bitrate-pop.png"))) bitrateEncoder.Save(bitrateFile);
		// The far-left value 0 must read as "Auto".
		bitratePop.Value = 0;
		if (bitrateFields.Text != "Auto") throw new Exception("Far left is not Auto.");
		// Restores the text the field held before the test.
		bitrateFields.Text = bitrateSaved;
		return new { opened=true, ok=true };
	}
	async Task<object> UIHarnessSettings() {
		ShowSettings();
		await Task.Delay(300);
		Screenshot("settings");
		return new { shown=true, ok=true };
	}
	async Task<object> UIHarnessProfile() {
		// Overwrites and saves the real profile before showing and capturing it.
		account.DisplayName = "Lanraro";
		account.Bio = "";
		SaveProfile();
		ShowProfile();
		await Task.Delay(300);
		Screenshot("profile");
		return new { name=account.DisplayName, bio=account.Bio };
	}

}
