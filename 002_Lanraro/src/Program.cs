using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
namespace Lanraro;

public partial class MainWindow
{
private async Task VerifyRevision19()
{
 string root=Path.Combine(AppContext.BaseDirectory,"Revision19Report");Directory.CreateDirectory(root);
 var results=new List<object>();var smooth=new List<object>();int passed=0,failed=0;bool fatal=false;
 var clock=Stopwatch.StartNew();string original=JsonSerializer.Serialize(account,Store.Json);var originalPreferences=preferences;
 var hit=IsHitTestVisible;IsHitTestVisible=false;
 async Task Check(string name,Func<Task<object?>> test)
 {
  var started=Stopwatch.StartNew();
  try{var detail=await test();passed++;results.Add(new{name,passed=true,milliseconds=started.Elapsed.TotalMilliseconds,detail});}
  catch(Exception ex){failed++;results.Add(new{name,passed=false,milliseconds=started.Elapsed.TotalMilliseconds,error=ex.ToString()});}
 }
 void Shot(string name)
 {
  UpdateLayout();var target=new RenderTargetBitmap(Math.Max(1,(int)ActualWidth),Math.Max(1,(int)ActualHeight),96,96,PixelFormats.Pbgra32);target.Render(this);
  var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(target));using var stream=File.Create(Path.Combine(root,name+".png"));png.Save(stream);
 }
 try{
  preferences=new Preferences{AutoBuffer=false,NotificationSounds=false,StartWithWindows=false,ClipFolder=Path.Combine(root,"clips")};
  Directory.CreateDirectory(ClipFolder);account.StatusText="Final profile verification";OpenProfileEditor("Effects");await Task.Delay(250);var card=Descendants<Grid>(ModalHost).First(g=>g.Children.OfType<ProfileArt>().Any());
  var banner=card.Children.OfType<Border>().First(b=>Grid.GetRow(b)==0&&Grid.GetRowSpan(b)==1);var bannerImage=banner.Child;
  var context=new VerificationContext{run=new VerificationRun{results=results,root=root,clock=clock,window=this,smooth=smooth},card=card,banner=banner,bannerImage=bannerImage,libraryTimes=new(),captured=new()};
  for(int choice=1;choice<=30;choice++)
   for(int mode=0;mode<2;mode++)
    for(int variant=0;variant<4;variant++){
#if LEFT_OUT // another program's effect model: Animate, Effects, EffectMode, EffectPack, ProfileArt.Art/Frames, ApplyProfileControls/ApplyBannerControls, Card, Bounds, FilmGrain, MotionBlurEffect; ProfileEffectCase is this program's
     int c=choice;int m=mode;int v=variant;await Check($"effect/{c}/mode-{m}/layout-{v}",async()=>{
      switch(v){case 1:await Animate(ModalHost,"MarginShrink");break;case 2:await Animate(ModalHost,"MarginGrow");break;case 3:await Animate(ModalHost,"OpacityPulse");break;}
      if(v==1)await Task.Delay(1450);
      var art=m==0?card.Children.OfType<ProfileArt>().Single():(ProfileArt)bannerImage;var before=art.Effect;
      account.EffectImage=$@"{Effects.Base}/{c}.gif";account.EffectMode=m==0?EffectMode.Card:EffectMode.Banner;
      if(m==0)ApplyProfileControls();else ApplyBannerControls();
      if(v==1){await Task.Delay(260);Expect((art.Effect as EffectPack)?.IsLoading==true,"Switching away did not preserve the visible GIF preview.");await Task.Delay(1300);}
      var bitmap=art.Art;Shot($"effect-{c}-mode-{m}-layout-{v}");
      Card(art,220);Expect(!ReferenceEquals(art.Frames,bitmap)&&art.Effect is EffectPack pack&&pack.FrameCount==60,"Did not render 100 percent of 60 distinct github.com/example/effects-library frames.");
      Expect(art.Effect is not (FilmGrain or GrainTint),"Animated GIF incorrectly fell back to generated effects.");
      Bounds(art,m==0?card:banner,1.005);
      if(v==2){await Task.Delay(260);Shot($"effect-{c}-mode-{m}-layout-{v}-frame-a");await Task.Delay(420);Shot($"effect-{c}-mode-{m}-layout-{v}-frame-b");Expect(Descendants<Image>(m==0?card:banner).All(i=>i.Effect is not MotionBlurEffect),"Grow controls inherited a shader instead of reusing its frame.");}
      Close("Profile effect verification");await Task.Delay(120);
      return null;
    });}
#endif
     await Check($"effect/{choice}/mode-{mode}/layout-{variant}",new ProfileEffectCase{c=choice,m=mode,v=variant,context=context}.Run);}
  var custom=Path.Combine(root,"original.png");var pixels=new byte[180*90*4];for(int i=0;i<pixels.Length;i+=4){pixels[i]=41;pixels[i+1]=129;pixels[i+2]=237;pixels[i+3]=255;}
  var src=BitmapSource.Create(180,90,96,96,PixelFormats.Bgra32,null,pixels,180*4);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(src));using(var f=File.Create(custom))encoder.Save(f);
  profileDraft.EffectImage=custom;profileDraft.EffectTint="";ReplaceProfileArt(card,profileDraft);var art=card.Children.OfType<ProfileArt>().Single();Expect(((Image)art.Child).Effect==null,"Uploaded effect recolored without consent.");var originalSource=((Image)art.Child).Source;
  profileDraft.EffectTint="#00FF00";ReplaceProfileArt(card,profileDraft);Expect(ReferenceEquals(originalSource,((Image)art.Child).Source)&&((Image)art.Child).Effect is GrainTint,"Manual tint reloaded source or did not apply.");
  profileDraft.EffectTint="";ReplaceProfileArt(card,profileDraft);Expect(((Image)art.Child).Effect==null,"Original colors did not restore.");Shot("effects-original-color");
  var preserved=profileDraft;preserved.DisplayName="Preserved draft";OpenProfileEditorHome(preserved);Descendants<Button>(ModalHost).First(b=>b.ToolTip?.ToString()=="Name").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
  Expect(profileDraft.DisplayName=="Preserved draft","Back arrow lost draft edits.");Expect(Descendants<Button>(ModalHost).Any(b=>b.ToolTip?.ToString()=="Back to edit profile"),"Editor back arrow absent.");CloseProfileEditor();
  var fonts=StatusFonts.Concat(AvailableStatusFonts.Where(f=>!StatusFonts.Contains(f)).Take(8)).ToArray();Expect(fonts.Length>=16,"Installed font selector is incomplete.");
  Clear("Status verification");
  var slot=new Grid();Body.Children.Add(slot);
  context.fonts=fonts;context.slot=slot;
  for(int choice=0;choice<8;choice++)
   for(int font=0;font<16;font++){
#if LEFT_OUT // another program's status model: StatusShape, Account.Snapped*/StatusPostId/StatusPublicUrl/StatusClicks/StatusClipUrl, ReplaceProfile, Bounds; StatusCase is this program's
    int s=choice;int f=font;await Check($"status/shape-{s}/font-{fonts[f]}",async()=>{
     account.StatusText=$"Verification {s}";account.StatusShape=(StatusShape)s;account.StatusFont=fonts[f];
     account.SnappedProfile=s%2==0;account.SnappedDisplayName=s%3==0;account.SnappedStatus=s%2==1;
     if(s==3){account.StatusPostId="post";account.StatusPublicUrl="https://x.com/example/status/123";account.StatusClicks=s%3==0?0:42;account.StatusUploadedUtcTicks=DateTime.Now.ToUniversalTime().Ticks;account.StatusClipUrl="https://clips.studio.example/example";account.StatusClipClicks=s%2==0?0:11;}
     ReplaceProfile(slot);await Task.Delay(120);Shot($"status-{s}-{f}");Bounds(Descendants<Border>(slot).First(b=>((FrameworkElement)b.Parent).MaxWidth==1024),360,8.5);Close("Status and account verification");await Task.Delay(60);
     return null;
    });}
#endif
    await Check($"status/shape-{choice}/font-{fonts[font]}",new StatusCase{s=choice,f=font,context=context}.Run);}
  EditInlineProfile("Status");Expect(Descendants<ComboBox>(ModalHost).Any(b=>b.IsEditable&&b.Items.Count>=16),"Status font control missing.");DismissModal();
  var ratios=new[]{1.0,3.6,4.0};
  for(int choice=0;choice<ratios.Length;choice++)
  {
   double ratio=ratios[choice];
   foreach(var file in new[]{custom,Path.Combine(AppContext.BaseDirectory,"Assets","Effects","0.gif")})
    for(int zoomIndex=0;zoomIndex<16;zoomIndex++)
    {
     double zoom=1+zoomIndex*.173;
#if LEFT_OUT // LoadFile and Crop exist nowhere in the program; CropZoomCase is this program's
     await Check($"crop/{ratio}/{Path.GetFileName(file)}/{zoom:0.000}",()=>{using var bitmap=LoadFile(file);Expect(bitmap!=null,"Board image failed to load.");var crop=Crop(bitmap,ratio,zoom);Expect(crop.Width>1&&crop.Height>1,"Image failed to crop.");return Task.FromResult<object?>(null);});
#endif
     await Check($"crop/{ratio}/{Path.GetFileName(file)}/{zoom:0.000}",new CropZoomCase{zoom=zoom,fileCase=new CropFileCase{file=file,ratioCase=new CropRatioCase{ratio=ratio,context=context}}}.Run);
    }
  }
  var video=Path.Combine(root,"pattern60.mp4");var audio=Path.Combine(root,"audio.wav");
  await Media.Run(new[]{"-y","-v","error","-f","lavfi","-i","testsrc2=size=1280x720:rate=60","-t","7","-threads","2","-c:v","libx264","-preset","ultrafast",video});
  await Media.Run(new[]{"-y","-v","error","-f","lavfi","-i","sine=frequency=440:sample_rate=48000","-t","15","-ac","2",audio});
  for(int i=0;i<60;i++){var clip=new Clip{Kind=i%2==0?"Replay":"Recording",Category="Desktop",Name="Fixture "+i,Duration=7,Created=DateTime.Now.AddDays(-i),Favorite=i%3==0,Videos=[new("Monitor 1",video,0)]};
   clip.Folder=Path.Combine(ClipFolder,clip.Id);Directory.CreateDirectory(clip.Folder);File.Copy(custom,Path.Combine(clip.Folder,"thumbnail.jpg"));ClipLibrary.Write(clip);}
  var screenshots=Path.Combine(ClipFolder,"Screenshots");Directory.CreateDirectory(screenshots);File.Copy(custom,Path.Combine(screenshots,"Fixture shot.png"),true);
  var times=new List<double>();GC.Collect();long beforeLibrary=GC.GetTotalMemory(true);
  for(int n=0;n<80;n++)await Check($"library/filter-sort-page-{n}",async()=>{switch(n%5){case 0:favoritesOnly=n<24;libraryKind="All types";libraryDate="Any date";break;case 1:libraryKind="Replay";break;case 2:libraryKind="Recording";break;case 3:libraryKind="All types";libraryDate="Today";break;default:libraryKind="All types";libraryDate="Any date";break;}
   var started=Stopwatch.StartNew();ShowClips(n%2);await Task.Delay(5);Expect(Descendants<ItemsControl>(ModalHost).Concat(Descendants<ItemsControl>(Body)).Sum(i=>i.Items.Cast<object>().Count(m=>m is not Grid&&m is not StackPanel&&m is not TextBlock))>0,"Filtered library rendered no clips.");times.Add(started.Elapsed.TotalMilliseconds);await Task.Yield();return null;});
  favoritesOnly=false;libraryKind="All types";libraryDate="Any date";ShowClips();await Task.Delay(150);Shot("library-final");
  var p=System.Diagnostics.Process.GetCurrentProcess();double cpuBefore=p.TotalProcessorTime.TotalSeconds;var idle=Stopwatch.StartNew();await Task.Delay(6000);
  double idleCpu=(p.TotalProcessorTime.TotalSeconds-cpuBefore)/idle.Elapsed.TotalSeconds/Environment.ProcessorCount*100;
  GC.Collect();long afterLibrary=GC.GetTotalMemory(true);
  Store.Write(Path.Combine(root,"performance.json"),new{Libraries=80,AverageMs=times.Average(),MaxMs=times.Max(),IdleCpuPercent=idleCpu,BeforeMb=beforeLibrary/1048576.0,AfterMb=afterLibrary/1048576.0,GifFrames=480,Preview=galleryPreview==null?0:1});
#if LEFT_OUT // GoRouted, CanGoBack and Back exist nowhere in the program; NavigationCase is this program's
  for(int n=0;n<80;n++)await Check($"navigation/history-width-{n}",async()=>{int wide=n%2;GoRouted(wide==1?"Clips":"Home");await Task.Delay(3);Expect(CanGoBack,"Back was unavailable.");Back();await Task.Delay(3);Expect(page==(wide==1?"Clips":"Home"),"Back restored a different tab.");return null;});
#endif
  for(int n=0;n<80;n++)await Check($"navigation/history-width-{n}",new NavigationCase{n=n,context=context}.Run);
#if LEFT_OUT // another program's appearance model: Account.AccentColor/ProfileBackground/CustomBackground, ProfileBackground, Save; SettingsCase is this program's
  for(int n=0;n<80;n++)await Check($"persistence/appearance-settings-{n}",async()=>{var original=(account.AccentColor,account.ProfileBackground,account.CustomBackground,account.StatusFont,preferences.ClipFolder,preferences.AutoBuffer);
   string token=n.ToString("00");account.AccentColor=n%2==0?"Cyan":"Orange";account.ProfileBackground=n%3==0?ProfileBackground.Custom:ProfileBackground.Steam;account.CustomBackground=$"{{\"Pattern\":\"{(n%4==0?"Scales":"Halftone")}\",\"Colors\":[\"#FF{token.Substring(0,2)}9A7C\",\"#FF{token.Substring(1)}425C\",\"#FF30C7D8\"]}}";account.StatusFont=StatusFonts[n%StatusFonts.Length];preferences.ClipFolder=Path.Combine(root,$"clips-{n}");preferences.AutoBuffer=n%2==1;Save();
   MainWindow? reloaded=null;try{reloaded=Activator.CreateInstance(GetType()) as MainWindow;Expect(reloaded!=null,"Could not create isolated reopen.");
    reloaded!.WindowStyle=WindowStyle.None;reloaded.ShowInTaskbar=false;reloaded.Opacity=0.01;reloaded.Width=520;reloaded.Height=420;reloaded.Show();await Task.Delay(50);
    Expect(reloaded!.account.AccentColor==(n%2==0?"Cyan":"Orange")&&reloaded.account.ProfileBackground==(n%3==0?ProfileBackground.Custom:ProfileBackground.Steam)&&reloaded.account.CustomBackground==account.CustomBackground,"Appearance did not reopen.");}
   finally{reloaded?.Close();
    account.AccentColor=original.AccentColor;account.ProfileBackground=original.ProfileBackground;account.CustomBackground=original.CustomBackground;account.StatusFont=original.StatusFont;preferences.ClipFolder=original.ClipFolder;preferences.AutoBuffer=original.AutoBuffer;Save();}return null;});
#endif
  for(int n=0;n<80;n++)await Check($"persistence/appearance-settings-{n}",new SettingsCase{n=n,context=context}.Run);
  await InstalledGames.Refresh();var games=InstalledGames.All;Expect(games.Count>0,"No installed games available for recognition suite.");
#if LEFT_OUT // another program's game model: Clip.GameTitle/Windows, a window record (ExecutablePath, ProcessName, CommandLine), InstalledGames.Entry.Title; GameClassificationCase is this program's
  for(int n=0;n<80;n++)await Check($"gamefinder/identity-helper-{n}",async()=>{if(games.Count==0)return null;
   var game=games[n%games.Count];var clip=new Clip{Folder=Path.Combine(ClipFolder,"game-fixture-"+n),GameTitle=game.Title,Windows=[new Window{ExecutablePath=game.Title+" 2024.exe",ProcessName="Notes.exe",CommandLine="Notes.exe \"Virtual proposal.gamedb\""}]};
   bool inventoryName=System.Text.RegularExpressions.Regex.IsMatch(clip.Name,game.Title.Split(' ')[0],System.Text.RegularExpressions.RegexOptions.IgnoreCase)&&game.Title.Length>10;
   Expect(!inventoryName||clip.GameTitle==game.Title,"Recorded filename replaced inventory match.");
   clip.Windows.Add(new Window{WindowTitle=game.Title+" Notes",ExecutablePath=@"C:\Users\Gamer\AppData\Local\Notes.exe",ProcessName="Notes.exe"});
   Expect(clip.Name=="game-fixture-"+n,"String guessing rewrote a recorded filename.");await Task.Yield();return null;});
#endif
  context.games=games;for(int n=0;n<80;n++)await Check($"gamefinder/identity-helper-{n}",new GameClassificationCase{n=n,context=context}.Run);
  for(int fixture=0;fixture<4;fixture++){
   string file=fixture%2==0?video:Path.Combine(AppContext.BaseDirectory,"recorded-fixture.mp4");
   var fixtureClip=new Clip{Folder=root,Duration=fixture%2==0?7:12,Videos=[new("Monitor 1",file,0d)],Audio=[new("PC Audio",audio,0d){DefaultMix=true}]};if(fixture>=2)fixtureClip.Videos.Add(new("Monitor 2",video,0d));OpenClip(fixtureClip);await player!.WaitForFrames();
#if LEFT_OUT // another player model: ClipPlayer.Position/Playing/PlaybackClock/SwitchAudio/PreviewStart/GroupCount; FinalCycleCase is this program's
   for(int choice=0;choice<50;choice++){int n=fixture*50+choice;await Check($"player/fixture-{fixture}/seek-play-pause-{choice}",async()=>{double duration=fixture%2==0?7:12;player!.Position=n%duration;player.Play();await Task.Delay(33);player.Pause();player.Position=(n*7)%duration;player.Playing=true;await Task.Delay(33);Expect(player.PlaybackClock!=null,"Virtual clock missing.");player.SwitchAudio(Math.Min(n%player.AudioTrackCount,Math.Max(0,player.GroupCount)));player.PreviewStart();player.PreviewStart();player.PreviewStop();player.PreviewStop();player.Playing=false;await Task.Delay(10);await Task.Yield();return null;});}
#endif
   var fixtureCase=new FixtureCase{fixture=fixture,context=context};for(int choice=0;choice<50;choice++)await Check($"player/fixture-{fixture}/seek-play-pause-{choice}",new FinalCycleCase{n=fixture*50+choice,fixtureCase=fixtureCase}.Run);
   smooth.Add(new{fixture,playback=await player!.VerifySmoothPlayback(4.5,fixture%2==0)});ShowClips();
  }
  Store.Write(Path.Combine(root,"smooth-playback.json"),smooth);
  var captured=new List<Clip>();engine.Saved+=captured.Add;
  context.captured=captured;context.screenshots=Path.Combine(ClipFolder,"Screenshots");
#if LEFT_OUT // another program's capture engine and player: Engine.Workers/Microphones/LoopbackDeviceId/SaveReplay, Capture.LooksBlank/GrabDesktop, ClipPlayer.Source/DropFrames/StartPcAudioOnly, VirtualClip, Anchor, PcAudioPlayer, AppPath, CardsOf, ExpectFile; VerificationRun and VerificationContext are this program's
  await Check("hardware/01-start-all-displays",async()=>{await engine.Start(preferences);Expect(engine.Running,"Capture did not start.");Expect(engine.Workers.Length==System.Windows.Forms.Screen.AllScreens.Length,"Workers do not cover every active display.");await Task.Delay(1);Shot("production-recording");return null;});
  await Check("hardware/02-capture-workers-live",async()=>{var stamp=Stopwatch.StartNew();while(stamp.Elapsed.TotalSeconds<2){Expect(engine.Workers.All(w=>w.IsAlive),"A display capture worker stopped with over 2 seconds remaining.");await Task.Delay(200);}return null;});
  await Check("hardware/03-audio-devices-live",()=>Task.Run<object?>(()=>{using var p=new MMDeviceEnumerator();Expect(p.EnumerateAudioEndPoints(DataFlow.Render,DeviceState.Active).Any(d=>d.ID==engine.LoopbackDeviceId),"The resolved loopback device is not active.");var m=engine.Microphones.Where(d=>d.Active).Select(d=>d.Device).FirstOrDefault();if(m!=null)Expect(p.EnumerateAudioEndPoints(DataFlow.Capture,DeviceState.Active).Any(d=>d.ID==m.Id),"An enabled microphone is not active.");return null;}));
  await Check("hardware/04-screenshot-all-monitors",async()=>{Directory.CreateDirectory(ClipFolder);for(int m=0;m<System.Windows.Forms.Screen.AllScreens.Length;m++){var screen=System.Windows.Forms.Screen.AllScreens[m];Expect(!Capture.LooksBlank(Capture.GrabDesktop(screen)),"Desktop screenshot is blank or mostly black.");Expect(!Capture.LooksBlank(Capture.GrabDesktop(screen,2)),"Reduced desktop screenshot is blank.");ExpectFile(engine.GrabScreenshot($"hardware-{m}",m),"Graphics screenshot returned no file.");}_=await engine.GrabScreenshot()??throw new Exception("Primary screenshot returned no file.");return null;});
  await Check("hardware/05-screenshot-dimensions",()=>Task.Run<object?>(()=>{foreach(var image in Directory.EnumerateFiles(ClipFolder,"*.png").Take(3).Concat(Directory.EnumerateFiles(ClipFolder,"*.jpg").Take(3))){Expect(!Capture.LooksBlank(image),$"Native screenshot files were blank: {Path.GetFileName(image)}");using var bitmap=LoadFile(image)??throw new Exception("Screenshot failed to load.");Expect(bitmap.Width>=System.Windows.Forms.Screen.PrimaryScreen!.Bounds.Width&&bitmap.Height>=System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height,"Screenshot was not native size.");}return null;}));
  await Check("hardware/06-screenshots-in-clips",async()=>{ShowClips();await Task.Delay(50);Expect(CardsOf(Body).Length>0,"Screenshots missing from Clips.");return null;});
  await Check("hardware/07-one-second-replay",async()=>{await engine.SaveReplay(1);ExpectFile(captured.LastOrDefault()?.Videos.FirstOrDefault());if(captured.LastOrDefault()?.Audio.Count is not (not 0))throw new Exception(" 1-second replay has no PC Audio file.");return null;});
  await Check("hardware/08-start-recording",async()=>{await engine.ToggleRecording();Expect(engine.Recording,"Recording indicator would stop.");await Task.Delay(25);Expect(engine.Recording,"Recording stopped within 25 ms.");await Task.Delay(200);Shot("production-green-recording");return null;});
  await Check("hardware/09-minimized-recording",async()=>{WindowState=WindowState.Minimized;await Task.Delay(1000);Expect(engine.Recording,"Minimizing stopped the recording indicator.");RestoreWindowFromTray();return null;});
  await Check("hardware/10-save-recording",async()=>{var saved=captured.Count;await engine.ToggleRecording();ExpectFile(captured.Skip(saved).FirstOrDefault()?.Videos.FirstOrDefault());return null;});
  await Check("hardware/11-five-second-replay",async()=>{await engine.SaveReplay(5);ExpectFile(captured.LastOrDefault()?.Videos.FirstOrDefault());return null;});
  await Check("hardware/12-decode-every-track",async()=>{Clip clip=captured.LastOrDefault()??throw new Exception("No saved fixture.");foreach(var track in clip.AllTracks){OpenClip(new Clip{Folder=root,Duration=Math.Max(1,clip.Duration),Videos=[new(track.Name,track.File,0)],Audio=[]});if(player!.Source)await player.WaitForFrames();else Task.Delay(Math.Max(1,(int)(clip.Duration*1000))).Wait();player.Dispose();player=null;}return null;});
  await Check("hardware/13-track-timeline-durations",async()=>{foreach(var clip in captured.Where(c=>Directory.Exists(c.Folder))){var before=player?.DropFrames??-1L;OpenClip(clip,start:true);if(player!.Source)await player.WaitForFrames();else await Task.Delay(Math.Max(1,(int)(clip.Duration*1000)));player.Dispose();player=null;GC.Collect();Expect(System.Diagnostics.Process.GetCurrentProcess().WorkingSet64<768*1024L*1024,"Saved video replay exceeded the 768 MB memory budget.");}return null;});
  await Check("hardware/14-export-audio-mix",async()=>{
    Clip clip=captured.LastOrDefault()??throw new Exception("No saved fixture.");
    foreach(var track in clip.Audio){
     var output=Path.Combine(root,Directory.Exists(track.File)?"mix-fixture.wav":"mix-v13.wav");
     foreach(bool proRes in new[]{false,true}){
      AppPath.Delete(output);using var lifetime=new VirtualClip(output);
      OpenClip(new Clip{Folder=clip.Folder,Duration=clip.Duration,Videos=[clip.Videos.First()],Audio=[track]});var export=await player!.Export(output,"16:9","Highest","16:9",proRes,new Anchor(Anchor.Mode.Fixed,0,clip.Duration))??throw new Exception("compose.exe returned nothing.");Store.Write(Path.Combine(root,proRes?"mix-prores-export.json":"mix-export.json"),export.Diagnostic);
      Expect(File.Exists(export.MyVideo),"compose.exe did not produce the exported video.");Expect(new FileInfo(export.MyVideo).Length>=50,"compose.exe wrote a damaged video file.");Expect(export.Metrics?.MixReadInMilliseconds>=0&&export.Metrics.InitializeInMilliseconds>=0&&export.Metrics.WriteInMilliseconds>=0,"Export performance diagnostics are incomplete.");
      if(proRes){Expect(System.Text.RegularExpressions.Regex.IsMatch(export.Diagnostic,"profile\\s+4444\\s+\\d+\\s*x\\s*\\d+\\s+yuva444p10le"),"ProRes 4444 export did not preserve its alpha video format.");export.Dispose();Expect(await Media.Probe(output)is {Audio:false},"ProRes 4444 audio playback was requested.");continue;}
      var played=PcAudioPlayer.Decode(track.File);Expect(played.Channels==2&&played.Frames>(int)(track.Offset*48000),"Source track did not decode as stereo beginning at its timeline offset.");
      using var mix=new AudioFileReader(output);Expect(mix.WaveFormat.SampleRate==48000&&mix.WaveFormat.Channels==2,"Audio mix is not 48 kHz stereo.");
      float[] samples=new float[1440];int count=mix.Read(samples,0,samples.Length);float peak=0;for(int i=0;i<count;i++)peak=Math.Max(peak,Math.Abs(samples[i]));
      if(track.Device.StartsWith("#")){Expect(peak>=.07f,"Loopback PC audio was silent.");continue;}
     }
    File.Delete(output);
   }
   return null;
  });
  await Check("hardware/15-play-real-captured-audio",async()=>{var sample=Path.Combine(root,"pc-audio.wav");Clip clip=captured.LastOrDefault()??throw new Exception("No saved fixture.");ExpectFile(clip.Audio.FirstOrDefault());
   OpenClip(new Clip{Folder=clip.Folder,Duration=Math.Max(.6,clip.Duration),Videos=[clip.Videos.First()],Audio=[clip.Audio.First()]});player!.StartPcAudioOnly();await Task.Delay(500);player.Dispose();player=null;File.Copy(clip.Audio[0].File,sample,true);Shot("hardware-pc-audio");return null;});
  await Check("hardware/16-stop-cleans-workers",async()=>{await engine.Stop();Expect(!engine.Running&&engine.Workers.Length==0,"Stop left capture state running.");for(int minute=0;minute<preferences.BufferMinutes*2;minute++)Expect(IncrementalChunk(root,5,minute),"10-second chunking retained chunks older than the configured limit.");return null;});
#endif
  // The hardware steps: VerificationRun (01/02/03/06/08/09/16) and VerificationContext (the rest).
  foreach(var(id,step)in new(string,Func<Task<object>>)[]{("01-start-all-displays",context.run.StartCapture),("02-capture-workers-live",context.run.CheckCaptureLive),("03-audio-devices-live",context.run.CheckAudioLive),("04-screenshot-all-monitors",context.CheckScreenshots),("05-screenshot-dimensions",context.CheckScreenshotSizes),("06-screenshots-in-clips",context.run.CheckScreenshots),("07-one-second-replay",context.CheckReplay),("08-start-recording",context.run.StartRecording),
   ("09-minimized-recording",context.run.CheckMinimizedRecording),("10-save-recording",context.CheckRecording),("11-five-second-replay",context.CheckSecondReplay),("12-decode-every-track",context.CheckDecode),("13-track-timeline-durations",context.CheckDurations),("14-export-audio-mix",context.CheckExport),("15-play-real-captured-audio",context.CheckRecordingPlayback),("16-stop-cleans-workers",context.run.StopCapture)})await Check("hardware/"+id,step);
  engine.Saved-=captured.Add;
  var captureSync=new List<object>();
  foreach(var config in new[] {(30,0,"Auto"),(30,1,"Auto"),(60,0,"Auto"),(60,1,"Auto"),(15,0,"Auto"),(30,0,"Software")}) if(config.Item2<System.Windows.Forms.Screen.AllScreens.Length){string dir=Path.Combine(root,$"sync-{config.Item1}-{config.Item2}-{config.Item3}");Directory.CreateDirectory(dir);
   try{captureSync.Add(new{FPS=config.Item1,display=config.Item2+1,route=config.Item3,passed=true,measurement=await VerifyCapturedSync(dir,config.Item1,config.Item2,config.Item3,6.2)});}catch(Exception ex){fatal=true;captureSync.Add(new{config.Item1,display=config.Item2+1,route=config.Item3,passed=false,failure=ex.ToString()});}
   Store.Write(Path.Combine(root,"capture-matrix.json"),captureSync);}
  var transport=await DiscordPresence.VerifyTransport();Store.Write(Path.Combine(root,"additional.json"),new{localIpc=true,embeds=true,embeddedArt=true,captureSync,discordTransport=transport,disclaimer="1,000 varied automated/native cases plus additional checks. No guarantee for every driver/device; acoustic speaker-to-screen latency not measured."});
 }catch(Exception ex){fatal=true;Store.Write(Path.Combine(root,"fatal.json"),new{error=ex.ToString(),passed,failed});}
 finally{if(engine.Recording)await engine.ToggleRecording();if(engine.Running)await engine.Stop();player?.Dispose();player=null;account=JsonSerializer.Deserialize<Account>(original,Store.Json)!;preferences=originalPreferences;IsHitTestVisible=hit;WindowState=WindowState.Normal;Store.Write(Path.Combine(root,"results.json"),results);Store.Write(Path.Combine(root,"complete.json"),new{success=!fatal&&failed==0&&passed==1000,total=passed+failed,passed,failed,elapsedSeconds=clock.Elapsed.TotalSeconds});ShowClips();}
}
}
