using System.Windows;
using System.Windows.Media;

namespace Lanraro;

/// A drawn view/no-view glyph. 'Enabled' swaps the blue screen with its two rays
/// for a flat muted outline, so the one element shows both states.
sealed class MonitorGlyph : FrameworkElement
{
 bool enabled = true;
 public bool Enabled { get => enabled; set { enabled = value; InvalidateVisual(); } }
 /// <summary>
 /// The fixed 30×26 size matches the hard-coded drawing coordinates below.
 /// </summary>
 public MonitorGlyph() { Width = 30; Height = 26; IsHitTestVisible = false; }
 protected override void OnRender(DrawingContext dc)
 {
  var body = enabled ? new SolidColorBrush(Color.FromRgb(126, 207, 239)) : Theme.Muted;
  var pen = new Pen(body, 1.6);
  // When disabled the screen stays transparent and only the muted outline is drawn.
  var screen = enabled ? new SolidColorBrush(Color.FromArgb(55, 93, 184, 230)) : Brushes.Transparent;
  dc.DrawRoundedRectangle(screen, pen, new Rect(1, 1, 28, 18), 3, 3);
  dc.DrawLine(pen, new Point(15, 19), new Point(15, 24));
  dc.DrawLine(pen, new Point(8, 25), new Point(22, 25));
  if (enabled)
  {
   // The two rays appear only in the enabled state, one gold and one in the body color.
   var gold = new Pen(Theme.Yellow, 1.5);
   dc.DrawLine(gold, new Point(6, 14), new Point(13, 6));
   dc.DrawLine(new Pen(body, 1.5), new Point(15, 14), new Point(24, 6));
   // The monitor reads as "viewing" when it is on.
  }
 }
}
