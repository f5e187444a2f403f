using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.EADesktop;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.Xbox;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NexusMods.Paths;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using XamlAnimatedGif;
using Thickness = System.Windows.Thickness;
using Point = System.Windows.Point;
using Matrix = System.Windows.Media.Matrix;
using WpfPath = System.Windows.Shapes.Path;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using FormsScreen = System.Windows.Forms.Screen;

namespace Lanraro;

public partial class MainWindow {
  async Task EditSong55(bool pick=false,string? selectedLink=null){if(account is null)return;var person=account;var link=selectedLink??person.MusicLink;string?source=File.Exists(person.MusicSource)?person.MusicSource:null;
    var panel=new StackPanel();
    var third=new DockPanel();
    // Text shows the stored length in invariant format so ApplySeconds can parse decimals back.
    var seconds=new ComboBox{ItemsSource=new[]{5d,10d,15d,20d,30d},SelectedItem=Math.Clamp(person.MusicLength,1,30),Width=116,FontSize=22,Height=46,IsEditable=true,IsTextSearchEnabled=false,Text=person.MusicLength.ToString("0.##",CultureInfo.InvariantCulture),ToolTip="Selected duration in seconds"};
    DockPanel.SetDock(seconds,Dock.Left);third.Children.Add(seconds);third.Children.Add(Text(" seconds · Drag the selection or either edge",14,true));panel.Children.Add(third);
    var songName=new TextBox{Text=person.MusicTitle,MaxLength=80,Margin=new Thickness(0,12,0,12),ToolTip="Song title"};panel.Children.Add(songName);
    var artwork=new Image{Visibility=Visibility.Collapsed,Height=64,Stretch=Stretch.Uniform,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};panel.Children.Add(artwork);
    // Starts with a 30 s placeholder and stem peaks until the real media reports its duration.
    var range=new AudioRange55{Duration=30,Peaks=AudioRange55.LanraroStems55(),Start=0,End=Math.Min(30,person.MusicLength),Margin=new Thickness(0,14,0,4)};panel.Children.Add(range);
    panel.Children.Add(Text("Drag either edge · drag the whole selection",12,true));
    var numbers=Text("0:00 → 0:30 · 30 seconds",15);panel.Children.Add(numbers);
    var editControls=new WrapPanel();panel.Children.Add(editControls);
    var playback=Action("Play preview",(_,_)=>{});
    var stop=Action("Stop preview",(_,_)=>{});
    editControls.Children.Add(playback);editControls.Children.Add(stop);var state=Text("Loading audio…",13,true);panel.Children.Add(state);
    var media=new MediaPlayer();if(testMode)media.Volume=0;bool ready=false,playing=false,closed=false;LinkedAudio55?online=null;
    var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(50)};
    var editor=new RangeEditor{owner=this,person=person,link=link,source=source,range=range,media=media,seconds=seconds,numbers=numbers,state=state,playback=playback,songName=songName,timer=timer};
#if LEFT_OUT // written against another program's AudioRange55 (PlayStart, Loop, NextLoop, Playback, SelectedDuration, LoadSource) and account store (AppStore, MusicChanged, ReturnToProfileEditor); RangeEditor is this program's
    // Ticks are ignored once the editor is closed or the interval is no longer 50 ms. Playback
    // pauses when the preview's stop time is reached.
    timer.Tick+=(_,_)=>{if(closed||timer.Interval != TimeSpan.FromMilliseconds(50))return;var now=DateTime.UtcNow;if(playing&&ready&&now>=range.PlayStop){media.Pause();playing=false;playback.Content="Play preview";}if(playing&&ready&&now>=range.PlayStop.AddSeconds(.65)){media.Pause();playing=false;playback.Content="Play preview";range.SetPlayPreview(range.PlayStart);Update();}
      // Past End, playback loops to Start or pauses. A position more than 20 ms before Start snaps
      // back to Start, and the early return keeps the marker from being drawn behind the
      // selection.
      if(!playing||!ready)return;var served=media.Position;if(served.TotalSeconds>=range.End){if(range.Loop){range.NextLoop(9.60);media.Position=TimeSpan.FromSeconds(range.Start);}else{media.Pause();playing=false;playback.Content="Play preview";}}else if(served<TimeSpan.FromSeconds(range.Start-.02)){range.NextLoop(10.05);media.Position=TimeSpan.FromSeconds(range.Start);return;}range.Playback=served.TotalSeconds;};
    // Looping resumes at Start, otherwise at the preview start. With a linked player the tick
    // handler never runs, so its cutoff and loop checks do not apply.
    void Resume(){if(!ready||playing||closed)return;media.Position=TimeSpan.FromSeconds(range.Loop?range.Start:range.PlayStart);media.Play();playing=true;if(online==null)timer.Start();playback.Content="Pause preview";}
    // -1 means no playback position. Position is only reset once media has opened.
    void Stop(){if(closed)return;media.Pause();media.Stop();timer.Stop();playing=false;range.Playback=-1;if(ready)media.Position=TimeSpan.FromSeconds(range.Start);playback.Content="Play preview";}
    void Update(){seconds.Text=range.SelectedDuration.ToString("0.##",CultureInfo.InvariantCulture);numbers.Text=$"{MusicDurationLabel(range.Start)} → {MusicDurationLabel(range.End)} · {range.SelectedDuration.ToString("0.##",CultureInfo.InvariantCulture)} seconds";}
    // Unparseable text leaves the selection unchanged. Length is clamped to 1–30 s and cut at the
    // track end. For example, Start 100, Duration 110 and typed 30 give End 110, a 10 s selection.
    void ApplySeconds(string text){if(!double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out var value))return;range.End=Math.Min(range.Duration,range.Start+Math.Clamp(value,1,30));Update();}
    // ready stays false until MediaOpened. The account is only rewritten when replace is set and
    // the file differs from the current source, so reloading the saved file does not save again.
    // Errors show in the status line.
    async Task LoadSource(string file,bool replace){try{media.Open(new Uri(file));ready=false;state.Text="Reading chosen audio…";await range.LoadSource(file);if(replace&&file!=source){source=file;person.MusicSource=file;person.MusicStart=Math.Abs(range.Start);person.MusicLength=Math.Abs(range.SelectedDuration);AppStore.SaveAccount(person);SyncMusicDraft56();ProfileChanged?.Invoke();}}catch(Exception x){state.Text=x.Message;}}
    // Finishing a drag while playing jumps playback to the new start.
    range.Changed+=Update;range.Committed+=()=>{Update();if(playing)media.Position=TimeSpan.FromSeconds(range.Start);};
    // Marking Enter handled keeps the key from reaching other handlers.
    seconds.SelectionChanged+=(_,_)=>{if(seconds.SelectedItem is double value)ApplySeconds(value.ToString(CultureInfo.InvariantCulture));};seconds.LostKeyboardFocus+=(_,_)=>ApplySeconds(seconds.Text);seconds.PreviewKeyDown+=(_,e)=>{if(e.Key!=Key.Enter)return;ApplySeconds(seconds.Text);e.Handled=true;};
    // Start is clamped so at least 1 s remains. For example, duration 40 and stored start 45 give
    // start 39 and end 40. A duration under 1 s gives start 0.
    media.MediaOpened+=(_,_)=>{ready=true;if(media.NaturalDuration.HasTimeSpan)range.Duration=media.NaturalDuration.TimeSpan.TotalSeconds;range.Start=Math.Clamp(person.MusicStart,0,Math.Max(0,range.Duration-1));range.End=Math.Min(range.Duration,range.Start+person.MusicLength);state.Text="Ready to preview";Update();};media.MediaFailed+=(_,e)=>{ready=false;state.Text=e.ErrorException.Message;};
    playback.Click+=(_,_)=>{if(playing){media.Pause();timer.Stop();playing=false;playback.Content="Play preview";}else Resume();};stop.Click+=(_,_)=>Stop();
    var choose=Action("Choose song",(_,_)=>{var dialog=new OpenFileDialog{Filter="Audio|*.wav;*.mp3;*.aif;*.aiff;*.m4a;*.flac;*.ogg"};if(dialog.ShowDialog(this)==true)_=LoadSource(dialog.FileName,true);});
    var save=Action("Save song",(_,_)=>{Stop();person.MusicTitle=songName.Text.Trim();person.MusicStart=range.Start;person.MusicLength=range.SelectedDuration;account=AppStore.SaveAccount(person);SyncMusicDraft56();MusicChanged?.Invoke();ReturnToProfileEditor(null);});
#else
    timer.Tick+=editor.Tick;range.Changed+=editor.RangeChanged;range.Committed+=editor.RangeChanged;
    seconds.SelectionChanged+=editor.SecondsChosen;seconds.LostKeyboardFocus+=editor.SecondsLostFocus;seconds.PreviewKeyDown+=editor.SecondsKeyDown;
    media.MediaOpened+=editor.AudioOpened;media.MediaFailed+=editor.AudioFailed;playback.Click+=editor.TogglePreview;stop.Click+=editor.StopPreview;
    var choose=Action("Choose song",editor.ChooseSong);var save=Action("Save song",editor.SaveSong);
#endif
    var shell=OpenPanel52(panel,"Edit song",720,null,null,true);shell.Background=Scene56(0);shell.Height=Math.Min(460,ModalHost.ActualHeight-36);
    // The cast assumes the shell's first grid child is its header DockPanel, and throws otherwise.
    var header=(DockPanel)((Grid)shell.Child).Children[0];
    var back=Action("Back",(_,_)=>OpenMusicOptions56());back.Height=40;back.Padding=new Thickness(10,4,10,4);DockPanel.SetDock(back,Dock.Left);header.Children.Insert(0,back);
    save.Height=40;save.Padding=new Thickness(10,4,10,4);DockPanel.SetDock(save,Dock.Right);header.Children.Insert(1,save);
    Descendants<ScrollViewer>(shell).First().VerticalScrollBarVisibility=ScrollBarVisibility.Disabled;
    // Clearing the opacity animation shows the editor fully at once.
    shell.BeginAnimation(UIElement.OpacityProperty,null);shell.Opacity=1;shell.RenderTransform=null;
    // Stop runs before closed is set, because Stop returns early once closed is true and the
    // player would keep playing.
    panelClosed52=editor.Close;
    // The closed checks after each await stop an editor dismissed during the info or artwork
    // lookup from building the linked player or touching its controls.
    try{if(link.Length>0){var info=await MusicInfo53(link);if(editor.closed)return;songName.Text=info.Title;var art=await MusicArt53(info.Artwork);if(editor.closed)return;artwork.Source=art;artwork.Visibility=artwork.Source==null?Visibility.Collapsed:Visibility.Visible;
      // The linked player is placed far off-canvas inside a zero-size clipping canvas. It stays in
      // the tree but is never seen or clicked. Index 3 puts it just after the artwork image.
      online=editor.online=new LinkedAudio55{Height=200,Width=200,Visibility=Visibility.Visible,IsHitTestVisible=false};var card=new Canvas{Height=0,Width=0,ClipToBounds=true};Canvas.SetLeft(online,-4096);card.Children.Add(online);panel.Children.Insert(3,card);
#if LEFT_OUT // the other program's AudioRange55 and account store again
      // Without a loaded waveform, the local source is dropped and the range falls back to the
      // linked provider.
      online.Failed+=(_)=>{if(closed||range.Loaded)return;source=null;state.Text="Spotify controls preview here. Choose an audio file for exact waveform trimming.";range.ResetLinkedProvider55();};
      // A linked-player update is only saved when there is no local file and no waveform. A null
      // snapshot saves nothing.
      online.Updated+=()=>{if(closed||source!=null||range.Loaded)return;var snapshot=range.PendingSnapshot55();if(snapshot==null)return;person.MusicStart=snapshot.Start;person.MusicLength=snapshot.Length;account=AppStore.SaveAccount(person);SyncMusicDraft56();MusicChanged?.Invoke();};
#else
      online.Failed+=editor.ShowError;online.Updated+=editor.RefreshLinked;
#endif
      await online.Initialize(link);if(MusicLink53.Parse(link).Provider=="Spotify")state.Text="Spotify controls the available preview and seeking. For exact waveform trimming, choose an audio file.";
    }else if(source!=null)await editor.LoadSong(source,true);else if(person.MusicId.Length>0){var loaded=await SharedFile52(person.MusicId);await editor.LoadSong(loaded,true);}else state.Text="Choose an audio file";}catch(Exception x){state.Text=x.Message;}
    // The file chooser opens only after loading finishes and only if the editor is still open.
    if(pick&&!editor.closed)choose.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));}
    /// <summary>
    /// Test-mode only. The prior cache entry, art probe and confirm bypass are saved here and
    /// restored in finally. The pending artwork task holds the editor at its artwork await, and
    /// asynchronous continuations keep it from resuming inside TrySetResult.
    /// </summary>
    internal async Task<object> VerifyMusicEditorCancel63(){if(!testMode)throw new IOException("Music cancellation verification requires isolated test mode.");var priorArt=musicArtProbe63;var existing=musicInfo53.TryGetValue("https://www.youtube.com/watch?v=M7lc1UVf-VE",out var priorInfo);var entered=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);var artwork=new TaskCompletionSource<ImageSource?>(TaskCreationOptions.RunContinuationsAsynchronously);var priorBypass=profileConfirmBypass;try{profileConfirmBypass=true;
      musicInfo53["https://www.youtube.com/watch?v=M7lc1UVf-VE"]=new MusicInfo53{Title="Cancellation fixture",Artwork="https://i.ytimg.com/vi/M7lc1UVf-VE/hqdefault.jpg"};
      musicArtProbe63=_=>{entered.TrySetResult();return artwork.Task;};
      var editor=EditSong55(selectedLink:"https://www.youtube.com/watch?v=M7lc1UVf-VE");
      // The short delay and UpdateLayout let the editor join the visual tree. Single throws unless
      // exactly one song-title box exists.
      await entered.Task.WaitAsync(TimeSpan.FromSeconds(3));await Task.Delay(80);UpdateLayout();var fixture=(StackPanel)Descendants<TextBox>(ModalHost).Single(box=>Equals(box.ToolTip,"Song title")).Parent;
      // Dismissing before the artwork completes makes the editor resume only after it is closed,
      // which is the case this check covers.
      DismissModal();artwork.TrySetResult(null);await editor.WaitAsync(TimeSpan.FromSeconds(3));
      if(Descendants<LinkedAudio55>(fixture).Any())throw new IOException("Closing during artwork download created an orphan linked player.");
      if(ModalHost.Visibility==Visibility.Visible)throw new IOException("Artwork completion reopened a closed editor.");
      return new{Cancelled=true,NoOrphanPlayer=true,NoModal=true,NoArtwork=true,Visibility=0};
    }finally{artwork.TrySetResult(null);musicArtProbe63=priorArt;if(existing)musicInfo53["https://www.youtube.com/watch?v=M7lc1UVf-VE"]=priorInfo!;else musicInfo53.Remove("https://www.youtube.com/watch?v=M7lc1UVf-VE");profileConfirmBypass=true;DismissModal();profileConfirmBypass=priorBypass;}}
  /// <summary>
  /// Both draft and original get the same music values, so music fields never differ between them.
  /// </summary>
  void SyncMusicDraft56(){if(account==null)return;foreach(var draft in new[]{profileDraft,profileEditorOriginal})if(draft!=null){draft.MusicId=account.MusicId;draft.MusicLink=account.MusicLink;draft.MusicTitle=account.MusicTitle;draft.MusicSource=account.MusicSource;draft.MusicStart=account.MusicStart;draft.MusicLength=account.MusicLength;draft.MusicColor=account.MusicColor;}}
  /// <summary>
  /// The link box prefers an http MusicSource over MusicLink.
  /// </summary>
#if LEFT_OUT // written against another program's window (tile, Open, RowOf, GroupHex, SetAccount, AppStore, CloseOverlayThen, AccountMenu, ProfileEditor); MusicOptionsMenu is this program's
  void OpenMusicOptions56(){if(account==null)return;musicEditorNavigation66=profileDraft!=null;var tiles=new Grid{Tag="SoundtrackOptions64"};var choices=new List<Button>();Button Choice(string title,string subtitle,string glyph,RoutedEventHandler action,int index){var b=tile(title,subtitle,glyph,action,index);choices.Add(b);tiles.Children.Add(b);return b;}Choice("YouTube link","Stream a song","YouTube",async(_,_)=>{var box=new TextBox{Margin=new Thickness(0,8,0,4),MinWidth=400,MinHeight=40,MaxLength=2048,FontSize=15,Text=account.MusicSource.StartsWith("http",StringComparison.OrdinalIgnoreCase)?account.MusicSource:account.MusicLink};var summary=new TextBlock{FontSize=15,Foreground=Theme.Muted,TextWrapping=System.Windows.TextWrapping.Wrap,MaxWidth=430,Margin=new Thickness(0,7,0,0),MinHeight=48,Text=account.MusicLink.Length==0?"Choose a YouTube, Spotify, or SoundCloud song.":"Current: "+account.MusicTitle};
      // An empty parsed Url means the text is not a recognised streaming link.
      async void ApplyLink(object? _=null,EventArgs? __=null){if(box.Text==summary.Text)return;var parsed=MusicLink53.Parse(box.Text);if(parsed.Url==""){summary.Text="Choose a YouTube, Spotify, or SoundCloud song.";return;}var info=await MusicInfo53(parsed.Url);if(box.Text!=summary.Text)summary.Text=$"{info.Title}\n{GroupHex(account.MusicColor)}";}
      var editor=new WrapPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
      editor.Children.Add(box);
      editor.Children.Add(Action("Save",(_,_)=>{try{SaveMusicLink();}catch(Exception x){summary.Text=x.Message;}},true));
      Open(new StackPanel{Margin=new Thickness(24),MinWidth=450,Children={Text("Streaming source"),box,summary,editor}},true);ApplyLink();},1);
      Choice("Song from computer","Choose audio","Music",(_,_)=>CloseOverlayThen(()=>_=EditSong55(true)),2);
      // Sync reports a bad colour in the tooltip instead of throwing. Saving normalises the text
      // through Brush and GroupHex, and on failure warns and restores the button label.
      var color=Choice("Playback color","Soundtrack bar","Color",async(_,_)=>{var input=new TextBox{Text=GroupHex(account.MusicColor),MinWidth=220,MinHeight=44,FontSize=17,Margin=new Thickness(0,4,0,4)};var swatch=new Border{Width=34,Height=34,CornerRadius=new CornerRadius(4),BorderBrush=Theme.Border,BorderThickness=new Thickness(1)};void Sync(){try{swatch.Background=Brush(input.Text);input.ToolTip=null;}catch(Exception x){input.ToolTip=x.Message;}}input.TextChanged+=(_,_)=>Sync();Sync();var save=Action("Save",(sender,_)=>{if(sender is Button b)b.Content="Saving…";try{account.MusicColor=GroupHex(Brush(input.Text).Color);SetAccount(AppStore.SaveAccount(account));SyncMusicDraft56();MusicChanged?.Invoke();ReturnToProfileEditor(null);}catch(Exception x){MessageBox.Show(this,x.Message,"Invalid color",MessageBoxButton.OK,MessageBoxImage.Warning);if(sender is Button restored)restored.Content="Save";}},true);Open(new StackPanel{Margin=new Thickness(0),MinWidth=280,Children={Text("Playback color"),RowOf(12,input,swatch),save}});},3);
      // Edit and Remove appear only when a song exists. Removing resets colour, start 0 and length
      // 25.
      if(account.MusicId.Length>0||account.MusicLink.Length>0){Choice("Edit song","Trim & timing","Edit song",(_,_)=>CloseOverlayThen(()=>_=EditSong55()),4);HoverInk.SetDanger(Choice("Remove song","Clear soundtrack","Remove",(_,_)=>Confirm("Remove the soundtrack from your profile?","Remove",async()=>{account.MusicId="";account.MusicLink="";account.MusicSource="";account.MusicTitle="";account.MusicColor="#78D6C8";account.MusicStart=0;account.MusicLength=25;account=AppStore.SaveAccount(account);SyncMusicDraft56();MusicChanged?.Invoke();ReturnToProfileEditor(null);}),5),true);}
      // Column count is 3 from 600 px, 2 from 390 px, otherwise 1. Rows are the ceiling of tiles
      // over columns, so 5 tiles in 2 columns make 3 rows with the fifth at column 0, row 2.
      // Nothing is rebuilt unless the column count changes.
      int columns=0;void UpdateColumns(double width){var next=width>=600?3:width>=390?2:1;if(next==columns)return;columns=next;tiles.ColumnDefinitions.Clear();for(var i=0;i<next;i++)tiles.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});tiles.RowDefinitions.Clear();for(var i=0;i<(choices.Count+next-1)/next;i++)tiles.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});for(var i=0;i<choices.Count;i++){choices[i].SetValue(Grid.ColumnProperty,i%next);choices[i].SetValue(Grid.RowProperty,i/next);}}
      // Before layout gives a real width, an estimate clamped to 200–518 sets the first column
      // count.
      UpdateColumns(Math.Min(518,Math.Max(200,ModalHost.ActualWidth-98)));tiles.SizeChanged+=(_,e)=>UpdateColumns(e.NewSize.Width);
      OpenPanel52(tiles,"Soundtrack",width:560,restore:()=>Open(profileDraft is null?AccountMenu():new ProfileEditor(this,profileDraft)),centered:true).Background=Scene56(2);}
#else
  void OpenMusicOptions56(){if(account==null)return;musicEditorNavigation66=profileDraft!=null;var tiles=new Grid{Tag="SoundtrackOptions64"};var menu=new MusicOptionsMenu{window=this,choices=new List<Button>(),tiles=tiles};
    menu.AddTile("YouTube link","Stream a song","YouTube",menu.SetLink,1);menu.AddTile("Song from computer","Choose audio","Music",menu.ChooseNewSong,2);menu.color=menu.AddTile("Playback color","Soundtrack bar","Color",menu.OpenColors,3);
    if(account.MusicId.Length>0||account.MusicLink.Length>0){menu.AddTile("Edit song","Trim & timing","Edit song",menu.EditCurrentSong,4);HoverInk.SetDanger(menu.AddTile("Remove song","Clear soundtrack","Remove",menu.RemoveSong,5),true);}
    menu.ArrangeTiles(Math.Min(518,Math.Max(200,ModalHost.ActualWidth-98)));tiles.SizeChanged+=menu.TilesResized;
    OpenPanel52(tiles,"Soundtrack",560,null,menu.BackToEditor,true).Background=Scene56(2);}
#endif
  /// <summary>
  /// Frozen, so one brush can be shared across every presence label.
  /// </summary>
  static SolidColorBrush CreateOnlinePresence64(){var brush=new SolidColorBrush(Color.FromRgb(106,214,151));brush.Freeze();return brush;}
  /// <summary>
  /// Online or offline status is shown only for social profiles.
  /// </summary>
  TextBlock PresenceSubtitle64(Account person,double size){var text=new TextBlock{FontSize=size,Foreground=Theme.Muted,TextWrapping=TextWrapping.Wrap,Tag="PresenceSubtitle64"};text.Inlines.Add(new Run("@"+person.Username));if(person is SocialProfile social){text.Inlines.Add(new Run(" · "));text.Inlines.Add(new Run(social.Online?"Online":"Offline"){Foreground=social.Online?OnlinePresence64:Theme.Muted});}return text;}
  static string PersonName(Account person)=>string.IsNullOrWhiteSpace(person.DisplayName)?person.Username:person.DisplayName;
  /// <summary>
  /// Corners are 30% of size. Remote profiles show an initial until Values finds the avatar file.
  /// An empty username shows "P".
  /// </summary>
  FrameworkElement PersonAvatar(Account person,double size=44){var frame=new Border{Width=size,Height=size,Padding=new Thickness(0),Margin=new Thickness(0),CornerRadius=new CornerRadius(size*.3),BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(0),Clip=new RectangleGeometry(new Rect(0,0,size,size),size*.3,size*.3)};var remote=person as SocialProfile;if(remote!=null){frame.Child=Text(person.Username.Length>0?person.Username.Substring(0,1).ToUpperInvariant():"P",size*.45);_=new FriendAvatar{window=this,remote=remote,frame=frame}.Load();}else frame.Child=File.Exists(person.Avatar)?ProfileImage(person.Avatar):Text(person.Username.Length>0?person.Username.Substring(0,1).ToUpperInvariant():"P",size*.45);return frame;}
  /// <summary>
  /// Height is width/4. A frame insets the interior by 8 px per side, so at width 300 the avatar
  /// square is 59 px, or 75 px without a frame. Remote profiles start with no art and apply
  /// Nameplate through Values. The frame is inserted at index 0 to sit beneath the interior.
  /// </summary>
  FrameworkElement Nameplate(Account person,double width=300,bool subtitle=false){var content=new Grid{Width=width,Height=width/4,ClipToBounds=true,UseLayoutRounding=true,SnapsToDevicePixels=true};var motif=new Grid{Tag="NameplateArt",IsHitTestVisible=false,RenderTransform=new ScaleTransform(person.NameplateScale,person.NameplateScale),RenderTransformOrigin=new Point(.8,.5)};void Apply(string? image){motif.Children.Clear();if(File.Exists(image))motif.Children.Add(ProfileImage(image!));}var interior=new Grid{Tag="NameplateInterior57",Background=ProfileBrush(person.NameplateBackground,"#100C12"),Margin=new Thickness(person.NameplateFrame>0?8:0),ClipToBounds=true};content.Children.Add(interior);interior.Children.Add(motif);Apply(person is SocialProfile?"":person.NameplateImage);var remote=person as SocialProfile;content.Children.Insert(0,new SmallBannerFrame55{Design=person.NameplateFrame,IsHitTestVisible=false});var row=new Grid{Tag="NameplateRow57",Margin=new Thickness(0)};var size=width/4-(person.NameplateFrame>0?16:0);row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(size)});row.ColumnDefinitions.Add(new ColumnDefinition());interior.Children.Add(row);var avatar=PersonAvatar(person,size);if(avatar is Border avatarFrame){avatarFrame.CornerRadius=new CornerRadius(0);avatarFrame.Clip=new RectangleGeometry(new Rect(0,0,size,size));}row.Children.Add(avatar);var stack=new StackPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new Thickness(12,0,12,0)};Grid.SetColumn(stack,1);row.Children.Add(stack);var name=new FixedProfileName{Text=PersonName(person),FontSize=19,StrongShadow=true,Foreground=ProfileBrush(person.NameColor,"#100C12"),FontFamily=ProfileFont(person.NameFont),Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=System.Windows.Media.Colors.Black,BlurRadius=4,ShadowDepth=1,Opacity=1}};stack.Children.Add(name);if(subtitle)stack.Children.Add(PresenceSubtitle64(person,12));var frame=new Border{Tag="NameplateBackground",Padding=new Thickness(0),Margin=new Thickness(0),Width=width,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center,Child=content,CornerRadius=new CornerRadius(14),Background=ProfileBrush(person.NameplateBackground,"#100C12"),BorderBrush=ProfileBrush("#685165","#100C12"),BorderThickness=new Thickness(0),Clip=person.NameplateFrame>0?null:new RectangleGeometry(new Rect(0,0,width,width/4),14,14)};
    // Refits only when the name font grew past 19. The subtitle takes 38 px of height, and the
    // name keeps at least 80 px of width.
    SizeChangedEventHandler fitDefault=(_,e)=>{double h=e.NewSize.Height;name.MaxWidth=Math.Max(80,e.NewSize.Width-96);if(name.FontSize>19){name.FontSize=19;double hh=Math.Max(10,h-(subtitle?38:0));name.FontSize=ProfileNameSizing.Fit(name.Text,name.FontFamily,name.MaxWidth,19,Math.Min(12,hh),Math.Min(hh,19),hh);name.Width=ProfileNameSizing.Measure(name.Text,name.FontFamily,name.FontSize);}};
    // A remote nameplate's art arrives from the social service.
    if(remote!=null&&remote.Nameplate!=null){var banner=new FriendBanner{art=motif,window=this,width=width,person=person,remote=remote,frame=frame};frame.SizeChanged+=banner.FrameResized;_=banner.Load();}
    frame.SizeChanged+=fitDefault;DeviceCache70.Install(frame);return frame;}
}
/// <summary>
/// Sizes a profile name: its drawn width, and the largest size from preferred down to min that fits a width and a height.
/// </summary>
static class ProfileNameSizing
{
  internal static double Measure(string text,FontFamily family,double size)=>new FormattedText(text,CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface(family,FontStyles.Normal,FontWeights.Normal,FontStretches.Normal),size,Brushes.Black,1).WidthIncludingTrailingWhitespace;
  internal static double Fit(string text,FontFamily family,double width,double preferred,double min,double max,double height){var size=Math.Min(preferred,max);while(size>min&&(Measure(text,family,size)>width||size*1.25>height))size-=.5;return Math.Max(min,size);}
}
