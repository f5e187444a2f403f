/*
 * Draws a playback progress bar as 24 slanted segments, tinting those before Position as played
 * and the rest as unplayed, with a small marker at the position. Setting Accent recomputes four
 * brushes from one color, and the segment geometries are cached until the render size changes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Lanraro;
// Playback progress drawn as 24 slanted segments with a position marker.
public sealed class MusicRail53 : FrameworkElement
{
	private double position;
	public double Position
	{
		get => position;
		set
		{
			// Clamped to 0..1, and changes under 1e-6 skip the redraw.
			value = Math.Clamp(value, 0, 1);
			if (Math.Abs(position - value) < 1e-6) return;
			position = value;
			InvalidateVisual();
		}
	}
	private string accent = "";
	public string Accent
	{
		get => accent;
		set
		{
			string next = SoundtrackColors62.Normalize(value);
			if (next == accent) return;
			accent = next;
			SetColors();
			InvalidateVisual();
		}
	}
	private Geometry[] segments = Array.Empty<Geometry>();
	private Size segmentSize;
	private SolidColorBrush played = Frozen(Color.FromRgb(0xC9, 0x86, 0xB4));
	private SolidColorBrush highlight = Frozen(Color.FromRgb(0xE5, 0xC4, 0x83));
	private SolidColorBrush unplayed = Frozen(Color.FromRgb(0x43, 0x2C, 0x4E));
	private SolidColorBrush marker = Frozen(Color.FromRgb(0xF5, 0xDA, 0xA7));
	internal Color PlayedColor62 => played.Color;
	internal Color UnplayedColor62 => unplayed.Color;
	internal Color MarkerColor62 => marker.Color;
	private static SolidColorBrush Frozen(Color color)
	{
		SolidColorBrush brush = new(color); brush.Freeze(); return brush;
	}
	/// <summary>
	/// Moves each channel of color linearly toward the target. Example: R 128 toward white at 0.28
	/// gives 128 + 127 * 0.28 = 163.56, rounded to 164.
	/// </summary>
	private static Color Mix(Color color, Color toward, double amount) => Color.FromRgb(
		(byte)Math.Round(color.R + (toward.R - color.R) * amount),
		(byte)Math.Round(color.G + (toward.G - color.G) * amount),
		(byte)Math.Round(color.B + (toward.B - color.B) * amount));
	private void SetColors()
	{
		// An empty accent restores the default palette.
		if (accent.Length == 0)
		{
			played = Frozen(Color.FromRgb(0xC9, 0x86, 0xB4));
			highlight = Frozen(Color.FromRgb(0xE5, 0xC4, 0x83));
			unplayed = Frozen(Color.FromRgb(0x43, 0x2C, 0x4E));
			marker = Frozen(Color.FromRgb(0xF5, 0xDA, 0xA7));
			return;
		}
		// The derived brushes are lightened toward white or darkened toward a dark tone from this
		// base.
		Color base62 = (Color)ColorConverter.ConvertFromString(accent);
		played = Frozen(base62);
		highlight = Frozen(Mix(base62, Colors.White, 0.28));
		unplayed = Frozen(Mix(base62, Color.FromRgb(0x13, 0x0D, 0x18), 0.72));
		marker = Frozen(Mix(base62, Colors.White, 0.45));
	}
	private void PrepareSegments(Size size)
	{
		// Geometry is rebuilt only when the render size changes.
		if (segments.Length == 24 && segmentSize == size) return;
		segmentSize = size;
		segments = new Geometry[24];
		double step = size.Width / 24d;
		for (int i = 0; i < 24; i++)
		{
			double left = i * step;
			StreamGeometry geometry = new();
			using (StreamGeometryContext context = geometry.Open())
			{
				// Each segment is a parallelogram slanted by 2 pixels. Example: width 240 gives a
				// step of 10, so segment 0 spans x 2 to 10 at y 4 and x 0 to 8 at the bottom.
				context.BeginFigure(new Point(left + 2, 4), true, true);
				context.LineTo(new Point(left + step, 4), true, false);
				context.LineTo(new Point(left + step - 2, size.Height - 2), true, false);
				context.LineTo(new Point(left, size.Height - 2), true, false);
			}
			geometry.Freeze();
			segments[i] = geometry;
		}
	}
	protected override void OnRender(DrawingContext dc)
	{
		double width = ActualWidth;
		if (width <= 0 || ActualHeight <= 0) return;
		PrepareSegments(RenderSize);
		for (int i = 0; i < 24; i++)
			dc.DrawGeometry(i / 24d < Position
				? (i % 5 == 0 ? highlight : played)
				: unplayed, null, segments[i]);
		// The marker stays 3 pixels inside each edge; Math.Max keeps the bounds ordered when the
		// width is under 6.
		double x = Math.Clamp(Position * width, 3, Math.Max(3, width - 3));
		dc.DrawEllipse(marker, null, new Point(x, 2), 2, 2);
	}
}
