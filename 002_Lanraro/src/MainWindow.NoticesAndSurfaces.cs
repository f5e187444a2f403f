/*
 * Builds the status font picker and the friend and update notices, tracks whether an update is
 * available, creates the shared background brushes, and runs an in-app UI verification suite.
 * Update availability is kept in updateAvailable61. Each refresh copies it onto the gear dot, the
 * SettingsNav button and a weakly held update tab. Notices go through socialPopup, and their click
 * actions call RestoreForNotice61, which returns the window to the state remembered by the
 * StateChanged handler. VerifyUi awaits each check one after another and writes all outcomes to
 * UIReport/ui-results.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static System.Console;
namespace Lanraro{public partial class MainWindow:Window{
/// <summary>
/// The combo box fills the first grid column and the star takes an auto-width second column. A font
/// missing from AvailableStatusFonts falls back to "Minecraft". One FavoriteFontStar instance holds
/// the star, the combo box and the change callback, and handles both SelectionChanged and the
/// star's Click. UpdateStar runs once before returning, before either event has fired.
/// </summary>
FrameworkElement StatusFontPicker44(string selected,Action<string>change){var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});var fonts=new ComboBox{ItemsSource=StatusFontChoices44(),SelectedItem=AvailableStatusFonts.Contains(selected)?selected:"Minecraft",IsEditable=false,IsTextSearchEnabled=true,MaxDropDownHeight=220,ToolTip="Status font"};fonts.ItemTemplate=FontTemplate53();grid.Children.Add(fonts);Button star=new(){Content="☆",FontFamily=new("Segoe UI Symbol"),FontSize=22,Padding=new(10,4,10,4),Margin=new(8,0,0,0),ToolTip="Favorite status font"};Grid.SetColumn(star,1);grid.Children.Add(star);var favorite=new FavoriteFontStar{owner=this,star=star,fonts=fonts,change=change};fonts.SelectionChanged+=favorite.FontSelected;star.Click+=favorite.OnStarClick;favorite.UpdateStar();return grid;}
/// <summary>
/// Clicking the toast restores the window and opens settings. It then raises Click on the first
/// Button under Body whose ToolTip equals "Update". The lookup runs right after ShowSettings, and
/// if no such button exists the null-conditional call does nothing.
/// </summary>
void ShowUpdateToast44(string latest)=>socialPopup.Show(CaptureSignal.UpdateAvailable,preferences.NotificationSounds,"Lanraro "+latest+" is available · Update now",()=>{RestoreForNotice61();ShowSettings();Descendants<Button>(Body).FirstOrDefault(button=>Equals(button.ToolTip,"Update"))?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));});

/// <summary>
/// check times its body and logs start, end or failure to the console. It appends one result object
/// either way, catching every exception so a failing check does not stop the later ones. Each
/// failure records the exception type and message, with detail set to null.
/// </summary>
async Task VerifyUi(){var root=Path.Combine(AppContext.BaseDirectory,"UIReport");Directory.CreateDirectory(root);var results=new List<object>();async Task check(string id,Func<Task<object?>>body){var started=Stopwatch.StartNew();try{WriteLine(id+": start");var detail=await body();WriteLine(id+": end "+started.Elapsed);results.Add(new{name=id,passed=true,durationMs=started.Elapsed.TotalMilliseconds,error=(string?)null,detail});}catch(Exception error){WriteLine($"{id}: fail {error.GetType().FullName}: {error.Message}\n{error.StackTrace}");results.Add(new{name=id,passed=false,durationMs=started.Elapsed.TotalMilliseconds,error=error.GetType().FullName+": "+error.Message,detail=(object?)null});}};
// Each call creates a fresh ScreenshotCapture that writes under the report folder.
void shot(string name)=>new ScreenshotCapture{window=this,root=root}.Capture(this,name);
await check("ui/sidebar-hover-open-leave-close",()=>VerifySidebarHover(root));
await check("ui/first-account-persistent-session-backup-login",()=>VerifyFirstAccountSession(root));
await check("ui/clips-clean-layout",()=>VerifyClipsLayout(root));
await check("ui/title-art-fits-window-widths",()=>VerifyTitleArtWidths(root));
await check("ui/lanraro-cursor-ink-decay-and-idle",()=>VerifyCursorInkDecay(root));
await check("ui/lanraro-cursor-ink-one-burst-per-hover",()=>VerifyCursorInkBurst(root));
await check("ui/clip-arrows-right-older-left-newer",()=>VerifyClipArrows(root));
// There are three tint cases. "builtin" uses choice 7 with no custom file and an empty tint. The
// two others use choice 1 with ProfileArt.FileFor(25), tinted white and rose. The label becomes
// the last segment of the check name.
foreach(var(label,choice,custom,tint)in new(string,int,string?,string)[]{("builtin",7,null,""),("own-gif-white",1,ProfileArt.FileFor(25),"#FFFFFF"),("own-gif-rose",1,ProfileArt.FileFor(25),"#BD8F9E")})await check("ui/effect-baked-tint-matches-shader/"+label,()=>VerifyEffectTint(root,label,choice,custom,tint));
// The interpolated name gives, for example, "ui/clip-page-fits-without-scroll/1180x800".
foreach(var size in new(double,double)[]{(1180,800),(1667,1150)})await check($"ui/clip-page-fits-without-scroll/{size.Item1}x{size.Item2}",()=>VerifyClipPageFits(root,size));
// A borderless, topmost, non-activating window stands in for a game, and a ReplaySaved notice is
// shown over it. Setting the game's Topmost to false and then true pushes it back to the top.
// After 30 ms the check only records whether the game covers the notice. After 400 ms it fails
// unless the notice is above the game and has not taken activation. The finally block closes the
// game window, and using disposes the notice.
await check("ui/notice-stays-above-topmost-game-window",async()=>{var game=new Window{WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,Topmost=true,ShowActivated=false,ShowInTaskbar=false,Left=0,Top=0,Width=520,Height=260,Background=Brushes.DarkSlateGray};using var notice=new CaptureNotifications();try{game.Show();notice.Show(CaptureSignal.ReplaySaved,false,null,null,null);await Task.Delay(150);var noticeHandle=new WindowInteropHelper(notice.Popup).Handle;var gameHandle=new WindowInteropHelper(game).Handle;game.Topmost=false;game.Topmost=true;await Task.Delay(30);var coveredAtFirst=GameNotices70.IsAbove(gameHandle,noticeHandle);await Task.Delay(400);if(!GameNotices70.IsAbove(noticeHandle,gameHandle))throw new Exception("Notice stayed under the topmost game window.");if(notice.Popup.IsActive)throw new Exception("Notice took focus.");return new{coveredAtFirst,settleMs=400,above=true};}finally{game.Close();}});
await check("ui/lanraro-star-collision-and-settle",()=>VerifyStarCollision(root));
await check("ui/cut-pieces",()=>VerifyCutPieces(root));
await check("ui/cut-copy-small",()=>VerifyCutCopySmall(root));
await check("ui/live-scrub",()=>VerifyLiveScrub(root));
await check("ui/click-pause",()=>VerifyClickPause(root));
await check("ui/bitrate-pop",()=>VerifyBitratePop(root));
await check("ui/settings-layout",()=>VerifySettingsLayout(root));
await check("ui/profile-banner-avatar-layout",()=>VerifyProfileBannerLayout(root));
await check("ui/native-player-and-live-audio-selection",()=>VerifyNativePlayerAudio(root));
// The HEVC check runs only when a UIHevcClip folder exists beside the executable.
if(Directory.Exists(Path.Combine(AppContext.BaseDirectory,"UIHevcClip")))await check("ui/native-hevc-player",()=>VerifyNativeHevcPlayer(root));
await check("ui/profile-colors-eight-name-fonts",()=>VerifyProfileColorsFonts(root));
await check("ui/close-to-tray-continues-recording",()=>VerifyCloseToTray(root));
// These helpers receive check and shot, so their outcomes land in the same results list.
await VerifyFeedbackUi(root,check,shot);await VerifyCreativeUi(root,check,shot);await VerifyProfileMedia(root,check);
foreach(var width in new[]{400,560,720})await check("ui/profile-effect-below-banner-right-edge-fade/"+width,()=>VerifyProfileEffectFade(root,width));
// The 800 ms delay gives the profile page time to render before the final screenshot.
ShowProfile();await Task.Delay(800);shot("profile");
// Results are serialized with the shared Store.Json options, together with a UTC timestamp and a
// note on what the PNGs can show.
File.WriteAllText(Path.Combine(root,"ui-results.json"),System.Text.Json.JsonSerializer.Serialize(new{generatedUtc=DateTime.UtcNow,note="Instrumentation of the real WPF application, native MediaElement playback and NAudio controls. PNGs render application visuals; video textures may not appear in WPF render snapshots.",results},Store.Json));
ShowProfile();}
/// <summary>
/// Only non-minimized states are remembered, so a later restore returns to Normal or Maximized
/// rather than to Minimized. The update poll timer starts once the window has loaded and stops when
/// it closes.
/// </summary>
void InitializeNotices61(){StateChanged+=(_,_)=>{if(WindowState!=WindowState.Minimized)restoreSocialState61=WindowState;};updatePoll61.Tick+=async(_,_)=>await CheckUpdateNotification();Loaded+=(_,_)=>updatePoll61.Start();Closed+=(_,_)=>updatePoll61.Stop();}
/// <summary>
/// Showing the window comes before un-minimizing and activating, so a window hidden to the tray
/// comes back as well.
/// </summary>
void RestoreForNotice61(){if(!IsVisible)Show();if(WindowState==WindowState.Minimized)WindowState=restoreSocialState61;Activate();}
/// <summary>
/// The update flag is false when feed.Latest does not parse, while Version.Parse throws if
/// AppUpdates.Current does not parse. Version compares its parts numerically, so "1.10.0" counts as
/// newer than "1.9.2".
/// </summary>
void SetUpdateAvailability61(ReleaseFeed feed){updateAvailable61=Version.TryParse(feed.Latest,out var latest)&&latest>Version.Parse(AppUpdates.Current);UpdateNoticeIndicators61();}
/// <summary>
/// A weak reference lets the tab button be collected once it leaves the UI; the indicator refresh
/// then simply skips it.
/// </summary>
void RegisterUpdateTab61(Button button){updateTab61=new WeakReference<Button>(button);AttachUpdateDot61(button);}
/// <summary>
/// Only buttons whose content is a StackPanel get a dot. An existing NoticeDot61 is reused, so
/// repeated calls never add a second dot, and its visibility is set to the current flag every time.
/// </summary>
void AttachUpdateDot61(Button button){if(button.Content is not StackPanel row)return;var dot=row.Children.OfType<NoticeDot61>().FirstOrDefault();if(dot==null){dot=new NoticeDot61{Tag="UpdateAvailable61",Margin=new Thickness(10,0,0,0),VerticalAlignment=VerticalAlignment.Center};row.Children.Add(dot);}dot.Visibility=updateAvailable61?Visibility.Visible:Visibility.Collapsed;}
/// <summary>
/// The tab is refreshed only while its weak reference still resolves.
/// </summary>
void UpdateNoticeIndicators61(){if(gearUpdateDot61!=null)gearUpdateDot61.Visibility=updateAvailable61?Visibility.Visible:Visibility.Collapsed;AttachUpdateDot61(SettingsNav);if(updateTab61!=null&&updateTab61.TryGetTarget(out var tab))AttachUpdateDot61(tab);}
/// <summary>The BGRA bytes of the pixel at fractions x, y of the bitmap's width and height.</summary>
static byte[] PixelAt(BitmapSource pixels,double x,double y){var pixel=new byte[4];pixels.CopyPixels(new Int32Rect((int)(pixels.PixelWidth*x),(int)(pixels.PixelHeight*y),1,1),pixel,4,0);return pixel;}
/// <summary>
/// Lays out a 2×2 grid with red top-left, lime top-right, blue bottom-left and yellow bottom-right
/// in a 240×320 portrait window. It records that screen area and checks that the first decoded
/// frame keeps the markers upright.
/// </summary>
async Task VerifyUprightCapture(string root){var grid=new Grid();grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition());
foreach(var(row,column,brush)in new[]{(0,0,Brushes.Red),(0,1,Brushes.Lime),(1,0,Brushes.Blue),(1,1,Brushes.Yellow)}){var cell=new Border{Background=brush};Grid.SetRow(cell,row);Grid.SetColumn(cell,column);grid.Children.Add(cell);}
var marker=new Window{Content=grid,Width=240,Height=320,Left=250,Top=180,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,ShowActivated=false,Topmost=true};VideoCapture? capture=null;
// PointToScreen returns device pixels, so the capture rectangle follows display scaling rather
// than the 240×320 layout units.
try{marker.Show();marker.UpdateLayout();await Task.Delay(150);var topLeft=marker.PointToScreen(default);var bottomRight=marker.PointToScreen(new Point(marker.ActualWidth,marker.ActualHeight));var area=new System.Drawing.Rectangle((int)topLeft.X,(int)topLeft.Y,(int)(bottomRight.X-topLeft.X),(int)(bottomRight.Y-topLeft.Y));
// The capture records at 15 fps with libx264 for about 1.3 s. The media tool, run with a 180000
// timeout, then extracts a single frame of the first segment as a PNG.
capture=new VideoCapture("Portrait verification",Path.Combine(root,"upright-capture"),Stopwatch.StartNew());await capture.Start(0,area,"libx264",new Preferences{Fps=15},false,false);await Task.Delay(1300);await capture.Stop();var segment=capture.Segments()[0];var frame=Path.Combine(root,"upright-frame.png");await Media.Run(["-y","-v","error","-i",segment.File,"-frames:v","1",frame],null,180000,default);
// OnLoad reads the PNG completely at EndInit. Conversion to Bgra32 makes byte 0 blue, byte 1 green
// and byte 2 red. Samples at 20% and 80% of each axis fall inside the red, lime and blue
// quadrants.
var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.UriSource=new Uri(frame);image.EndInit();var pixels=new FormatConvertedBitmap(image,PixelFormats.Bgra32,null,0);var red=PixelAt(pixels,.2,.2);var green=PixelAt(pixels,.8,.2);var blue=PixelAt(pixels,.2,.8);
// The frame fails unless it is taller than wide, red has R≥180 and G≤80, lime has G≥180, and blue
// has B≥180. The yellow quadrant is not sampled.
if(image.PixelHeight<=image.PixelWidth||red[2]<180||red[1]>80||green[1]<180||blue[0]<180)throw new IOException("Portrait capture rotated or distorted the four markers.");
// The finally block stops the capture and closes the marker window even when a step throws.
Store.Write(Path.Combine(root,"upright-capture.json"),new{upright=true,width=image.PixelWidth,height=image.PixelHeight,mode=capture.CaptureMode,red=true,green=true,blue=true});}finally{if(capture!=null)await capture.Stop();marker.Close();}}
/// <summary>
/// Overlays the pack image with a near-black gradient whose alpha falls from 225 through 195 at 65%
/// to 185. The angle of 0 makes it run left to right. UniformToFill with centered alignment crops
/// evenly, and freezing lets one brush be shared.
/// </summary>
static Brush ArtSurface56(string name){var image=new BitmapImage(new Uri("pack://application:,,,/Assets/Backgrounds56/"+name+".png"));image.Freeze();var bounds=new Rect(0,0,image.PixelWidth,image.PixelHeight);var drawing=new DrawingGroup();drawing.Children.Add(new ImageDrawing(image,bounds));drawing.Children.Add(new GeometryDrawing(new LinearGradientBrush(new GradientStopCollection{new GradientStop(Color.FromArgb(225,5,3,9),0),new GradientStop(Color.FromArgb(195,5,3,9),.65),new GradientStop(Color.FromArgb(185,5,3,9),1)},0),null,new RectangleGeometry(bounds)));drawing.Freeze();var brush=new DrawingBrush(drawing){Stretch=Stretch.UniformToFill,AlignmentX=AlignmentX.Center,AlignmentY=AlignmentY.Center};brush.Freeze();return brush;}
/// <summary>
/// The index cycles through three brushes; i=4 picks surfaces56[1].
/// </summary>
internal static Brush Scene56(int i)=>surfaces56[i%3];
/// <summary>
/// Both the image and the 190-alpha dark overlay occupy the same unit rectangle, and the brush's
/// UniformToFill stretch scales them to the target together.
/// </summary>
static Brush OriginalSurface56(){var drawing=new DrawingGroup();var image=new BitmapImage(new Uri("pack://application:,,,/Assets/Lanraro-scenes.png"));image.Freeze();drawing.Children.Add(new ImageDrawing(image,new Rect(0,0,1,1)));drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(190,3,3,5)),null,new RectangleGeometry(new Rect(0,0,1,1))));drawing.Freeze();var brush=new DrawingBrush(drawing){Stretch=Stretch.UniformToFill};brush.Freeze();return brush;}
/// <summary>
/// Returns the cached brush instead of building a new one.
/// </summary>
internal static Brush LanraroSurface55()=>originalSurface56;
/// <summary>
/// Draws a procedural scene in a 1000×650 space over a dark diagonal gradient, using low-alpha
/// teal, gold and rose shapes so the scene stays faint.
/// </summary>
static Brush BuildSurface56(){var drawing=new DrawingGroup();using(var context=drawing.Open()){context.DrawRectangle(new LinearGradientBrush(Color.FromRgb(8,13,19),Color.FromRgb(13,8,16),35),null,new Rect(0,0,1000,650));var teal=new SolidColorBrush(Color.FromArgb(30,98,197,184));var gold=new SolidColorBrush(Color.FromArgb(40,230,183,105));var rose=new SolidColorBrush(Color.FromArgb(28,211,132,162));
context.DrawGeometry(teal,new Pen(gold,1.3),Geometry.Parse("M 740,35 L 920,180 800,355 620,180 Z M 740,35 L 800,355 M 620,180 L 920,180"));context.DrawGeometry(rose,new Pen(rose,2),Geometry.Parse("M 60,480 Q 160,350 350,475 Q 160,565 60,480 Z"));context.DrawEllipse(gold,null,new Point(205,474),21,36);context.DrawEllipse(teal,new Pen(teal,1),new Point(470,100),65,65);context.DrawEllipse(null,new Pen(gold,1),new Point(470,100),92,34);
// Adds 25 small gold crosses, each 8 units across. Their positions come from modular steps, so i=0
// lands at (31,23) and i=1 at (204,130).
for(int i=0;i<25;i++){double x=(i*173+31)%1000;double y=(i*107+23)%650;context.DrawLine(new Pen(gold,1),new Point(x-4,y),new Point(x+4,y));context.DrawLine(new Pen(gold,1),new Point(x,y-4),new Point(x,y+4));}}drawing.Freeze();var brush=new DrawingBrush(drawing){Stretch=Stretch.UniformToFill};brush.Freeze();return brush;}
/// <summary>
/// The Viewbox scales the nameplate to the button width. With the tooltip suppressed, the
/// automation name carries the person's name for accessibility tools. The unread dot is keyed by
/// Username.
/// </summary>
Button IdentityButton55(Account person,double width,bool subtitle,RoutedEventHandler click){var plate=new Viewbox{Child=Nameplate(person,width,subtitle),Stretch=Stretch.Uniform};var button=PlainButton53(plate,"",click);button.ToolTip=null;ToolTipService.SetIsEnabled(button,false);System.Windows.Automation.AutomationProperties.SetName(button,PersonName(person));button.Background=Brushes.Transparent;button.Padding=new Thickness(0);button.Margin=new Thickness(0,0,12,12);button.HorizontalAlignment=HorizontalAlignment.Stretch;AddUnreadFriendDot61(button,person.Username);return button;}
/// <summary>
/// The card is 360 wide with 10 of padding on each side, leaving 340 inside, so the 338-wide
/// nameplate fits. Clicking the notice restores the window and opens the friends view with null.
/// </summary>
void ShowFriendRequest55(Account person){var content=new StackPanel();content.Children.Add(Nameplate(person,338,true));content.Children.Add(new TextBlock{Text=PersonName(person)+" sent you a friend request",FontSize=16,Foreground=Theme.Ink,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6,10,6,0)});var card=new Border{Width=360,Padding=new Thickness(10),CornerRadius=new CornerRadius(15),Background=LanraroSurface55(),Child=content};socialPopup.Show(CaptureSignal.FriendRequest,preferences.NotificationSounds,PersonName(person)+" sent you a friend request",()=>{RestoreForNotice61();ShowFriends(null);},card);}
}}
