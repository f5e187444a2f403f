/*
 * Draws a pink cursor glow with a looping ring of twelve small particles over a hovered element,
 * as an adorner above it. Attach waits for Loaded, then adds one MouseGlow per element to its
 * adorner layer. Mouse moves update the cursor and start a per-frame redraw on
 * CompositionTarget.Rendering. That redraw is unhooked when the mouse leaves, the window goes
 * inactive or the element unloads, and unloading also removes every handler and the adorner
 * itself.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanraro;

/*
 * The preview trail uses a native adorner and the render timer, so it
 * disappears with the hovered card.
 */
internal sealed class MouseGlow : Adorner
{
 Point cursor;
 /// <summary>
 /// The hooked flag tracks the Rendering subscription, so Move and Stop never add or remove Frame
 /// twice.
 /// </summary>
 bool visible, hooked;
 readonly Stopwatch elapsed = new();
 readonly RadialGradientBrush glow = new(Color.FromArgb(150, 255, 140, 208), Colors.Transparent);
 readonly SolidColorBrush ink = new(Color.FromRgb(255, 199, 227));
 MouseGlow(FrameworkElement target) : base(target)
 {
  IsHitTestVisible = false;
  glow.Freeze(); ink.Freeze();
  // handledEventsToo is true, so moves still arrive when child controls mark them handled.
  target.AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler(Move), true); target.MouseLeave += Leave;
  target.Unloaded += DetachGlow;
 }
 internal static void Attach(FrameworkElement target) => target.Loaded += (_, _) =>
 {
  var layer = AdornerLayer.GetAdornerLayer(target);
  // The check skips adding a second glow when Loaded fires again for the same element.
  if (layer is not null && !(layer.GetAdorners(target) ?? []).Any(d => d is MouseGlow)) layer.Add(new MouseGlow(target));
 };
 void Move(object s, MouseEventArgs e)
 {
  cursor = e.GetPosition(AdornedElement); visible = true;
  if (!hooked) { elapsed.Restart(); CompositionTarget.Rendering += Frame; hooked = true; }
  InvalidateVisual();
 }
 void Frame(object? s, EventArgs e)
 {
    // Stops the frame loop once the cursor has left or the window is not active, and the next Move
    // restarts it.
    if (!visible || Window.GetWindow(AdornedElement) is not { IsActive: true }) { Stop(); return; }
  InvalidateVisual();
 }
 void Stop()
 {
  if (!hooked) return;
  CompositionTarget.Rendering -= Frame;
  hooked = false;
 }
 void Leave(object s, MouseEventArgs e) { visible = false; Stop(); InvalidateVisual(); }
 void DetachGlow(object s, RoutedEventArgs e)
 {
  Stop();
  AdornedElement.RemoveHandler(Mouse.MouseMoveEvent, new MouseEventHandler(Move));
  AdornedElement.MouseLeave -= Leave;
  ((FrameworkElement)AdornedElement).Unloaded -= DetachGlow;
  AdornerLayer.GetAdornerLayer(AdornedElement)?.Remove(this);
 }
 protected override void OnRender(DrawingContext dc)
 {
  if (!visible) return;
  dc.DrawEllipse(glow, null, cursor, 45, 23);
  double t = elapsed.Elapsed.TotalSeconds;
  for (int i = 0; i < 12; i++)
  {
   // Stagger fixed particles outward; reusing their deterministic offsets keeps
   // the path stable and avoids per-render random allocations.
   double phase = (t + i * .045) % .55, a = i * 2.4, r = 5 + phase * 48;
   var point = new Point(cursor.X + Math.Cos(a) * r, cursor.Y + Math.Sin(a) * r * .55 - phase * 12);
   dc.PushOpacity(.7 * (1 - phase / .55)); dc.DrawEllipse(ink, null, point, 1 + i % 2, 1 + i % 2); dc.Pop();
  }
 }
}
