/*
 * Draws a fixed-height progress card for a download or install: an eased progress figure, a
 * segmented bar, a swaying jar image and a size and speed readout. Callers drive it with Begin,
 * then any number of Report calls, then Complete or Fail, and Report never moves progress
 * backwards. A per-frame rendering hook eases the drawn value toward the reported one. The hook is
 * attached only while the card is started, loaded and visible, and it is removed once the card is
 * verified and fully drawn, or on Fail or unload. One stopwatch times the frames, the sway
 * animation and the average speed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanraro;
public sealed class LanraroDownload : FrameworkElement
{
    /// <summary>
    /// Loads an image from the app's Assets pack resources in full at load time and freezes it, so
    /// the static fields can share it.
    /// </summary>
    static BitmapSource Asset(string name){var b=new BitmapImage();b.BeginInit();b.UriSource=new Uri("pack://application:,,,/Assets/"+name);b.CacheOption=BitmapCacheOption.OnLoad;b.EndInit();b.Freeze();return b;}
    static readonly BitmapSource jar=Asset("Lanraro-update-jar.png"), room=Asset("Lanraro-update-stars.png");
    readonly Stopwatch clock=new();
    /// <summary>
    /// value is the latest reported fraction and shown is the eased fraction that is drawn;
    /// lastFrame is the stopwatch time of the last applied frame, and hooked records whether Frame
    /// is subscribed so it is never added twice.
    /// </summary>
    double value,shown,lastFrame;bool hooked,verified,started;long bytes;string version="";
    internal bool Animating=>hooked;internal double DisplayProgress=>shown;
    /// <summary>
    /// Load and visibility changes attach or detach the frame hook, so a hidden or unloaded card
    /// does no per-frame work.
    /// </summary>
    public LanraroDownload(){Height=310;MinWidth=270;Margin=new Thickness(0,18,0,12);Loaded+=(_,_)=>Animate();Unloaded+=(_,_)=>Stop();IsVisibleChanged+=(_,_)=>{if(IsVisible)Animate();else Stop();};}
    public bool InstallationMode{get;set;}
    /// <summary>
    /// Resets all progress and restarts the stopwatch, so speed and animation time count from this
    /// call.
    /// </summary>
    public void Begin(string release,long length){version=release;bytes=length;value=shown=lastFrame=0;verified=false;started=true;clock.Restart();Animate();InvalidateVisual();}
    /// <summary>
    /// Progress is clamped to 0..1 and only rises: reporting 0.4 after 0.6 leaves value at 0.6.
    /// </summary>
    public void Report(double progress){value=Math.Max(value,Math.Clamp(progress,0,1));Animate();InvalidateVisual();}
    public void Complete(){value=1;verified=true;Animate();InvalidateVisual();}
    public void Fail(){started=false;Stop();InvalidateVisual();}
    /// <summary>
    /// Returns early when already hooked, not begun, not on screen, or already settled after
    /// Complete; resetting lastFrame keeps the first step from including the time spent unhooked.
    /// </summary>
    void Animate(){if(hooked||!started||!IsLoaded||!IsVisible||verified&&shown>=.9999)return;lastFrame=clock.Elapsed.TotalSeconds;CompositionTarget.Rendering+=Frame;hooked=true;}
    void Stop(){if(!hooked)return;CompositionTarget.Rendering-=Frame;hooked=false;}
    void Frame(object? sender,EventArgs e)
    {
        // Frames closer together than 1/30 s are skipped, which caps updates at about 30 per
        // second.
        double now=clock.Elapsed.TotalSeconds,dt=now-lastFrame;if(dt<1/30.0)return;lastFrame=now;
        // The easing does not depend on frame rate: with dt 0.05 s the factor is 1-e^-0.6 ≈ 0.45,
        // so shown 0.2 moving toward value 1 becomes about 0.56. Once verified and within 0.0001
        // of the end, shown snaps to 1 and the hook is removed.
        shown+=(value-shown)*(1-Math.Exp(-dt*12));if(verified&&shown>.9999){shown=1;Stop();}InvalidateVisual();
    }
    static Brush B(string color)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    /// <summary>
    /// Builds a closed, filled polygon through the points in order; points must hold at least one
    /// item.
    /// </summary>
    static Geometry Shape(params Point[] points){var g=new StreamGeometry();using(var c=g.Open()){c.BeginFigure(points[0],true,true);c.PolyLineTo(points.Skip(1).ToArray(),true,false);}g.Freeze();return g;}
    void Label(DrawingContext dc,string text,double x,double y,double size,Brush color,double width=double.PositiveInfinity)
    {
        var f=new FormattedText(text,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,
            new Typeface(new FontFamily(new Uri("pack://application:,,,/"),"./Assets/#Minecraft"),FontStyles.Normal,FontWeights.Normal,FontStretches.Normal),size,color,VisualTreeHelper.GetDpi(this).PixelsPerDip);
        if(!double.IsPositiveInfinity(width)){f.MaxTextWidth=Math.Max(1,width);f.MaxLineCount=1;f.Trimming=TextTrimming.CharacterEllipsis;}
        dc.DrawText(f,new Point(x,y));
    }
    protected override void OnRender(DrawingContext dc)
    {
        double width=ActualWidth;if(width<200)return;
        var pink=B("#D9A9C7");var gold=B("#EAD091");var lilac=B("#C7B6C4");var cream=B("#FFF2F7");
        dc.DrawRoundedRectangle(B("#15101C"),new Pen(B("#77566B"),1),new Rect(1,1,width-2,Height-2),18,18);
        // Clips to the inner rounded rectangle so the background image and scrim stay inside the
        // border; the final Pop in this method removes it.
        dc.PushClip(new RectangleGeometry(new Rect(2,2,width-4,Height-4),17,17));
        dc.DrawRectangle(new ImageBrush(room){Stretch=Stretch.Uniform,AlignmentX=AlignmentX.Right},null,new Rect(2,2,width-4,Height-4));
        var scrim=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(1,1)};
        scrim.GradientStops.Add(new GradientStop(Color.FromArgb(230,17,11,25),0));scrim.GradientStops.Add(new GradientStop(Color.FromArgb(175,17,11,25),.65));scrim.GradientStops.Add(new GradientStop(Color.FromArgb(228,17,11,25),1));
        dc.DrawRectangle(scrim,null,new Rect(0,0,width,Height));
        dc.DrawLine(new Pen(B("#705167"),1),new Point(20,51),new Point(width-20,51));
        Label(dc,InstallationMode?"LANRARO / SETUP":"LANRARO / UPDATE",20,18,13,pink);
        // The status is chosen in this order: verified; value at 1 but not yet completed;
        // installation mode, split by whether Begin was called; otherwise receiving.
        Label(dc,verified?"VERIFIED":value>=1?"VERIFYING":InstallationMode?started?"INSTALLING":"READY":"RECEIVING",width-105,20,10,gold);
        Label(dc,$"{value*100:0}%",20,72,38,cream);
        // In installation mode with no version from Begin, the running assembly's three-part
        // version is shown instead.
        Label(dc,"Lanraro "+(InstallationMode&&version.Length==0?typeof(LanraroDownload).Assembly.GetName().Version?.ToString(3):version),22,119,15,pink,width-44);
        Label(dc,verified?InstallationMode?"Ready to open Lanraro":"Ready to restart":value>=1?"Checking integrity…":InstallationMode?started?"Installing Lanraro…":"Ready to install":"Downloading update…",22,145,12,lilac,width-44);
        // Thirty-six equal segments span the width minus 40 px of margin. A segment fills once
        // shown reaches its right edge, so index 17 fills at 18/36 = 0.5. Every fifth segment uses
        // the gold brush.
        const int segments=36;double gap=(width-40)/segments;
        for(int i=0;i<segments;i++)
        {
            double x=20+i*gap;bool done=(i+1.0)/segments<=shown;
            dc.DrawGeometry(done?(i%5==0?gold:pink):B("#39293E"),null,Shape(new Point(x+3,230),new Point(x+gap-1,230),new Point(x+gap-4,247),new Point(x,247)));
        }
        // The jar travels from x=57 to width-57 as shown goes from 0 to 1.
        double cx=57+(width-114)*shown,cy=205,now=clock.Elapsed.TotalSeconds;
        // After verification the sway fades out as shown nears 1: at 0.97 riding is 0.6, and at
        // 0.95 or below it is still 1.
        double riding=verified?Math.Clamp((1-shown)*20,0,1):1;
        // hopY is used as a rotation in degrees, up to about ±42, and hopLean as a vertical offset
        // of up to 3 px; mixing two sine frequencies makes the sway irregular.
        double hopY=(Math.Sin(now*1.9)*34+Math.Sin(now*5.3)*8)*riding;
        double hopLean=Math.Sin(now*4)*3*riding;
        dc.PushTransform(new TranslateTransform(cx,cy+hopLean));dc.PushTransform(new RotateTransform(hopY));
        dc.DrawImage(jar,new Rect(-28,-37,56,66));dc.Pop();dc.Pop();
        // Received bytes are estimated as the fraction times the total length; dividing by 1048576
        // gives MiB.
        Label(dc,$"{bytes*value/1048576:0.0} / {bytes/1048576.0:0.0} MB",20,271,13,lilac,width-160);
        // Average speed since Begin, with elapsed time floored at 0.2 s so the figure does not
        // spike just after starting.
        double speed=bytes*value/1048576/Math.Max(.2,clock.Elapsed.TotalSeconds);
        Label(dc,verified?"SHA-256 checked":value>=1?"Checking…":$"{speed:0.0} MB/s",Math.Max(150,width-142),271,12,gold,122);
        dc.Pop();
    }
}
