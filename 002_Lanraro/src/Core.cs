/*
 * Draws decorative frames around avatars and nameplates, animates a ring of orbiting particles,
 * and runs a scripted playback check. AvatarFrame chooses between the eleven built-in vector
 * styles of ReferenceFrames and the styles of ReferenceBorders46 by offsetting its style index.
 * ReferenceFrames scales a fixed design space to the target size, draws a base ring or rounded
 * rectangle, then stamps a motif at even steps around the outline. ReferenceFrames53 loads
 * numbered PNG frames, makes the light background touching their edges transparent, crops to what
 * is left and caches the result. RedOrbit moves prebuilt particle visuals on rendering ticks only
 * while its window is active and visible, and Revision22Probe plays a clip, runs repeated checks,
 * writes JSON results and then shuts the app down.
 */
using System.Windows.Shapes;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using System.Windows.Media.Effects;
using System.Collections.Concurrent;
using XamlAnimatedGif;
using System.Windows.Documents;
using NAudio.CoreAudioApi;
using Microsoft.Win32;
using ColorConverter = System.Windows.Media.ColorConverter;
using Path = System.IO.Path;
using Brushes = System.Windows.Media.Brushes;
#nullable enable
namespace Lanraro
{
	public sealed class AvatarFrame: FrameworkElement
	{
		/// <summary>
		/// Indexed by FrameStyle: entries 0 to 10 are the ReferenceFrames styles, where "None" at 0
		/// draws nothing, and ReferenceBorders46.Names follow from index 11.
		/// </summary>
		public static readonly string[] Names;
		public int FrameStyle { get; set; }
		public AvatarFrame(int style) { FrameStyle = style; IsHitTestVisible = false; }
		protected override void OnRender(DrawingContext dc)
		{
			// Styles from 11 up are shifted down to zero-based border indices, so style 13 draws
			// border 2. The avatar is always drawn as a circle.
			if (FrameStyle >= 11) ReferenceBorders46.Draw(dc, ActualWidth, ActualHeight, FrameStyle - 11, true);
			else ReferenceFrames.Draw(dc, ActualWidth, ActualHeight, FrameStyle, true);
		}
		static AvatarFrame()
		{
			List<string> names = new() { "None", "Obsidian sigil", "Silver fangs", "Prism orbit", "Gothic lace", "Starfall", "Crimson thorns", "Midnight mist", "Retro player", "Rose constellation", "Clockwork" };
			names.AddRange(ReferenceBorders46.Names);
			Names = names.ToArray();
		}
	}
	public static class ReferenceFrames
	{
		/// <summary>
		/// Returns a new, unfrozen brush on each call.
		/// </summary>
		static Brush B(string value) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
		/// <summary>
		/// Builds a closed, filled polygon that starts at the first point and joins the rest with
		/// straight segments. At least one point is required. The geometry is frozen so it can be
		/// reused cheaply.
		/// </summary>
		static Geometry Polygon(params Point[] p)
		{
			StreamGeometry g = new(); using (StreamGeometryContext c = g.Open()) { c.BeginFigure(p[0], true, true); c.PolyLineTo(p.Skip(1).ToArray(), true, false); } g.Freeze(); return g;
		}
		/// <summary>
		/// Vertices alternate between the full radius and 26% of it, starting straight up at -π/2.
		/// With count 4 there are 8 vertices 45° apart, so the tips point up, right, down and left.
		/// </summary>
		static void Star(DrawingContext dc, Point center, double radius, Brush fill, Pen pen, int count = 4)
		{
			Point[] p = new Point[count * 2];
			for (int i = 0; i < p.Length; i++)
			{
				double a = i * Math.PI / count - Math.PI / 2, r = i % 2 == 0 ? radius : radius * .26;
				p[i] = new Point(center.X + Math.Cos(a) * r, center.Y + Math.Sin(a) * r);
			}
			dc.DrawGeometry(fill, pen, Polygon(p));
		}
		/// <summary>
		/// On a circle, the radius matches the ring radius used in Draw. On a rectangle, the
		/// ellipse point is scaled by 1/max(|cos|,|sin|) so it lands on the rectangle inset 13
		/// units. At angle 0 the scale is 1, giving the right edge midpoint. At π/4 the scale is
		/// about 1.414, giving the corner. Outward then pushes the point further along the same
		/// ray.
		/// </summary>
		static Point At(double w, double h, double angle, bool circle, double outward = 0)
		{
			if (circle) { double r = Math.Min(w, h) * .407 + outward; return new Point(w / 2 + Math.Cos(angle) * r, h / 2 + Math.Sin(angle) * r); }
			double x = (w / 2 - 13) * Math.Cos(angle), y = (h / 2 - 13) * Math.Sin(angle);
			double scale = 1 / Math.Max(Math.Abs(Math.Cos(angle)), Math.Abs(Math.Sin(angle)));
			return new Point(w / 2 + x * scale + Math.Cos(angle) * outward, h / 2 + y * scale + Math.Sin(angle) * outward);
		}
		public static void Draw(DrawingContext dc, double w, double h, int style, bool circle)
		{
			// Style 0 or less, or a target under 20 units, draws nothing and pushes no transform.
			if (style <= 0 || w < 20 || h < 20) return;
			// Circles use a 146-unit design width, so w = 73 gives scale 0.5 and w becomes 146.
			// Rectangles scale against 620 within 0.65 to 1.3, so w = 1000 is clamped to 1.3 and w
			// becomes about 769.
			double scale = circle ? w / 146 : Math.Clamp(w / 620, .65, 1.3);
			dc.PushTransform(new ScaleTransform(scale, scale));
			// All later coordinates are in unscaled design units. The pushed scale must be popped
			// on every exit, both in the style 8 branch and at the end.
			w /= scale; h /= scale;
			LinearGradientBrush silver = new((Color)ColorConverter.ConvertFromString("#F1EBF2"), (Color)ColorConverter.ConvertFromString("#5D536B"), 70);
			LinearGradientBrush rose = new((Color)ColorConverter.ConvertFromString("#E8B4CF"), (Color)ColorConverter.ConvertFromString("#874461"), 35);
			LinearGradientBrush prism = new((Color)ColorConverter.ConvertFromString("#A6D8F4"), (Color)ColorConverter.ConvertFromString("#494568"), 35);
			// Rose is used for styles 6 and 9, prism for 3 and 7, and silver for every other
			// style.
			Brush line = style is 6 or 9 ? rose : style is 3 or 7 ? prism : silver;
			Pen pen = new(line, 1.4); Brush padded = B("#110C18");
			Rect inset = new(12, 12, w - 24, h - 24); double radius = Math.Min(w, h) * .407;
			// A wide dark stroke lies under the thin coloured outline. The circle also gets a
			// hairline 3 units inside it.
			if (circle)
			{
				dc.DrawEllipse(null, new Pen(B("#221728"), 8), new Point(w / 2, h / 2), radius, radius);
				dc.DrawEllipse(null, pen, new Point(w / 2, h / 2), radius, radius);
				dc.DrawEllipse(null, new Pen(line, .7), new Point(w / 2, h / 2), radius - 3, radius - 3);
			}
			else { dc.DrawRoundedRectangle(null, new Pen(B("#241728"), 8), inset, 13, 13); dc.DrawRoundedRectangle(null, pen, inset, 13, 13); }
			// Style 8 draws its own trim and returns before the motif loop, so it pops the scale
			// itself.
			if (style == 8)
			{
				if (circle)
				{
					dc.DrawEllipse(null, new Pen(silver, 7), new Point(w / 2, h / 2), radius, radius);
					// Five studs sit 2 units outside the ring, starting at 0.18π radians and
					// spaced 0.16 radians apart.
					for (int i = 0; i < 5; i++)
					{
						Point p = At(w, h, Math.PI * .18 + i * .16, circle, 2);
						dc.DrawEllipse(B("#494350"), new Pen(silver, 1), p, 3, 3);
					}
				}
				else
				{
					LinearGradientBrush metal = new((Color)ColorConverter.ConvertFromString("#BAB8C0"), (Color)ColorConverter.ConvertFromString("#3F3949"), 90);
					dc.DrawRoundedRectangle(metal, new Pen(silver, 1), new Rect(7, 4, w - 14, 22), 6, 6);
					dc.DrawRoundedRectangle(metal, new Pen(silver, 1), new Rect(7, h - 28, w - 14, 22), 6, 6);
					// Three small rectangles are placed right-aligned in the top bar, 21 units
					// apart.
					for (int i = 0; i < 3; i++) dc.DrawRoundedRectangle(B("#292332"), new Pen(silver, 1), new Rect(w - 26 - i * 21, 9, 15, 12), 2, 2);
					dc.DrawEllipse(B("#201B28"), new Pen(silver, 1), new Point(28, h - 17), 7, 7);
					dc.DrawGeometry(silver, null, Polygon(new Point(26, h - 21), new Point(26, h - 13), new Point(32, h - 17)));
				}
				dc.Pop(); return;
			}
			// 28 stamps go around a circle and 44 around a rectangle, each 2π/count radians apart.
			int count = circle ? 28 : 44;
			for (int i = 0; i < count; i++)
			{
				// Adding 90° turns each stamp so its local up direction (negative y) points
				// outward along the ray. Each stamp's rotation is popped at the end of the
				// iteration.
				double angle = i * Math.PI * 2 / count; Point p = At(w, h, angle, circle); dc.PushTransform(new RotateTransform(angle * 180 / Math.PI + 90, p.X, p.Y));
				if (style == 1)
				{
					// Every third stamp is twice as long and gets an extra silver inner outline.
					double len = i % 3 == 0 ? 10 : 5;
					dc.DrawGeometry(padded, pen, Polygon(new Point(p.X, p.Y - 6), new Point(p.X + len, p.Y + 6), new Point(p.X, p.Y + 3), new Point(p.X - len, p.Y + 6)));
					if (i % 3 == 0) dc.DrawGeometry(null, new Pen(silver, .8), Polygon(new Point(p.X, p.Y - 8), new Point(p.X + 3, p.Y - 3), new Point(p.X, p.Y), new Point(p.X - 3, p.Y - 3)));
				}
				else if (style == 2)
				{
					// Only even stamps draw, leaving a gap between each pair.
					if (i % 2 == 0)
					{
						dc.DrawGeometry(line, new Pen(B("#8A818F"), .6), Polygon(new Point(p.X - 5, p.Y - 5), new Point(p.X + 5, p.Y - 5), new Point(p.X + 3, p.Y + 4), new Point(p.X, p.Y + 11), new Point(p.X - 2, p.Y + 4)));
						dc.DrawLine(new Pen(B("#675F70"), .5), new Point(p.X + 1, p.Y - 3), new Point(p.X + 1, p.Y + 5));
					}
				}
				else if (style == 3)
				{ dc.DrawRoundedRectangle(null, new Pen(line, .7), new Rect(p.X - 4, p.Y - 4, 8, 6), 1, 1); if (i % 7 == 0) Star(dc, new Point(p.X, p.Y - 7), 10, line, new Pen(line, .6), 4); }
				else if (style == 4)
				{
					// The vine is an open figure of two cubic Béziers, stroked but not filled.
					StreamGeometry vine = new();
					using (StreamGeometryContext c = vine.Open()) { c.BeginFigure(new Point(p.X - 8, p.Y + 2), false, false); c.BezierTo(new Point(p.X - 12, p.Y - 13), new Point(p.X + 15, p.Y - 17), new Point(p.X + 7, p.Y - 2), true, false); c.BezierTo(new Point(p.X - 2, p.Y + 6), new Point(p.X - 7, p.Y - 8), new Point(p.X + 1, p.Y - 6), true, false); }
					dc.DrawGeometry(null, new Pen(line, .9), vine);
					if (i % 7 == 0) { Star(dc, new Point(p.X, p.Y - 7), 11, padded, pen, 4); dc.DrawEllipse(line, null, new Point(p.X, p.Y - 7), 2, 2); }
				}
				else if (style == 5)
				{ if (i % 3 == 0) Star(dc, new Point(p.X, p.Y - 2), i % 6 == 0 ? 12 : 7, padded, pen, 5); else { dc.DrawEllipse(silver, null, new Point(p.X - 2, p.Y - 5), 1, 1); dc.DrawEllipse(silver, null, new Point(p.X + 3, p.Y + 3), .8, .8); } }
				else if (style == 6)
				{ dc.DrawGeometry(B("#5F253E"), new Pen(line, .8), Polygon(new Point(p.X - 7, p.Y), new Point(p.X + 2, p.Y - 10), new Point(p.X + 3, p.Y - 2), new Point(p.X + 9, p.Y + 5))); if (i % 5 == 0) Star(dc, new Point(p.X, p.Y - 7), 8, rose, pen, 4); }
				else if (style == 7)
				{ for (int j = 0; j < 3; j++) { double s = 4 + j * 3; dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(50 - j * 12), 0x99, 0x9B, 0xD0)), 2 + j), new Point(p.X + j * 2 - 2, p.Y - 2 + j), s, s * .35); } if (i % 7 == 0) Star(dc, new Point(p.X, p.Y), 7, prism, new Pen(prism, .5), 4); }
				else if (style == 9)
				{ if (i % 5 == 0) { Star(dc, new Point(p.X, p.Y), 11, rose, pen, 5); dc.DrawEllipse(B("#D8AD73"), null, new Point(p.X, p.Y), 2.4, 2.4); } else dc.DrawEllipse(rose, null, new Point(p.X, p.Y), 1.4, 1.4); }
				else if (style == 10)
				{
					dc.DrawLine(pen, new Point(p.X, p.Y - 3), new Point(p.X, p.Y + 4));
					// Every seventh stamp adds two rings and eight spokes, 45° apart, from radius
					// 6 to 9.
					if (i % 7 == 0) { dc.DrawEllipse(null, new Pen(line, .8), new Point(p.X, p.Y), 7, 7); dc.DrawEllipse(null, new Pen(line, .6), new Point(p.X, p.Y), 4, 4); for (int j = 0; j < 8; j++) { double a = j * Math.PI / 4; dc.DrawLine(new Pen(line, .8), new Point(p.X + Math.Cos(a) * 6, p.Y + Math.Sin(a) * 6), new Point(p.X + Math.Cos(a) * 9, p.Y + Math.Sin(a) * 9)); } }
				}
				dc.Pop();
			}
			// Corner stars are drawn only on rectangles in styles 1, 4 and 6. A small filled star
			// is laid over a larger padded one.
			if (style is 1 or 4 or 6 && !circle)
			{
				foreach (Point p in new[] { new Point(20, 20), new Point(w - 20, 20), new Point(20, h - 20), new Point(w - 20, h - 20) }) { Star(dc, p, 16, padded, pen, 4); Star(dc, p, 8, line, new Pen(line, .6), 4); }
			}
			dc.Pop();
		}
	}
	static class ReferenceFrames53
	{
		/// <summary>
		/// Only frames 1 to 9 exist. A missing file gives null and is not cached, so it is retried
		/// on each call. A built image is cached and returned from then on.
		/// </summary>
		internal static BitmapSource? Image(int frame)
		{
			if (frame < 1 || frame > 9) return null;
			if (cache.TryGetValue(frame, out BitmapSource? image)) return image;
			string path = Path.Combine(AppContext.BaseDirectory, "Assets", "NameplateFrames", $"{frame}.png");
			if (!File.Exists(path)) return null;
			// With OnLoad, the file is read completely during EndInit.
			BitmapImage raw = new(); raw.BeginInit(); raw.CacheOption = BitmapCacheOption.OnLoad; raw.UriSource = new(path); raw.EndInit();
			BitmapSource source = raw;
			// Frame 3 is rotated 90°, and frame 9 keeps at most its top 95 pixel rows.
			if (frame is 3) source = new TransformedBitmap(source, new RotateTransform(90));
			if (frame is 9) source = new CroppedBitmap(source, new Int32Rect(0, 0, source.PixelWidth, Math.Min(95, source.PixelHeight)));
			// Bgra32 makes each pixel four bytes in the order blue, green, red, alpha. The byte
			// math below relies on that layout.
			FormatConvertedBitmap bgra = new(source, PixelFormats.Bgra32, null, 0);
			int w = bgra.PixelWidth, h = bgra.PixelHeight; byte[] data = new byte[w * h * 4]; bgra.CopyPixels(data, w * 4, 0);
			bool[] visited = new bool[w * h]; Queue<int> queue = new();
			// A pixel counts as background when its blue, green and red channels all exceed 165.
			bool Paper(int x) => data[x * 4] > 165 && data[x * 4 + 1] > 165 && data[x * 4 + 2] > 165;
			void Add(int x) { if (!visited[x] && Paper(x)) { visited[x] = true; queue.Enqueue(x); } }
			// The fill is seeded only from light pixels on the four borders. Light areas enclosed
			// by the artwork therefore stay opaque.
			for (int x = 0; x < w; x++) { Add(x); Add((h - 1) * w + x); }
			for (int y = 0; y < h; y++) { Add(y * w); Add(y * w + w - 1); }
			while (queue.Count > 0)
			{
				// This is a breadth-first fill over four neighbours that clears alpha. Pixels are
				// marked visited when queued, so none is queued twice.
				int x = queue.Dequeue(); data[x * 4 + 3] = 0; int col = x % w, row = x / w;
				if (col > 0) Add(x - 1); if (col < w - 1) Add(x + 1); if (row > 0) Add(x - w); if (row < h - 1) Add(x + w);
			}
			// This finds the bounding box of the pixels still opaque. If none remain, left stays w
			// and right stays 0, and the image is left uncropped.
			int left = w, right = 0, top = h, bottom = 0;
			for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (data[(y * w + x) * 4 + 3] > 0) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
			BitmapSource transparent = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, data, w * 4);
			BitmapSource result = right > left ? new CroppedBitmap(transparent, new Int32Rect(left, top, right - left + 1, bottom - top + 1)) : transparent;
			// The image is frozen before caching so one shared instance can be returned on every
			// later call.
			result.Freeze(); cache[frame] = result; return result;
		}
		static readonly ConcurrentDictionary<int, BitmapSource> cache = new();
	}
	public sealed class RedOrbit: FrameworkElement
	{
		/// <summary>
		/// Each particle has its own DrawingVisual whose drawing is built once. Animation only
		/// replaces its MatrixTransform, and DrawingBuildCount counts the rebuilds.
		/// </summary>
		const int ParticleCount = 108;
		readonly Stopwatch clock = new();
		readonly Window owner;
		readonly VisualCollection visuals;
		readonly DrawingVisual[] particles = new DrawingVisual[ParticleCount];
		readonly MatrixTransform[] positions = new MatrixTransform[ParticleCount];
		bool hooked;
		double lastFrame;
		Color accent = Color.FromRgb(0xFF, 0x3C, 0x63);
		/// <summary>
		/// Setting a different accent rebuilds all particle drawings. Setting the same value does
		/// nothing.
		/// </summary>
		public Color Accent { get => accent; set { if (accent == value) return; accent = value; DrawParticles(); } }
		public bool Threatened { get; set; }
		/// <summary>
		/// Serves as this element's RenderTransform and is jittered only while Threatened.
		/// </summary>
		public TranslateTransform SharedShake { get; } = new();
		internal bool RenderingActive => hooked;
		internal int ActiveParticles => ParticleCount;
		internal int RenderedFrames { get; private set; }
		internal Point FirstParticle => new(positions[0].Matrix.OffsetX, positions[0].Matrix.OffsetY);
		internal int DrawingBuildCount { get; private set; }
		public RedOrbit(Window owner)
		{
			this.owner = owner;
			visuals = new VisualCollection(this);
			IsHitTestVisible = false;
			RenderTransform = SharedShake;
			for (int i = 0; i < ParticleCount; i++)
			{
				particles[i] = new DrawingVisual();
				positions[i] = new MatrixTransform();
				particles[i].Transform = positions[i];
				visuals.Add(particles[i]);
			}
			DrawParticles();
			SizeChanged += (_, _) => PositionParticles();
			IsVisibleChanged += (_, _) => { if (IsVisible) Start(); else Stop(); };
			// Window handlers are attached on Loaded and detached on Unloaded, so the owner holds
			// no handlers after the element leaves the tree.
			Loaded += (_, _) => { owner.Activated += Activate; owner.Deactivated += Deactivate; owner.StateChanged += StateChanged; Start(); };
			Unloaded += (_, _) => { Stop(); owner.Activated -= Activate; owner.Deactivated -= Deactivate; owner.StateChanged -= StateChanged; };
		}
		protected override int VisualChildrenCount => visuals?.Count ?? 0;
		protected override Visual GetVisualChild(int index) => visuals[index];
		void Activate(object? s, EventArgs e) => Start();
		void Deactivate(object? s, EventArgs e) => Stop();
		void StateChanged(object? s, EventArgs e) { if (owner.WindowState == WindowState.Minimized) Stop(); else Start(); }
		void Start()
		{
			// The hooked flag stops Rendering from being subscribed twice. Motion also needs the
			// element to be loaded and visible, the motion budget to be active and the window not
			// minimized.
			if (hooked || !IsLoaded || !IsVisible || !MotionBudget61.Active(owner) || owner.WindowState == WindowState.Minimized) return;
			clock.Start();
			// The Stopwatch resumes rather than resets, so the orbit continues from where it
			// stopped.
			lastFrame = clock.Elapsed.TotalSeconds;
			PositionParticles(); hooked = true;
			CompositionTarget.Rendering += Frame;
		}
		void Stop()
		{
			if (hooked) { CompositionTarget.Rendering -= Frame; hooked = false; }
			// Resetting the shake keeps a stopped element from staying offset.
			clock.Stop(); SharedShake.X = SharedShake.Y = 0;
		}
		void Frame(object? s, EventArgs e)
		{
			// The handler unsubscribes itself as soon as any start condition stops holding.
			if (!IsVisible || !MotionBudget61.Active(owner) || owner.WindowState == WindowState.Minimized) { Stop(); return; }
			double now = clock.Elapsed.TotalSeconds;
			// Updates are throttled to at most 60 per second. At 144 Hz, ticks arrive about 6.9 ms
			// apart, so roughly every third tick moves the particles.
			if (now - lastFrame < 1.0 / 60) return;
			lastFrame = now; PositionParticles();
			RenderedFrames++;
		}
		void PositionParticles()
		{
			double now = clock.Elapsed.TotalSeconds;
			// The shake moves up to 2 units horizontally and 1 unit vertically, at different
			// frequencies.
			SharedShake.X = Threatened ? Math.Sin(now * 80) * 2 : 0;
			SharedShake.Y = Threatened ? Math.Cos(now * 71) : 0;
			for (int i = 0; i < ParticleCount; i++)
			{
				// A fixed step of about 137.5° between indices spreads the particles. Even ones
				// turn at 0.42 rad/s and odd ones at -0.30 rad/s.
				double a = i * 2.39996 + now * (i % 2 == 0 ? .42 : -.30);
				// Radii step by 11 across 13 bands, from 95 to 227.
				double radius = 95 + i % 13 * 11;
				double x = Math.Cos(a), y = Math.Sin(a);
				// The (cos, sin) columns rotate each particle by its orbit angle. The vertical
				// offset is scaled by 0.65 so the orbit is an ellipse around the centre.
				positions[i].Matrix = new Matrix(x, y, -y, x, ActualWidth / 2 + x * radius, ActualHeight / 2 + y * radius * .65);
			}
		}
		void DrawParticles()
		{
			// Four frozen pens use alpha values of 75, 115, 155 and 195 over the accent colour.
			Pen[] pens = new Pen[4];
			for (int i = 0; i < 4; i++) { SolidColorBrush b = new(Color.FromArgb((byte)(75 + i * 40), accent.R, accent.G, accent.B)); b.Freeze(); pens[i] = new(b, 1.5); pens[i].Freeze(); }
			for (int i = 0; i < ParticleCount; i++)
			{
				double s = 3 + i % 5;
				using DrawingContext dc = particles[i].RenderOpen();
				// Shapes are centred on the origin so the position matrix places them. Even
				// particles are squares and odd ones are triangles, with half-sizes from 3 to 7.
				if (i % 2 == 0) dc.DrawRectangle(null, pens[i % 4], new Rect(-s, -s, s * 2, s * 2));
				else
				{
					StreamGeometry sigil = new(); using (StreamGeometryContext c = sigil.Open()) { c.BeginFigure(new Point(0, -s), false, true); c.LineTo(new Point(s, s), true, false); c.LineTo(new Point(-s, s), true, false); }
					sigil.Freeze(); dc.DrawGeometry(null, pens[i % 4], sigil);
				}
			}
			DrawingBuildCount++;
		}
	}
	static class Revision22Probe
	{
		/// <summary>
		/// Points Store at a ProbeData folder beside the executable and loads clip.json from the
		/// given folder. It then shows the player in a topmost window.
		/// </summary>
		internal static async void Run(App app, string folder)
		{
			Store.Root = Path.Combine(AppContext.BaseDirectory, "ProbeData"); Directory.CreateDirectory(Store.Root);
			Clip? clip = Store.Read<Clip>(Path.Combine(folder, "clip.json"), null); clip!.Folder = folder;
			ClipPlayer player = new(clip, null, false);
			Window window = new()
			{
				Title = "Lanraro mpv verification", Width = 1200, Height = 850,
				ShowActivated = true, Topmost = true, Background = Brushes.Black,
				Content = new ScrollViewer { Content = player.View }
			};
			app.MainWindow = window; window.Show(); window.Activate();
			try
			{
				// WaitAsync throws if no frames arrive within 20 seconds. The catch then records
				// Passed = false.
				await player.WaitForFrames().WaitAsync(TimeSpan.FromSeconds(20));
				// The audio check runs alongside the cycles and is awaited only when the final
				// result is written.
				Task<object?> audioTest = PcAudioVerification.Run(Path.Combine(Store.Root, "pc-audio"));
				List<object?> results = new();
				for (int i = 0; i < 100; i++) {
					results.Add(await player.VerifyNativeCycle(i));
					// Progress is rewritten after each of the 100 cycles, so an interrupted run
					// still shows how far it got.
					Store.Write(Path.Combine(Store.Root, "progress.json"), new { Completed = results.Count });
				}
				object? render = await player.VerifyNativeRenderer(20, Store.Root);
				Store.Write(Path.Combine(Store.Root, "result.json"), new { Passed = true, Cycles = results, Render = render, Audio = await audioTest, Discord = await DiscordPresence.VerifyTransport() });
			}
			catch (Exception ex) { Store.Write(Path.Combine(Store.Root, "result.json"), new { Passed = false, Error = ex.ToString() }); }
			finally { player.Dispose(); app.Shutdown(); }
		}
	}
}
