/*
 * Hosts a native child window inside WPF and keeps its window region equal to the part left
 * visible by clipping ancestors, minus overlays stacked above it in enclosing Grids. Loaded and
 * Unloaded start and stop change subscriptions on this element, its ancestors, later Grid
 * siblings, scroll viewers and the owner window. Every notification funnels into QueueRegion62,
 * which merges requests into one dispatcher callback that may rebuild the subscriptions and then
 * runs UpdateRegion. The region stays empty until Present is called, and the native window is only
 * destroyed by Release.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Lanraro;
// Native child window that hosts the video renderer. Its window region is
// clipped to the visible host area and excludes overlays drawn above it.

internal sealed class MpvSurface : HwndHost
{
	/// <summary>
	/// Raised with the pointer position converted to screen pixels, only while at least one handler
	/// is attached.
	/// </summary>
	internal event Action<Point>? MouseMoved62;
	internal event Action? LeftClicked53;

	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "RegisterClass", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern ushort RegisterClass(ref WindowClass cls);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DefWindowProc", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern nint DefWindowProc(nint h, uint m, nint w, nint l);
	[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern nint GetModuleHandle(string name);
	[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "GetStockObject")]
	private static extern nint GetStockObject(int index);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern nint CreateWindowEx(int ex, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetParent")]
	private static extern nint SetParent(nint child, nint parent);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowWindow")]
	private static extern bool ShowWindow(nint h, int command);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DestroyWindow")]
	private static extern bool DestroyWindow(nint h);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
	private static extern bool GetWindowRect(nint h, out NativeRect rect);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
	private static extern int SetWindowRgn(nint h, nint region, bool redraw);
	[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateRectRgn")]
	private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
	[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CombineRgn")]
	private static extern int CombineRgn(nint target, nint first, nint second, int mode);
	[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
	private static extern bool DeleteObject(nint h);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRgn")]
	private static extern int GetWindowRgn(nint h, nint region);
	[System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "PtInRegion")]
	private static extern bool PtInRegion(nint region, int x, int y);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "LoadCursorW")]
	private static extern nint LoadCursor57(nint instance, nint name);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetCursor")]
	private static extern nint SetCursor57(nint cursor);
	[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ClientToScreen")]
	private static extern bool ClientToScreen(nint hwnd, ref NativePoint62 point);
	/// <summary>
	/// Kept in a static field so the delegate whose function pointer is registered with the window
	/// class stays reachable for the life of the process.
	/// </summary>
	private static readonly WindowProc proc = (h, m, w, l) => DefWindowProc(h, m, w, l);
	/// <summary>
	/// Shared by all instances, so the window class is registered once per process.
	/// </summary>
	private static bool registered;
	/// <summary>
	/// Receives the native handle once, right after the window is first created.
	/// </summary>
	private readonly Action<nint> initialize;
	/// <summary>
	/// Invoked after each successfully applied region.
	/// </summary>
	private readonly Action? redraw;
	/// <summary>
	/// Last computed visible area in coordinates local to the native window, or Rect.Empty when the
	/// surface is hidden or not yet presented.
	/// </summary>
	internal Rect VisibleRegion { get; private set; }
	/// <summary>
	/// Counts successful SetWindowRgn calls.
	/// </summary>
	internal int RegionChanges { get; private set; }
	/// <summary>
	/// Counts UpdateRegion runs that got past the handle and window-rectangle checks, whether or
	/// not the region changed.
	/// </summary>
	internal int RegionEvaluations62 { get; private set; }
	// Hit-test in real screen pixels against the native window region.
	internal bool ContainsScreenPoint(Point point)
	{
		// The point is made window-relative by subtracting the window rectangle's origin, because
		// window regions are expressed relative to the window.
		if (!GetWindowRect(window, out NativeRect native))
			return false;
		// A placeholder region that GetWindowRgn overwrites; it is deleted in every path by the
		// finally block.
		nint region = CreateRectRgn(0, 0, 0, 0);
		try { return GetWindowRgn(window, region) > 0 && PtInRegion(region, (int)(point.X - native.Left), (int)(point.Y - native.Top)); }
		finally { DeleteObject(region); }
	}
	private nint window;
	private bool released;
	/// <summary>
	/// Key of the last applied region; reset to empty whenever the window is rebuilt or destroyed
	/// so the next update always reapplies.
	/// </summary>
	private string lastRegion = "";
	private bool hooked;
	private bool presented;
	/// <summary>
	/// One unsubscribe action per subscription made by WatchRegionChanges62, run and cleared by
	/// ClearRegionSubscriptions62.
	/// </summary>
	private readonly List<Action> regionSubscriptions62 = new();
	/// <summary>
	/// True while a dispatcher callback is pending, so further requests only merge into it.
	/// </summary>
	private bool regionQueued62;
	/// <summary>
	/// Sticky request to rebuild subscriptions; any caller asking for a rebuild keeps it set until
	/// the pending callback runs.
	/// </summary>
	private bool rebuildSubscriptions62;
	internal MpvSurface(Action<nint> initialize, Action? redraw = null)
	{
		this.initialize = initialize;
		this.redraw = redraw;
		Loaded += (_, _) => Start();
		Unloaded += (_, _) => Stop();
	}
	private void Start()
	{
		// Once released, the surface never hooks again; the hooked flag makes repeated Loaded
		// events harmless.
		if (hooked || released) return;
		hooked = true;
		LayoutUpdated += LayoutChanged62;
		IsVisibleChanged += VisibleChanged62;
		// A full rebuild is needed because no subscriptions exist yet.
		QueueRegion62(true);
	}
	private void Stop()
	{
		if (!hooked) return;
		hooked = false;
		LayoutUpdated -= LayoutChanged62;
		IsVisibleChanged -= VisibleChanged62;
		ClearRegionSubscriptions62();
	}
	/// <summary>
	/// Until this is called UpdateRegion forces an empty area, so the native window shows nothing.
	/// </summary>
	internal void Present()
	{
		presented = true;
		QueueRegion62();
	}
	internal void HideForCleanup()
	{
		Stop();
		if (window != nint.Zero) ShowWindow(window, 0);
	}
	private void LayoutChanged62(object? sender, EventArgs e) => QueueRegion62(true);
	private void VisibleChanged62(object sender, DependencyPropertyChangedEventArgs e) => QueueRegion62(true);
	/// <summary>
	/// A rebuild re-walks the visual tree; without one, only the region is recomputed.
	/// </summary>
	private void QueueRegion62(bool rebuild = false)
	{
		// Requests are dropped while unhooked, released or during dispatcher shutdown.
		if (released || !hooked || Dispatcher.HasShutdownStarted) return;
		rebuildSubscriptions62 |= rebuild;
		if (regionQueued62) return;
		regionQueued62 = true;
		// Render priority lets the many notifications raised in one layout pass collapse into a
		// single region update.
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
		{
			// Cleared first so notifications raised during the update can queue another pass.
			regionQueued62 = false;
			if (released || !hooked) return;
			if (rebuildSubscriptions62)
			{
				rebuildSubscriptions62 = false;
				WatchRegionChanges62();
			}
			UpdateRegion();
		}));
	}

	private void ClearRegionSubscriptions62()
	{
		foreach (Action unsubscribe in regionSubscriptions62) unsubscribe();
		regionSubscriptions62.Clear();
	}

	/// <summary>
	/// Drops the previous subscriptions, then subscribes to every change that can move, resize,
	/// hide or cover the surface.
	/// </summary>
	private void WatchRegionChanges62()
	{
		ClearRegionSubscriptions62();
		HashSet<FrameworkElement> watched = new();
		HashSet<Freezable> transforms = new();
		void Track(FrameworkElement element)
		{
			// The set stops an element reached twice from being subscribed twice.
			if (!watched.Add(element)) return;
			Action? changed = null;
			void Subscribe(DependencyProperty property, Action action)
			{
				// A null descriptor means the property cannot be watched on this element type, so
				// it is skipped.
				DependencyPropertyDescriptor? descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType());
				if (descriptor is null) return;
				EventHandler handler = (_, _) => action();
				descriptor.AddValueChanged(element, handler);
				regionSubscriptions62.Add(() => descriptor.RemoveValueChanged(element, handler));
			}
			void TrackTransform(Transform transform)
			{
				// A frozen transform cannot change and raises no Changed event; the set avoids
				// double subscription.
				if (transform.IsFrozen || !transforms.Add(transform)) return;
				EventHandler handler = (_, _) => QueueRegion62();
				transform.Changed += handler;
				regionSubscriptions62.Add(() => transform.Changed -= handler);
			}
			changed = () => QueueRegion62();
			foreach (DependencyProperty property in new[]
			{
				UIElement.VisibilityProperty,
				UIElement.OpacityProperty,
				UIElement.ClipToBoundsProperty,
				Panel.ZIndexProperty
			}) Subscribe(property, changed);
			Transform render = element.RenderTransform;
			Transform layout = element.LayoutTransform;
			TrackTransform(render);
			TrackTransform(layout);
			// When the RenderTransform property gets a new object, the old one is no longer
			// watched, so a rebuild is requested to track the replacement; a change inside the
			// same object needs only a region update.
			Subscribe(UIElement.RenderTransformProperty, () =>
			{
				bool rebuild = !ReferenceEquals(render, element.RenderTransform);
				render = element.RenderTransform;
				QueueRegion62(rebuild);
			});
			Subscribe(FrameworkElement.LayoutTransformProperty, () =>
			{
				bool rebuild = !ReferenceEquals(layout, element.LayoutTransform);
				layout = element.LayoutTransform;
				QueueRegion62(rebuild);
			});
			SizeChangedEventHandler resized = (_, _) => QueueRegion62();
			element.SizeChanged += resized;
			regionSubscriptions62.Add(() => element.SizeChanged -= resized);
		}
		// The surface's own size and transforms change its region too.
		Track(this);
		DependencyObject child = this;
		// Walks from the surface up to the root; child always holds the ancestor one level below
		// candidate.
		for (DependencyObject? candidate = VisualTreeHelper.GetParent(child); candidate is not null; candidate = VisualTreeHelper.GetParent(candidate))
		{
			if (candidate is FrameworkElement element) Track(element);
			if (candidate is ScrollViewer scroll)
			{
				ScrollChangedEventHandler moved = (_, _) => QueueRegion62();
				scroll.ScrollChanged += moved;
				regionSubscriptions62.Add(() => scroll.ScrollChanged -= moved);
			}
			if (candidate is Grid grid)
			{
				// Track only later overlays that can be drawn above this video surface.
				int self = Panel.GetZIndex((UIElement)child);
				// A sibling counts as above the surface when its ZIndex is higher, or equal with a
				// later child index. Example: surface at ZIndex 0, index 1; a sibling at ZIndex 0,
				// index 2 is tracked, one at index 0 is skipped, one at ZIndex 1, index 0 is
				// tracked.
				int selfIndex = grid.Children.IndexOf((UIElement)child);
				foreach (FrameworkElement later in grid.Children.OfType<FrameworkElement>())
				{
					if (ReferenceEquals(later, child)) continue;
					int laterZ = Panel.GetZIndex(later);
					if (laterZ < self || (laterZ == self && grid.Children.IndexOf(later) < selfIndex)) continue;
					Track(later);
					// Buttons inside such an overlay become holes in UpdateRegion, so their own
					// changes must be watched too.
					if (Equals(later.Tag, "TransparentNavigation"))
						foreach (Button hole in Buttons(later))
							Track(hole);
				}
			}
			child = candidate;
		}
		// Moving or minimizing the owner window also changes the visible region.
		Window? owner = Window.GetWindow(this);
		// A surface not yet attached to a Window skips these subscriptions.
		if (owner is not null)
		{
			EventHandler moved = (_, _) => QueueRegion62();
			owner.LocationChanged += moved;
			owner.StateChanged += moved;
			regionSubscriptions62.Add(() =>
			{
				owner.LocationChanged -= moved;
				owner.StateChanged -= moved;
			});
		}
	}

	/// <summary>
	/// Creates the native window on the first build; later builds reparent the kept window under
	/// the new host handle.
	/// </summary>
	protected override HandleRef BuildWindowCore(HandleRef parent)
	{
		using (EntryTrace.Measure("native/window-build"))
		{
			if (window == nint.Zero)
			{
				// Registration failure throws, which aborts building the host.
				if (!registered)
				{
					WindowClass cls = new()
					{
						Name = "Lanraro.BlackVideo",
						Proc = Marshal.GetFunctionPointerForDelegate<WindowProc>(proc),
						Instance = GetModuleHandle(null),
						Background = GetStockObject(4)
					};
					if (RegisterClass(ref cls) == 0) throw new InvalidOperationException("Cannot register video surface.");
					registered = true;
				}
				// The window starts at 16 by 16 in the parent's top-left corner; HwndHost resizes
				// it to the element's layout bounds.
				window = CreateWindowEx(0, "Lanraro.BlackVideo", "", 0x40000000 | 0x10000000 | 0x04000000 | 0x02000000, 0, 0, 16, 16, parent.Handle, nint.Zero, GetModuleHandle(null), nint.Zero);
				if (window == nint.Zero) throw new InvalidOperationException("Cannot create video surface.");
				// An empty region keeps the window invisible until UpdateRegion computes the real
				// area. Redraw is not requested because the window has just been created.
				SetWindowRgn(window, CreateRectRgn(0, 0, 0, 0), false);
				// Runs only for a newly created window, not on reattachment.
				initialize(window);
			}
			else
			{
				SetParent(window, parent.Handle);
				ShowWindow(window, 5);
			}
			// Forces the next UpdateRegion to reapply the region to the rebuilt host.
			lastRegion = "";
			return new HandleRef(this, window);
		}
	}

	protected override nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		// The low and high words of lParam are cast to short so negative client coordinates keep
		// their sign.
		if (msg == 0x0200 && MouseMoved62 is not null)
		{
			// The child window receives WM_MOUSEMOVE directly; publish the
			// screen position of the pointer.
			NativePoint62 point = new()
			{
				X = (short)(lParam.ToInt64() & 0xffff),
				Y = (short)((lParam.ToInt64() >> 16) & 0xffff)
			};
			if (ClientToScreen(hwnd, ref point)) MouseMoved62(new Point(point.X, point.Y));
		}
		// Sets the cursor itself and marks the message handled.
		if (msg == 0x20) { SetCursor57(LoadCursor57(nint.Zero, new nint(32512))); handled = true; return new nint(1); }
		// Marked handled so the click is reported only through LeftClicked53.
		if (msg == 0x0201) { handled = true; LeftClicked53?.Invoke(); return nint.Zero; }
		// Wheel input is passed to the player's scroll handling.
		if (msg == 0x020a && PlayerScroll.Scroll(this, (short)((wParam.ToInt64() >> 16) & 0xffff)))
		{
			handled = true;
			return nint.Zero;
		}
		// Messages not handled above, including wheel input PlayerScroll.Scroll did not take, go
		// to the default HwndHost processing.
		return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
	}

	protected override void OnWindowPositionChanged(Rect bounds)
	{
		base.OnWindowPositionChanged(bounds);
		QueueRegion62();
	}

	/// <summary>
	/// Returns the element's rectangle in screen pixels, or Rect.Empty when it is hidden or has no
	/// size.
	/// </summary>
	private static Rect ScreenBounds(FrameworkElement element)
	{
		if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0) return Rect.Empty;
		Point topLeft = element.PointToScreen(new Point(0, 0));
		Point bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
		return new Rect(topLeft, bottomRight);
	}
	/// <summary>
	/// Depth-first search that does not descend into a button once one is found.
	/// </summary>
	private static IEnumerable<Button> Buttons(DependencyObject element)
	{
		// Only visible buttons under a translucent-navigation overlay need holes.
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(element, i);
			if (child is Button button && button.IsVisible) { yield return button; continue; }
			foreach (Button nested in Buttons(child)) yield return nested;
		}
	}
	/// <summary>
	/// Builds the region in screen pixels, then shifts it to window-local coordinates.
	/// </summary>
	internal void UpdateRegion()
	{
		// Left and top are rounded up and right and bottom down, so the region never covers a
		// partial pixel. Example: 10.4 to 110.7 becomes 11 to 110.
		static string Key(Rect region) => region.IsEmpty ? "empty" : $"{(int)Math.Ceiling(region.Left)},{(int)Math.Ceiling(region.Top)},{(int)Math.Floor(region.Right)},{(int)Math.Floor(region.Bottom)}";
		static nint Region(Rect region) => region.IsEmpty ? CreateRectRgn(0, 0, 0, 0) : CreateRectRgn((int)Math.Ceiling(region.Left), (int)Math.Ceiling(region.Top), (int)Math.Floor(region.Right), (int)Math.Floor(region.Bottom));
		using (EntryTrace.Measure("native/region"))
		{
		// Exits quietly when there is no window, the surface is released, or the window rectangle
		// cannot be read.
		if (window == nint.Zero || released || !GetWindowRect(window, out NativeRect native)) return;
		RegionEvaluations62++;
		try
		{
			// Starts from the native window's full screen rectangle; negative sizes are clamped to
			// zero.
			Rect area = new(native.Left, native.Top,
				Math.Max(0, native.Right - native.Left), Math.Max(0, native.Bottom - native.Top));
			List<Rect> holes = new();
			void AddHole(Rect hole)
			{
				// Each hole is cut to the area as it stands when added and dropped if nothing with
				// positive size remains.
				hole.Intersect(area);
				if (!hole.IsEmpty && hole.Width > 0 && hole.Height > 0) holes.Add(hole);
			}
			DependencyObject child = this;
			for (DependencyObject parent = VisualTreeHelper.GetParent(child); parent is not null; parent = VisualTreeHelper.GetParent(parent))
			{
				// Only clipping ancestors, scroll content presenters and the window itself narrow
				// the visible area; other ancestors can be overdrawn.
				if (parent is FrameworkElement clip && (clip.ClipToBounds || parent is ScrollContentPresenter || parent is Window))
					area.Intersect(ScreenBounds(clip));
				if (parent is Grid grid)
				{
					// Carve out later siblings that are drawn above the video surface.
					int self = Panel.GetZIndex((UIElement)child);
					int selfIndex = grid.Children.IndexOf((UIElement)child);
					foreach (FrameworkElement later in grid.Children.OfType<FrameworkElement>())
					{
						// Uses the same above-the-surface rule as WatchRegionChanges62, but also
						// skips hidden or fully transparent siblings since they cover nothing.
						if (ReferenceEquals(later, child) || !later.IsVisible || later.Opacity <= 0) continue;
						int laterZ = Panel.GetZIndex(later);
						if (laterZ < self || (laterZ == self && grid.Children.IndexOf(later) < selfIndex)) continue;
						if (Equals(later.Tag, "TransparentNavigation"))
						{
							// The translucent stretch itself belongs to the video; do not
							// carve it out. Punch out only the drawn buttons and a native
							// border so those pixel-aligned controls receive focus/clicks.
							foreach (Button target in Buttons(later)) AddHole(ScreenBounds(target));
							Rect bounds = ScreenBounds(later);
							if (!bounds.IsEmpty)
							{
								// Cut a 3px border along each edge of the overlay.
								double edge = 3;
								// Example: overlay bounds 0,0,200,40 yield strips 200x3 at y 0 and
								// 37 and 3x40 at x 0 and 197.
								AddHole(new Rect(bounds.Left, bounds.Top, bounds.Width, edge));
								AddHole(new Rect(bounds.Left, bounds.Bottom - edge, bounds.Width, edge));
								AddHole(new Rect(bounds.Left, bounds.Top, edge, bounds.Height));
								AddHole(new Rect(bounds.Right - edge, bounds.Top, edge, bounds.Height));
							}
						}
						else AddHole(ScreenBounds(later));
					}
				}
				child = parent;
			}
			// Clipping holes are still computed, but the area is cleared so the window shows
			// nothing.
			if (!IsVisible || !presented) area = Rect.Empty;

			// Convert screen pixels to coordinates local to the native window.
			Rect OwnerLocal(Rect region) => region.IsEmpty ? Rect.Empty : new Rect(region.X - native.Left, region.Y - native.Top, region.Width, region.Height);
			area = OwnerLocal(area);
			holes = holes.Select(OwnerLocal).ToList();
			VisibleRegion = area;
			// The key includes every hole, so a change in any of them triggers a new region.
			string next = Key(area) + "|" + string.Join(";", holes.Select(Key));
			if (next == lastRegion) return;
			nint region = Region(area);
			foreach (Rect hole in holes)
			{
				nint cut = Region(hole);
				// Each hole region is removed from the accumulated area and deleted once combined.
				CombineRgn(region, region, cut, 4);
				DeleteObject(cut);
			}
			// After a successful SetWindowRgn the system owns the region handle, so it is deleted
			// only when the call fails.
			if (SetWindowRgn(window, region, false) == 0) DeleteObject(region);
			else
			{
				lastRegion = next;
				RegionChanges++;
				redraw?.Invoke();
			}
		}
		catch (InvalidOperationException) { }
		}
	}
	/// <summary>
	/// Unless Release has run, the native window is hidden and reparented rather than destroyed, so
	/// the next BuildWindowCore can reattach it.
	/// </summary>
	protected override void DestroyWindowCore(HandleRef h)
	{
		Stop();
		lastRegion = "";
		if (released) { DestroyWindow(h.Handle); window = nint.Zero; return; }
		ShowWindow(h.Handle, 0);
		SetParent(h.Handle, new nint(-3));
	}
	/// <summary>
	/// Sets released before Dispose so DestroyWindowCore destroys the window instead of keeping it;
	/// the check afterwards covers a window DestroyWindowCore did not reach.
	/// </summary>
	internal void Release()
	{
		if (released) return;
		Stop();
		released = true;
		Dispose();
		if (window != nint.Zero) { DestroyWindow(window); window = nint.Zero; }
	}
	/// <summary>
	/// Field order and types match the native structure RegisterClass reads, so members must not be
	/// reordered.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private struct WindowClass
	{
		public uint Style;
		public nint Proc;
		public int ClassExtra;
		public int WindowExtra;
		public nint Instance;
		public nint Icon;
		public nint Cursor;
		public nint Background;
		public string? Menu;
		public string Name;
	}
	private delegate nint WindowProc(nint h, uint message, nint w, nint l);
	private struct NativeRect { public int Left, Top, Right, Bottom; }
	private struct NativePoint62 { public int X, Y; }
}
