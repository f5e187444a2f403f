/*
 * Draws decorative frame borders into a WPF DrawingContext, around either a rounded rectangle or a
 * circle, in one of fourteen styles picked by an integer theme. Draw sets a scale factor and
 * clipping, then each theme strokes a banded outline with TheBorder and places small motifs at
 * fractions of the perimeter that At turns into points. Each motif is drawn in its own coordinates
 * around the origin and is placed by Local, which pushes translate, rotate and scale transforms
 * and pops them afterwards. Theme values other than 0 to 13 push and pop only the clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
namespace Lanraro;

internal static class ReferenceBorders46
{
  static Brush B(string c)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(c));
  /// <summary>
  /// Every pen here has round caps and joins. Its width is in current drawing units, so any pushed
  /// ScaleTransform scales it too.
  /// </summary>
  static Pen P(Brush b,double w=1)=>new(b,w){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round};
  static readonly Brush Ink=B("#09090B"),White=B("#F4F0E8"),Red=B("#C30C27"),Silver=B("#B9BDC1"),Pink=B("#DF6974");
  /// <summary>
  /// Fourteen display names, the same count as the theme cases 0 to 13 in Draw.
  /// </summary>
  internal static readonly string[] Names={"Crimson Wonderland","Heart collage","Crimson script","Lanraro vines","Phantom stars","Monochrome clock","Masquerade cards","Web of eyes","Barbed obsidian","Love letters","Red encore","Manga fangs","Watchful shards","Error signal"};
  /// <summary>
  /// Builds a closed, filled polygon whose figure starts at the first point, so the sequence must
  /// not be empty. The geometry is frozen before it is returned.
  /// </summary>
  static Geometry Poly(IEnumerable<Point> points){var p=points.ToArray();var g=new StreamGeometry();using(var c=g.Open()){c.BeginFigure(p[0],true,true);c.PolyLineTo(p.Skip(1).ToArray(),true,false);}g.Freeze();return g;}
  static void Shape(DrawingContext d,string path,Brush fill,Pen pen){d.DrawGeometry(fill,pen,Geometry.Parse(path));}
  /// <summary>
  /// Centres the text on p by shifting it back by half its measured width and height. It uses the
  /// invariant culture and 1 pixel per DIP.
  /// </summary>
  static void Txt(DrawingContext d,string text,Point p,double size,Brush color,string font="Georgia"){var f=new FormattedText(text,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(font),size,color,1);d.DrawText(f,new Point(p.X-f.Width/2,p.Y-f.Height/2));}
  /// <summary>
  /// Maps a perimeter fraction t to a point on the border path. A positive offset moves the point
  /// outward for both shapes.
  /// </summary>
  static Point At(double w,double h,double t,bool circle,double offset=0)
  {
    // Circle: t=0 is the top, and t grows clockwise on screen because y points down. The radius
    // depends only on width, e.g. w=160 gives 69.6 plus offset.
    if(circle){double a=t*Math.PI*2-Math.PI/2,r=w*.435+offset;return new(w/2+Math.Cos(a)*r,h/2+Math.Sin(a)*r);}
    // Rectangle: t is wrapped into [0,1) even when negative (-.25 becomes .75), then the inset box
    // is walked clockwise from its top-left corner along the top, right, bottom and left edges.
    // For w=700, h=300: width 672, height 272, total 1888, and t=.5 gives m=944, which passes the
    // top and exactly the right edge, landing on the bottom at (686,286).
    double inset=14-offset,x=inset,y=inset,width=w-inset*2,height=h-inset*2,total=2*(width+height),m=((t%1)+1)%1*total;if(m<width)return new(x+m,y);m-=width;if(m<height)return new(x+width,y+m);m-=height;if(m<width)return new(x+width-m,y+height);return new(x,y+height-(m-width));
  }
  /// <summary>
  /// Inset is the distance in from the edge; 14 matches At's default path, and a larger inset
  /// shrinks the circle's radius by the same amount. Rectangle corners have radius 9.
  /// </summary>
  static void Ring(DrawingContext d,double w,double h,bool circle,Brush brush,double thickness,double inset=14)
  {if(circle)d.DrawEllipse(null,P(brush,thickness),new(w/2,h/2),w*.435-(inset-14),w*.435-(inset-14));else d.DrawRoundedRectangle(null,P(brush,thickness),new Rect(inset,inset,Math.Max(0,w-inset*2),Math.Max(0,h-inset*2)),9,9);}
  /// <summary>
  /// A star with n points has 2n vertices, alternating between radius r and .42r, with the first at
  /// the top; n=5 gives ten vertices 36° apart.
  /// </summary>
  static void Star(DrawingContext d,Point p,double r,Brush fill,Pen pen=null,int n=5){var pts=Enumerable.Range(0,n*2).Select(i=>{double a=-Math.PI/2+i*Math.PI/n,rr=i%2==0?r:r*.42;return new Point(p.X+Math.Cos(a)*rr,p.Y+Math.Sin(a)*rr);});d.DrawGeometry(fill,pen,Poly(pts));}

  /// <summary>
  /// WPF applies the transform pushed last first, so motif coordinates are scaled, then rotated by
  /// rotation degrees, then moved to p. The three pops must match the three pushes.
  /// </summary>
  static void Local(DrawingContext d,Point p,double scale,double rotation,Action draw)
  {
    d.PushTransform(new TranslateTransform(p.X,p.Y));
    d.PushTransform(new RotateTransform(rotation));
    d.PushTransform(new ScaleTransform(scale,scale));
    draw();
    d.Pop();d.Pop();d.Pop();
  }
  static void Heart(DrawingContext d,Brush fill,double scale=1)
  {d.PushTransform(new ScaleTransform(scale,scale));Shape(d,"M 0,8 C -3,4 -12,-1 -11,-6 C -10,-13 -2,-13 0,-7 C 3,-13 11,-12 12,-6 C 13,0 4,5 0,8 Z",fill,P(Ink,.8));d.Pop();}
  /// <summary>
  /// Five petals at radius 4, spaced 72° apart, with even indexes in the darker red, then a centre
  /// and two leaves.
  /// </summary>
  static void Rose(DrawingContext d){for(int i=0;i<5;i++){double a=i*Math.PI*2/5;d.DrawEllipse(B(i%2==0?"#6D0A1C":"#A41A30"),P(Ink,.7),new Point(Math.Cos(a)*4,Math.Sin(a)*4),5,4);}d.DrawEllipse(Red,P(White,.45),new Point(0,0),3,2.6);Shape(d,"M -10,7 Q -16,3 -13,-3 Q -6,-1 -6,5 Z",B("#334B36"),P(Ink,.5));Shape(d,"M 7,6 Q 17,2 14,-4 Q 7,-3 5,3 Z",B("#253C2B"),P(Ink,.5));}
  static void Eye(DrawingContext d,Brush line){Shape(d,"M -13,0 Q 0,-12 13,0 Q 0,10 -13,0 Z",Ink,P(line,1.3));d.DrawEllipse(line,null,new Point(0,0),4,5);d.DrawEllipse(Ink,null,new Point(0,0),1.6,3.5);d.DrawEllipse(White,null,new Point(1,-2),.9,.9);}
  static void Card(DrawingContext d,string symbol,Brush suit){d.DrawRoundedRectangle(White,P(Ink,1),new Rect(-7,-11,14,22),1,1);Txt(d,symbol,new Point(0,0),11,suit);Txt(d,"A",new Point(-3,-7),4,suit);}
  static void Butterfly(DrawingContext d){Shape(d,"M 0,0 Q -7,-15 -14,-9 Q -18,-1 -3,4 Q -16,8 -9,13 Q -4,13 0,1 Z",White,P(Red,.7));Shape(d,"M 0,0 Q 7,-15 14,-9 Q 18,-1 3,4 Q 16,8 9,13 Q 4,13 0,1 Z",White,P(Red,.7));for(int i=0;i<3;i++){d.DrawLine(P(Silver,.7),new Point(0,0),new Point(-11,-7+i*7));d.DrawLine(P(Silver,.7),new Point(0,0),new Point(11,-7+i*7));}d.DrawLine(P(Ink,1.6),new Point(0,-5),new Point(0,9));}
  /// <summary>
  /// A quarter web: six spokes from 0° to 90° in 18° steps, then four rings, each made of five arcs
  /// between neighbouring spokes. Each arc's control point at .82 of the radius makes it sag toward
  /// the centre. Everything lies toward +x and +y.
  /// </summary>
  static void Web(DrawingContext d,double radius){for(int i=0;i<6;i++){double a=i*Math.PI/10;d.DrawLine(P(Silver,.8),new Point(0,0),new Point(Math.Cos(a)*radius,Math.Sin(a)*radius));}for(int ring=1;ring<=4;ring++){double r=radius*ring/4;for(int i=0;i<5;i++){double a=i*Math.PI/10,b=(i+1)*Math.PI/10;var g=new StreamGeometry();using(var c=g.Open()){c.BeginFigure(new Point(Math.Cos(a)*r,Math.Sin(a)*r),false,false);c.QuadraticBezierTo(new Point(Math.Cos((a+b)/2)*r*.82,Math.Sin((a+b)/2)*r*.82),new Point(Math.Cos(b)*r,Math.Sin(b)*r),true,false);}d.DrawGeometry(null,P(Silver,.7),g);}}}
  /// <summary>
  /// Twelve teeth, one every 30°, each a radial stroke from radius 6 to 10.
  /// </summary>
  static void Gear(DrawingContext d){d.DrawEllipse(null,P(Silver,1),new Point(0,0),8,8);d.DrawEllipse(null,P(White,.7),new Point(0,0),4,4);for(int i=0;i<12;i++){double a=i*Math.PI/6;d.DrawLine(P(Silver,1.3),new Point(Math.Cos(a)*6,Math.Sin(a)*6),new Point(Math.Cos(a)*10,Math.Sin(a)*10));}}
  static void Mask(DrawingContext d,bool sad){Shape(d,"M -10,-10 Q 0,-13 10,-10 L 8,2 Q 0,15 -8,2 Z",White,P(Ink,.9));d.DrawEllipse(Ink,null,new Point(-4,-3),2,1.3);d.DrawEllipse(Ink,null,new Point(4,-3),2,1.3);Shape(d,sad?"M -5,5 Q 0,-1 5,5":"M -5,2 Q 0,9 5,2",null,P(Ink,1.2));}
  static void Guitar(DrawingContext d){Shape(d,"M -1,-18 L 3,-18 L 2,0 Q 9,-4 10,3 Q 10,8 6,10 Q 9,17 2,19 Q -8,19 -9,11 Q -13,5 -7,1 Q -4,-1 -1,2 Z",Red,P(White,.7));d.DrawLine(P(Silver,.7),new Point(1,-16),new Point(-1,13));d.DrawEllipse(Ink,null,new Point(0,10),2,3);d.DrawRectangle(Silver,null,new Rect(0,-21,5,4));}
  static void ErrorBox(DrawingContext d){d.DrawRectangle(Ink,P(Silver,1),new Rect(-18,-13,36,26));d.DrawRectangle(White,null,new Rect(-17,-12,34,5));Txt(d,"Error",new Point(-7,-10),4,Ink,"Arial");Txt(d,"×",new Point(14,-10),5,Ink,"Arial");d.DrawEllipse(White,null,new Point(-11,0),4,4);Txt(d,"×",new Point(-11,0),7,Ink,"Arial");Txt(d,"ERROR",new Point(5,0),4,White,"Arial");for(int i=0;i<3;i++)d.DrawRectangle(null,P(White,.5),new Rect(-15+i*10,7,8,4));}

  internal static void Draw(DrawingContext d,double w,double h,int theme,bool circle)
  {
    // Areas under 24 px on either side draw nothing. Ring clamps a rectangle's width and height
    // at zero when an inset is too deep for a small area.
    if(w<24||h<24)return;
    // s scales both motifs and band widths: w/160 for circles (w=320 gives 2), and w/700 clamped
    // to .55–1.15 for rectangles (w=350 gives .5, raised to .55).
    double s=circle?w/160:Math.Clamp(w/700,.55,1.15);
    // Keeps motifs that are pushed outward near the edges inside the area.
    d.PushClip(new RectangleGeometry(new Rect(0,0,w,h)));
    // For circles, a second clip removes the disc of radius .398w, so only the ring outside it
    // paints. The border path at .435w lies in that ring.
    if(circle)d.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,new RectangleGeometry(new Rect(0,0,w,h)),new EllipseGeometry(new Point(w/2,h/2),w*.398,w*.398)));
    // Circles get 24 repeated motifs. Rectangles get one per 24 px of width plus height, at least
    // 30, e.g. 700+300 gives 41.
    int count=circle?24:Math.Max(30,(int)((w+h)/24));
    Point At2(double t,double o=0)=>At(w,h,t,circle,o);
    // Shadows the static Local and multiplies by s. Direct calls to ReferenceBorders46.Local below
    // pass s themselves.
    void Local(Point p,double z,double angle,Action draw)=>ReferenceBorders46.Local(d,p,s*z,angle,draw);
    // Strokes a band width*s wide centred on the 14 px path. A 1.2*s edge line runs along its
    // outer side (smaller inset) and a .7*s line along its inner side.
    void TheBorder(Brush main,Brush edge,double width=7){Ring(d,w,h,circle,main,width*s,14);Ring(d,w,h,circle,edge,1.2*s,14-width*s/2);Ring(d,w,h,circle,edge,.7*s,14+width*s/2);}
    switch(theme)
    {
      // Twelve numerals at twelfths of the perimeter, with XII at t=0. Each lambda runs inside
      // Local before the loop moves on, so it reads the current i.
      case 0:TheBorder(Red,White,9);for(int i=0;i<12;i++){double t=i/12.0;Local(At2(t),.65,0,()=>Txt(d,new[]{"XII","I","II","III","IV","V","VI","VII","VIII","IX","X","XI"}[i],new Point(),10,White));}
        // Cards are tilted by (t-.15)*120 degrees: t=.1 gives -6° and t=.25 gives 12°.
        foreach(double t in new[]{.1,.16,.2,.25})Local(At2(t),.95,(t-.15)*120,()=>Card(d,"♥",Red));Local(At2(.02),.9,0,()=>{d.DrawRoundedRectangle(Red,P(Ink,1),new Rect(-8,-12,16,11),3,3);d.DrawRectangle(Red,null,new Rect(-3,-3,6,5));});Local(At2(.57),1.1,25,()=>Butterfly(d));Local(At2(.9),1.1,-25,()=>Butterfly(d));Local(At2(.68),1.05,-15,()=>{d.DrawRoundedRectangle(White,P(Red,1.5),new Rect(-10,-9,20,17),3,5);d.DrawEllipse(null,P(White,2),new Point(13,-1),5,6);d.DrawEllipse(White,P(Red,1),new Point(0,8),14,3);});Local(At2(.38),1.15,0,()=>Rose(d));break;
      // Every fifth petal, where i%5 is 0, gets a dot.
      case 1:TheBorder(Pink,White,11);for(int i=0;i<count;i++){var p=At2((double)i/count);ReferenceBorders46.Local(d,p,s,0,()=>{Shape(d,"M -8,0 L -5,-6 -1,-3 3,-8 6,-2 11,1 5,4 0,2 -4,5 Z",White,null);if(i%5==0)d.DrawEllipse(Ink,null,new Point(7,-3),.8,.8);});}
        Local(At2(.15),1.2,-18,()=>{Heart(d,Red);Shape(d,"M 0,-8 L -3,-18 2,-19 5,-9 M 4,-7 L 10,-15",null,P(Red,4));Shape(d,"M -7,-3 Q 0,5 8,-4",null,P(Ink,.8));});Local(At2(.64),1.25,0,()=>Rose(d));Local(At2(.27),.95,0,()=>Rose(d));break;
      // Twice count dots. Each is shifted radially by (i%7-3)*s, from -3s to 3s, with radius .7s
      // to 3.5s set by i%5. Every third dot is white, and every ninth gets a drop.
      case 2:TheBorder(B("#640513"),Red,9);for(int i=0;i<count*2;i++){var p=At2((double)i/(count*2),(i%7-3)*s);double r=(i%5+1)*.7*s;d.DrawEllipse(i%3==0?White:Red,null,p,r,r);if(i%9==0)ReferenceBorders46.Local(d,p,s,0,()=>Shape(d,"M 0,0 Q -4,10 0,14 Q 4,10 0,0 Z",Red,null));}
        // Five words on consecutive spots from t=.65 to t=.81.
        for(int i=0;i<5;i++)Local(At2(.65+i*.04),.8,0,()=>Txt(d,new[]{"愛","記憶","夢","心","永遠"}[i],new Point(),10,White,"Yu Gothic"));break;
      // The same vine path is stroked three times: widest dark first, then red, then a thin
      // highlight, so each later stroke sits on the earlier ones. Each vine is rotated i*23
      // degrees.
      case 3:TheBorder(B("#661022"),Ink,10);for(int i=0;i<count;i++)ReferenceBorders46.Local(d,At2((double)i/count),s,i*23,()=>{Shape(d,"M -11,4 C -14,-5 -5,-9 0,-5 C 5,-1 2,4 7,2 L 10,-3",null,P(Ink,6));Shape(d,"M -11,4 C -14,-5 -5,-9 0,-5 C 5,-1 2,4 7,2 L 10,-3",null,P(Red,4));Shape(d,"M -11,4 C -14,-5 -5,-9 0,-5 C 5,-1 2,4 7,2 L 10,-3",null,P(B("#F17470"),.6));});
        foreach(double t in new[]{.03,.29,.54,.79})Local(At2(t),1.2,0,()=>{d.DrawEllipse(B("#FFE6A4"),P(Ink,2),new Point(0,0),7,7);d.DrawEllipse(B("#AA363F"),null,new Point(1,0),2.5,4);d.DrawRectangle(White,null,new Rect(-3,-3,2,2));});break;
      // Each shard is rotated i*61 degrees, and every fourth one gets a star.
      case 4:TheBorder(Red,White,10);for(int i=0;i<count;i++){var p=At2((double)i/count);ReferenceBorders46.Local(d,p,s,i*61,()=>{Shape(d,"M -8,-7 L 9,-7 2,1 10,8 -7,8 0,0 Z",Ink,P(White,1.3));if(i%4==0)Star(d,new Point(0,0),9,White,P(Ink,1.2));});}
        foreach(double t in new[]{.12,.38,.7})Local(At2(t),1.25,t*240,()=>{d.DrawRectangle(Ink,P(Red,2),new Rect(-15,-9,30,18));Eye(d,White);});break;
      // Dots are shifted horizontally by -4s, 0 or +4s, with radius .8s to 2.8s, both following
      // i%3.
      case 5:TheBorder(B("#5E6267"),White,10);for(int i=0;i<12;i++){double t=i/12.0;Local(At2(t),.75,0,()=>Txt(d,new[]{"XII","I","II","III","IV","V","VI","VII","VIII","IX","X","XI"}[i],new Point(),12,White));}for(int i=0;i<count;i++){var p=At2((double)i/count);d.DrawEllipse(Ink,null,new Point(p.X+(i%3-1)*4*s,p.Y),(.8+i%3)*s,(.8+i%3)*s);}Local(At2(.18),.95,0,()=>Gear(d));Local(At2(.22),.65,0,()=>Gear(d));Local(At2(.59),1.1,-50,()=>{d.DrawRectangle(Silver,P(White,.6),new Rect(-2,-22,4,39));Shape(d,"M -7,-12 L 7,-12 M 0,18 L 0,24",null,P(White,2));});break;
      // An extra white ring sits at inset 19, and its thickness of 1 is not multiplied by s.
      case 6:TheBorder(Ink,White,10);for(int i=0;i<count;i++){var p=At2((double)i/count);d.DrawEllipse(Ink,P(White,.6),p,5*s,5*s);}Ring(d,w,h,circle,White,1,19);Local(At2(.85),1.2,-25,()=>Mask(d,false));Local(At2(.9),1.1,15,()=>Mask(d,true));Local(At2(.36),1.2,18,()=>Card(d,"♠",Ink));Local(At2(.4),1.1,-10,()=>Card(d,"♥",Ink));Local(At2(.14),.95,0,()=>{Shape(d,"M -12,4 Q -18,-7 -10,-11 Q -4,-10 0,-3 Q 2,-19 8,-13 Q 12,-8 7,-2 Q 21,-11 17,0 L 11,7 -11,7 Z",Ink,P(White,1.2));d.DrawEllipse(White,null,new Point(-10,-11),2,2);d.DrawEllipse(White,null,new Point(8,-13),2,2);});break;
      // One web sits at t=.82 on circles and at the top-left corner (t=0) on rectangles; the other
      // sits at t=.5, turned 180°. Eight eyes sit at eighths of the perimeter.
      case 7:TheBorder(Ink,Silver,6);Local(At2(circle?.82:0),1.4,0,()=>Web(d,28));Local(At2(.5),1.3,180,()=>Web(d,24));for(int i=0;i<8;i++)Local(At2(i/8.0),.65,i*23,()=>{Eye(d,Silver);Txt(d,"?",new Point(12,-6),8,Silver,"Arial");});break;
      // count/2 is integer division, so 24 gives twelve crossed marks at twelfths of the
      // perimeter.
      case 8:TheBorder(B("#202125"),Ink,12);for(int i=0;i<count*2;i++){var p=At2((double)i/(count*2));d.DrawLine(P(i%2==0?Silver:B("#505155"),.45),new Point(p.X-3*s,p.Y-4*s),new Point(p.X+5*s,p.Y+4*s));}Ring(d,w,h,circle,Silver,1.4,10);Ring(d,w,h,circle,Silver,1.2,17);for(int i=0;i<count/2;i++)Local(At2((double)i/(count/2)),.85,i*37,()=>{d.DrawLine(P(Silver,1),new Point(-8,-6),new Point(8,6));d.DrawLine(P(Silver,1),new Point(-8,6),new Point(8,-6));Shape(d,"M -7,-6 L -11,-11 -7,-7 M 8,6 L 12,11 8,7",null,P(White,.8));});break;
      case 9:TheBorder(B("#CBBDA4"),White,10);for(int i=0;i<count;i++)Local(At2((double)i/count),.8,0,()=>{d.DrawRectangle(B("#DDD4BD"),P(B("#817461"),.4),new Rect(-9,-5,18,10));Txt(d,i%3==0?"Love?":"love",new Point(),6,Ink);});Local(At2(.12),1.35,-10,()=>{Rose(d);Eye(d,White);});Local(At2(.65),1.3,0,()=>Rose(d));Local(At2(.72),.75,25,()=>Butterfly(d));Local(At2(.06),.6,-30,()=>Butterfly(d));break;
      case 10:TheBorder(B("#580B17"),Red,7);Ring(d,w,h,circle,White,1.6,10);for(int i=0;i<count;i++)Local(At2((double)i/count),.7,i*37,()=>{d.DrawEllipse(null,P(Red,1.8),new Point(),3,6);if(i%5==0)Star(d,new Point(4,0),7,Ink,P(Red,1),5);});Local(At2(.66),1.1,-30,()=>Guitar(d));Local(At2(.18),.85,0,()=>Web(d,24));Local(At2(.05),.65,0,()=>Txt(d,"XOXO",new Point(),9,Red,"Arial"));for(int i=0;i<7;i++)Local(At2(i/7.0),.6,0,()=>{for(int p=0;p<5;p++){double a=p*Math.PI*2/5;d.DrawEllipse(White,null,new Point(Math.Cos(a)*4,Math.Sin(a)*4),2,3);}d.DrawEllipse(Red,null,new Point(),1.5,1.5);});break;
      case 11:TheBorder(Ink,White,9);for(int i=0;i<count;i++)Local(At2((double)i/count),1,i*29,()=>{Shape(d,"M -5,-7 L 0,-14 5,-7 4,4 0,9 -4,4 Z",Ink,P(White,1.1));if(i%3==0)for(int p=0;p<5;p++)d.DrawEllipse(Silver,null,new Point(-8+p*4,10),.6,.6);});Local(At2(.78),1.2,-15,()=>Txt(d,"!!",new Point(),19,White,"Arial Black"));break;
      case 12:TheBorder(Ink,Silver,8);for(int i=0;i<count;i++)Local(At2((double)i/count),1,i*51,()=>{Shape(d,"M -7,4 L -3,-11 4,-2 10,3 Z",B("#424349"),P(Ink,1));if(i%2==0)Eye(d,Silver);});break;
      // Squares are drawn only for i = 0, 3, 6 and 9, which are the quarter points. Each checker
      // patch is 4 by 3 cells of 4 units.
      case 13:TheBorder(Ink,White,4);for(int i=0;i<12;i++){if(i%3==0){var p=At2(i/12.0);d.DrawRectangle(Ink,null,new Rect(p.X-5*s,p.Y-5*s,10*s,10*s));}}foreach(double t in new[]{.15,.2,.55})Local(At2(t),1.2,20,()=>{for(int y=0;y<3;y++)for(int x=0;x<4;x++)d.DrawRectangle((x+y)%2==0?White:Ink,null,new Rect(-8+x*4,-6+y*4,4,4));});Local(At2(.7),1.05,0,()=>ErrorBox(d));Local(At2(.9),.8,-8,()=>{Txt(d,"ERROR",new Point(0,-5),10,White,"Arial");Txt(d,"ERROR",new Point(1,5),10,White,"Arial");});break;
    }
    // Without braces the if covers only the first Pop. That Pop removes the circle's exclusion
    // clip, and the second always removes the outer clip, matching the earlier pushes.
    if(circle)d.Pop();d.Pop();
  }
}
