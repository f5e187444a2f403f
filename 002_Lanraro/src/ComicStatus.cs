/*
 * Draws a speech-bubble status card: a Grid that layers a decorative outline under a wrapped text
 * label, using one of seventeen named outline styles chosen by index. The constructor builds both
 * children and wires the hover fade. MeasureOverride then resets the label's padding on every
 * layout pass so the text clears each shape's tail or ornament. The nested outline element paints
 * the chosen shape to fill whatever size the grid gives it, handing the higher style indices to
 * Decoration52.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lanraro;

public sealed class ComicStatus : Grid
{
    /// <summary>
    /// Display names for the outline styles, indexed 0–16. The outline clamps its index to this
    /// array's bounds, so an out-of-range value draws the first or last shape.
    /// </summary>
    public static readonly string[] Styles={"Comic capsule","Manga dialogue","Crystal prism","Impact burst",
        "Thought cloud","Tech frame","Ribbon note","Orbital signal","Manga tape","Baroque ink","Royal scroll","Phantom stars",
        "Live studio","Guitar note","Gothic lace","Paw print","Pixel hearts"};
    /// <summary>
    /// style keeps the raw, unclamped index, and MeasureOverride compares against it; only the
    /// outline's copy is clamped.
    /// </summary>
    private readonly StatusOutline outline;private readonly TextBlock label;private readonly int style;
public ComicStatus(string text,int style,FontFamily font)
    {
        // A transparent background, unlike a null one, makes the whole grid hit-testable, so hover
        // events also fire over the padding around the text.
        Background=Brushes.Transparent;
        this.style=style;HorizontalAlignment=System.Windows.HorizontalAlignment.Left;MaxWidth=230;Margin=new Thickness(0,0,0,12);
        outline=new StatusOutline{Style=Math.Clamp(style,0,Styles.Length-1),IsHitTestVisible=false};Children.Add(outline);
        // Any character in the Arabic block U+0600–U+06FF switches the whole label to
        // right-to-left. The margin set here is replaced by MeasureOverride before layout uses it.
        label=new TextBlock{Text=text,FlowDirection=Regex.IsMatch(text,@"[\u0600-\u06ff]")?FlowDirection.RightToLeft:FlowDirection.LeftToRight,FontFamily=font,FontSize=15,TextWrapping=TextWrapping.Wrap,
            MaxWidth=185,Foreground=Theme.Ink,Margin=new Thickness(20,14,20,22),VerticalAlignment=System.Windows.VerticalAlignment.Center};
        Children.Add(label);
        // The outline begins at full opacity. After the first hover it fades from 0.7 to 1 on
        // enter and back to 0.7 on leave, and each animation holds its end value.
        MouseEnter+=(_,_)=>outline.BeginAnimation(OpacityProperty,new DoubleAnimation(.7,1,TimeSpan.FromMilliseconds(170)));
        MouseLeave+=(_,_)=>outline.BeginAnimation(OpacityProperty,new DoubleAnimation(1,.7,TimeSpan.FromMilliseconds(220)));
    }
    protected override Size MeasureOverride(Size constraint)
    {
        // Ornate styles get side padding of a quarter of the available width, kept between 20 and
        // 38. With a 100 px constraint, 100*.25 gives 25; with 230 or an infinite constraint,
        // MaxWidth caps the width at 230, giving 57.5, which clamps to 38.
        double side=style is 9 or 10 or 13 or 14 or 15?Math.Min(38,Math.Max(20,Math.Min(MaxWidth,constraint.Width)*.25)):20;
        // The star shape (style 3) pulls its points inward, so it needs much larger fixed insets
        // than the other bubbles.
        label.Margin=style==3?new Thickness(42,32,42,42):new Thickness(side,14,side,22);
        return base.MeasureOverride(constraint);
    }

    private sealed class StatusOutline : FrameworkElement
    {
        public int Style;
        protected override void OnRender(DrawingContext dc)
        {
            double w=ActualWidth,h=ActualHeight;var fill=Brushes.Transparent;
            // The rect leaves 12 px at the bottom for the tail. Math.Max(1, …) keeps the width and
            // height positive when the element is tiny.
            var pen=new Pen(new SolidColorBrush(Color.FromRgb(189,151,202)),1.4);var rect=new Rect(2,2,Math.Max(1,w-4),Math.Max(1,h-12));
            // Styles 8–16 are drawn by Decoration52 as indices 1–9 inside a slightly different
            // inset rect, and they skip the shapes below.
            if(Style>=8){Decoration52.Draw(dc,new Rect(3,4,Math.Max(1,w-6),Math.Max(1,h-10)),Style-7,true);return;}
            if(Style==4){dc.DrawRoundedRectangle(fill,pen,rect,20,20);dc.DrawEllipse(fill,pen,new Point(26,h-9),4,3);dc.DrawEllipse(fill,pen,new Point(16,h-3),2,2);return;}
            // Invariant formatting always writes '.' as the decimal separator, so Geometry.Parse
            // reads the coordinates correctly under comma-decimal cultures. Styles 0 and 7 use the
            // default branch: a rounded rectangle merged with a tail triangle, with a corner
            // radius of 22 for style 7 and 12 otherwise.
            Geometry shape=Style switch{
                1=>Geometry.Parse(FormattableString.Invariant($"M 5,2 L {w-3},5 {w-7},{h-14} 29,{h-14} 14,{h-2} 18,{h-14} 3,{h-18} Z")),
                2=>Geometry.Parse(FormattableString.Invariant($"M 17,2 L {w-17},2 {w-2},15 {w-8},{h-17} 36,{h-17} 21,{h-2} 23,{h-17} 2,{h-17} 2,17 Z")),
                3=>StarGeometry(w,h),
                5=>Geometry.Parse(FormattableString.Invariant($"M 12,2 L {w-13},2 {w-2},13 {w-2},{h-21} {w-14},{h-10} 30,{h-10} 14,{h-2} 20,{h-10} 2,{h-10} 2,12 Z")),
                6=>Geometry.Parse(FormattableString.Invariant($"M 2,2 L {w-2},2 {w-10},{(h-10)/2} {w-2},{h-10} 17,{h-10} 8,{h-2} 8,{h-10} 2,{h-10} Z")),
                _=>new CombinedGeometry(GeometryCombineMode.Union,new RectangleGeometry(rect,Style==7?22:12,Style==7?22:12),Geometry.Parse(FormattableString.Invariant($"M 22,{h-12} L 14,{h-2} 39,{h-12} Z")))
            };
            dc.DrawGeometry(fill,pen,shape);
            // Style 5 adds two short accent strokes inside its top-left and bottom-right cut
            // corners.
            if(Style==5){dc.DrawLine(pen,new Point(12,7),new Point(35,7));dc.DrawLine(pen,new Point(w-12,h-16),new Point(w-35,h-16));}
            if(Style==7){dc.DrawEllipse(null,pen,new Point(w-12,10),4,4);dc.DrawEllipse(Theme.Pink,null,new Point(12,13),2,2);}
        }
        private static Geometry StarGeometry(double w,double h)
        {
            var points=new List<Point>();
            // The 32 points step by π/16 (11.25°) around an ellipse centred at (w/2, (h-10)/2).
            // Even points sit on the full radius and odd points at 87%, which gives 16 shallow
            // spikes. For w=200, point 0 is (198, centre y) and point 1 is about 87% of 98 px out,
            // at 11.25°.
            for(int i=0;i<32;i++){var angle=i*Math.PI/16;var scale=i%2==0?1:.87;points.Add(new Point(w/2+Math.Cos(angle)*(w/2-2)*scale,(h-10)/2+Math.Sin(angle)*(h-14)/2*scale));}
            var star=new StreamGeometry();
            // The figure is filled and closed, so PolyLineTo only needs the remaining 31 points;
            // the closing edge back to point 0 is implied.
            using(var context=star.Open()){context.BeginFigure(points[0],true,true);context.PolyLineTo(points.Skip(1).ToArray(),true,false);}
            return star;
        }
    }
}
