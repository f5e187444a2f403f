/*
 * Builds and launches an uninstaller for the app, and defines several WPF visuals: a glowing dot,
 * a scrolling song title, a decorative banner frame and a draggable audio range selector. The
 * uninstall path runs from Run to Script to Launch. Run confirms with the user, collects running
 * copies from the install folder and signals them to exit. Script turns the package manifest into
 * a PowerShell script. Launch writes that script to a temp file and starts PowerShell, elevated
 * when the folder isn't writable. Register writes the per-user uninstall entry. SongMarquee55
 * builds its animation clock in Layout and hands it to VisibleMotion65, which pauses that clock
 * whenever the element can't be seen.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.IO.Compression;
using System.Diagnostics;
using System.IO;
using Controls = System.Windows.Controls;

namespace Lanraro;

/// <summary>Removes Lanraro and its startup entries without touching Data\; running in a separate process is what lets it remove its own executable.</summary>
internal static class UninstallMode
{
    /// <summary>
    /// The script later removes this same key through HKEY_USERS and the user's SID, so a custom
    /// key passed to Register must also be passed to Script.
    /// </summary>
    internal const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lanraro";
    /// <summary>
    /// CreateSubKey opens the key if it already exists, so calling this again just overwrites the
    /// values. UninstallString runs the installed exe with --uninstall, and NoModify and NoRepair
    /// set to 1 hide the modify and repair options in Windows' uninstall list.
    /// </summary>
    internal static void Register(string root, string version, string registryKey = Key)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryKey)!;
        key.SetValue("DisplayName", "Lanraro"); key.SetValue("DisplayVersion", version); key.SetValue("Publisher", "Ixnovik");
        key.SetValue("InstallLocation", Path.GetFullPath(root));
        key.SetValue("DisplayIcon", Path.Combine(root, "Lanraro.exe"));
        key.SetValue("UninstallString", $"\"{Path.Combine(root, "Lanraro.exe")}\" --uninstall");
        key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
    }
    /// <summary>
    /// Every key of package-hashes.json is treated as a path relative to root. The file list,
    /// target folder and options go into the script as base64 JSON, so no path needs quoting inside
    /// the PowerShell text.
    /// </summary>
    internal static string Script(string root, string registryKey, int[] pids, bool shortcuts)
    {
        root = Path.GetFullPath(root);
        // A missing manifest makes ReadAllText throw, and a JSON null becomes an IOException, so
        // no script is built without a file list.
        var manifest = JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(root,"package-hashes.json"))) ?? throw new IOException("Uninstall manifest missing.");
        foreach(var path in manifest.Keys)
        {
            // A single bad key rejects the whole list. For example, "Data/clip.mp4" fails the Data
            // segment test, and "..\\x" fails the Within check against root.
            if (!ClipLibrary.Within(Path.GetFullPath(Path.Combine(root,path)),root) || path.Split('/','\\').Any(p=>p.Equals("Data",StringComparison.OrdinalIgnoreCase))) throw new IOException("Invalid uninstall file list.");
        }
        // The SID lets the script find this user's registry hive even if it runs elevated under a
        // different account, where HKCU would point elsewhere.
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
        // The manifest is appended after its own entries, so it is the last file deleted.
        var config = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{root,registryKey,pids,userSid=sid,shortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Lanraro","Lanraro.lnk"),files=manifest.Keys.Append("package-hashes.json").ToArray(),shortcuts})));
        // For each pid, the script waits up to 65 seconds and then aborts if the process is still
        // alive. It rechecks that each path stays inside root before deleting. It gathers parent
        // folders strictly deeper than root and removes the empty ones longest path first, so
        // children go before parents and root itself stays. It deletes the registry entry only if
        // InstallLocation still equals root, and the Run value only if it points at root's exe.
        // Finally it deletes its own file.
        return """
$ErrorActionPreference='Stop'
$cfg=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__CONFIG__')) | ConvertFrom-Json
$installation=[IO.Path]::GetFullPath($cfg.root)
$root=$installation.TrimEnd('\')
foreach($pidToWait in $cfg.pids){if(Get-Process -Id $pidToWait -ErrorAction SilentlyContinue){Wait-Process -Id $pidToWait -Timeout 65 -ErrorAction SilentlyContinue;if(Get-Process -Id $pidToWait -ErrorAction SilentlyContinue){throw 'Lanraro is still saving a recording. Try uninstall again after it exits.'}}}
$dirs=[Collections.Generic.HashSet[string]]::new([StringComparer]::OrdinalIgnoreCase)
foreach($relative in $cfg.files){$file=[IO.Path]::GetFullPath([IO.Path]::Combine($installation,$relative));if(-not $file.StartsWith($root+'\',[StringComparison]::OrdinalIgnoreCase)){throw 'Uninstall path escaped installation folder.'};if(Test-Path -LiteralPath $file){Remove-Item -LiteralPath $file -Force};$parent=[IO.Path]::GetDirectoryName($file);while($parent -and $parent.TrimEnd('\').Length -gt $root.Length){[void]$dirs.Add($parent);$parent=[IO.Path]::GetDirectoryName($parent)}}
foreach($dir in ($dirs | Sort-Object Length -Descending)){if((Test-Path -LiteralPath $dir)-and -not(Get-ChildItem -LiteralPath $dir -Force)){Remove-Item -LiteralPath $dir}}
$reg='Registry::HKEY_USERS\'+$cfg.userSid+'\'+$cfg.registryKey
if(Test-Path -LiteralPath $reg){$entry=Get-ItemProperty -LiteralPath $reg;if([IO.Path]::GetFullPath($entry.InstallLocation).TrimEnd('\') -eq $root){Remove-Item -LiteralPath $reg}}
if($cfg.shortcuts){$shortcut=$cfg.shortcut;if(Test-Path -LiteralPath $shortcut){Remove-Item -LiteralPath $shortcut};$run='Registry::HKEY_USERS\'+$cfg.userSid+'\Software\Microsoft\Windows\CurrentVersion\Run';$value=(Get-ItemProperty -LiteralPath $run -Name Lanraro -ErrorAction SilentlyContinue).Lanraro;if($value -and $value.Contains($root+'\Lanraro.exe')){Remove-ItemProperty -LiteralPath $run -Name Lanraro}}
if($PSCommandPath){Remove-Item -LiteralPath $PSCommandPath -Force}
""".Replace("__CONFIG__",config);
    }
    /// <summary>
    /// Each call writes a uniquely named .ps1 in the temp folder. The caller gets the started
    /// process and can choose whether to wait on it.
    /// </summary>
    internal static Process Launch(string script, bool elevate=false)
    {
        var file=Path.Combine(Path.GetTempPath(),"Lanraro-uninstall-"+Guid.NewGuid().ToString("N")+".ps1");
        // The UTF-8 BOM makes Windows PowerShell read the file as UTF-8 instead of the system code
        // page, which protects non-ASCII install paths.
        File.WriteAllText(file,script,new UTF8Encoding(true));
        var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"))
        {UseShellExecute=elevate,CreateNoWindow=!elevate};
        // The runas verb only takes effect with UseShellExecute, which is why both follow elevate.
        // CreateNoWindow applies only when the shell isn't used.
        info.Verb=elevate?"runas":"";
        info.WindowStyle=ProcessWindowStyle.Hidden;
        info.Arguments="-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+file+"\"";
        return Process.Start(info)??throw new IOException("Could not start uninstall.");
    }
    /// <summary>
    /// Any failure along the way, such as a missing manifest, a rejected path or a declined
    /// elevation prompt, ends up in the catch and is shown as a message box.
    /// </summary>
    internal static void Run()
    {
        try
        {
            if (MessageBox.Show("Uninstall Lanraro? Your recordings and account data will be kept.","Lanraro",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
            var root = AppContext.BaseDirectory;
            // Only processes whose main module is root's exe are collected, so copies installed
            // elsewhere are ignored. Processes whose module can't be read, for example elevated
            // ones, are skipped by the catch.
            var pids = Process.GetProcessesByName("Lanraro").Where(p=>{try{return string.Equals(p.MainModule?.FileName,Path.Combine(root,"Lanraro.exe"),StringComparison.OrdinalIgnoreCase);}catch{return false;}}).Select(p=>p.Id).ToArray();
            // If no instance created the named event, OpenExisting throws
            // WaitHandleCannotBeOpenedException and there is nothing to signal.
            try{using var exit=EventWaitHandle.OpenExisting(@"Local\Lanraro.ExitRequested");exit.Set();}catch(WaitHandleCannotBeOpenedException){}
            // The process is elevated only when StoragePaths.Writable reports false for root.
            Launch(Script(root,Key,pids,true),!StoragePaths.Writable(root));
        }
        catch(Exception e){MessageBox.Show(e.Message,"Lanraro uninstall");}
    }
}

/// <summary>
/// The control measures 14 by 14 and ignores hits. Its glow has radius 9 around (7,7), so it paints
/// 2 px past each edge. BitmapCache keeps the two ellipses as a cached bitmap.
/// </summary>
public sealed class NoticeDot61:FrameworkElement
{
 public NoticeDot61(){Width=Height=14;IsHitTestVisible=false;CacheMode=new BitmapCache();}
 static readonly Brush ink=new SolidColorBrush(Color.FromRgb(237,157,196));
 static readonly Brush glow=new RadialGradientBrush(Color.FromArgb(125,237,157,196),Colors.Transparent);
 protected override void OnRender(DrawingContext dc){dc.DrawEllipse(glow,null,new Point(7,7),9,9);dc.DrawEllipse(ink,null,new Point(7,7),4.5,4.5);}
}

/// <summary>
/// Resumes or pauses one AnimationClock by tracking the element, its window, the main window's
/// ModalHost and the nearest ScrollViewer ancestor. Dispose removes the clock.
/// </summary>
internal sealed class VisibleMotion65:IDisposable
{
 /// <summary>
 /// owner, modal and viewport hold whatever Attach subscribed to, so Detach can unsubscribe from
 /// exactly those objects.
 /// </summary>
 readonly FrameworkElement element;readonly System.Windows.Media.Animation.AnimationClock clock;Window owner;Controls.ScrollViewer viewport;FrameworkElement modal;bool disposed;
 internal bool HasOwner=>owner!=null;
 /// <summary>
 /// An element that hasn't loaded yet starts with its clock paused until Loaded runs Attach.
 /// </summary>
 internal VisibleMotion65(FrameworkElement element,System.Windows.Media.Animation.AnimationClock clock){this.element=element;this.clock=clock;element.Loaded+=Loaded;element.Unloaded+=Unloaded;element.IsVisibleChanged+=Changed;element.SizeChanged+=Sized;if(element.IsLoaded)Attach();else clock.Controller?.Pause();}
 void Loaded(object sender,RoutedEventArgs e)=>Attach();
 void Unloaded(object sender,RoutedEventArgs e){Detach();clock.Controller?.Pause();}
 void Changed(object sender,DependencyPropertyChangedEventArgs e)=>Sync();void State(object sender,EventArgs e)=>Sync();void Sized(object sender,SizeChangedEventArgs e)=>Sync();void Scrolled(object sender,Controls.ScrollChangedEventArgs e)=>Sync();
 /// <summary>
 /// Detach runs first so a repeated Loaded never subscribes twice. ModalHost is only looked up when
 /// the window is a MainWindow.
 /// </summary>
 void Attach(){Detach();if(disposed)return;owner=Window.GetWindow(element);if(owner!=null){owner.Activated+=State;owner.Deactivated+=State;owner.StateChanged+=State;owner.IsVisibleChanged+=Changed;}if(owner is MainWindow main){modal=main.FindName("ModalHost") as FrameworkElement;if(modal!=null)modal.IsVisibleChanged+=Changed;}
 // Only the nearest ScrollViewer is tracked, and Sync runs once at the end to set the starting
 // state.
 for(DependencyObject cursor=VisualTreeHelper.GetParent(element);cursor!=null;cursor=VisualTreeHelper.GetParent(cursor))if(cursor is Controls.ScrollViewer value){viewport=value;viewport.ScrollChanged+=Scrolled;viewport.SizeChanged+=Sized;break;}Sync();}
 void Detach(){if(modal!=null){modal.IsVisibleChanged-=Changed;modal=null;}if(owner!=null){owner.Activated-=State;owner.Deactivated-=State;owner.StateChanged-=State;owner.IsVisibleChanged-=Changed;owner=null;}if(viewport!=null){viewport.ScrollChanged-=Scrolled;viewport.SizeChanged-=Sized;viewport=null;}}
 /// <summary>
 /// The clock runs only if the element is loaded and visible, MotionBudget61.Active allows it, the
 /// window isn't minimized and no modal covers it unless the element sits inside that modal. With a
 /// viewport, the element's bounds must also overlap it. For example, an element 100 tall at y=600
 /// in a 500-tall viewport is paused. A TransformToAncestor failure counts as hidden.
 /// </summary>
 void Sync(){bool visible=element.IsLoaded&&element.IsVisible&&MotionBudget61.Active(owner)&&owner?.WindowState!=WindowState.Minimized&&(modal?.IsVisible!=true||modal.IsAncestorOf(element));if(visible&&viewport!=null){try{visible=element.TransformToAncestor(viewport).TransformBounds(new Rect(0,0,element.ActualWidth,element.ActualHeight)).IntersectsWith(new Rect(0,0,viewport.ActualWidth,viewport.ActualHeight));}catch(InvalidOperationException){visible=false;}}if(visible)clock.Controller?.Resume();else clock.Controller?.Pause();}
 /// <summary>
 /// Calling Dispose a second time does nothing.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;Detach();element.Loaded-=Loaded;element.Unloaded-=Unloaded;element.IsVisibleChanged-=Changed;element.SizeChanged-=Sized;clock.Controller?.Remove();}
}

/// <summary>
/// Two copies of the text sit one gap apart and share one TranslateTransform. It slides from 0 to
/// -gap and repeats, so the second copy lands exactly where the first began and the loop looks
/// seamless.
/// </summary>
public sealed class SongMarquee55:Controls.Canvas
{
 string text="";VisibleMotion65 motion65;
 /// <summary>
 /// Setting Text rebuilds the layout and animation so the gap matches the new text width.
 /// </summary>
 public string Text{get=>text;set{text=value;first.Text=second.Text=value;Layout();}}
 readonly Controls.TextBlock first=new Controls.TextBlock{Foreground=Theme.Ink,FontSize=13},second=new Controls.TextBlock{Foreground=Theme.Ink,FontSize=13};
 readonly System.Windows.Media.TranslateTransform movement=new System.Windows.Media.TranslateTransform();
 public SongMarquee55()
 {
  Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(165,0,0,0));
  first.Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Colors.Black,BlurRadius=4,ShadowDepth=1,Opacity=1};second.Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Colors.Black,BlurRadius=4,ShadowDepth=1,Opacity=1};
  Height=22;ClipToBounds=true;Children.Add(first);Children.Add(second);RenderTransform=null;first.RenderTransform=second.RenderTransform=movement;
  // Unloading drops the visibility tracker and the animation. The next Loaded rebuilds both
  // through Layout.
  SizeChanged+=(_,_)=>Layout();Loaded+=(_,_)=>Layout();Unloaded+=(_,_)=>{motion65?.Dispose();motion65=null;movement.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,null);};
 }
 void Layout()
 {
  // gap is the larger of width+48 and text+max(160, 40% of width). For width 300 and text 200,
  // that is max(348, 360) = 360.
  first.Measure(new Size(double.PositiveInfinity,30));double gap=Math.Max(ActualWidth+48,first.DesiredSize.Width+Math.Max(160,ActualWidth*0.4));Controls.Canvas.SetLeft(first,0);Controls.Canvas.SetLeft(second,gap);
  // The duration gives a speed of about 24 px/s with a 5 s minimum, so gap 360 takes 15 s. The old
  // tracker is disposed before a new clock replaces it.
  motion65?.Dispose();var animation=new System.Windows.Media.Animation.DoubleAnimation(0,-gap,TimeSpan.FromSeconds(Math.Max(5,gap/24))){RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever};System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(animation,30);var clock=animation.CreateClock();movement.ApplyAnimationClock(System.Windows.Media.TranslateTransform.XProperty,clock);motion65=new VisibleMotion65(this,clock);
 }
}

public sealed class SmallBannerFrame55:FrameworkElement
{
    /// <summary>
    /// This is a plain field, so changing it needs InvalidateVisual before it shows. 0 draws
    /// nothing, and 2, 3, 5, 6 and 8 draw the same as 1.
    /// </summary>
    public int Design;
    protected override void OnRender(DrawingContext dc)
    {
        // Colours are lime for 9, red for 4, silver for 7 and pink otherwise. Sizes are clamped to
        // at least 1 so a tiny control still gets a valid rectangle.
        if(Design==0)return;double w=ActualWidth,h=ActualHeight;int kind=Design is 2 or 3 or 5 or 6 or 8?1:Design;var c=kind==9?Brushes.LimeGreen:kind==4?Brushes.Red:kind==7?Brushes.Silver:new SolidColorBrush(Color.FromRgb(211,174,198));var pen=new Pen(c,1.8);
        dc.DrawRoundedRectangle(null,pen,new Rect(2,2,Math.Max(1,w-4),Math.Max(1,h-4)),kind==2?10:4,kind==2?10:4);
        // Draws an L-shaped bracket 6 px in from each corner, 18 wide and 12 tall, pointing
        // inward.
        foreach(double x in new[]{6,w-6})foreach(double y in new[]{6,h-6}){dc.DrawLine(new Pen(c,3),new Point(x,y),new Point(x+(x<w/2?18:-18),y));dc.DrawLine(new Pen(c,3),new Point(x,y),new Point(x,y+(y<h/2?12:-12)));}
        if(kind==7){for(int i=1;i<4;i++){double m=i*6;dc.DrawLine(pen,new Point(3,m),new Point(m,3));dc.DrawLine(pen,new Point(w-3,h-m),new Point(w-m,h-3));}}
        else if(kind==4){for(int i=0;i<7;i++){double x=20+i*(w-40)/6;dc.DrawGeometry(c,null,Geometry.Parse(FormattableString.Invariant($"M {x},1 L {x+5},6 {x-5},6 Z M {x},{h-1} L {x+5},{h-6} {x-5},{h-6} Z")));}}
        else if(kind==8){for(int i=0;i<4;i++)dc.DrawEllipse(c,null,new Point(w*0.35+i*11,3),2,2);}
        else if(kind==9){dc.DrawRectangle(c,null,new Rect(12,h-5,w*0.64,3));}
        else{for(int i=1;i<=3;i++){double x=w*i/4;dc.DrawGeometry(c,null,Geometry.Parse(FormattableString.Invariant($"M {x},0 L {x+4},4 {x},8 {x-4},4 Z")));}}
    }
}

/// <summary>
/// Selects Start..End seconds within Duration, with length kept between 0.25 and 30. Changed fires
/// on every edit and Committed fires on mouse release.
/// </summary>
public sealed class AudioRange55:FrameworkElement
{
    public double Start,Position,ViewStart;public double Window=>Math.Max(0.1,Duration);public event Action? Changed,Committed;public bool Editing=>IsMouseCaptured;
    /// <summary>
    /// The fixed seed 55 makes every call return the same 512 peaks. Each one mixes noise with a
    /// sine ripple and is clamped to 0..1.
    /// </summary>
    public static float[] LanraroStems55(){var random=new Random(55);var peaks=new float[512];for(int i=0;i<peaks.Length;i++)peaks[i]=(float)Math.Clamp(0.14+random.NextDouble()*0.56+Math.Abs(Math.Sin(i*0.17))*0.27,0,1);return peaks;}
    /// <summary>
    /// drag is 0 when idle, 1 for the start handle, 2 for the end handle, 3 to move the whole range
    /// and 4 to centre the range on a click outside it.
    /// </summary>
    int drag;double anchor,original;public double Duration=30,End=30;public float[] Peaks=[];
    /// <summary>
    /// Pixels become seconds through Window/ActualWidth, and handles react within 12 px. At width
    /// 600 and Window 30, that is 0.6 s. Start is tested before End, so when the handles overlap
    /// the start handle wins. Move runs right away, so a plain click already takes effect.
    /// </summary>
    public AudioRange55(){Height=82;ClipToBounds=true;Cursor=Cursors.Hand;MouseWheel+=(_,e)=>{ViewStart=Math.Clamp(ViewStart+(e.Delta<0?10:-10),0,Math.Max(0,Duration-Window));InvalidateVisual();e.Handled=true;};MouseLeftButtonDown+=(_,e)=>{double position=ViewStart+e.GetPosition(this).X/Math.Max(1,ActualWidth)*Window,tolerance=12*Window/Math.Max(1,ActualWidth);drag=Math.Abs(position-Start)<tolerance?1:Math.Abs(position-End)<tolerance?2:position>=Start&&position<=End?3:4;anchor=position;original=Start;CaptureMouse();Move(position);e.Handled=true;};MouseMove+=(_,e)=>{if(IsMouseCaptured)Move(ViewStart+e.GetPosition(this).X/Math.Max(1,ActualWidth)*Window);};MouseLeftButtonUp+=(_,e)=>{ReleaseMouseCapture();drag=0;Committed?.Invoke();e.Handled=true;};}
    /// <summary>
    /// The length is clamped to 0.25..30 and start is pulled back so the range fits. For example,
    /// Duration 20, start 18 and length 5 gives Start 15 and End 20.
    /// </summary>
    public void SetRange(double start,double length){Start=Math.Clamp(start,0,Math.Max(0,Duration-Math.Min(length,Duration)));End=Math.Min(Duration,Start+Math.Clamp(length,0.25,30));ViewStart=0;InvalidateVisual();Changed?.Invoke();}
    /// <summary>
    /// Handle drags keep the length within 0.25..30 and inside 0..Duration. Modes 3 and 4 keep the
    /// current length. For example, with range 10..16 and Duration 60, a click at 40 gives 37..43.
    /// </summary>
    void Move(double x){double height=End-Start;if(drag==1)Start=Math.Clamp(x,Math.Max(0,End-30),Math.Max(0,End-0.25));else if(drag==2)End=Math.Clamp(x,Math.Min(Duration,Start+0.25),Math.Min(Duration,Start+30));else{Start=Math.Clamp(drag==3?original+x-anchor:x-height/2,0,Math.Max(0,Duration-height));End=Start+height;}InvalidateVisual();Changed?.Invoke();}
    protected override void OnRender(DrawingContext dc)
    {
        double width=ActualWidth,height=ActualHeight;dc.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,width,height));
        // Seconds are mapped to pixels relative to ViewStart, and the highlighted box is clipped
        // to the control's width.
        double start=(Start-ViewStart)/Math.Max(.1,Window)*width,end=(End-ViewStart)/Math.Max(.1,Window)*width;dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromArgb(85,236,190,110),Color.FromArgb(65,202,143,177),0),new Pen(new LinearGradientBrush(Color.FromRgb(236,190,110),Color.FromRgb(202,143,177),0),2),new Rect(Math.Max(0,start),5,Math.Max(1,Math.Min(width,end)-Math.Max(0,start)),height-10),6,6);
        // One bar per 9 px, with at least 30 bars.
        int bars=Math.Max(30,(int)(width/9));
        for(int i=0;i<bars;i++)
        {
            double x=i*width/bars;
            // Each bar samples Peaks at its share of Duration. With no peaks, every tenth bar is
            // drawn taller.
            double peak=Peaks.Length>0?Peaks[Math.Clamp((int)((ViewStart+i*Window/bars)/Math.Max(.1,Duration)*Peaks.Length),0,Peaks.Length-1)]:i%10==0?.18:.02;
            // Bar height runs from 8 up to height-22.
            double bar=8+peak*(height-30);
            dc.DrawRoundedRectangle(x>=start&&x<=end?Theme.Ink:Theme.Muted,null,new Rect(x,height/2-bar/2,Math.Min(4,width/bars*.48),bar),1,1);
        }
        // Handles are 8 px wide and clamped so they stay fully inside the control.
        foreach(double x in new[]{start,end})dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(236,190,110)),null,new Rect(Math.Clamp(x-4,0,Math.Max(0,width-8)),3,8,height-6),3,3);
        // The playhead is drawn only while Position lies inside the selected range.
        if(Position>=Start&&Position<=End)dc.DrawLine(new Pen(Brushes.White,2),new Point((Position-ViewStart)/Window*width,10),new Point((Position-ViewStart)/Window*width,height-10));
    }
}
