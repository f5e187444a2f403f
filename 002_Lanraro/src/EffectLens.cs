/*
 * Draws a round lens that edits an Account's effect scale and offsets with the mouse: dragging
 * shifts the offsets, the wheel multiplies the scale, and a double-click resets both. Each edit
 * calls the supplied callback. While the button is held, or for a short time after a wheel step, a
 * per-frame rendering handler eases the drawn radius toward a size taken from the scale and
 * redraws the moving dots. Stop detaches that handler and releases mouse capture on button-up,
 * lost capture or unload.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace Lanraro;
public sealed class EffectLens : FrameworkElement
{
    private readonly Account draft;
    private readonly Action changed;
    private bool held;
    private Point pointer, last;
    private readonly Stopwatch clock = new();
    private double radius = 64;
    public EffectLens(Account draft, Action changed)
    {
        this.draft = draft;
        this.changed = changed;
        Width = 184; Height = 174; Cursor = Cursors.Hand; ToolTip = "Hold and drag to move · Scroll to zoom · Double-click to reset";
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { draft.EffectScale = 1; draft.EffectOffsetX = draft.EffectOffsetY = 0; changed(); InvalidateVisual(); return; }
            // Setting last and pointer together makes the first drag delta start from the press
            // point.
            held = true; last = pointer = e.GetPosition(this); CaptureMouse(); clock.Restart();
            CompositionTarget.Rendering += Frame; e.Handled = true;
        };
        MouseMove += (_, e) =>
        {
            pointer = e.GetPosition(this);
            if (!held) return;
            var delta = pointer - last; last = pointer;
            // 260 pixels of drag moves an offset by 1, so 130 px to the right from 0 gives 0.5,
            // and the result is clamped to [-1, 1].
            draft.EffectOffsetX = Math.Clamp(draft.EffectOffsetX + delta.X / 260, -1, 1);
            draft.EffectOffsetY = Math.Clamp(draft.EffectOffsetY + delta.Y / 260, -1, 1);
            changed();
        };
        MouseLeftButtonUp += (_, e) => { Stop(); e.Handled = true; };
        LostMouseCapture += (_, _) => Stop();
        // One notch (Delta 120) multiplies the scale by 1.12 within .5 to 4, so 1 becomes 1.12.
        // The handler is removed before it is added so it is never attached twice.
        MouseWheel += (_, e) => { draft.EffectScale = Math.Clamp(draft.EffectScale * Math.Pow(1.12, e.Delta / 120d), .5, 4); changed(); clock.Restart(); if (!held) { CompositionTarget.Rendering -= Frame; CompositionTarget.Rendering += Frame; } e.Handled = true; };
        Unloaded += (_, _) => Stop();
    }
    /// <summary>
    /// Repeated calls do no harm, since removing a handler that is not attached has no effect.
    /// </summary>
    private void Stop() { held = false; ReleaseMouseCapture(); CompositionTarget.Rendering -= Frame; InvalidateVisual(); }
    private void Frame(object? s, EventArgs e)
    {
        // Scale 1 gives 54 + 1·15 = 69, scale 4 gives about 88.8, and scale .5 gives about 62.8.
        double target = 54 + Math.Log2(draft.EffectScale + 1) * 15;
        // Each frame closes 18% of the remaining gap to the target.
        radius += (target - radius) * .18;
        InvalidateVisual();
        // Once released, the animation runs on for .45 s after the last press or wheel step and
        // then stops.
        if (!held && clock.Elapsed.TotalSeconds > .45) CompositionTarget.Rendering -= Frame;
    }
    protected override void OnRender(DrawingContext dc)
    {
        var center = new Point(92, 82); var prism = new SolidColorBrush(Color.FromRgb(189, 149, 185));
        dc.DrawEllipse(new RadialGradientBrush(Color.FromRgb(49, 31, 58), Color.FromRgb(12, 8, 17)), new Pen(prism, 2), center, radius, radius);
        dc.PushClip(new EllipseGeometry(center, radius - 3, radius - 3));
        // With age at 0 the dots freeze whenever the lens is not held.
        double age = held ? clock.Elapsed.TotalSeconds : 0;
        for (int i = 0; i < 28; i++)
        {
            double angle = i * 2.39996 + age * (.30 + (i % 4) * .13);
            double distance = 13 + (i % 7) * 7;
            var point = new Point(center.X + Math.Cos(angle) * distance, center.Y + Math.Sin(angle) * distance);
            // While held, every dot moves 36% of the pointer's offset from the centre.
            if (held) { point.X += (pointer.X - center.X) * .36; point.Y += (pointer.Y - center.Y) * .36; }
            dc.DrawEllipse(i % 3 == 0 ? Brushes.Gold : prism, null, point, 1.8 + i % 3, 1.8 + i % 3);
        }
        dc.Pop();
        var label = new FormattedText($"{draft.EffectScale * 100:0}%", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13, prism, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(label, new Point(92 - label.Width / 2, 157));
    }
}
