/*
 * Draws a 48-unit capture-state icon from fixed vector shapes in rose and gold, chosen by the
 * signal passed in at construction.
 */
using System.Windows;
using System.Windows.Media;

namespace Lanraro;

/// <summary>Vector capture-state indicator used by capture notifications.</summary>
public sealed class ReplayGlyph:FrameworkElement{
 private readonly CaptureSignal state;
 public ReplayGlyph(CaptureSignal signal)=>state=signal;
 protected override void OnRender(DrawingContext dc){
  var rose=new SolidColorBrush(Color.FromRgb(173,120,139));
  var gold=new SolidColorBrush(Color.FromRgb(167,142,84));
  // Recording states draw a camera body with a dot: the dot has radius 7 when recording starts and
  // 4 otherwise. RecordingSaved adds a gold check mark.
  if(state is CaptureSignal.RecordingStarted or CaptureSignal.RecordingSaved or CaptureSignal.RecordingStopped){
   dc.DrawRoundedRectangle(null,new(rose,2),new(7,12,34,24),5,5);
   dc.DrawEllipse(rose,null,new(24,24),state==CaptureSignal.RecordingStarted?7:4,state==CaptureSignal.RecordingStarted?7:4);
   if(state==CaptureSignal.RecordingSaved)dc.DrawGeometry(null,new(gold,2),Geometry.Parse("M 17,25 L 22,30 32,19"));
   return;
  }
  // All other signals draw two opposing arcs with arrowheads around an eye-like centre.
  // ReplaySaved adds a check mark in the ink colour.
  dc.DrawGeometry(null,new(rose,2.5),Geometry.Parse("M 38,16 A 17,17 0 1 0 13,39 M 10,32 A 17,17 0 1 0 35,9"));
  dc.DrawGeometry(gold,null,Geometry.Parse("M 32,8 L 40,8 40,16 Z M 8,32 L 8,40 16,40 Z"));
  dc.DrawEllipse(gold,null,new(24,24),8,5);dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(112,164,166)),null,new(24,24),3.3,4);
  if(state==CaptureSignal.ReplaySaved)dc.DrawGeometry(null,new(Theme.Ink,2),Geometry.Parse("M 18,24 L 23,29 31,20"));
 }
}
