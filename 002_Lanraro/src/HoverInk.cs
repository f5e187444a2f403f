/*
 * Draws hover ink over a templated button: a radial glow that follows the pointer, an outline rim,
 * a small star and up to four press bursts, each held as a retained DrawingVisual whose transforms
 * and opacity change per frame. The owning Button's mouse events feed BeginHover, PointerMoved and
 * EndHover, which set held and lastPoint, then call UpdateDrawings and Wake. Wake hooks
 * CompositionTarget.Rendering so Frame redraws at up to 60 fps, and Sleep unhooks it once no
 * bursts remain and hold strength has settled. EnsureArtwork rebuilds the clip outline and brushes
 * only when size, variant, classic or danger change. ButtonArtwork.Install builds the template
 * (Art surface, HoverInk, content) and makes it the default Button look.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanraro;

/// <summary>Hover ink for a templated button. It has a generated artwork layer and a
/// retained outline brush. A second retained brush draws the pointer-following gradient.
/// It also has one contact brightening and a bounded press burst.</summary>
public sealed class HoverInk : FrameworkElement
{
    /// <summary>
    /// Inherited attached flag that picks the red brush set; OverridesInheritanceBehavior lets the
    /// value also flow across separated trees. A change reaches OnPropertyChanged, which rebuilds
    /// the artwork.
    /// </summary>
    public static readonly DependencyProperty DangerProperty =
        DependencyProperty.RegisterAttached("Danger", typeof(bool), typeof(HoverInk),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.OverridesInheritanceBehavior));

    public static bool GetDanger(DependencyObject element) => (bool)element.GetValue(DangerProperty);
    public static void SetDanger(DependencyObject element, bool value) => element.SetValue(DangerProperty, value);

    /// <summary>
    /// Every timestamp in this class (hoverBorn, hoverEnded, lastFrame, burst Born) is seconds read
    /// from this one clock.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly VisualCollection visuals;
    private readonly DrawingVisual glowVisual = new(), rimVisual = new(), starVisual = new();
    private readonly ScaleTransform glowScale = new(), starScale = new();
    private readonly TranslateTransform glowPosition = new(), starPosition = new();
    /// <summary>
    /// Holds at most four live bursts; each one's Visual also sits in visuals after the three fixed
    /// visuals, so it draws on top of them.
    /// </summary>
    private readonly List<InkBurst> pulses = [];
    private System.Windows.Controls.Button? owner;
    private System.Windows.Window? window;
    /// <summary>
    /// Starts ten seconds in the past, so before any hover the decay term in HoldStrength is
    /// already near zero.
    /// </summary>
    private double hoverEnded = -10.0;
    private bool subscribed, held, artReady;
    private double hoverBorn, exitHeat, lastFrame;
    private Point lastPoint;
    private Size outlineSize;
    /// <summary>
    /// Together with artReady being false, this makes the first EnsureArtwork call build the
    /// outline and brushes.
    /// </summary>
    private int outlineVariant = -1;
    private bool outlineClassic, artworkDanger;
    private Geometry? outline;
    /// <summary>
    /// Counts outline builds plus bursts created, and is exposed as DrawingBuildCount.
    /// </summary>
    private int retainedDrawings;

    /// <summary>
    /// Shared frozen resources: the glow gradient fades to transparent at its edge, and each
    /// Danger* field replaces its plain counterpart when Danger is true.
    /// </summary>
    private static readonly RadialGradientBrush HeldGlow = Gradient(Color.FromArgb(140, 177, 112, 143), Color.FromArgb(80, 139, 99, 66), 0.58);
    private static readonly RadialGradientBrush BurstGlow = Gradient(Color.FromArgb(95, 176, 113, 145), Color.FromArgb(45, 157, 128, 69), 0.55);
    private static readonly Pen RimPen = InkPen(Color.FromArgb(150, 179, 133, 151));
    private static readonly Brush StarBrush = InkBrush(Color.FromArgb(235, 207, 168, 115));
    private static readonly RadialGradientBrush DangerHeldGlow = Gradient(Color.FromArgb(145, 244, 55, 80), Color.FromArgb(85, 163, 25, 49), 0.58);
    private static readonly RadialGradientBrush DangerBurstGlow = Gradient(Color.FromArgb(100, 237, 60, 84), Color.FromArgb(50, 161, 31, 52), 0.55);
    private static readonly Pen DangerRimPen = InkPen(Color.FromArgb(180, 255, 113, 137));
    private static readonly Brush DangerStarBrush = InkBrush(Color.FromArgb(235, 255, 146, 164));
    private static readonly Geometry StarGeometry = StarShape();

    public HoverInk()
    {
        // The three fixed visuals are added in the order glow, rim, star, so the star draws above
        // the rim and the rim above the glow.
        visuals = new VisualCollection(this);
        IsHitTestVisible = false;
        visuals.Add(glowVisual); visuals.Add(rimVisual); visuals.Add(starVisual);
        glowVisual.Transform = Transforms(glowScale, glowPosition);
        starVisual.Transform = Transforms(starScale, starPosition);
        // Unit-radius ellipse at the origin; glowScale later stretches it to pixel radii and
        // glowPosition moves it to the pointer.
        using (var context = glowVisual.RenderOpen()) context.DrawEllipse(HeldGlow, null, new Point(), 1, 1);
        using (var context = starVisual.RenderOpen()) context.DrawGeometry(StarBrush, null, StarGeometry);
        // Everything stays invisible until a hover raises the strength.
        glowVisual.Opacity = rimVisual.Opacity = starVisual.Opacity = 0.0;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // Hiding cancels all motion at once and drops the frame subscription.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Stop(); };
        SizeChanged += (_, _) => { EnsureArtwork(); UpdateDrawings(); };
    }

    /// <summary>
    /// Returns 0 while visuals has not been assigned yet.
    /// </summary>
    protected override int VisualChildrenCount => visuals?.Count ?? 0;
    protected override Visual GetVisualChild(int index) => visuals[index];
    internal int ActiveBursts => pulses.Count;
    internal bool RenderingActive => subscribed;
    internal int RetainedDrawingCount => visuals.Count;
    internal int DrawingBuildCount => retainedDrawings;
    internal double HoldStrength
    {
        get
        {
            // Not held: decays from the strength captured at leave, e.g. exitHeat 1.0 gives
            // exp(-0.7) ≈ 0.50 after 0.1 s. It stays 0 before the first hover because exitHeat is
            // 0.
            if (!held) return exitHeat * Math.Exp(-Math.Max(0, clock.Elapsed.TotalSeconds - hoverEnded) * 7.0);
            double elapsed = clock.Elapsed.TotalSeconds - hoverBorn;
            // Held: starts at 0.18 and rises linearly to 1 after 0.85 s; at 0.425 s it is 0.18 +
            // 0.5 × 0.82 = 0.59.
            return Math.Clamp(0.18 + elapsed / 0.85 * 0.82, 0, 1);
        }
    }

    /// <summary>Sizes of the luminous field (x = horizontal, y = vertical).</summary>
    internal Size GlowRadii => new(glowScale.ScaleX, glowScale.ScaleY);
    /// <summary>Current centre point of the luminous field; it follows the pointer while held.</summary>
    internal Point GlowCenter => new(glowPosition.X, glowPosition.Y);
    /// <summary>The luminous field's centre colour.</summary>
    internal Color GlowCoreColor => GetDanger(this)
        ? DangerHeldGlow.GradientStops[0].Color
        : HeldGlow.GradientStops[0].Color;
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs args)
    {
        base.OnPropertyChanged(args);
        // Classic or Danger changes alter the outline or brush colours, so the cached artwork is
        // invalidated and redrawn.
        if (args.Property == ButtonArtwork.ClassicProperty || args.Property == DangerProperty)
        {
            // Returns while visuals is still unassigned.
            if (visuals is null) return;
            artReady = false; EnsureArtwork(); UpdateDrawings();
        }
    }

    private void Attach()
    {
        // Runs only once per load; Detach clears owner so a later Loaded attaches again.
        if (owner is not null) return;
        // Only a Button templated parent is supported; otherwise no mouse events are hooked and
        // the ink never shows.
        owner = TemplatedParent as System.Windows.Controls.Button;
        if (owner is null) return;
        owner.MouseEnter += Enter; owner.MouseMove += Move; owner.MouseLeave += Leave;
        window = System.Windows.Window.GetWindow(this);
        // Window deactivation or state changes go to Rest, which may stop all motion.
        if (window is not null) { window.Deactivated += Rest; window.StateChanged += Rest; }
        EnsureArtwork(); UpdateDrawings();
    }

    private void Detach()
    {
        if (owner is not null) { owner.MouseEnter -= Enter; owner.MouseMove -= Move; owner.MouseLeave -= Leave; }
        if (window is not null) { window.Deactivated -= Rest; window.StateChanged -= Rest; }
        owner = null; window = null; Stop();
    }

    /// <summary>
    /// Stops when MotionBudget61.Active reports false for the window or the window is minimized.
    /// </summary>
    private void Rest(object? sender, EventArgs args) { if (!MotionBudget61.Active(window) || window?.WindowState == WindowState.Minimized) Stop(); }
    private void Enter(object sender, MouseEventArgs args) => BeginHover(args.GetPosition(this));
    private void Move(object sender, MouseEventArgs args) => PointerMoved(args.GetPosition(this));
    internal void PointerMoved(Point value)
    {
        // Moves outside a hover are ignored, so the glow keeps its last held position while fading
        // out.
        if (!held) return;
        lastPoint = value;
        // Redraws directly at most once per 1/60 s. Faster moves only ensure the frame loop runs
        // so the stored point is drawn on the next tick. Updating lastFrame here also delays
        // Frame's next redraw.
        if (clock.Elapsed.TotalSeconds - lastFrame >= 1.0 / 60.0) { lastFrame = clock.Elapsed.TotalSeconds; UpdateDrawings(); }
        else Wake();
    }
    private void Leave(object sender, MouseEventArgs args) => EndHover();
    internal void BeginHover(Point value)
    {
        // Restarts the hold ramp from the entry point and fires a burst there.
        held = true; hoverBorn = clock.Elapsed.TotalSeconds; lastPoint = value; Burst(value);
        UpdateDrawings(); Wake();
    }
    internal void Burst(Point value)
    {
        // The point is stored even when the burst is skipped because the element is hidden or
        // MotionBudget61.Active is false.
        lastPoint = value; if (!IsVisible || !MotionBudget61.Active(window)) return;
        // When four bursts are live, the oldest is removed before adding, which keeps the count at
        // four.
        if (pulses.Count == 4) RemoveBurst(pulses[0]);
        // Final burst growth is the width plus 35, capped at 260: a 120 px button gives 155 and a
        // 300 px button gives 260. InkBurst raises anything below 20 to 20.
        var pulse = new InkBurst(value, clock.Elapsed.TotalSeconds, Math.Min(ActualWidth + 35.0, 260.0), GetDanger(this));
        pulses.Add(pulse); visuals.Add(pulse.Visual); retainedDrawings++; Wake();
        UpdateDrawings();
    }
    internal void EndHover()
    {
        // exitHeat captures the current strength, so the fade starts where the hold stood instead
        // of jumping to 1 or 0.
        exitHeat = HoldStrength; held = false; hoverEnded = clock.Elapsed.TotalSeconds;
        // Bursts younger than 0.2 s are aged to 0.2 s, so each ends at most 0.28 s after leaving.
        // A fresh burst resumes at progress 0.2 / 0.48 ≈ 0.42.
        foreach (var pulse in pulses) pulse.Born = Math.Min(pulse.Born, clock.Elapsed.TotalSeconds - 0.20);
        Wake(); UpdateDrawings();
    }
    private void Wake()
    {
        // Subscribes at most once; subscribed guards against adding Frame twice.
        if (subscribed || !IsVisible || !MotionBudget61.Active(window)) return;
        subscribed = true; CompositionTarget.Rendering += Frame;
    }
    private void Sleep()
    {
        if (!subscribed) return;
        CompositionTarget.Rendering -= Frame; subscribed = false;
    }
    private void Stop()
    {
        // Unlike EndHover this resets at once with no fade: hold and exit heat drop to zero and
        // every burst visual is removed.
        Sleep(); held = false; exitHeat = 0;
        // Iterates a copy because RemoveBurst changes pulses.
        foreach (var pulse in pulses.ToArray()) RemoveBurst(pulse);
        glowVisual.Opacity = rimVisual.Opacity = starVisual.Opacity = 0.0;
    }
    /// <summary>
    /// A burst must leave both visuals and pulses, or a visual would stay drawn without ever being
    /// updated.
    /// </summary>
    private void RemoveBurst(InkBurst pulse) { visuals.Remove(pulse.Visual); pulses.Remove(pulse); }
    private const double BurstSeconds = 0.48;
    private void Frame(object? sender, EventArgs args)
    {
        if (!IsVisible || !MotionBudget61.Active(window)) { Stop(); return; }
        double now = clock.Elapsed.TotalSeconds;
        // Rendering can fire more often than 60 times a second; extra ticks are skipped.
        if (now - lastFrame < 1.0 / 60.0) return;
        lastFrame = now;
        foreach (var pulse in pulses.ToArray()) if (now - pulse.Born >= BurstSeconds) RemoveBurst(pulse);
        UpdateDrawings();
        // Sleeps when no bursts remain and the strength is flat: saturated at 1 while held, or
        // below 0.002 after leaving. With exitHeat 1 that takes about ln(500)/7 ≈ 0.89 s.
        if (pulses.Count == 0 && (held ? HoldStrength >= 0.999 : HoldStrength < 0.002)) Sleep();
    }

    private void EnsureArtwork()
    {
        // Nothing is built before layout gives a real size; artReady stays false and
        // UpdateDrawings does nothing.
        if (ActualWidth < 1 || ActualHeight < 1) return;
        Size currentSize = new(ActualWidth, ActualHeight);
        System.Windows.Controls.Button? parent = owner;
        // The variant comes from the template part named "Art" when it is a LanraroTileSurface,
        // otherwise from the owner's attached value, and is 0 when there is no owner yet.
        int variant = parent?.Template.FindName("Art", parent) is LanraroTileSurface surface ? surface.Variant
            : parent is null ? 0 : ButtonArtwork.GetVariant(parent);
        bool classic = ButtonArtwork.GetClassic(this), danger = GetDanger(this);
        // Cache key is size, variant, classic and danger; an unchanged key skips the rebuild.
        if (artReady && currentSize == outlineSize && variant == outlineVariant && classic == outlineClassic && danger == artworkDanger) return;
        outline = LanraroTileSurface.Outline(currentSize.Width, currentSize.Height, variant, classic);
        outlineSize = currentSize; outlineVariant = variant; outlineClassic = classic; artworkDanger = danger;
        // Clipping to the tile outline keeps the glow and bursts inside the button shape.
        Clip = outline;
        using (var context = glowVisual.RenderOpen()) context.DrawEllipse(danger ? DangerHeldGlow : HeldGlow, null, new Point(), 1, 1);
        using (var context = starVisual.RenderOpen()) context.DrawGeometry(danger ? DangerStarBrush : StarBrush, null, StarGeometry);
        // The rim strokes the same outline used as the clip.
        using (var context = rimVisual.RenderOpen()) context.DrawGeometry(null, danger ? DangerRimPen : RimPen, outline);

        artReady = true; retainedDrawings++;
        // The star is anchored 10 px from the left edge at half the height; only its scale and
        // opacity change afterwards.
        starPosition.X = 10; starPosition.Y = ActualHeight / 2;
    }

    private void UpdateDrawings()
    {
        // Builds or refreshes the artwork first, and returns while the element has no size yet.
        EnsureArtwork(); if (!artReady) return;
        double strength = HoldStrength;
        glowPosition.X = lastPoint.X; glowPosition.Y = lastPoint.Y;
        // Glow radii grow with strength: a 120×40 button at strength 1 gives 120 × 1.3 = 156 by 40
        // × 2.2 = 88.
        glowScale.ScaleX = ActualWidth * (0.60 + strength * 0.70);
        glowScale.ScaleY = ActualHeight * (1.20 + strength);
        glowVisual.Opacity = rimVisual.Opacity = strength;
        // Star scale runs from 3.4 at strength 0 to 5.2 at strength 1, with opacity equal to
        // strength.
        starScale.ScaleX = starScale.ScaleY = 3.4 + strength * 1.8; starVisual.Opacity = strength;
        double now = clock.Elapsed.TotalSeconds;
        // Each burst's progress is its age over 0.48 s; values above 1 are clamped in
        // InkBurst.Update.
        foreach (var pulse in pulses) pulse.Update((now - pulse.Born) / BurstSeconds);
    }

    private static TransformGroup Transforms(Transform scale, Transform position)
    {
        // Scale is added before translation, so shapes drawn around the origin are sized first and
        // then moved.
        var group = new TransformGroup(); group.Children.Add(scale); group.Children.Add(position); return group;
    }

    private static Brush InkBrush(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

    private static Pen InkPen(Color color) { var pen = new Pen(InkBrush(color), 1.0); pen.Freeze(); return pen; }

    private static RadialGradientBrush Gradient(Color center, Color middle, double offset)
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop(center, 0));
        brush.GradientStops.Add(new GradientStop(middle, offset));
        // Three stops: the core colour at the centre, the middle colour at the given offset, and
        // transparent at the rim.
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        brush.Freeze(); return brush;
    }

    private static Geometry StarShape()
    {
        var stream = new StreamGeometry();
        using (var context = stream.Open())
        {
            // A closed, filled four-pointed star inside the unit square: tips at distance 1 on the
            // axes, inner corners at (±0.25, ±0.25).
            context.BeginFigure(new Point(0, -1), true, true);
            foreach (var point in new[] { new Point(.25,-.25), new Point(1,0), new Point(.25,.25), new Point(0,1), new Point(-.25,.25), new Point(-1,0), new Point(-.25,-.25) })
                context.LineTo(point, true, false);
        }
        stream.Freeze(); return stream;
    }

    // A press burst drawn once; its live properties are scale and opacity.
    private sealed class InkBurst
    {
        private readonly ScaleTransform scale = new();
        private readonly double maximum;
        public double Born;
        public readonly DrawingVisual Visual = new();
        public InkBurst(Point origin, double born, double maximum, bool danger)
        {
            // Growth is at least 20 px however narrow the button is.
            Born = born; this.maximum = Math.Max(20.0, maximum);
            var translate = new TranslateTransform(origin.X, origin.Y);
            Visual.Transform = Transforms(scale, translate);
            // Each burst gets its own seed, so speckle placement differs between bursts.
            var random = new Random(Random.Shared.Next());
            // With EvenOdd, the 4×4 square fills everything and each small ellipse punches a hole,
            // so the clipped glow shows scattered gaps.
            var disc = new GeometryGroup { FillRule = FillRule.EvenOdd };
            disc.Children.Add(new RectangleGeometry(new Rect(-2, -2, 4, 4)));
            for (int i = 0; i < 42; i++)
            {
                // Speckle centres lie 0.15 to 1.1 units out; those past the glow's 1 by 0.68
                // ellipse fall outside it and have no effect.
                double angle = random.NextDouble() * Math.PI * 2, radius = .15 + random.NextDouble() * .95;
                disc.Children.Add(new EllipseGeometry(new Point(Math.Cos(angle) * radius, Math.Sin(angle) * radius),
                    .018 + random.NextDouble() * .008, .024));
            }
            disc.Freeze();
            using var context = Visual.RenderOpen();
            context.PushClip(disc);
            // Drawn in unit space; the burst's scale transform turns it into pixels.
            context.DrawEllipse(danger ? DangerBurstGlow : BurstGlow, null, new Point(), 1, 0.68);
            context.Pop();
            for (int i = 0; i < 5; i++)
            {
                double angle = random.NextDouble() * Math.PI * 2, radius = .05 + random.NextDouble() * .14;
                var group = new TransformGroup();
                // Five tiny stars sit within 0.19 units of the centre, each scaled to 0.006–0.015
                // of the unit star.
                group.Children.Add(new ScaleTransform(.006 + random.NextDouble() * .009, .006 + random.NextDouble() * .009));
                group.Children.Add(new TranslateTransform(Math.Cos(angle) * radius, Math.Sin(angle) * radius));
                group.Freeze(); context.PushTransform(group);
                // In the plain set, even and odd stars alternate between two colours; danger
                // bursts use one red.
                context.DrawGeometry(HoverInk.InkBrush(danger ? Color.FromArgb(165, 244, 77, 107) : Color.FromArgb(165, i % 2 == 0 ? (byte)185 : (byte)170, i % 2 == 0 ? (byte)134 : (byte)146, i % 2 == 0 ? (byte)155 : (byte)88)), null, HoverInk.StarGeometry);
                context.Pop();
            }
        }
        public void Update(double value)
        {
            double progress = Math.Clamp(value, 0, 1);
            // Cubic ease-out: fast growth that slows toward the end.
            double eased = 1 - Math.Pow(1 - progress, 3);
            // Scale runs from 12 to 12 + maximum. With maximum 155 at progress 0.5, eased is
            // 0.875, giving scale ≈ 147.6 and opacity 0.5^1.7 ≈ 0.31.
            scale.ScaleX = scale.ScaleY = 12.0 + eased * maximum;
            Visual.Opacity = Math.Pow(1 - progress, 1.7);
        }
    }
}

public static partial class ButtonArtwork
{
    /// <summary>Puts the tile style in the application's resources, as "LanraroTile" and as the look of every plain
    /// Button: the "Art" surface, the hover ink and the content. Windows and context menus inherit nothing from the
    /// window that opens them, so each takes the current shape when it loads or opens.</summary>
    internal static void Install()
    {
        // The Grid stacks its children in order: the Art surface, then the hover ink above it,
        // then the content on top, so the ink never covers the label.
        var layers = new FrameworkElementFactory(typeof(Grid));
        // The name "Art" is what HoverInk.EnsureArtwork looks up to read the surface's Variant.
        var art = new FrameworkElementFactory(typeof(LanraroTileSurface), "Art");
        // Fill and Stroke follow the button's Background and BorderBrush, so the setters below and
        // any local values colour the surface.
        art.SetValue(LanraroTileSurface.FillProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        art.SetValue(LanraroTileSurface.StrokeProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        layers.AppendChild(art); layers.AppendChild(new FrameworkElementFactory(typeof(HoverInk))); layers.AppendChild(content);
        var tile = new Style(typeof(System.Windows.Controls.Button));
        tile.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = layers }));
        tile.Setters.Add(new Setter(Control.BackgroundProperty, Theme.Cream));
        tile.Setters.Add(new Setter(Control.BorderBrushProperty, Theme.Pink));
        tile.Setters.Add(new Setter(Control.ForegroundProperty, Theme.Ink));
        tile.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 8, 14, 8)));
        tile.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        tile.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        tile.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        Application.Current.Resources["LanraroTile"] = tile;
        // The implicit Button style is based on the tile, so plain buttons pick it up while
        // "LanraroTile" stays addressable by key.
        Application.Current.Resources[typeof(System.Windows.Controls.Button)] = new Style(typeof(System.Windows.Controls.Button), tile);
        EventManager.RegisterClassHandler(typeof(System.Windows.Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((window, _) => SetClassic((DependencyObject)window, CurrentClassic)));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler((menu, _) => SetClassic((DependencyObject)menu, CurrentClassic)));
    }
}
