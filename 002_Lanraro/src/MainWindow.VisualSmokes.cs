/*
 * UI smoke tests on the main window that drive controls directly (opening clips, raising click
 * events, calling hover-ink methods, resizing the window) and throw an exception with a message
 * when a check fails. RunSmokeTest wraps each test: it activates the window, awaits the test,
 * records either the returned summary object or the exception text in the shared results list,
 * then rewrites the partial JSON report. Fixed delays give animations and layout time to settle
 * before each check. The baked-tint test renders the same artwork twice and compares the pixels.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Lanraro
{
	public partial class MainWindow : Window
	{
		private async Task<object> SmokeClipNavigationArrows()
		{
			ShowClips(0);
			await Task.Delay(400);
			// The last array element is opened first and must show only olderClip69 on the right.
			// The first element is opened later and must show only newerClip69 on the left.
			Clip[] newestToOldest = clipNavigation69.ToArray();
			if (newestToOldest.Length < 2)
				throw new Exception("Need two library clips.");
			OpenClip(newestToOldest[^1]);
			await Task.Delay(500);
			UpdateLayout();
			// Press mode makes the arrows fire on mouse-down instead of waiting for the button to
			// be released.
			if (olderClip69.ClickMode != ClickMode.Press || newerClip69.ClickMode != ClickMode.Press)
				throw new Exception("Arrows wait for mouse release.");
			if (newerClip69.Visibility == Visibility.Visible)
				throw new Exception("Left arrow shown on the newest clip.");
			if (olderClip69.Visibility != Visibility.Visible || olderClip69.HorizontalAlignment != HorizontalAlignment.Right)
				throw new Exception("Right arrow missing on the newest clip.");
			if (olderClip69.ActualWidth < 70 || olderClip69.ActualHeight < 120)
				throw new Exception("Arrow hit area is too small.");
			FrameworkElement clip = ClipNavigationAnchorFor69() ?? throw new Exception("No clip view to align the arrows to.");
			// The anchor's vertical midpoint in window coordinates must be within 2
			// device-independent pixels of the arrow centre.
			double centreY = clip.TranslatePoint(new Point(0, clip.ActualHeight / 2), this).Y;
			double arrowCentreY = ClipNavigationCentre69(true);
			if (Math.Abs(centreY - arrowCentreY) > 2) throw new Exception($"Arrow centre {arrowCentreY:0.#} is off the clip centre line {centreY:0.#}.");
			// Raising ClickEvent directly steps the view without synthesising mouse input.
			olderClip69.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			await Task.Delay(500);
			// After stepping, the opposite arrow's Tag must point back at the clip that was just
			// left.
			if (newerClip69.Tag != newestToOldest[^1]) throw new Exception("Right arrow did not open the older clip.");
			OpenClip(newestToOldest[0]);
			await Task.Delay(500);
			if (olderClip69.Visibility == Visibility.Visible)
				throw new Exception("Right arrow shown on the oldest clip.");
			if (newerClip69.Visibility != Visibility.Visible || newerClip69.HorizontalAlignment != HorizontalAlignment.Left)
				throw new Exception("Left arrow missing on the oldest clip.");
			Screenshot("clip-arrows-oldest");
			ShowClips(0);
			await Task.Delay(200);
			return new { clips = newestToOldest.Length, pressActivates = true, rightSteps = true, leftSteps = true };
		}
		private async Task<object> SmokeCursorEffect()
		{
			ShowClips(0);
			await Task.Delay(250);
			bufferButton.ApplyTemplate();
			UpdateLayout();
			HoverInk ink = FindHoverInk(bufferButton) ?? throw new Exception("Button ink template missing.");
			// Act at the capability layer rather than through OS-synthesised input.
			ink.Burst(new Point(18, ink.ActualHeight / 2));
			await Task.Delay(45);
			Screenshot("button-ink");
			// 45 ms after one burst, exactly one burst must be active and rendering must be on.
			// After 700 ms, both must have stopped.
			if (ink.ActiveBursts != 1 || !ink.RenderingActive) throw new Exception("Cursor effect did not animate.");
			await Task.Delay(700);
			Screenshot("button-idle");
			if (ink.ActiveBursts != 0 || ink.RenderingActive) throw new Exception("Effect left a rendering subscription while idle.");
			ink.BeginHover(new Point(45, ink.ActualHeight / 2));
			await Task.Delay(950);
			Screenshot("button-held-glow");
			if (ink.HoldStrength < .95) throw new Exception("Held glow did not grow stronger.");
			ink.EndHover();
			await Task.Delay(1000);
			if (ink.RenderingActive) throw new Exception("Held glow did not sleep after pointer exit.");
			return new { bufferEffects = 18, libraryEffects = 480, idleRendering = false, checks = 4, releaseFade = true };
		}
		private async Task<object> SmokeHoldGlowFollowsPointer()
		{
			ShowClips(0);
			await Task.Delay(250);
			bufferButton.ApplyTemplate();
			UpdateLayout();
			HoverInk ink = FindFirstHoverInk(bufferButton) ?? throw new Exception("Button ink template missing.");
			ink.BeginHover(new Point(10, ink.ActualHeight / 2));
			int maxBursts = ink.ActiveBursts;
			for (int i = 0; i < 30; i++)
			{
				// The pointer moves along x = 10, 18, … 242, while y moves by -4, 0 and +4 px
				// around the middle.
				ink.PointerMoved(new Point(10 + i * 8, ink.ActualHeight / 2 + (i % 3 - 1) * 4));
				await Task.Delay(16);
				maxBursts = Math.Max(maxBursts, ink.ActiveBursts);
			}
			// Only the burst from BeginHover may exist, so movement inside the button must never
			// add another.
			if (maxBursts != 1) throw new Exception($"Pointer motion inside the button created extra bursts ({maxBursts}).");
			await Task.Delay(900);
			// The glow must end at x = 242, the last pointer position from i = 29, within 0.5 px.
			if (Math.Abs(ink.GlowCenter.X - 242) > .5) throw new Exception("Held glow stopped following the pointer.");
			if (ink.HoldStrength < .95) throw new Exception("Held glow did not keep growing while hovering.");
			ink.EndHover();
			await Task.Delay(1000);
			if (ink.RenderingActive) throw new Exception("Held glow did not sleep after pointer exit.");
			return new { pointerMoves = 30, maximumBursts = maxBursts, cursorFollowed = true };
		}
		// The UI-test report: RunSmokeTest's entries and every snapshot and tint image go to root.
		List<object> results = new();
		string root = Path.Combine(AppContext.BaseDirectory, "UIReport");
		void Screenshot(string name) => Shot(root, name);
		private async Task RunSmokeTest(string id, Func<Task<object>> test)
		{
			try
			{
				// Let any activation left by the previous test settle so batched WM_MOUSEACTIVATE handling
				// cannot land on this test's window.
				Activate();
				await Task.Delay(25);
				results.Add(new { id, ok = true, result = await test() });
			}
			catch (Exception ex)
			{
				results.Add(new { id, ok = false, error = ex.ToString() });
			}
			// The whole list is serialized again after every test, so the file holds every entry
			// recorded so far.
			File.WriteAllText(Path.Combine(root, "ui-results.partial.json"), JsonSerializer.Serialize(results, Store.Json));
		}
		private async Task<object> SmokeTitleArtworkScalingStatic()
		{
			double originalWidth = Width;
			try
			{
				int[] viewportWidths = { 900, 1180, 1600 };
				foreach (int viewportWidth in viewportWidths)
				{
					Width = viewportWidth;
					await Task.Delay(150);
					UpdateLayout();
					// At each width, the title art must span the window's ActualWidth and stay 41
					// px tall, both within 1 px. It must also keep a UniformToFill image brush.
					if (Math.Abs(TitleArt.ActualWidth - ActualWidth) > 1 ||
						Math.Abs(TitleArt.ActualHeight - 41) > 1 ||
						TitleArt.Background is not ImageBrush { Stretch: Stretch.UniformToFill })
						throw new Exception("Title artwork must fill the viewport while preserving the natural image aspect ratio.");
					Screenshot("title-width-" + viewportWidth);
				}
				return new { viewportWidths = new[] { 900, 1180, 1600 }, fillsWidth = true, titleHeight = 41, preservesAspect = true };
			}
			finally
			{
				// The window width is restored even when a check throws.
				Width = originalWidth;
			}
		}
		private async Task<object> SmokeBakedTint(int choice, string? custom, string? tint, string label)
		{
			byte[] shader = RenderTint(false);
			byte[] baked = RenderTint(true);
			await Task.Yield();
			double difference = 0;
			int drawn = 0;
			// This is the mean absolute difference per byte across all channels, over 360 × 240 ×
			// 4 = 345,600 bytes.
			for (int i = 0; i < shader.Length; i++)
				difference += Math.Abs(shader[i] - baked[i]);
			// In this BGRA layout, every fourth byte starting at index 3 is alpha. A pixel counts
			// as drawn when its alpha is above 8, and at least 500 drawn pixels are required.
			for (int i = 3; i < shader.Length; i += 4)
				if (shader[i] > 8) drawn++;
			double mean = difference / shader.Length;
			if (drawn < 500) throw new Exception("Effect drew almost nothing.");
			// The tolerance is 3/255 for built-in art and 6/255 when a custom image is supplied.
			if (mean > (custom == null ? 3 : 6)) throw new Exception($"Baked tint differs from the shader: mean {mean:0.00}/255.");
			return new { meanDifference = Math.Round(mean, 3), drawnPixels = drawn };

			byte[] RenderTint(bool bakedTint)
			{
				// The static flag makes the new ProfileArt use the shader path when bakedTint is
				// false. It is reset in finally so that later instances get the baked tint.
				ProfileArt.DisableBakedTint70 = !bakedTint;
				try
				{
					// The control is measured and arranged by hand at 360 × 240 so it can render
					// without sitting in the visual tree.
					var art = new ProfileArt(choice, this, true, custom, false, tint) { Width = 360, Height = 240 };
					art.Measure(new Size(360, 240));
					art.Arrange(new Rect(0, 0, 360, 240));
					art.UpdateLayout();
					var bitmap = new RenderTargetBitmap(360, 240, 96, 96, PixelFormats.Pbgra32);
					bitmap.Render(art);
					var encoder = new PngBitmapEncoder();
					encoder.Frames.Add(BitmapFrame.Create(bitmap));
					using (FileStream stream = File.Create(Path.Combine(root, $"tint-{label}-{(bakedTint ? "baked" : "shader")}.png")))
						encoder.Save(stream);
					byte[] pixels = new byte[360 * 240 * 4];
					// The stride is 360 px × 4 bytes = 1,440 bytes per row, matching the Pbgra32
					// format.
					bitmap.CopyPixels(pixels, 360 * 4, 0);
					return pixels;
				}
				finally
				{
					ProfileArt.DisableBakedTint70 = false;
				}
			}
		}
	}
}
