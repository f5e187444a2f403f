/*
 * Nested helper classes hold the state and callbacks that MainWindow's self-test and diagnostic
 * runs pass to UI actions, render events and LINQ queries. The check classes drive the window
 * through sidebar and profile-editor steps. They wait fixed delays so layout and animations
 * settle, throw on the first broken expectation, and render a named snapshot through their
 * SelfTestRun scope. The probes capture screen pixels, or hide panel children one at a time while
 * adding samples to a shared results list. Rendering handlers count frames or record gaps between
 * distinct rendering times, and the report classes format counter deltas from stored start values
 * as one-line strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.ComponentModel;
using XamlAnimatedGif;
using GameFinder.RegistryUtils;
using Microsoft.Win32;
using NexusMods.Paths;
using NAudio.Wave;
using OneOf;

namespace Lanraro;

#pragma warning disable CA1416, CS0169, CS0618

public partial class MainWindow : Window {
	private sealed class ClipAgeFilter {
		public DateTime start;

		/// <summary>
		/// A clip is older only when Created is strictly before start, so a clip created exactly at
		/// start does not match.
		/// </summary>
		internal bool IsOlder(Clip c) {
			return c.Created < start;
		}
	}
	private sealed class NavigationCheck {
		public int width;
		public SelfTestRun scope;

		/// <summary>
		/// Sets the width, shows clips with the sidebar closed, then requires the rail and all four
		/// rail buttons to be visible. The delays give layout and the sidebar animation time to
		/// settle before values are read.
		/// </summary>
		internal async Task<object> RunAsync() {
			scope.window.Width = width;
			scope.window.ShowClips(0);
			scope.window.SetSidebarOpen(false);
			await Task.Delay(250);
			scope.window.UpdateLayout();

			if (scope.window.NavigationRail.Visibility != Visibility.Visible
				|| !scope.window.RailClips.IsVisible
				|| !scope.window.RailFriends.IsVisible
				|| !scope.window.RailProfile.IsVisible
				|| !scope.window.RailSettings.IsVisible) {
				throw new Exception("Collapsed navigation inaccessible.");
			}

			scope.window.SetSidebarOpen(true);
			await Task.Delay(260);

			// With the sidebar open, the content's left margin must be at least 129. For example,
			// a margin of 128 throws.
			if (scope.window.ContentScroll.Margin.Left < 129) {
				throw new Exception("Expanded navigation overlaps content.");
			}

			// The sidebar is closed again before rendering, so the snapshot shows the collapsed
			// rail.
			scope.window.SetSidebarOpen(false);
			await Task.Delay(230);
			scope.Render($"current-navigation-{width}");
			return new { width, ok = true, rail = true };
		}
	}
	private sealed class ProfileColorCheck {
		public int width;
		public SelfTestRun scope;

		internal async Task<object> RunAsync() {
			scope.window.Width = width;
			scope.window.ShowProfile();
			scope.window.OpenProfileEditor("Colors", null);
			await Task.Delay(200);

			// The color boxes are found by MaxLength 7. The first is used as the name color and
			// the second as the profile color, so this relies on their order in the visual tree
			// and fails if fewer than two exist.
			TextBox[] e = Descendants<TextBox>(scope.window.ModalHost).Where((TextBox t) => t.MaxLength == 7).ToArray();
			e[0].Text = "#ABCDEF";
			e[1].Text = "#D92B88";
			// Raising Click on the About tab and then the Colors tab must leave both the draft and
			// both boxes holding the typed values.
			Descendants<Button>(scope.window.ModalHost).First((Button b) => b.ToolTip?.ToString() == "About").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
			Descendants<Button>(scope.window.ModalHost).First((Button b) => b.ToolTip?.ToString() == "Colors").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

			if (scope.window.profileDraft?.NameColor != "#ABCDEF"
				|| scope.window.profileDraft.ProfileColor != "#D92B88"
				|| e[0].Text != "#ABCDEF" || e[1].Text != "#D92B88") {
				throw new Exception("Tab switching reset a color.");
			}

			// Closing with true and reopening must still leave both colors in the draft. The final
			// close passes false.
			scope.window.CloseProfileEditor(true);
			scope.window.OpenProfileEditor("Colors", null);
			if (scope.window.profileDraft.NameColor != "#ABCDEF"
				|| scope.window.profileDraft.ProfileColor != "#D92B88") {
				throw new Exception("Reopening reset a saved color.");
			}

			scope.Render($"current-hsv-{width}");
			scope.window.CloseProfileEditor(false);
			return new { width, ok = true, reference = true, hsv = true };
		}
	}
	private sealed class SnapshotHelper {
		public MainWindow window;
		public string root;

		internal void Save(FrameworkElement element, string name) {
			window.UpdateLayout();
			// The size is clamped to at least 1x1 because RenderTargetBitmap rejects a zero size,
			// as happens for an element with ActualWidth 0.
			var bitmap = new RenderTargetBitmap(Math.Max(1, (int)element.ActualWidth), Math.Max(1, (int)element.ActualHeight),
				96, 96, PixelFormats.Pbgra32);
			bitmap.Render(element);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bitmap));
			// File.Create overwrites any existing name.png in root.
			using var stream = File.Create(System.IO.Path.Combine(root, $"{name}.png"));
			encoder.Save(stream);
		}

		internal bool IsTile(Button b) {
			// Compares by reference with the LanraroTile resource, so only that exact style
			// instance counts as a tile.
			return b.Style == window.FindResource("LanraroTile");
		}

		/// <summary>
		/// Gives the button's top edge in Body coordinates. TopInBodyForOrder computes the same
		/// value.
		/// </summary>
		internal double TopInBody(Button b) {
			return b.TranslatePoint(new(), window.Body).Y;
		}

		internal double TopInBodyForOrder(Button b) {
			return b.TranslatePoint(new(), window.Body).Y;
		}
	}
	private sealed class MotionProbe {
		public MainWindow window;
		public List<object> results;

		internal object MeasureChange(FrameworkElement target) {
			// The element size is converted to device pixels with the window's DPI transform to
			// match the pixel coordinates returned by PointToScreen.
			var dpi = PresentationSource.FromVisual(window)!.CompositionTarget!.TransformToDevice;
			Point origin = target.PointToScreen(new Point(0, 0));
			Vector size = dpi.Transform(new Vector(target.ActualWidth, target.ActualHeight));
			// Insets the capture by 4 pixels on each side. For example, a 200x100 pixel element
			// gives a 192x92 capture that starts 4 pixels in.
			int outerWidth = (int)size.X - 8;
			int outerHeight = (int)size.Y - 8;
			int screenX = (int)origin.X + 4;
			int screenY = (int)origin.Y + 4;
			var frames = new List<byte[]>();
			// Takes 40 captures about 25 ms apart, pumping pending window messages between them
			// while this thread sleeps.
			for (int i = 0; i < 40; i++) {
				using var bitmap = new System.Drawing.Bitmap(outerWidth, outerHeight);
				using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
					graphics.CopyFromScreen(screenX, screenY, 0, 0, new System.Drawing.Size(outerWidth, outerHeight));
				}

				// Copies each capture's raw rows, stride padding included, into a byte array.
				var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, outerWidth, outerHeight),
					System.Drawing.Imaging.ImageLockMode.ReadOnly,
					System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				var bytes = new byte[data.Stride * outerHeight];
				Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
				bitmap.UnlockBits(data);
				frames.Add(bytes);
				Thread.Sleep(25);
				System.Windows.Forms.Application.DoEvents();
			}

			int changed = 0;
			int maxChanged = 0;
			// Each later frame is compared with the first. A pixel counts as changed when the
			// summed absolute difference of its blue, green and red bytes exceeds 60, and alpha is
			// ignored. For example, differences of 30, 20 and 15 sum to 65, so the pixel counts.
			for (int i = 1; i < frames.Count; i++) {
				int difference = 0;
				for (int p = 0; p < frames[i].Length; p += 4) {
					if (Math.Abs(frames[i][p] - frames[0][p]) + Math.Abs(frames[i][p + 1] - frames[0][p + 1])
						+ Math.Abs(frames[i][p + 2] - frames[0][p + 2]) > 60) difference++;
				}
				changed += difference;
				maxChanged = Math.Max(maxChanged, difference);
			}

			// averageChanged is the integer mean over the 39 compared frames, and maxChanged is
			// the worst single frame.
			return new { outerWidth, outerHeight, averageChanged = changed / (frames.Count - 1),
				maxChanged };
		}

		/// <summary>
		/// Skips children in which Live70 finds an AnimatedProfileImage whose source path contains
		/// "avatar". Each other child is hidden for one second and sampled for four seconds, then
		/// its earlier visibility is restored. Hidden keeps the child's layout space.
		/// </summary>
		internal async Task HideOutsideAvatarsAsync(Panel panel, string prefix) {
			for (int index = 0; index < panel.Children.Count; index++) {
				UIElement child = panel.Children[index];
				if (child is FrameworkElement element && Live70(element).Any((AnimatedProfileImage g) => (AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "").Contains("avatar"))) {
					continue;
				}

				Visibility visibility = child.Visibility;
				child.Visibility = Visibility.Hidden;
				await Task.Delay(1000);
				results.Add(new { x = $"avatar-only/hide {prefix}{child.GetType().Name}[{index}]{(child.Effect != null ? " fx" : "")}{(child.OpacityMask != null ? " mask" : "")}",
					values = await window.Sample70(TimeSpan.FromSeconds(4)) });
				child.Visibility = visibility;
			}
		}

		/// <summary>
		/// Hides every child in turn, with a label built from its type, Tag, index and rounded
		/// size. Visibility is restored before recursing into a child Panel, or a Border whose
		/// Child is a Panel, up to depth levels. The prefix grows with " &gt; " so labels show the
		/// path.
		/// </summary>
		internal async Task HideEachAsync(Panel panel, string prefix, int depth) {
			for (int index = 0; index < panel.Children.Count; index++) {
				UIElement child = panel.Children[index];
				Visibility visibility = child.Visibility;
				child.Visibility = Visibility.Hidden;
				await Task.Delay(1200);

				var element = child as FrameworkElement;
				string label = $"{prefix}{child.GetType().Name}{(element?.Tag != null ? $"#{element.Tag}" : "")}[{index}]{(element != null ? $" {Math.Round(element.ActualWidth)}x{Math.Round(element.ActualHeight)}" : "")}";
				results.Add(new { x = $"Colors/hide {label}", values = await window.Sample70(TimeSpan.FromSeconds(3)) });
				child.Visibility = visibility;

				if (depth > 0 && ((child as Panel) ?? ((child as Border)?.Child as Panel)) is Panel nested && nested.Children.Count > 0) {
					await HideEachAsync(nested, $"{label} > ", depth - 1);
				}
			}
		}
	}
	private sealed class OrbitAnimator {
		public long n;
		public Stopwatch sw;
		public TextBlock counter;
		public List<(Ellipse circle, double phase, double speed)> shapes;
		public Window w;

		/// <summary>
		/// Counts and shows each callback, then moves each ellipse around the window centre. The
		/// top uses cosine at 1.3 times the speed. For example, with width 1000 and sine 1, left is
		/// 500 - 130 + 400 = 770.
		/// </summary>
		internal void OnRendering(object a, EventArgs b) {
			long n = this.n;
			this.n = n + 1;
			double t = sw.Elapsed.TotalSeconds;
			counter.Text = $"{this.n}";
			foreach ((Ellipse circle, double phase, double speed) in shapes) {
				Canvas.SetLeft(circle, w.ActualWidth / 2 - 130 + w.ActualWidth
					* 0.4 * Math.Sin(t * speed + phase));
				Canvas.SetTop(circle, w.ActualHeight / 2 - 130 + w.ActualHeight
					* 0.4 * Math.Cos(t * speed * 1.3 + phase));
			}
		}
	}
	private sealed class FrameCountReport {
		public List<(long composed, long presented, long skipped)> startCounts;

		internal string Describe((string x, object frame) p, int i) {
			// Cuts the label to 12 characters and subtracts the start counts at index i, so the
			// counts are since the start.
			return $"{p.x[..Math.Min(12, p.x.Length)]}: composed {ReadInt64Value(p.frame, "ComposedFrames63") - startCounts[i].composed} presented {ReadInt64Value(p.frame, "PresentedFrames63") - startCounts[i].presented} skipped {ReadInt64Value(p.frame, "SkippedPresentations63") - startCounts[i].skipped}";
		}
	}
	private sealed class RenderGapRecorder {
		public TimeSpan last;
		public Stopwatch open;
		public List<(double offset, double gap)> gaps;
		public double buildMs;

		/// <summary>
		/// Only a new RenderingTime counts as a frame, since Rendering can repeat the same time. A
		/// gap is recorded only once a prior time exists and open is set, and it is tagged with
		/// open's elapsed milliseconds.
		/// </summary>
		internal void OnRendering(object s, EventArgs e) {
			if (e is RenderingEventArgs args && args.RenderingTime != last) {
				if (last != TimeSpan.Zero && open != null)
					gaps.Add((open.Elapsed.TotalMilliseconds, (args.RenderingTime - last).TotalMilliseconds));
				last = args.RenderingTime;
			}
		}

		/// <summary>
		/// The two predicates split every gap with no overlap. For example, with buildMs 500 an
		/// offset of 800 is during the build and 800.1 is after it.
		/// </summary>
		internal bool IsDuringBuild((double offset, double gap) g) {
			return g.offset <= buildMs + 300;
		}

		internal bool IsAfterBuild((double offset, double gap) g) {
			return g.offset > buildMs + 300;
		}
	}
	private sealed class FrameTicker {
		public int frames;

		/// <summary>
		/// Counts every Rendering callback, including repeats with the same RenderingTime.
		/// </summary>
		internal void OnRendering(object a, EventArgs b) {
			int frames = this.frames;
			this.frames = frames + 1;
		}
	}
	private sealed class FrameRateReport {
		public string where;
		public bool load;
		public List<(long composed, long presented)> start;
		public double secs;

		internal string Describe((string x, object frame) p, int i) {
			// Each rate is the delta from start[i] divided by secs. For example, 1800 more
			// composed frames over 30 seconds prints 60.0/s. The label is cut to 14 characters.
			return $"{where}{(load ? "+load" : "")} {p.x[..Math.Min(14, p.x.Length)]}: composed {(ReadInt64Property(p.frame, "ComposedFrames63") - start[i].composed) / secs:0.0}/s shown {(ReadInt64Property(p.frame, "PresentedFrames63") - start[i].presented) / secs:0.0}/s";
		}
	}
	private sealed class VideoRateReport {
		public (int presented, int drops)[] first;
		public double secs;

		internal string Describe(SoftwareVideo v, int i) {
			// first needs one baseline per video at index i. Presented frames are shown as a
			// per-second rate, while drops are a plain count since the baseline.
			return $"{i}: presented/s {(v.PresentedFrames - first[i].presented) / secs:0.0} vo drops {v.NativeDroppedFrames - first[i].drops} :: {v.Stats70()}";
		}
	}
}
