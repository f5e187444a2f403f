namespace Lanraro;

/// <summary>The backdrop's 36 stars. The pointer (followed over the whole window) pushes the stars within 120 units
/// away and a spring pulls them home; the frame loop runs only while something moves and the window is active.
/// ReducedMotion puts every star home and keeps them still.</summary>
public sealed class LanraroStars : FrameworkElement
{
    private sealed class Star { public Point Home; public Vector Offset, Velocity; public double Radius; }
    private readonly Star[] stars = new Star[36];
    private static readonly Brush Ink = Frozen(Color.FromArgb(150, 238, 231, 234));
    private Point pointer = new(double.NaN, double.NaN);
    private bool reducedMotion, subscribed;
    private Window? window;
    internal int RenderedFrames { get; private set; }
    internal bool RenderingActive => subscribed;
    internal double MaximumDisplacement => stars.Max(star => star.Offset.Length);
    internal Point FirstStar => Position(stars[0]);
    public bool ReducedMotion
    {
        get => reducedMotion;
        set { reducedMotion = value; if (!value) return; foreach (var star in stars) star.Offset = star.Velocity = default; Sleep(); InvalidateVisual(); }
    }

    public LanraroStars()
    {
        IsHitTestVisible = false;
        // A fixed seed keeps the sky the same on every start; Home is a fraction of the size.
        var random = new Random(36);
        for (int i = 0; i < stars.Length; i++) stars[i] = new Star { Home = new Point(random.NextDouble(), random.NextDouble()), Radius = .8 + random.NextDouble() * 1.6 };
        Loaded += (_, _) =>
        {
            window = Window.GetWindow(this);
            if (window != null) { window.PreviewMouseMove += Moved; window.Deactivated += Rest; window.StateChanged += Rest; }
        };
        Unloaded += (_, _) =>
        {
            if (window != null) { window.PreviewMouseMove -= Moved; window.Deactivated -= Rest; window.StateChanged -= Rest; }
            window = null; Sleep();
        };
    }

    private static Brush Frozen(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }
    private Point Position(Star star) => new(star.Home.X * ActualWidth + star.Offset.X, star.Home.Y * ActualHeight + star.Offset.Y);
    private void Moved(object sender, System.Windows.Input.MouseEventArgs e) => Interact(e.GetPosition(this));
    private void Rest(object? sender, EventArgs e) { if (!MotionBudget61.Active(window) || window?.WindowState == WindowState.Minimized) Sleep(); }

    internal void Interact(Point point) { pointer = point; Wake(); }

    private void Wake()
    {
        if (subscribed || reducedMotion || !IsVisible || !MotionBudget61.Active(window)) return;
        subscribed = true; CompositionTarget.Rendering += Frame;
    }

    private void Sleep()
    {
        if (!subscribed) return;
        CompositionTarget.Rendering -= Frame; subscribed = false;
    }

    private void Frame(object? sender, EventArgs e)
    {
        if (reducedMotion || !IsVisible || !MotionBudget61.Active(window)) { Sleep(); return; }
        bool moving = false, pushed = false;
        foreach (var star in stars)
        {
            Vector away = Position(star) - pointer;
            bool near = away.Length < 120; pushed |= near;
            // The push grows as the pointer nears and points straight away from it (upward from right on top).
            var push = near ? (away.Length < .001 ? new Vector(0, -1) : away / away.Length) * (120 - away.Length) * .06 : new Vector();
            star.Velocity = (star.Velocity + push - star.Offset * .08) * .82;
            star.Offset += star.Velocity;
            moving |= star.Velocity.Length > .02 || !near && star.Offset.Length > .05;
        }
        RenderedFrames++; InvalidateVisual();
        // Resting stars far from the pointer snap home, so the loop ends on an exact sky.
        if (moving) return;
        if (!pushed) foreach (var star in stars) star.Offset = star.Velocity = default;
        Sleep();
    }

    protected override void OnRender(DrawingContext dc)
    {
        foreach (var star in stars) dc.DrawEllipse(Ink, null, Position(star), star.Radius, star.Radius);
    }
}
