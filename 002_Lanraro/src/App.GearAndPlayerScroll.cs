using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanraro;

/// <summary>
/// Draws a gear icon scaled to the smaller of the element's two sides, with a hollow centre cut out
/// of it.
/// </summary>
public sealed class SettingsGear : FrameworkElement
{
protected override void OnRender(DrawingContext dc)
{
// 32 points at 11.25° steps; indices 0 and 1 of every four sit at full radius and the other two at
// 76%, giving eight teeth. The hole radius is 38% of the outer radius.
double outer=Math.Min(ActualWidth,ActualHeight)*.46; Point center=new(ActualWidth/2,ActualHeight/2); var gear=new StreamGeometry(); using(var g=gear.Open()){ for(int i=0;i<32;i++){ double offset=(i-.5)*Math.PI/16, reach=outer*(i%4<=1?1:.76); var p=new Point(center.X+Math.Cos(offset)*reach,center.Y+Math.Sin(offset)*reach); if(i==0)g.BeginFigure(p,true,true);else g.LineTo(p,true,false); } } gear.Freeze(); var icon=new CombinedGeometry(GeometryCombineMode.Exclude,gear,new EllipseGeometry(center,outer*.38,outer*.38));
dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(225,165,204)),new Pen(new SolidColorBrush(Color.FromRgb(248,213,237)),.65),icon);
}
}

// Scrolling must be independent of the control under the mouse. Buttons and
// sliders otherwise consume MouseWheel, and WPF ScrollViewer does not chain the
// event to its parent, leaving the whole player page stuck.
internal static class PlayerScroll
{
internal static bool Scroll(DependencyObject? source,int delta)
{
for(DependencyObject? parent=source;parent != null;parent=VisualTreeHelper.GetParent(parent))
if(parent is ScrollViewer viewer)
{
// A viewer that cannot scroll does not stop the walk; the wheel is passed on to
// an outer viewer.
if(viewer.ScrollableHeight <= 0)continue;
double step=Math.Max(1,SystemParameters.WheelScrollLines)*20;
// One wheel notch (delta 120) moves 20 pixels per system scroll line; with 3 lines that is 60
// pixels up for a positive delta.
viewer.ScrollToVerticalOffset(viewer.VerticalOffset-delta/120.0*step);
return true;
}
return false;
}
}
