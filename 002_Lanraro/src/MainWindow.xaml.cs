/*
 * Builds parts of the main window: a bitrate slider popup, the button-shape settings row, thin
 * wrappers that send social and chat calls to probe delegates when those are set, and an
 * end-to-end audio/video sync check. The check flashes a small owned window while SyncPulse plays,
 * records both with the capture engine, and then uses the media tool to pull marker brightness and
 * 1780 Hz tone onsets out of the saved clip. The same flashes and tones are also sampled live from
 * the desktop and from system loopback. That live skew is subtracted from the recorded skew before
 * the residual is judged against 0.08 seconds.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Text;
using System.Windows.Threading;
using NAudio.Wave;
using System.Web;
using System.Net.Http.Json;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using FileDialog = Microsoft.Win32.FileDialog;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxButton = System.Windows.MessageBoxButton;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using PenLineCap = System.Windows.Media.PenLineCap;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Lanraro;
public partial class MainWindow:Window{
 /// <summary>
 /// The slider runs from 0, labelled Auto, up to BitrateMax70 Mbps, and starts at the value
 /// BitrateValue70 parses from the field's text. The picker object holds the field, the labels, the
 /// slider and the shell, so Update and Opened can reach all of them.
 /// </summary>
 Popup BitratePopup70(TextBox field){
  BitratePicker vm=new(){window=this,field=field,number=new TextBlock{FontSize=30,FontWeight=FontWeights.Bold,Foreground=Theme.Ink,HorizontalAlignment=HorizontalAlignment.Center},
   hint=new TextBlock{FontSize=15.5,Foreground=Theme.Ink,Opacity=.78,HorizontalAlignment=HorizontalAlignment.Center,Margin=new(0,0,0,10)},
   slider=new(){Minimum=0,Maximum=BitrateMax70,Value=BitrateValue70(field.Text),IsSnapToTickEnabled=true,TickFrequency=1,Width=300,SmallChange=1,LargeChange=5}};
  // Every slider move refreshes the labels through Update. The direct call below fills them before
  // the popup first opens.
  vm.slider.ValueChanged+=delegate{vm.Update();};
  vm.Update();
  var range=new Grid{Margin=new(0,2,0,0)};
  range.Children.Add(new TextBlock{Text="Auto",FontSize=12,Foreground=Theme.Muted});
  range.Children.Add(new TextBlock{Text=BitrateMax70+" Mbps",FontSize=12,Foreground=Theme.Muted,HorizontalAlignment=HorizontalAlignment.Right});
  var stack=new StackPanel(); stack.Children.Add(vm.number); stack.Children.Add(vm.hint); stack.Children.Add(vm.slider); stack.Children.Add(range);
  // A Popup's child is not in the window's visual tree, so the shell applies the interface scale
  // itself.
  vm.shell=new Border{Child=stack,Padding=new(18,14,18,14),Background=new SolidColorBrush(Color.FromRgb(14,10,18)),BorderBrush=Theme.Pink,BorderThickness=new(1),CornerRadius=new(12),
   LayoutTransform=new ScaleTransform(preferences.InterfaceScale,preferences.InterfaceScale)};
  // With StaysOpen=false, a click outside the popup closes it.
  var popup=new Popup{Child=vm.shell,PlacementTarget=field,Placement=PlacementMode.Bottom,VerticalOffset=6,StaysOpen=false,AllowsTransparency=true,PopupAnimation=PopupAnimation.None,Tag="BitratePop70"};
  popup.Opened+=vm.Opened;
  return popup; }
 /// <summary>
 /// Offers Classic and NEW, each shown with a sample tile drawn in that style; the tiles ignore
 /// clicks.
 /// </summary>
 void AddButtonAppearance61(StackPanel panel,Preferences draft){var row=new StackPanel{Orientation=Orientation.Horizontal,Tag="SettingsNoDraft"};
  foreach(var classic in new[]{true,false}){
   var mode=classic?"Classic":"NEW"; var item=new StackPanel(); item.Children.Add(new TextBlock{Text=mode,FontSize=18,HorizontalAlignment=HorizontalAlignment.Center,Margin=new(0,0,0,8)});
   var sample=new LanraroTileSurface{Width=120,Height=30,Variant=2,IsHitTestVisible=false}; ButtonArtwork.SetClassic(sample,classic); item.Children.Add(sample);
   // A click sets the shape on both the draft and the live preferences, applies it at once, and
   // writes settings.json immediately, so this choice does not wait for the rest of the draft.
   var button=Action(mode,delegate{draft.ButtonShape=preferences.ButtonShape=mode;ButtonArtwork.ApplyAppearance(classic);Store.Write(System.IO.Path.Combine(UserFolder,"settings.json"),preferences);});
   button.Content=item;button.MinWidth=155;button.Padding=new(12,10,12,10);button.Margin=new(0,0,12,0);row.Children.Add(button);}
  SettingRow(panel,"Button Shape",row);}
 /// <summary>
 /// Returns the onset count and the average and largest remaining skew in seconds. Throws if the
 /// marker is off every screen, no clip is saved, pulses are too few, frame and timestamp counts
 /// differ, or the residual exceeds 0.08 s; capture-sync.json is written before that last check.
 /// </summary>
 async Task<object> VerifyCapturedSync(string root,int fps=30,int screenIndex=0,string encoder="Auto",double seconds=6.2){
  var screen=System.Windows.Forms.Screen.AllScreens[screenIndex];
  // The fixture sits 100 pixels in from the chosen screen's top-left and starts black. screenIndex
  // must be a valid index into AllScreens.
  var mark=new Border{Background=Brushes.Black};var fixture=new Window{Owner=this,Title="Lanraro audio/video calibration",WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,Width=240,Height=240,Left=screen.Bounds.Left+100,Top=screen.Bounds.Top+100,Topmost=true,ShowInTaskbar=false,Content=mark};
  Clip captured=null;
  void Saved(Clip clip){captured=clip;}
  // captured is filled when the engine raises Saved; the handler is removed in the finally block.
  engine.Saved+=Saved;
  using(var visualStop=new CancellationTokenSource()){
  // Starts as a completed task, so the finally block can await it even when setup fails before
  // sampling begins.
  var visualSampling=Task.CompletedTask;
  // One stopwatch timestamps the flashes, the live pixel sampler and the loopback, so the live
  // onsets can be compared with each other.
  var fixtureClock=Stopwatch.StartNew();
  var realVisual=new List<double>();
  var realAudio=new List<double>();
  using(var loopback=new CalibrationLoopback(fixtureClock,realAudio))
  using(var sound=new WaveOutEvent{DesiredLatency=60}){
  sound.Init(new SyncPulse());
  var timer=new DispatcherTimer(DispatcherPriority.Render){Interval=TimeSpan.FromMilliseconds(8)};
  // Shows white in odd half-seconds of the fixture clock: black for 0–499 ms, white for 500–999
  // ms, which gives one rising edge per second. The 8 ms tick keeps edge jitter small, and the
  // brush is only reassigned when it changes.
  timer.Tick+=delegate{var flash=fixtureClock.ElapsedMilliseconds/500%2==1;var brush=flash?Brushes.White:Brushes.Black;if(mark.Background!=brush)mark.Background=brush;};
  try{
   fixture.Show();
   // Gives the window time to appear before its screen position is read.
   await Task.Delay(250);
   // This marker point, in screen pixels, is sampled live and also places the crop in the recorded
   // video.
   var point=mark.PointToScreen(new Point(30,30));
   var monitor=Array.FindIndex(System.Windows.Forms.Screen.AllScreens,m=>point.X>=m.Bounds.Left&&point.X<m.Bounds.Right&&point.Y>=m.Bounds.Top&&point.Y<m.Bounds.Bottom);
   if(monitor<0)throw new Exception("Calibration marker is outside capture monitors.");
   var monitorBounds=System.Windows.Forms.Screen.AllScreens[monitor].Bounds;
   // Software encoding uses resolution 720 and other encoders use 0. Output goes to a calibration
   // folder under root.
   await engine.Start(new(){Fps=fps,Encoder=encoder,Resolution=encoder=="Software"?720:0,ReplaySeconds=5,BufferSeconds=30,AutoBuffer=false,NotificationSounds=false},Path.Combine(root,"calibration"));
   await Task.Delay(1800);
   await engine.ToggleRecording();
   // A dedicated thread copies the one desktop pixel under the point in a tight loop. It logs each
   // dark-to-bright change, meaning any channel above 190, on the fixture clock.
   visualSampling=Task.Factory.StartNew(delegate{
    using var pixel=new System.Drawing.Bitmap(1,1,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    using var graphics=System.Drawing.Graphics.FromImage(pixel);
    var lit=false;
    while(!visualStop.IsCancellationRequested){
     graphics.CopyFromScreen((int)point.X,(int)point.Y,0,0,new System.Drawing.Size(1,1),System.Drawing.CopyPixelOperation.SourceCopy);
     var color=pixel.GetPixel(0,0);
     var high=Math.Max(Math.Max(color.R,color.G),color.B)>190;
     if(high&&!lit)realVisual.Add(fixtureClock.Elapsed.TotalSeconds);
     lit=high;
    }
   },CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
   loopback.StartRecording();
   timer.Start();sound.Play();
   // The default 6.2 s covers about six flash edges.
   await Task.Delay(TimeSpan.FromSeconds(seconds));
   timer.Stop();sound.Stop();loopback.StopRecording();
   // The sampler must finish before realVisual is read below.
   visualStop.Cancel();if(visualSampling is not null)await visualSampling;
   mark.Background=Brushes.Black;
   await engine.ToggleRecording();await engine.Stop();fixture.Close();
   if(captured is null)throw new Exception("Calibration recording was not saved.");
   var video=captured.Videos.First();var audio=captured.Audio.First(a=>a.Name.StartsWith("PC Audio")&&a.DefaultMix);
   var source=Path.Combine(captured.Folder,video.File);
   double xScale=1,yScale=1;
   // Video frame size divided by monitor size converts desktop pixels to video pixels. For
   // example, a 1280-wide video of a 2560-wide monitor gives xScale 0.5.
   var size=(await Media.Run(["-v","error","-select_streams","v:0","-show_entries","stream=width,height","-of","csv=p=0",source],Media.Probe)).Trim().Split(',');xScale=int.Parse(size[0])/(double)monitorBounds.Width;yScale=int.Parse(size[1])/(double)monitorBounds.Height;
   int cropX=(int)((point.X-monitorBounds.X)*xScale),cropY=(int)((point.Y-monitorBounds.Y)*yScale);
   // Crops about 80×80 desktop pixels at the marker, with at least 8 video pixels per side, and
   // scales the crop down to one gray pixel. The result is one byte per frame; passthrough keeps
   // frames from being dropped or duplicated.
   var luminance=await ReadTestBytes(["-v","error","-i",source,"-vf",$"crop={Math.Max(8,(int)(80*xScale))}:{Math.Max(8,(int)(80*yScale))}:{cropX}:{cropY},scale=1:1,format=gray","-fps_mode","passthrough","-f","rawvideo","pipe:1"]);
   // The first channel of the default-mix PC Audio track, band-passed around 1780 Hz, as 48 kHz
   // mono 32-bit floats.
   var pcm=await ReadTestBytes(["-v","error","-i",Path.Combine(captured.Folder,audio.File),"-af","pan=mono|c0=c0,bandpass=f=1780:width_type=h:width=100","-ar","48000","-ac","1","-f","f32le","pipe:1"]);
   // One timestamp per decoded frame, with lines that do not parse dropped. These must line up
   // one-to-one with the luminance bytes.
   var timestamps=(await Media.Run(["-v","error","-select_streams","v:0","-show_entries","frame=best_effort_timestamp_time","-of","csv=p=0",source],Media.Probe)).Split('\n').Select(line=>line.Trim().Split(',')[0]).Where(x=>double.TryParse(x,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out _)).Select(x=>double.Parse(x,System.Globalization.CultureInfo.InvariantCulture)).ToArray();
   if(timestamps.Length!=luminance.Length)throw new IOException("Calibration frame/PTS count mismatch.");
   var visual=new List<double>();bool on=false;
   // Adding video.Start puts visual onsets on the same clip timeline as audio.Start.
   for(int i=0;i<luminance.Length;i++){bool high=luminance[i]>190;if(high&&!on)visual.Add(timestamps[i]+video.Start);on=high;}
   var audible=new List<double>();bool hot=false;
   // Each 1920-byte step is 480 samples, or 10 ms. Correlating with a 1780 Hz sine and cosine
   // gives the tone amplitude 2·|sum|/480, and rising edges above 0.06 count as onsets. For
   // example, byte 96000 is sample 24000, which is 0.5 s plus audio.Start.
   for(int i=0;i+1920<=pcm.Length;i+=1920){double i0=0,q0=0;for(int j=0;j<480;j++){float v=BitConverter.ToSingle(pcm,i+j*4);double p=j*1780*2*Math.PI/48000;i0+=v*Math.Sin(p);q0+=v*Math.Cos(p);}bool high=2*Math.Sqrt(i0*i0+q0*q0)/480>0.06;if(high&&!hot)audible.Add(i/4.0/48000+audio.Start);hot=high;}
   if(visual.Count<4||audible.Count<4||realVisual.Count<4||realAudio.Count<4)throw new Exception($"Calibration pulses missing: visual={visual.Count}, audio={audible.Count}, liveVisual={realVisual.Count}, liveAudio={realAudio.Count}.");
   // Each recorded flash is paired with its nearest recorded tone. A positive error means the
   // picture came later.
   double[] errors=visual.Select(p=>p-audible.OrderBy(a=>Math.Abs(a-p)).First()).ToArray();
   // Live pairs more than 0.3 s apart are dropped as unmatched. The average of the rest is the
   // skew added by the fixture and the sampling paths. Average throws if none remain.
   var unrelated=realVisual.Select(d=>d-realAudio.OrderBy(a=>Math.Abs(a-d)).First()).Where(d=>Math.Abs(d)<0.3).ToArray();
   double fixtureSkew=unrelated.Average();
   var subtracted=errors.Select(e=>e-fixtureSkew).ToArray();
   // For example, errors of 0.05 and 0.03 with a skew of 0.02 leave 0.03 and 0.01, so the residual
   // is 0.03 and the check passes.
   double residual=subtracted.Max(Math.Abs);
   // All times in the report are in seconds.
   Store.Write(Path.Combine(root,"capture-sync.json"),new{passed=residual<=0.08,visualMs=visual,audibleMs=audible,errorsMs=errors,liveVisualMs=realVisual,liveAudibleMs=realAudio,unrelatedSkewMs=unrelated,realSystemSkewMs=fixtureSkew,subtractedErrorsMs=subtracted,averageErrorMs=subtracted.Average(),maxAbsErrorMs=residual,toleranceMs=0.08,clip=captured.Folder,timing="Native recording of an owned flashing window and 1780 Hz output through system loopback. Subtracts independently sampled owned-window desktop-pixel/loopback skew; ±1 video frame and timestamped loopback packet and desktop-pixel sampling uncertainty. Does not measure acoustic speaker/microphone latency."});
   if(residual>0.08)throw new Exception("Recorded A/V alignment residual "+residual.ToString()+" seconds.");
   return new{events=visual.Count,averageMs=subtracted.Average(),maxAbsMs=residual};
  }finally{visualStop.Cancel();if(visualSampling is not null)await visualSampling;timer.Stop();sound.Stop();loopback.StopRecording();fixture.Close();engine.Saved-=Saved;if(engine.Recording)await engine.ToggleRecording();if(engine.Running)await engine.Stop();}
  }
  }
 }
 /// <summary>
 /// Runs the media tool with no input and returns everything it writes to stdout. A nonzero exit
 /// throws, with stderr as the message.
 /// </summary>
 static async Task<byte[]> ReadTestBytes(string[] args){
  using var process=Media.Start(args);process.StandardInput.Close();
  // Stderr is drained at the same time, so a full error pipe cannot stall the process while stdout
  // is being copied.
  var errors=process.StandardError.ReadToEndAsync();
  using var buffer=new MemoryStream();
  await process.StandardOutput.BaseStream.CopyToAsync(buffer);
  await process.WaitForExitAsync();var report=await errors;
  if(process.ExitCode!=0)throw new IOException(report);
  return buffer.ToArray();
 }
 /// <summary>
 /// The shared-file probe is used whenever it is set. The chat wrappers below use theirs only in
 /// testMode.
 /// </summary>
 Task<string> SharedFile52(string id)=>sharedIdProbe52!=null?sharedIdProbe52(id):SocialService.DownloadShared52(account.Username,id);
 /// <summary>
 /// Return sends; Shift+Return does not.
 /// </summary>
 static bool IsChatSendKey64(Key key,ModifierKeys modifiers)=>key==Key.Return&&!modifiers.HasFlag(ModifierKeys.Shift);
 Task SendChat64(string user,string route,object value)=>testMode&&chatSendProbe64!=null?chatSendProbe64(user,route,value):SocialService.Send(user,route,value);
 Task<MessagePage> ReadChat64(string user,string route,CancellationToken token)=>testMode&&chatReadProbe64!=null?chatReadProbe64(user,route,token):SocialService.Get<MessagePage>(user,route,token);
 Task<SharedMedia52> UploadChat64(string user,string file,string peer)=>testMode&&chatUploadProbe64!=null?chatUploadProbe64(user,file,peer):SocialService.UploadShared52(user,"chat",file,peer);
 /// <summary>
 /// Downloads the media, through the probe if one is set, and shows it as an image up to 220 wide
 /// and 135 high.
 /// </summary>
 async Task<FrameworkElement> MessageMedia52(SharedMedia52 media,string user){var file=sharedDownloadProbe52!=null?await sharedDownloadProbe52(media):await SocialService.DownloadShared52(user,media);
  var image=ProfileImage(file);image.Stretch=Stretch.Uniform;image.MaxWidth=220;image.Height=135;image.HorizontalAlignment=HorizontalAlignment.Left;image.Margin=new(0,8,0,8);return image;}
 /// <summary>
 /// What the speakers play, recorded through WASAPI loopback: each rising edge of the SyncPulse beep
 /// is noted on the fixture clock, the live counterpart of the pixel sampler's realVisual. A block
 /// counts as loud above 0.06, the level the recorded track is judged by.
 /// </summary>
 sealed class CalibrationLoopback:IDisposable{
  /// <summary>
  /// hot holds whether the previous buffer was loud, so only rising edges are logged into the
  /// caller's onsets list.
  /// </summary>
  readonly WasapiLoopbackCapture capture=new();readonly Stopwatch clock;readonly List<double> onsets;bool hot;
  public CalibrationLoopback(Stopwatch clock,List<double> onsets){this.clock=clock;this.onsets=onsets;capture.DataAvailable+=Heard;}
  // Shared-mode loopback delivers 32-bit float samples.
  void Heard(object? sender,WaveInEventArgs e){float peak=0;for(int i=0;i+4<=e.BytesRecorded;i+=4)peak=Math.Max(peak,Math.Abs(BitConverter.ToSingle(e.Buffer,i)));
   // Buffers arrive on the capture thread, so adding to the shared list is locked.
   bool high=peak>0.06;if(high&&!hot)lock(onsets)onsets.Add(clock.Elapsed.TotalSeconds);hot=high;}
  public void StartRecording()=>capture.StartRecording();
  public void StopRecording()=>capture.StopRecording();
  public void Dispose()=>capture.Dispose();}
}
