namespace Lanraro;

/// <summary>The button shape, Classic or NEW: an inherited attached value that every tile surface and hover ink
/// follows. ApplyAppearance hands it to all open windows; Install (HoverInk.cs) to windows and menus opened later.</summary>
public static partial class ButtonArtwork
{
    public static readonly DependencyProperty ClassicProperty = DependencyProperty.RegisterAttached("Classic", typeof(bool), typeof(ButtonArtwork),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    public static bool GetClassic(DependencyObject element) => (bool)element.GetValue(ClassicProperty);
    public static void SetClassic(DependencyObject element, bool value) => element.SetValue(ClassicProperty, value);
    internal static bool CurrentClassic { get; private set; }
    /// <summary>A tile's variant is its Tag when that is a number (callers store the tile's place there), else 0.</summary>
    internal static int GetVariant(Button button) => button.Tag is int variant ? variant : 0;

    internal static void ApplyAppearance(bool classic)
    {
        CurrentClassic = classic;
        foreach (Window window in Application.Current.Windows) SetClassic(window, classic);
    }

    /// <summary>An opening menu takes the current shape and fades in.</summary>
    internal static void Animate(ContextMenu menu)
    {
        SetClassic(menu, CurrentClassic);
        menu.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
    }
}

/// <summary>A tile's painted body: its outline filled and stroked. The tile style names it "Art"; its shape follows
/// the inherited Classic value and the variant (set by hand, or else the templated button's).</summary>
public sealed class LanraroTileSurface : FrameworkElement
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(LanraroTileSurface),
        new FrameworkPropertyMetadata(Frozen(Color.FromArgb(235, 16, 12, 18)), FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(LanraroTileSurface),
        new FrameworkPropertyMetadata(Frozen(Color.FromRgb(115, 73, 98)), FrameworkPropertyMetadataOptions.AffectsRender));
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    private int? variant;
    public int Variant { get => variant ?? (TemplatedParent is Button button ? ButtonArtwork.GetVariant(button) : 0); set { variant = value; InvalidateVisual(); } }

    static Brush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

    protected override void OnRender(DrawingContext dc) =>
        dc.DrawGeometry(Fill, new Pen(Stroke, 1), Outline(ActualWidth, ActualHeight, Variant, ButtonArtwork.GetClassic(this)));

    /// <summary>Classic is a rounded rectangle; NEW cuts the four corners, the corner at variant % 4 (clockwise from
    /// the top left) three times deeper than the others. The outline is inset by half a pixel for a crisp 1 px rim.</summary>
    internal static Geometry Outline(double width, double height, int variant, bool classic = false)
    {
        var box = new Rect(.5, .5, Math.Max(1, width - 1), Math.Max(1, height - 1));
        double cut = Math.Min(8, Math.Min(box.Width, box.Height) / 3);
        Geometry outline;
        if (classic) outline = new RectangleGeometry(box, cut, cut);
        else
        {
            double[] c = [.. Enumerable.Range(0, 4).Select(i => i == ((variant % 4) + 4) % 4 ? cut * 1.5 : cut * .5)];
            var shape = new StreamGeometry();
            using (var g = shape.Open())
            {
                g.BeginFigure(new Point(box.Left + c[0], box.Top), true, true);
                g.PolyLineTo(new[] { new Point(box.Right - c[1], box.Top), new Point(box.Right, box.Top + c[1]), new Point(box.Right, box.Bottom - c[2]),
                    new Point(box.Right - c[2], box.Bottom), new Point(box.Left + c[3], box.Bottom), new Point(box.Left, box.Bottom - c[3]), new Point(box.Left, box.Top + c[0]) }, true, true);
            }
            outline = shape;
        }
        outline.Freeze(); return outline;
    }
}
