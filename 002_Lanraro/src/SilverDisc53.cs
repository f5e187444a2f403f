/*
 * Paints a disc-like emblem centred in its bounds: a diagonally shaded face, four faint concentric
 * grooves, a grey hub and a dark centre hole.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Lanraro;

public sealed class SilverDisc53 : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        // The radius is 48% of the shorter side, which leaves a small margin. The grooves sit at
        // 0.34, 0.47, 0.60 and 0.73 of R, the hub at 0.27 and the hole at 0.16.
        var R=Math.Min(ActualWidth,ActualHeight)*.48;var C=new Point(ActualWidth/2,ActualHeight/2);
        var rainbow=new LinearGradientBrush();rainbow.GradientStops.Add(new GradientStop(Color.FromRgb(250,252,255),0));
        rainbow.GradientStops.Add(new GradientStop(Color.FromRgb(111,119,132),.24));rainbow.GradientStops.Add(new GradientStop(Color.FromRgb(237,218,252),.40));
        rainbow.GradientStops.Add(new GradientStop(Color.FromRgb(181,237,239),.52));rainbow.GradientStops.Add(new GradientStop(Colors.White,.64));
        rainbow.GradientStops.Add(new GradientStop(Color.FromRgb(93,99,113),1));dc.DrawEllipse(rainbow,new Pen(Brushes.White,.8),C,R,R);
        for(int i=0;i<4;i++)dc.DrawEllipse(null,new Pen(new SolidColorBrush(Color.FromArgb(70,255,255,255)),.7),C,R*(.34+i*.13),R*(.34+i*.13));
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(91,92,103)),new Pen(Brushes.White,1.5),C,R*.27,R*.27);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(13,10,20)),new Pen(new SolidColorBrush(Color.FromRgb(174,169,185)),1),C,R*.16,R*.16);
    }
}
