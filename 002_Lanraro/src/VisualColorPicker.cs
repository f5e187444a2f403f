/*
 * Holds a color as hue, saturation and value and shows it in four ways: a 240x138 saturation/value
 * bitmap painted for the current hue, a hue slider, a swatch and a hex text box. Dragging in the
 * field sets saturation and value, the slider sets hue, and a complete hex entry (typed or from a
 * preset) is converted back to HSV. The syncing flag mutes the slider and text handlers while code
 * writes to those controls, so updates do not loop. ColorChanged reports the uppercase #RRGGBB
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Lanraro;

/// A small visual picker: saturation/value field, hue slider, swatch + hex readout.
public sealed class VisualColorPicker : StackPanel
{
    public event Action<string>? ColorChanged;
    private readonly Image field = new Image { Height = 138, Stretch = Stretch.Fill };
    private readonly Canvas marker = new Canvas { IsHitTestVisible = false };
    private readonly Ellipse ring = new Ellipse
        { Width = 14, Height = 14, Stroke = Brushes.White, StrokeThickness = 2, Fill = Brushes.Transparent };
    private readonly Slider hue = new Slider { Minimum = 0, Maximum = 360, IsMoveToPointEnabled = true, Margin = new Thickness(0, 10, 0, 10) };
    private readonly TextBox hex = new TextBox { MaxLength = 7, FontSize = 18 };
    private readonly Border swatch = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 10, 0) };
    /// <summary>
    /// Static, so all pickers share it: one frozen bitmap per exact hue value, cleared once it
    /// holds more than 48.
    /// </summary>
    private static readonly Dictionary<double, BitmapSource> fields = new Dictionary<double, BitmapSource>();
    /// <summary>
    /// h is in degrees from 0 to 360; s and v run from 0 to 1.
    /// </summary>
    private double h, s = 1, v = 1; private bool syncing;

    public VisualColorPicker(string initial)
    {
        Grid area = new Grid { Height = 138, ClipToBounds = true, Cursor = Cursors.Cross }; area.Children.Add(field); marker.Children.Add(ring); area.Children.Add(marker); Children.Add(area);
        LinearGradientBrush strip = new LinearGradientBrush(); foreach(var stop in new[]{(0d,Colors.Red),(.167,Colors.Yellow),(.333,Colors.Lime),(.5,Colors.Cyan),(.667,Colors.Blue),(.833,Colors.Magenta),(1d,Colors.Red)})strip.GradientStops.Add(new GradientStop(stop.Item2, stop.Item1)); Children.Add(new Border { Height=8,CornerRadius=new CornerRadius(4),Background=strip,Margin=new Thickness(0,10,0,0)}); hue.ToolTip="Hue"; Children.Add(hue);
        DockPanel editor=new DockPanel(); editor.Children.Add(swatch); editor.Children.Add(hex); Children.Add(editor);
        WrapPanel presets=new WrapPanel { Margin = new Thickness(0, 12, 0, 12) };
        foreach(string color in new[]{"#000000","#100C12","#EEE7EA","#FF9CAA","#F4D64A","#45BDD0","#8879D9","#6BA782"})
        {
            Button preset = new Button { Width = 32, Height = 32, Padding = new Thickness(0), Margin = new Thickness(0, 0, 6, 6), ToolTip = color, Content = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(5), Background = MainWindow.ProfileBrush(color, "#100C12") } };
            preset.Click += (_, _) => hex.Text = color; presets.Children.Add(preset);
        }
        Children.Add(presets);
        hue.ValueChanged+=(_,_)=>{if(!syncing){h=hue.Value;Paint();Emit();}};
        // Only a full # plus six hex digits is parsed, so partial typing is ignored; the text
        // itself is left as typed.
        hex.TextChanged+=(_,_)=>{if(!syncing&&System.Text.RegularExpressions.Regex.IsMatch(hex.Text,@"\A#[0-9a-fA-F]{6}\z")){FromColor(MainWindow.ProfileBrush(hex.Text, "#100C12").Color);ColorChanged?.Invoke(hex.Text.ToUpperInvariant());}};
        // Mouse capture keeps the drag sampling outside the area, and release samples once more.
        // The ring is repositioned on resize because its position scales with the field's actual
        // size.
        area.MouseLeftButtonDown+=(_,e)=>{area.CaptureMouse();Sample(e);e.Handled=true;};area.MouseMove+=(_,e)=>{if(area.IsMouseCaptured)Sample(e);};area.MouseLeftButtonUp+=(_,e)=>{Sample(e);area.ReleaseMouseCapture();};area.SizeChanged+=(_,_)=>PositionRing();
        // ColorChanged has no subscribers yet, so the TextChanged this assignment triggers
        // notifies no one.
        FromColor(MainWindow.ProfileBrush(initial, "#100C12").Color);hex.Text=initial;
    }
    /// <summary>
    /// Six 60-degree sectors place the chroma c and intermediate x; m lifts all three channels. For
    /// h=120, s=1, v=1: c=1, x=0, sector 2 gives (0,1,0), #00FF00. h=360 falls in sector 0 and
    /// gives red again.
    /// </summary>
    private static System.Windows.Media.Color Hsv(double h,double s,double v){double c=v*s,x=c*(1-Math.Abs(h/60%2-1)),m=v-c;var r=((int)(h/60)%6) switch{0=>(c,x,0d),1=>(x,c,0d),2=>(0d,c,x),3=>(0d,x,c),4=>(x,0d,c),_=>(c,0d,x)};return System.Windows.Media.Color.FromRgb((byte)Math.Round((r.Item1+m)*255),(byte)Math.Round((r.Item2+m)*255),(byte)Math.Round((r.Item3+m)*255));}
    /// <summary>
    /// Grays (d=0) keep the previous hue. For #FF9CAA, red is max and d≈0.388. (g-b)/d≈-0.142 keeps
    /// its sign under %, so 60*(-0.142)+360 gives h≈351.5, with s≈0.388 and v=1.
    /// </summary>
    private void FromColor(System.Windows.Media.Color c){double r=c.R/255d,g=c.G/255d,b=c.B/255d,max=Math.Max(r,Math.Max(g,b)),min=Math.Min(r,Math.Min(g,b)),d=max-min;v=max;s=max==0?0:d/max;if(d>0){h=(60*(max==r?((g-b)/d%6):max==g?((b-r)/d+2):((r-g)/d+4))+360)%360;}syncing=true;hue.Value=h;syncing=false;Paint();swatch.Background=new SolidColorBrush(c);PositionRing();}
    /// <summary>
    /// Columns run saturation 0 to 1 and rows are flipped so the top row has value 1. Bytes go in
    /// B, G, R, A order for Bgra32, with a stride of 960.
    /// </summary>
    private void Paint(){double key=h;if(fields.TryGetValue(key,out BitmapSource? cached)){field.Source=cached;return;}const int w=240,hgt=138;byte[] px=new byte[w*hgt*4];for(int y=0,yy=hgt-1;y<hgt;y++,yy--){for(int x=0;x<w;x++){var cc=Hsv(h,x/(double)(w-1),yy/(double)(hgt-1));int i=(y*w+x)*4;px[i]=cc.B;px[i+1]=cc.G;px[i+2]=cc.R;px[i+3]=255;}}var image=BitmapSource.Create(w,hgt,96,96,PixelFormats.Bgra32,null,px,w*4);image.Freeze();if(fields.Count>48)fields.Clear();fields[key]=image;field.Source=image;}
    /// <summary>
    /// The ring is 14 pixels wide, so 7 is subtracted to centre it.
    /// </summary>
    private void PositionRing(){Canvas.SetLeft(ring,s*field.ActualWidth-7);Canvas.SetTop(ring,(1-v)*field.ActualHeight-7);}
    /// <summary>
    /// Math.Max(1, …) avoids dividing by zero before layout, and the clamp keeps points dragged
    /// outside within 0 to 1.
    /// </summary>
    private void Sample(MouseEventArgs e){var p=e.GetPosition(field);s=Math.Clamp(p.X/Math.Max(1,field.ActualWidth),0,1);v=1-Math.Clamp(p.Y/Math.Max(1,field.ActualHeight),0,1);Emit();}
    /// <summary>
    /// The hex text is written while syncing is set so TextChanged does not parse it back.
    /// </summary>
    private void Emit(){var c=Hsv(h,s,v);string x=$"#{c.R:X2}{c.G:X2}{c.B:X2}";syncing=true;hex.Text=x;syncing=false;swatch.Background=new SolidColorBrush(c);PositionRing();ColorChanged?.Invoke(x);}
}
