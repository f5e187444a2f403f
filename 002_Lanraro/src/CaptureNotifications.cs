/*
 * Shows a short borderless popup for capture events and keeps it above the game without taking
 * focus. The popup has an art tile, an icon, a text line and a generated chime. Show builds the
 * window, places it through GameNotices70, then fades and slides it in. It starts a 3.5 second
 * timer whose tick calls Hide, and plays Tone's WAV bytes through Play. The fields popup and sound
 * hold the current window and player, and each new Show or Play replaces them. Their callbacks
 * clear a field only while it still points at their own object. Dispose sets a flag that makes
 * later Show calls return at once.
 */
using NAudio.Wave;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;
using WpfTimer = System.Windows.Threading.DispatcherTimer;
namespace Lanraro;

public sealed class CaptureNotifications:IDisposable{
 [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="GetWindowLongW")]
 private static extern int GetWindowLong(nint h,int n);
 [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SetWindowLongW")]
 private static extern int SetWindowLong(nint h,int n,int value);
 /// <summary>
 /// Called with affinity 17 (exclude from capture) unless KeepInCapture70 is set, so screen capture
 /// does not pick up the popup.
 /// </summary>
 [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SetWindowDisplayAffinity")]private static extern bool SetWindowDisplayAffinity70(nint h,uint affinity);
 /// <summary>
 /// The close interval equals the length of the art card's zoom animation, so the zoom ends as the
 /// popup starts to fade.
 /// </summary>
 private Window? popup;private WaveOutEvent? sound;private readonly WpfTimer closeTimer=new(){Interval=TimeSpan.FromSeconds(3.5)};
 /// <summary>
 /// Starts at -1 so the first random tile can never count as a repeat.
 /// </summary>
 internal int LastArt{get;private set;}=-1;
 private bool disposed;
 internal static bool KeepInCapture70;
 private readonly BitmapImage notificationArt;
 internal bool Visible=>popup?.IsVisible==true;internal Window? Popup=>popup;
 public CaptureNotifications(){
  notificationArt=new(new Uri("pack://application:,,,/Assets/Lanraro-notifications.png"));
  notificationArt.Freeze();
  closeTimer.Tick+=(_,_)=>Hide();
 }
 /// <summary>
 /// Handles WM_MOUSEACTIVATE (0x21) by returning MA_NOACTIVATE (3), so a click on the popup does
 /// not pull focus from the game. Every other message is left unhandled.
 /// </summary>
 private static nint NoActivateHook52(nint hwnd,int message,nint w,nint l,ref bool handled){
  if(message==0x21){
   handled=true;return new IntPtr(3);
  }
  return IntPtr.Zero;
 }
 public void Show(CaptureSignal signal,bool audio=true,string? message=null,Action? open=null,FrameworkElement? customContent=null){
  if(disposed||signal==CaptureSignal.ReplaySaving)return;
  closeTimer.Stop();
  // Any earlier popup is closed at once, without the fade that Hide uses.
  popup?.Close();
  var gameScreen=GameNotices70.ForegroundScreen();
  // Picks one of 36 tiles and never repeats the previous one. For example, if LastArt is 35 and 35
  // is drawn again, (35+1)%36 gives 0.
  int art=Random.Shared.Next(36);if(art==LastArt)art=(art+1)%36;LastArt=art;
  var text=message??signal switch{
   CaptureSignal.Failed=>"Capture failed · Try again",
   CaptureSignal.ScreenshotSaved=>"Screenshot Saved",
   CaptureSignal.ReplayOn=>"Instant replay is on",
   CaptureSignal.ReplayOff=>"Instant replay is off",
   CaptureSignal.ReplaySaved=>"Replay Saved",
   CaptureSignal.RecordingStarted=>"Recording started",
   CaptureSignal.ReplaySaving=>"Saving replay…",
   CaptureSignal.RecordingStopped=>"Recording stopped · Saving…",
   _=>"Recording saved"};
  var shell=new WpfControls.Grid{Background=Brushes.Black};
  shell.ClipToBounds=true;
  var grid=shell;
  grid.ColumnDefinitions.Add(new() { Width = new(4) });
  grid.ColumnDefinitions.Add(new() { Width = new(78) });
  grid.ColumnDefinitions.Add(new());
  grid.Children.Add(new WpfControls.Border{
   Background=new LinearGradientBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#B57B8C"),
    (Color)System.Windows.Media.ColorConverter.ConvertFromString("#8B7246"),90)});
  // The art is a 6×6 sheet. Tile 14 maps to column 14%6=2 and row 14/6=2 (integer division),
  // giving a viewbox at (2/6, 2/6) sized 1/6.
  var tile=new ImageBrush(notificationArt){
   Viewbox=new Rect(art%6/6d,art/6/6d,1d/6,1d/6),
   ViewboxUnits=BrushMappingMode.RelativeToBoundingBox,Stretch=Stretch.UniformToFill,Opacity=.22};
  var card=new WpfControls.Border{
   Background=tile,Width=130,HorizontalAlignment=HorizontalAlignment.Right,
   RenderTransformOrigin=new(.5,.5),RenderTransform=new ScaleTransform(1,1)};
  card.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty,
   new DoubleAnimation(1.06,TimeSpan.FromSeconds(3.5)));
  card.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty,
   new DoubleAnimation(1.06,TimeSpan.FromSeconds(3.5)));
  WpfControls.Grid.SetColumn(card,2);
  grid.Children.Add(card);
  // Friend requests and updates use a menu icon. Every other signal draws a ReplayGlyph for that
  // signal.
  FrameworkElement icon=signal is CaptureSignal.FriendRequest or CaptureSignal.UpdateAvailable
   ?new LanraroMenuIcon{Kind=signal==CaptureSignal.UpdateAvailable?"Update":"Friends",Width=38,Height=38,
    HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}
   :new ReplayGlyph(signal){Width=48,Height=48,
    HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
  WpfControls.Grid.SetColumn(icon,1);
  grid.Children.Add(icon);
  var label=new TextBlock{
   Text=text,FontFamily=new(new Uri("pack://application:,,,/"),"./Assets/#Minecraft"),
   FontSize=17,TextWrapping=TextWrapping.Wrap,Foreground=Theme.Ink,
   VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,16,0)
  };
  WpfControls.Grid.SetColumn(label,2);
  grid.Children.Add(label);
  // Custom content replaces the whole shell, so the grid built above is not shown.
  if(customContent!=null){
   shell=new WpfControls.Grid{Background=Brushes.Transparent};
   shell.Children.Add(customContent);
  }
  // An unset Height (NaN) lets the window size its height to the content. Otherwise the window
  // uses the content's Height, or 96 when there is no custom content.
  bool autoHeight=customContent!=null&&!double.IsFinite(customContent.Height);
  var notification=new Window{
   Tag=customContent==null?null:"Lanraro.AnimatedNotification",
   Width=customContent!=null&&double.IsFinite(customContent.Width)?customContent.Width:390,
   Height=autoHeight?double.NaN:customContent?.Height??96,
   SizeToContent=autoHeight?SizeToContent.Height:SizeToContent.Manual,
   WindowStyle=WindowStyle.None,
   ResizeMode=ResizeMode.NoResize,AllowsTransparency=true,
   Background=customContent==null?Brushes.Black:Brushes.Transparent,
   ShowInTaskbar=false,ShowActivated=false,Topmost=true,Content=shell,Opacity=0
  };
  popup=notification;
  var area=SystemParameters.WorkArea;
  // Alerts are friend requests, failures, and any custom message except "Cut saved". They sit at
  // the bottom-left, while other notices sit near the top-left corner.
  bool alert=signal==CaptureSignal.FriendRequest||message!=null&&message!="Cut saved"||signal==CaptureSignal.Failed;
  // The click is marked handled, and the popup hides before the open callback runs.
  if(open!=null){notification.Cursor=System.Windows.Input.Cursors.Hand;notification.MouseLeftButtonUp+=(_,e)=>{e.Handled=true;Hide();open();};}
  // Bottom placement needs ActualHeight, so Place runs again on every size change. Follow then
  // moves the popup onto the game's screen if that screen is not the primary one.
  void Place(){
   if(alert&&notification.ActualHeight>0){
    var here=SystemParameters.WorkArea;
    notification.Left=here.Left+18;notification.Top=here.Bottom-notification.ActualHeight-18;
   }
   GameNotices70.Follow(notification,gameScreen,alert);
  }
  // Provisional position used before layout has produced a height.
  notification.Left=alert?area.Left+18:2;notification.Top=alert?area.Top+18:64;notification.SizeChanged+=(_,_)=>Place();
  notification.SourceInitialized+=(_,_)=>{
   nint h=new System.Windows.Interop.WindowInteropHelper(notification).Handle;
   System.Windows.Interop.HwndSource.FromHwnd(h)?.AddHook(NoActivateHook52);
   // Adds the no-activate and tool-window extended styles to GWL_EXSTYLE (-20), so the popup
   // neither takes focus nor appears in Alt+Tab.
   _=SetWindowLong(h,-20,GetWindowLong(h,-20)
    | 0x08000000 | 0x80);
   if(!KeepInCapture70)_=SetWindowDisplayAffinity70(h,17);
  };
  notification.Show();
  // Forces layout right after Show, so that Place sees a real ActualHeight.
  notification.UpdateLayout();
  Place();
  GameNotices70.KeepOnTop(notification);
  notification.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(1,TimeSpan.FromMilliseconds(200)));
  // The content starts 20 units to the right and eases into place while the window fades in.
  var transform=new TranslateTransform(20,0);
  shell.RenderTransform=transform;
  transform.BeginAnimation(TranslateTransform.XProperty,
   new DoubleAnimation(0,TimeSpan.FromMilliseconds(280))
   {EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
  closeTimer.Start();
  // A sound failure is logged and does not stop the visual notice.
  if(audio)try{Play(signal);}catch(Exception ex){Store.Log($"Notification audio unavailable: "+ex.Message);}
 }
 private void Hide(){
  closeTimer.Stop();if(popup is not{} current)return;
  var hide=new DoubleAnimation(0,TimeSpan.FromMilliseconds(220));
  // The window is closed only after the fade finishes. The field is cleared only if no newer Show
  // has replaced it in the meantime.
  hide.Completed+=(_,_)=>{current.Close();if(ReferenceEquals(popup,current))popup=null;};
  current.BeginAnimation(UIElement.OpacityProperty,hide);
 }
 private void Play(CaptureSignal signal){
  // Only one player is kept. Starting a new chime disposes the one that is still playing.
  sound?.Dispose();sound=new WaveOutEvent{DesiredLatency=80};
  byte[] data=Tone(signal);
  var reader=new WaveFileReader(new MemoryStream(data));
  var output=sound;output.Init(reader);
  // The reader and player dispose themselves when playback ends. The field is cleared only if no
  // later Play has taken it over.
  output.PlaybackStopped+=(_,_)=>{reader.Dispose();output.Dispose();if(ReferenceEquals(sound,output))sound=null;};
  try{output.Play();}catch(Exception ex){
   reader.Dispose();output.Dispose();sound=null;Store.Log("Notification sound: "+ex.Message);
  }
 }
 /// <summary>
 /// Builds a complete 16-bit mono PCM WAV in memory, with one 0.1 second note per frequency in the
 /// signal's list.
 /// </summary>
 internal static byte[] Tone(CaptureSignal signal){
  var notes=signal switch{
   CaptureSignal.ReplayOn=>new[]{392.0,523.25},CaptureSignal.ReplayOff=>new[]{523.25,392.0},
   CaptureSignal.ReplaySaved=>new[]{523.25,659.25,783.99},CaptureSignal.RecordingStarted=>new[]{329.63,440.0},
   CaptureSignal.ReplaySaving=>new[]{493.88,659.25},CaptureSignal.RecordingStopped=>new[]{440.0,349.23},
   _=>new[]{440.0,329.63,261.63}};
  // 4800 samples at 48000 Hz give 0.1 s per note. A three-note chime is therefore 14400 samples
  // and 28800 data bytes.
  const int rate=48_000,noteSamples=4800;
  int count=notes.Length*noteSamples;
  using var stream=new MemoryStream();
  using var writer=new BinaryWriter(stream);
  // RIFF size is 36 plus the data length (28836 for three notes). It is followed by a 16-byte fmt
  // chunk: PCM, one channel, 48000 Hz, 96000 bytes/s, 2-byte blocks, 16 bits.
  writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));writer.Write(36+count*2);
  writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));writer.Write(16);writer.Write((short)1);writer.Write((short)1);
  writer.Write(rate);writer.Write(rate*2);writer.Write((short)2);writer.Write((short)16);
  writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));writer.Write(count*2);
  for(int n=0;n<count;n++){
   // The envelope is a half sine over each note. It is zero at both ends, so the notes join
   // without clicks.
   int j=n/noteSamples;double t=(n%noteSamples)/(double)rate;double env=Math.Sin(Math.PI*(n%noteSamples)/noteSamples);
   // The peak is .11×(1+.18), about 0.13, which stays well inside the clamp range.
   double tone=.11*env*env*(Math.Sin(2*Math.PI*notes[j]*t)+.18*Math.Sin(4*Math.PI*notes[j]*t));
   writer.Write((short)(Math.Clamp(tone,-1,1)*short.MaxValue));
  }
  return stream.ToArray();
 }
 /// <summary>
 /// Stops the timer, closes the popup and the player, and makes any later Show a no-op.
 /// </summary>
 public void Dispose(){disposed=true;closeTimer.Stop();popup?.Close();popup=null;sound?.Dispose();sound=null;}
}

/// <summary>Places notices over the game: on the screen it runs on, and above its topmost window.</summary>
static class GameNotices70
{
 [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern nint GetForegroundWindow();
 [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern nint GetWindow(nint h,uint command);
 [System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool SetWindowPos(nint h,nint after,int x,int y,int width,int height,uint flags);
 /// <summary>
 /// Returns null when no window is in the foreground. Follow then leaves the placement as it is.
 /// </summary>
 internal static Screen? ForegroundScreen(){nint h=GetForegroundWindow();return h==0?null:Screen.FromHandle(h);}
 /// <summary>
 /// Moves a notice from the primary work area to the same corner of the game's screen; on the
 /// primary screen the placement stays as it is.
 /// </summary>
 internal static void Follow(Window notice,Screen? screen,bool alert){
  if(screen is null||screen.Primary)return;
  var dpi=VisualTreeHelper.GetDpi(notice);var area=screen.WorkingArea;
  // WorkingArea is in device pixels, so it is divided by the DPI scale. For example, a left edge
  // of 1920 px at 150% gives 1280 units, plus the 18 or 2 unit margin.
  notice.Left=area.Left/dpi.DpiScaleX+(alert?18:2);
  notice.Top=alert&&notice.ActualHeight>0?area.Bottom/dpi.DpiScaleY-notice.ActualHeight-18:area.Top/dpi.DpiScaleY+(alert?18:64);
 }
 /// <summary>
 /// A game that sets its own topmost flag again covers the notice, so the notice moves back to the
 /// top of the topmost band every 100 ms while it is open, without taking activation.
 /// </summary>
 internal static void KeepOnTop(Window notice){
  var timer=new WpfTimer{Interval=TimeSpan.FromMilliseconds(100)};
  // HWND_TOPMOST (-1) with flags 0x13 (no size, no move, no activate) re-raises the window without
  // moving it or taking focus. The call is skipped until a handle exists.
  timer.Tick+=(_,_)=>{nint h=new System.Windows.Interop.WindowInteropHelper(notice).Handle;if(h!=0)SetWindowPos(h,-1,0,0,0,0,0x13);};
  notice.Closed+=(_,_)=>timer.Stop();timer.Start();
 }
 /// <summary>True when upper comes before lower in the z-order, walking down from upper.</summary>
 internal static bool IsAbove(nint upper,nint lower){
  // Walks GW_HWNDNEXT (2) links downward from upper until the end of the z-order.
  for(nint h=GetWindow(upper,2);h!=0;h=GetWindow(h,2))if(h==lower)return true;
  return false;
 }
}
