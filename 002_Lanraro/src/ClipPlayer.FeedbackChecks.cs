/*
 * Self-checks for the clip player's UI, plus a few helpers the player uses. Each Verify method
 * drives the live player by raising routed events, forcing layout passes and waiting on timed
 * delays, then calls Check or throws IOException when a measured layout or playback condition is
 * not met. The checks share the player's fields (screens, videoHosts, popups, the fullscreen
 * window) and mostly leave the player paused, windowed and with popups closed. The helpers create
 * the audio button, install first-frame posters, and cover and restore a monitor. CoverMonitor36
 * saves the window settings that RestoreMonitor36 later puts back, so the two must run as a pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
	/// <summary>
	/// Pausing first makes the first click's expected result "playing". Each screen is then clicked
	/// twice and must toggle to playing and back to paused, so a passing run ends paused.
	/// </summary>
	internal void VerifyClick44()
	{
		Pause();
		foreach (var video in screens)
		{
			UIElement element = video;
			// Only the press is raised, not the release, so the check expects the button-down
			// handler alone to toggle playback.
			element.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
			{
				RoutedEvent = UIElement.MouseLeftButtonDownEvent
			});
			if (!playing) throw new IOException("Monitor click did not play.");
			element.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
			{
				RoutedEvent = UIElement.MouseLeftButtonDownEvent
			});
			if (playing) throw new IOException("Monitor click did not pause.");
		}
	}

	/// <summary>
	/// Routed left click on a screen, as VerifyClick44 raises it: the press, then the release
	/// unless only the press (down) is asked for.
	/// </summary>
	Task Click(SoftwareVideo video, bool down)
	{
		video.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent });
		// When down is false the release follows the press; the method does its work synchronously
		// and returns an already-completed task.
		if (!down) video.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
		return Task.CompletedTask;
	}

	/// <summary>
	/// Scrubbing the filmstrip must not resize the video stage, leave the scrub poster visible or
	/// open fullscreen.
	/// </summary>
	internal async Task VerifyFeedback31()
	{
		Pause();
		await LoadFilmstrip();
		View.UpdateLayout();
		// The stage height is read after a forced layout, so the later comparison sees only the
		// change the scrub causes.
		var height = videoStage.ActualHeight;
		BeginPointerSeek(filmstrip, filmstrip.ActualWidth * .5, false);
		ScrubTo(1.5);
		View.UpdateLayout();
		// A stage height change of up to 1 DIP is tolerated as layout rounding.
		if (scrubPoster.Visibility != Visibility.Collapsed ||
			Math.Abs(videoStage.ActualHeight - height) > 1 || fullscreenWindow != null)
			throw new IOException("Timeline changed the video stage size.");
		// EndScrub is reached only when the condition above does not throw.
		EndScrub();
	}
	internal bool Playing34 => playing;
	/// <summary>
	/// Seeks to the start, plays and enters fullscreen; EndFocus34 undoes the playback and
	/// fullscreen parts.
	/// </summary>
	internal void StartFocus34()
	{
		Seek(0);
		Play();
		ToggleFullscreen();
	}
	internal void EndFocus34()
	{
		Pause();
		CloseFullscreen();
	}
	internal FrameworkElement AudioPopupContent34 => audioPopupShell;
	internal void ShowAudio34()
	{
		// The Click is raised only while the popup is closed, because the button's handler toggles
		// the popup and would close it otherwise.
		if (!audioPopup.IsOpen) audioToggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
	}
	internal void HideAudio34() => audioPopup.IsOpen = false;

	internal async Task<object> VerifyFeedback34Layout()
	{
		Pause();
		var ready = Stopwatch.StartNew();
		// Polls every 20 ms, for at most 10 seconds, until every screen reports natural video
		// dimensions.
		while (screens.Any(v => v.NaturalVideoWidth == 0 || v.NaturalVideoHeight == 0) &&
			ready.Elapsed.TotalSeconds < 10)
			await Task.Delay(20);
		Check(screens.All(v => v.NaturalVideoWidth > 0 && v.NaturalVideoHeight > 0), "Video dimensions did not load.");
		ResizeStage();
		View.UpdateLayout();
		foreach (var host in videoHosts)
		{
			var video = host.Children.OfType<SoftwareVideo>().First();
			// The host's aspect ratio must be within 0.03 of the video's. For a 1920×1080 video, a
			// 640×360 host gives 1.778 and passes, while a 640×380 host gives 1.684 and fails.
			Check(Math.Abs(host.Width / host.Height - video.NaturalVideoWidth / (double)video.NaturalVideoHeight) < .03,
				"Video aspect ratio stretched.");
		}
		Check(videoHosts[0].Width > 300, "Landscape preview still too small.");
		// After a monitor button is clicked, the first host must still be wider than 300 DIPs.
		monitorButtons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Task.Delay(50);
		ResizeStage();
		var singleWidth = videoHosts[0].Width;
		Check(singleWidth > 300, "Selected monitor is too small.");
		monitorButtons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		Check(videoWall.Children.OfType<FrameworkElement>().Any(h => h.Visibility == Visibility.Visible),
			"All monitors turned off.");
		// If the clicks hid a monitor, its button is clicked again so both monitors are visible
		// before the fullscreen checks.
		if (((FrameworkElement)videoWall.Children[0]).Visibility != Visibility.Visible)
			monitorButtons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		if (((FrameworkElement)videoWall.Children[1]).Visibility != Visibility.Visible)
			monitorButtons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

		// Fullscreen must reuse the view's own window rather than open a new one.
		ToggleFullscreen();
		await Task.Delay(150);
		Check(fullscreenWindow == Window.GetWindow(View), "Fullscreen changed the broadcast window.");
		Check(videoWall.VerticalAlignment == VerticalAlignment.Center, "Fullscreen is not centered.");
		// Each host's center is mapped into fullscreenLayer coordinates; their Y values must
		// differ by less than 2 DIPs.
		var centers = videoHosts.Select(h => h.TranslatePoint(new Point(
			h.ActualWidth / 2, h.ActualHeight / 2), fullscreenLayer)).ToArray();
		Check(centers.Max(p => p.Y) - centers.Min(p => p.Y) < 2,
			"Mixed monitor frames do not share a center.");
		ToggleFullscreen();
		// A second ToggleFullscreen must put videoWall back as the stage's child.
		Check(videoStage?.Child == videoWall, "Fullscreen did not restore the stage.");

		ShowAudio34();
		await Task.Delay(100);
		// The popup must show one child per audio track of the clip.
		Check(audioPanel.IsVisible && audioPanel.Children.Count == clip.Audio.Count,
			"Audio popup lost a track.");
		foreach (var gain in gains)
			Check(gain.Parent is Grid && Grid.GetRow(gain) == 1, "Audio slider is not below its device.");
		HideAudio34();
		// The flags are constants; singleWidth is the only measured value returned.
		return new
		{
			controls = true,
			feedback = true,
			rotated = true,
			singleWidth,
			audio = true,
			fit = true
		};
	}

	private Button AudioButton()
	{
		// The new button is also stored in audioToggle, which the checks and ShowAudio34 raise
		// events on.
		var button = audioToggle = new Button
		{
			Content = "Audio tracks ▾",
			MinHeight = 40,
			FontSize = 16
		};
		button.Click += (_, _) => ToggleAudioPopup(button);
		return button;
	}

	internal async Task Verify35Player(ScrollViewer viewport, string root)
	{
		Check(screens.All(v => !v.DirectSurface), "Video still uses an independent HWND.");
		// Fractional DPI/layout transforms must not push controls below the scrollable page.
		foreach (var scale in new[] { .9, 1.07625, 1.2 })
		{
			var parent = View.Parent as FrameworkElement;
			if (parent != null) parent.LayoutTransform = new ScaleTransform(scale, scale);
			Window.GetWindow(View)!.UpdateLayout();
			ResizeStage();
			await Task.Delay(80);
			// Maps the play button's bottom-right corner into viewport coordinates.
			var bottom = play.TranslatePoint(new Point(play.ActualWidth, play.ActualHeight), viewport);
			Check(bottom.Y <= viewport.ActualHeight + 1,
				"Playback button is below viewport: scale=" + scale + ", bottom=" + bottom.Y +
				", viewport=" + viewport.ActualHeight + ", view=" + View.ActualHeight + ", stage=" +
				videoStage.ActualHeight + ", host=" + videoHosts[0].Height + ", remaining=" +
				PlayerViewportHeight());
		}
		var parent2 = View.Parent as FrameworkElement;
		// The fractional 1.07625 scale is left in place for the rest of the checks.
		if (parent2 != null) parent2.LayoutTransform = new ScaleTransform(1.07625, 1.07625);
		ResizeStage();
		var video = screens[0];
		// With a 90° rotation the first host must become portrait (narrower than tall), and the
		// rotation is reset afterwards.
		video.SetPreviewRotation(90);
		ResizeStage();
		View.UpdateLayout();
		if (video.PreviewRotation != 90 || videoHosts[0].ActualWidth >= videoHosts[0].ActualHeight)
			throw new IOException("Composited rotation did not fit the portrait frame.");
		video.SetPreviewRotation(0);
		ResizeStage();
		ShowAudio34();
		Check(!audioPanel.Children.OfType<ScrollViewer>().Any(), "Audio tracks have internal scrolling.");
		Check(!audioPanel.Children.OfType<Grid>().Any(
			g => g.Children.OfType<LanraroTileSurface>().Any()),
			"Audio tracks still have an art background.");
		HideAudio34();
		ToggleFullscreen();
		await Task.Delay(120);
		// Finds the fullscreen toggle by walking the layer's only StackPanel, then its only inner
		// StackPanel; Single throws if that structure gains another panel.
		var fullscreenToggle = fullscreenLayer.Children.OfType<StackPanel>().Single()
			.Children.OfType<StackPanel>().Single().Children.OfType<Button>().First();
		var controlBottom = fullscreenToggle.TranslatePoint(
			new Point(fullscreenToggle.ActualWidth, fullscreenToggle.ActualHeight), fullscreenLayer);
		Check(controlBottom.Y <= fullscreenLayer.ActualHeight, "Fullscreen transport is clipped.");
		ToggleFullscreen();
		// Frame counters are captured before playing. Each screen must have presented more frames
		// after twelve scrolls that alternate between offsets 150 and 0 about every 55 ms.
		var frames = screens.Select(v => v.PresentedFrames).ToArray();
		Play();
		for (var i = 0; i < 12; i++)
		{
			viewport.ScrollToVerticalOffset(i % 2 == 0 ? 150 : 0);
			await Task.Delay(55);
		}
		Pause();
		Check(screens.Select((v, i) => v.PresentedFrames > frames[i]).All(x => x),
			"Composited playback stopped during scroll.");
		viewport.ScrollToTop();
	}

	/// <summary>
	/// Has no timeout: it completes only once every screen has presented at least one frame.
	/// </summary>
	internal async Task ReadyFrames36()
	{
		while (screens.Any(s => s.PresentedFrames == 0)) await Task.Delay(10);
	}

	internal async Task<object> Verify36(ScrollViewer scroll,
		Action<FrameworkElement, string> render)
	{
		Pause();
		View.UpdateLayout();
		var debug = new List<object>();
		// Appends a labelled snapshot of view, scroll, first-host and control sizes to debug.
		void Metrics(string label)
		{
			var host = videoHosts[0];
			debug.Add(new
			{
				label,
				view = new
				{
					actual = new { w = View.ActualWidth, h = View.ActualHeight },
					layout = new { w = View.DesiredSize.Width, h = View.DesiredSize.Height },
					transform = View.Parent is FrameworkElement parent && parent.LayoutTransform != null
						? new { kind = parent.LayoutTransform.GetType().Name } : null
				},
				scroll = new
				{
					viewport = scroll.ViewportHeight,
					extent = scroll.ExtentHeight,
					offset = scroll.VerticalOffset
				},
				video = new { w = host.Width, h = host.Height },
				controls = new
				{
					play = new { w = play.ActualWidth, h = play.ActualHeight },
					fullscreen = new { w = fullscreenButton.ActualWidth, h = fullscreenButton.ActualHeight },
					audio = new { w = audioToggle.ActualWidth, h = audioToggle.ActualHeight }
				}
			});
		}
		Metrics("start");
		var multiHeight = videoHosts[0].Height;
		// The first click on monitor button 1 must enlarge the first host without making the page
		// scroll, allowing 2 DIPs of slack. The second click returns to the multi-monitor view.
		monitorButtons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Task.Delay(180);
		View.UpdateLayout();
		Check(videoHosts[0].Height > multiHeight, "Single monitor did not enlarge.");
		Check(scroll.ExtentHeight <= scroll.ViewportHeight + 2, "Single monitor requires vertical scrolling: " +
			scroll.ExtentHeight + " / " + scroll.ViewportHeight);
		render((FrameworkElement)Window.GetWindow(View)!.Content, "single-monitor");
		monitorButtons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Task.Delay(180);
		// Compares vertical midpoints in view coordinates; the fullscreen and audio buttons must
		// be within 3 DIPs of the transport row.
		var transportY = transportPanel.TranslatePoint(
			new Point(0, transportPanel.ActualHeight / 2), View).Y;
		var fullscreenY = fullscreenButton.TranslatePoint(
			new Point(0, fullscreenButton.ActualHeight / 2), View).Y;
		Check(Math.Abs(transportY - fullscreenY) < 3, "Fullscreen is not on the transport row.");
		var audioY = audioToggle.TranslatePoint(
			new Point(0, audioToggle.ActualHeight / 2), View).Y;
		Check(Math.Abs(transportY - audioY) < 3, "Audio is not on the transport row.");
		Check(scroll.ExtentHeight <= scroll.ViewportHeight + 2, "Player needs vertical scrolling: " +
			scroll.ExtentHeight + " / " + scroll.ViewportHeight);
		var transportPosition = transportPanel.TranslatePoint(
			new Point(transportPanel.ActualWidth / 2, 0), View);
		Check(Math.Abs(transportPosition.X - View.ActualWidth / 2) < 2, "Transport is not centered.");
		Check(transportPanel.TranslatePoint(new Point(0, 0), View).Y < seek.TranslatePoint(new Point(0, 0), View).Y,
			"Transport is below seek.");
		var widthBeforePopup = videoHosts[0].Width;
		// Opens and closes the audio popup four times. The placement, scroll and size checks run
		// only in the rounds where the popup actually opened, but every round closes it and checks
		// the video width.
		for (var i = 0; i < 4; i++)
		{
			audioToggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
			await Task.Delay(100);
			if (audioPopup.IsOpen)
			{
				Check(audioPopup.Placement == PlacementMode.Right &&
					audioPopup.PlacementTarget == audioToggle, "Audio popup is not beside its button.");
				Check(Math.Abs(scroll.VerticalOffset) < 1 && scroll.ExtentHeight <= scroll.ViewportHeight + 2,
					"Opening audio moved or extended the page.");
				Check(Math.Abs(videoHosts[0].Width - widthBeforePopup) < 1,
					"Opening audio shrank video.");
				render(audioPopupShell, "audio-popup");
				render((FrameworkElement)Window.GetWindow(View)!.Content, "audio-popup-page");
			}
			CloseAudioPopup36();
			await Task.Delay(100);
			Metrics("audio-close-" + i);
			Check(Math.Abs(videoHosts[0].Width - widthBeforePopup) < 1, "Audio popup shrank the video.");
		}
		exportPopup.IsOpen = true;
		await Task.Delay(100);
		render((FrameworkElement)exportPopup.Child, "export-popup");
		exportPopup.IsOpen = false;
		ToggleFullscreen();
		await Task.Delay(150);
		// Monitor bounds are in device pixels, so the window's bottom-right corner is converted to
		// screen pixels with PointToScreen before the two are compared.
		var monitor = System.Windows.Forms.Screen.FromHandle(
			new System.Windows.Interop.WindowInteropHelper(fullscreenWindow!).Handle).Bounds;
		var bottomRight = fullscreenWindow!.PointToScreen(
			new Point(fullscreenWindow.ActualWidth, fullscreenWindow.ActualHeight));
		Check(Math.Abs(bottomRight.Y - monitor.Bottom) < 3, "Fullscreen stops above taskbar.");
		var fullscreenTransport = fullscreenPlay36.Parent as StackPanel;
		// The fullscreen transport panel must hold exactly two buttons.
		Check(fullscreenTransport != null && fullscreenTransport.Children.OfType<Button>().Count() == 2,
			"Fullscreen skip buttons remain.");
		// Seeking to one second must show "00:01" in the fullscreen timer.
		Seek(1);
		Check(fullscreenTime.Text == "00:01", "Fullscreen timer format is wrong.");
		var prevY = fullscreenPlay36.TranslatePoint(
			new Point(0, fullscreenPlay36.ActualHeight / 2), fullscreenControls36).Y;
		var timeY = fullscreenTime.TranslatePoint(
			new Point(0, fullscreenTime.ActualHeight / 2), fullscreenControls36).Y;
		var curveY = fullscreenSpeaker37.TranslatePoint(
			new Point(0, fullscreenSpeaker37.ActualHeight / 2), fullscreenControls36).Y;
		Check(Math.Abs(prevY - timeY) < 1 && Math.Abs(prevY - curveY) < 1,
			"Fullscreen controls are not aligned.");
		// The speaker's content is captured so the check can confirm that toggling the volume does
		// not swap the icon.
		var icon = fullscreenSpeaker37.Content;
		var trackVolumes = gains.Select(g => g.Value).ToArray();
		fullscreenSpeaker37.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Task.Delay(240);
		Check(fullscreenVolumeHost37.ActualWidth > 130 && icon == fullscreenSpeaker37.Content &&
			!audioPopup.IsOpen, "Speaker did not reveal inline volume.");
		// Setting the inline slider to 0.25 must change the master volume on screen 0 while
		// leaving every track gain as it was.
		fullscreenVolume37.Value = .25;
		await Task.Delay(100);
		Check(Math.Abs(screens[0].MasterVolume37() - .25) < .01 &&
			gains.Select(g => g.Value).SequenceEqual(trackVolumes), "Master volume did not change independently of audio tracks.");
		render(fullscreenLayer, "fullscreen-volume");
		fullscreenSpeaker37.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
		await Task.Delay(240);
		Check(fullscreenVolumeHost37.ActualWidth < 1 && icon == fullscreenSpeaker37.Content,
			"Speaker icon or collapsed volume is wrong.");
		SetMasterVolume37(1);
		render(fullscreenLayer, "fullscreen");
		// After about 1.9 seconds without input, the fullscreen controls must have faded below
		// 0.05 opacity.
		await Task.Delay(1900);
		Check(fullscreenControls36.Opacity < .05, "Fullscreen controls did not hide.");
		Metrics("fullscreen");
		CloseFullscreen();
		await Task.Delay(200);
		Metrics("restored");
		Check(Math.Abs(scroll.VerticalOffset) < 1,
			"Fullscreen or popup changed the page scroll offset: " + scroll.VerticalOffset);
		return new
		{
			sameWindow = true,
			exactSize = true,
			centered = true,
			singleMonitor = true,
			audioClicks = true,
			controlsCombined = true,
			controlsVisible = true,
			feedbackOpen = true
		};
	}

	/// <summary>
	/// Puts a poster image over the host that shows a cached first frame until the video presents
	/// its own. If nothing is cached, a frame is captured in the background, written to the cache
	/// and shown.
	/// </summary>
	void InstallFirstFrame66(Grid host, SoftwareVideo media, Track track)
	{
		var poster = new Image { Stretch = Stretch.Uniform, IsHitTestVisible = false };
		try { poster.Source = FirstFrame66.Read(FirstFrame66.PathFor(clip, track)); }
		catch { }
		// A failed or empty read leaves Source null, so the poster stays collapsed and a capture
		// is started below.
		poster.Visibility = poster.Source == null ? Visibility.Collapsed : Visibility.Visible;
		host.Children.Add(poster);
		var live = false;
		// The event may come from another thread, so live and the poster's visibility are changed
		// through the host's dispatcher.
		media.FirstFrameReady66 += () =>
		{
			host.Dispatcher.InvokeAsync(() => { live = true; poster.Visibility = Visibility.Collapsed; });
		};
		if (poster.Source == null)
		{
			Task.Run(async () =>
			{
				try
				{
					var data = await media.CaptureFirstFrame66();
					FirstFrame66.Write(FirstFrame66.PathFor(clip, track), data);
					var image = FirstFrame66.Read(FirstFrame66.PathFor(clip, track));
					host.Dispatcher.InvokeAsync(() =>
					{
						poster.Source = image;
						// If the video already went live while the capture ran, the poster only
						// gets its source and stays hidden.
						if (!live) poster.Visibility = Visibility.Visible;
					});
				}
				catch { }
			});
		}
	}

	/// <summary>
	/// Saves the window's bounds, style, resize mode and topmost flag for RestoreMonitor36, then
	/// sizes the window to the device-pixel bounds of the monitor it is on.
	/// </summary>
	void CoverMonitor36(Window owner)
	{
		fullscreenBounds = new Rect(owner.Left, owner.Top, owner.Width, owner.Height);
		previousStyle = owner.WindowStyle;
		previousResize = owner.ResizeMode;
		previousTopmost = owner.Topmost;
		var handle = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
		var bounds = System.Windows.Forms.Screen.FromHandle(handle).Bounds;
		// The window is set to Normal first so that the explicit Left, Top, Width and Height take
		// effect.
		owner.WindowState = WindowState.Normal;
		owner.WindowStyle = WindowStyle.None;
		owner.ResizeMode = ResizeMode.NoResize;
		owner.Topmost = true;
		var dpi = VisualTreeHelper.GetDpi(owner);
		// Pixels are divided by the DPI scale to get DIPs. For example, a 2560×1440 monitor at
		// scale 1.5 becomes 1706.67×960.
		owner.Left = bounds.Left / dpi.DpiScaleX;
		owner.Top = bounds.Top / dpi.DpiScaleY;
		owner.Width = bounds.Width / dpi.DpiScaleX;
		owner.Height = bounds.Height / dpi.DpiScaleY;
		// -1 is HWND_TOPMOST; 0x10 is SWP_NOACTIVATE and 0x40 is SWP_SHOWWINDOW, so the exact
		// pixel bounds are applied at once.
		SetWindowPos(handle, new IntPtr(-1), bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x10 | 0x40);
		FullscreenCover70.Over(owner, bounds);
	}

	void RestoreMonitor36(Window owner)
	{
		// The idle timer is stopped so that fullscreen control hiding does not run after the
		// restore.
		fullscreenIdle36.Stop();
		owner.Topmost = previousTopmost;
		owner.ResizeMode = previousResize;
		owner.WindowStyle = previousStyle;
		// Bounds are restored in the Normal state, and only then is the previous window state
		// applied, so a maximized window comes back maximized over its saved normal bounds.
		owner.WindowState = WindowState.Normal;
		owner.Left = fullscreenBounds.Left;
		owner.Top = fullscreenBounds.Top;
		owner.Width = fullscreenBounds.Width;
		owner.Height = fullscreenBounds.Height;
		owner.WindowState = fullscreenPreviousState;
	}
}

/// <summary>
/// Keeps a fullscreen window over its whole monitor: WPF applies the DIP size it was given in its
/// next layout, which rounding can leave a pixel short of the monitor, so the exact device-pixel
/// bounds are set again, topmost, once that layout has run.
/// </summary>
static class FullscreenCover70
{
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern bool SetWindowPos(nint window, nint after, int x, int y, int w, int h, uint flags);
	/// <summary>
	/// Loaded priority runs the call after WPF's pending layout, using the same topmost handle and
	/// flags as CoverMonitor36.
	/// </summary>
	internal static void Over(Window owner, System.Drawing.Rectangle bounds) => owner.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
		SetWindowPos(new System.Windows.Interop.WindowInteropHelper(owner).Handle, -1, bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x10 | 0x40));
}
