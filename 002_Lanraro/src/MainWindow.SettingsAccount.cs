using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanraro
{
public partial class MainWindow
{
internal async Task<object> VerifyProfileMusicLayout64(string root)
{
// The check replaces the account and preferences, so it may run only in isolated test mode.
if(!testMode)throw new IOException("Profile layout verification requires isolated test mode.");
Directory.CreateDirectory(root);var theme=new SnapshotScope{owner=this,root=root};
var original=account;
var oldScale=preferences.InterfaceScale;
var oldHostWidth=ModalHost.Width;
var oldShape=preferences.ButtonShape;
var oldBypass=profileConfirmBypass;
var evidence=new List<object>();
try
{
profileConfirmBypass=true;
Show();Activate();
// A clone takes the music edits below, and the real account is put back in the finally block.
account=CloneProfile(original);
account.MusicLink=account.MusicSource="";
foreach(var classic in new[]{false,true})
{
foreach(var scale in new[]{1.0,1.2})
foreach(var width in new[]{900.0,1180.0})
{
// NaN lets the modal host size itself from the window.
ModalHost.Width=double.NaN;Width=width;Height=900;
preferences.InterfaceScale=scale;preferences.ButtonShape=classic?"Classic":"NEW";
ApplyInterface();
OpenProfileEditorHome(null);
await Task.Delay(300);UpdateLayout();
// Edit profile tiles are recognized by their 250-pixel width.
var tiles=Descendants<Button>(ModalHost).Where(b=>b.Width==250).ToArray();
Ensure(tiles.Length==7,"Edit profile tiles changed.");
foreach(var tile in tiles)
{
var caption=Descendants<TextBlock>(tile).Where(t=>Math.Abs(t.FontSize-13)<.01).ToArray();
Ensure(caption.Length==1&&!string.IsNullOrWhiteSpace(caption[0].Text),"An Edit profile tile is missing its larger caption.");
}
var soundtrack=tiles.Single(b=>Equals(b.ToolTip,"Soundtrack"));
Ensure(Grid.GetColumnSpan(soundtrack)==2&&soundtrack.ActualWidth>=((Grid)soundtrack.Parent).ActualWidth-1,"Soundtrack lost its full row.");
Ensure(Descendants<TextBlock>(soundtrack).Any(t=>t.Text=="Music & color"&&t.FontSize==13),"Soundtrack caption is missing.");
theme.Snapshot($"profile-home-{(classic?"classic":"new")}-{width}-{scale:0.0}");
foreach(var song in new[]{false,true})
{
account.MusicId=song?"layout-fixture":"";
OpenMusicOptions56();
await Task.Delay(180);UpdateLayout();
var grid=Descendants<Grid>(ModalHost).Single(g=>Equals(g.Tag,"SoundtrackOptions64"));
var actions=grid.Children.OfType<Button>().ToArray();
// A chosen song adds two actions to the three base ones.
Ensure(actions.Length==(song?5:3),"Soundtrack actions changed.");
Ensure(grid.ColumnDefinitions.Count==2,"Normal Soundtrack options are not balanced into two columns.");
Ensure(Descendants<Button>(ModalHost).Any(b=>Equals(b.ToolTip,"Back"))&&Descendants<Button>(ModalHost).Any(b=>Equals(b.ToolTip,"Close")),"Soundtrack Back or close control disappeared.");
Ensure(Grid.GetColumnSpan(actions.Single(b=>Equals(b.ToolTip,"Playback color")))==2,"Playback color should fill the middle row.");
Ensure(Math.Abs(actions[0].ActualWidth-actions[1].ActualWidth)<1,"Paired Soundtrack options are uneven.");
foreach(var action in actions)
{
Ensure(Descendants<HoverInk>(action).Count()==1,"A Soundtrack tile lost its hover glow.");
Ensure(Descendants<LanraroTileSurface>(action).All(surface=>ButtonArtwork.GetClassic(surface)==classic),"A Soundtrack tile uses the wrong shape.");
var position=action.TranslatePoint(new Point(),grid);
Ensure(position.X>=-1&&position.X+action.ActualWidth<=grid.ActualWidth+1,"A Soundtrack tile exceeds the popup width.");
}
var panel=ModalHost.Children.OfType<Border>().Single();
Ensure(panel.Height<400&&panel.ActualWidth<=ModalHost.ActualWidth+1,"Soundtrack options are oversized.");
if(song)theme.Snapshot($"soundtrack-grid-{(classic?"classic":"new")}-{width}-{scale:0.0}");
evidence.Add(new{classic,scale,width,song,buttons=actions.Length,bounded=true,hover=true,chrome=true});
}
}
}
// A 430-pixel host forces the single-column layout.
ModalHost.Width=430;UpdateLayout();
account.MusicId="layout-fixture";
OpenMusicOptions56();
await Task.Delay(200);UpdateLayout();
var narrow=Descendants<Grid>(ModalHost).Single(g=>Equals(g.Tag,"SoundtrackOptions64"));
Ensure(narrow.ColumnDefinitions.Count==1,"Narrow Soundtrack options did not reflow.");
foreach(var action in narrow.Children.OfType<Button>())
{
var position=action.TranslatePoint(new Point(),narrow);
Ensure(position.X>=0&&position.X+action.ActualWidth<=narrow.ActualWidth+1,"Narrow Soundtrack options overflow horizontally.");
}
theme.Snapshot("soundtrack-narrow");
var picker=Descendants<Button>(narrow).Single(b=>Equals(b.ToolTip,"Playback color"));
picker.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
await Task.Delay(150);UpdateLayout();
Ensure(Descendants<VisualColorPicker>(ModalHost).Any(),"Playback color no longer opens its picker.");
Descendants<Button>(ModalHost).Single(b=>Equals(b.ToolTip,"Back")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
await Task.Delay(150);UpdateLayout();
var link=Descendants<Button>(ModalHost).Single(b=>Equals(b.ToolTip,"YouTube link"));
link.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
await Task.Delay(100);UpdateLayout();
Ensure(Descendants<TextBox>(ModalHost).Any(b=>Equals(b.ToolTip,"Song URL")),"The YouTube link flow no longer opens.");
return new{evidence,tileCount=7,hover=true,scaleChrome=true,backPreserved=true};
}
finally
{
// Bypass stays on while the modal closes so no confirmation appears, and it is restored last.
profileConfirmBypass=true;
DismissModal();
account=original;
preferences.InterfaceScale=oldScale;preferences.ButtonShape=oldShape;
ModalHost.Width=oldHostWidth;
ApplyInterface();
profileConfirmBypass=oldBypass;
}
}
void ConfigureProfileArt(ProfileArt art,Account draft)
{
ProfileBrush(draft.ProfileColor,"#100C12");
art.ClipToBounds=true;
art.ApplyAppearance(false,draft.EffectTint);
if(art.Child is Image image)
{
image.Stretch=Stretch.UniformToFill;
image.HorizontalAlignment=HorizontalAlignment.Center;
image.VerticalAlignment=VerticalAlignment.Center;
image.RenderTransformOrigin=new Point(.5,.5);
var transform=new TransformGroup();
// Scale is held to 0.5 through 4.
transform.Children.Add(new ScaleTransform(Math.Clamp(draft.EffectScale,.5,4),Math.Clamp(draft.EffectScale,.5,4)));
// Offsets are fractions of the art size: 0.1 on a 300-pixel width moves the image 30 pixels. This
// is why the resize handler reapplies it.
transform.Children.Add(new TranslateTransform(draft.EffectOffsetX*art.ActualWidth,draft.EffectOffsetY*art.ActualHeight));
image.RenderTransform=transform;
}
art.OpacityMask=ProfileBlendMask(draft.EffectFade);
}
void ReplaceProfileArt(Grid card,Account draft)
{
// The key is kept in the ToolTip, so the same effect and image are only restyled, not rebuilt.
var key=$"{draft.ProfileEffect}|{draft.EffectImage}";
var old=card.Children.OfType<ProfileArt>().FirstOrDefault();
if(old!=null&&Equals(old.ToolTip,key))
{
ConfigureProfileArt(old,draft);
return;
}
if(old!=null)card.Children.Remove(old);
// With no effect and no image file there is nothing to draw, so the card is left without art.
if(draft.ProfileEffect==ProfileEffect.None&&!File.Exists(draft.EffectImage))return;
var art=new ProfileArt(draft.ProfileEffect,this,true,draft.EffectImage,false,draft.EffectTint)
{DecorativeLayout42=true,Name="ProfileEffectArt",ToolTip=key,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch};
ConfigureProfileArt(art,draft);
art.SizeChanged+=(_,_)=>{art.Clip=new RectangleGeometry(new Rect(0,0,art.ActualWidth,art.ActualHeight),16,16);ConfigureProfileArt(art,draft);};
Grid.SetRow(art,1);card.Children.Add(art);
}
async Task RefreshOwnProfile()
{
if(account==null||!SocialService.Connected(account.Username))return;
var current=account;
// This snapshot is taken before the awaits, so the comparison below sees every field the merge
// changed.
var before=JsonSerializer.Serialize(current,Store.Json);
// A dirty flag means local edits have not been uploaded yet, so this pushes them rather than
// pulling a remote copy that would undo them.
if(File.Exists(Path.Combine(Store.UserRoot(current.Username),"profile-dirty.flag")))
{
QueueProfileSync();
return;
}
var revision=profileRevision;
try
{
var remote=await SocialService.Profile(current.Username,current.Username);
var media=await Task.WhenAll(
SocialService.DownloadMedia(current.Username,remote,false),
SocialService.DownloadMedia(current.Username,remote,true),
SocialService.DownloadMedia(current.Username,remote,"effect"),
SocialService.DownloadMedia(current.Username,remote,"nameplate"));
// Both the account and the edit revision are checked again after the downloads, so a user switch
// or a local edit made while they ran discards the remote copy instead of overwriting newer data.
if(account!=current||profileRevision!=revision)return;
current.NameplateFrame=remote.NameplateFrame;
current.HideFriends=remote.HideFriends;
// A locally set music link wins over the remote song id and title.
if(current.MusicLink.Length==0){current.MusicId=remote.MusicId;current.MusicTitle=remote.MusicTitle;}
current.MusicBackgroundId=remote.MusicBackgroundId;
// A null remote color keeps the local one.
if(remote.MusicColor!=null)current.MusicColor=remote.MusicColor;
current.Showcase=remote.Showcase;current.StatusText=remote.StatusText;
current.StatusStyle=remote.StatusStyle;
current.StatusFont=remote.StatusFont;
current.NameplateEffect=remote.NameplateEffect;
current.NameplateTint=remote.NameplateTint;
ownSocialCache=remote;
current.DisplayName=remote.DisplayName;current.Bio=remote.Bio;current.ProfileColor=remote.ProfileColor;
current.NameColor=remote.NameColor;current.NameFont=remote.NameFont;current.ProfileEffect=remote.ProfileEffect;
current.Avatar=media[0];current.Banner=media[1];current.EffectImage=media[2];current.NameplateImage=media[3];
current.EffectTint=remote.EffectTint;current.EffectScale=remote.EffectScale;
current.EffectOffsetX=remote.EffectOffsetX;current.EffectOffsetY=remote.EffectOffsetY;
current.NameplateBackground=remote.NameplateBackground;current.ProfileFrame=remote.ProfileFrame;
current.AvatarFrame=remote.AvatarFrame;current.NameplateScale=remote.NameplateScale;
current.EffectFade=remote.EffectFade;
Store.Write(Path.Combine(Store.UserRoot(current.Username),"account.json"),current);
// Redraw only when the Profile page is showing, no draft is being edited and the serialized
// account actually changed.
if(page=="Profile"&&profileDraft==null&&before!=JsonSerializer.Serialize(current,Store.Json))ShowProfile();
}
catch(Exception e){Store.Log("Shared profile refresh: "+e.Message);}
}
void QueueProfileSync()
{
if(account==null||!SocialService.Connected(account.Username))return;
File.WriteAllText(Path.Combine(Store.UserRoot(account.Username),"profile-dirty.flag"),"pending");
// Each call restarts the two-second wait, so a burst of edits ends in a single upload.
profileSyncTimer.Stop();profileSyncTimer.Interval=TimeSpan.FromSeconds(2);
profileSyncTimer.Start();
}
async Task UploadProfile()
{
profileSyncTimer.Stop();
if(account==null)return;
// An upload already in flight is never overlapped; the timer is restarted to try again later.
if(uploadingProfile){profileSyncTimer.Start();return;}
var current=account;
var revision=profileRevision;
uploadingProfile=true;
try
{
var latest=Store.Read(Path.Combine(Store.UserRoot(current.Username),"account.json"),current);
await SocialService.UploadProfile(latest);
// The flag is removed only if nothing was edited while the upload ran; otherwise it stays so the
// newer edits still get uploaded.
if(account==current&&profileRevision==revision)File.Delete(Path.Combine(Store.UserRoot(current.Username),"profile-dirty.flag"));
}
catch(Exception e)
{
Store.Log("Profile sync: "+e.Message);
// A failed upload is retried after one minute, but only while the same account is signed in.
if(account==current){profileSyncTimer.Interval=TimeSpan.FromMinutes(1);profileSyncTimer.Start();}
}
finally{uploadingProfile=false;}
}
List<GameHours> OwnActivity()
{
// Remote and local entries for the same game, matched ignoring case, merge to the larger playtime
// and latest play time. Remote 3600 s and local 5400 s give 5400 s.
return(ownSocialCache?.Activity??[]).Concat(activity?.Games??[]).GroupBy(g=>g.Game,StringComparer.OrdinalIgnoreCase).Select(group=>new GameHours{Game=group.First().Game,Seconds=group.Max(g=>g.Seconds),LastPlayed=group.Max(g=>g.LastPlayed)}).ToList();
}
void AddAccountServiceSettings()
{
Body.Children.Add(Text("Account service",23,false));
Body.Children.Add(Text("Shared accounts, friends and activity",13,true));
var url=new TextBox{Text=AccountService.Address,MaxWidth=600,MaxLength=2048};
Body.Children.Add(url);
#if LEFT_OUT // another program's login view model (loginVm with Error and Notice); AccountServiceEdit is this program's Connect
Body.Children.Add(Action("Connect",(_,_)=>
{
try
{
AccountService.Configure(url.Text);
page="Login";DataContext=loginVm;ShowLogin();
}
catch(Exception ex){url.Text=AccountService.Address;loginVm.Error=ex.Message;loginVm.Notice=null;page="Login";DataContext=loginVm;ShowLogin();}
}));
#else
Body.Children.Add(Action("Connect",new AccountServiceEdit{owner=this,url=url}.OnApply));
#endif
Body.Children.Add(Text("HTTPS address. A shared service must be hosted for friends on other computers.",12,true));
}
/// <summary>
/// Activity cards and the full activity list sit on the activity scene.
/// </summary>
const int CardBrush=2;
void AddActivity(StackPanel host,IReadOnlyList<GameHours> games,string currentGame="",bool online=false,bool full=false)
{
// Under an hour shows whole minutes, never less than 1: 30 s gives "1m", 3900 s gives "1h 5m".
string Time(long seconds){var t=TimeSpan.FromSeconds(seconds);return seconds<3600?$"{Math.Max(1,(int)t.TotalMinutes)}m":$"{(int)t.TotalHours}h {t.Minutes}m";}
// Helper processes are dropped, aliases of one game merge under one identity key, and the newest
// play comes first.
var usage=games.Where(g=>g.Seconds>0&&!g.Game.Contains("_EAC",StringComparison.OrdinalIgnoreCase)&&!g.Game.Contains("anticheat",StringComparison.OrdinalIgnoreCase)&&!g.Game.Contains("launcher",StringComparison.OrdinalIgnoreCase))
.GroupBy(g=>GameIdentity.Key(g.Game)).Select(g=>new GameHours{Game=GameIdentity.Canonical(g.First().Game),Seconds=g.Max(x=>x.Seconds),LastPlayed=g.Max(x=>x.LastPlayed)}).OrderByDescending(g=>g.LastPlayed).ToArray();
var title=Text("Activity",28,false);title.HorizontalAlignment=HorizontalAlignment.Left;
if(!full)
{
title.Cursor=System.Windows.Input.Cursors.Hand;title.ToolTip="View all activity";
// The full list is built by the same method with full set, which leaves out the clickable title.
title.MouseLeftButtonUp+=(_,_)=>{var list=new StackPanel();AddActivity(list,games,currentGame,online,true);OpenPanel52(list,"Activity",760).Background=Scene56(CardBrush);};
}
if(!full)host.Children.Add(title);
if(online)host.Children.Add(Text(string.IsNullOrEmpty(currentGame)?"Online":"Playing "+currentGame,19,true));
if(usage.Length==0){host.Children.Add(Text("No playtime yet",18,true));return;}
host.Children.Add(Text(Time(usage.Sum(g=>g.Seconds))+" played",20,true));
foreach(var game in usage.Take(full?100:3))
{
var grid=new Grid{Margin=new(0,0,0,12)};grid.ColumnDefinitions.Add(new(){Width=new GridLength(62)});grid.ColumnDefinitions.Add(new());grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
var save=GameArtwork.Badge(game.Game,48);
grid.Children.Add(save);
var mid=new StackPanel{Margin=new(12,0,16,0),VerticalAlignment=VerticalAlignment.Center};mid.Children.Add(Text(game.Game,23,false));
if(game.LastPlayed>0)mid.Children.Add(Text("Last played "+DateTimeOffset.FromUnixTimeMilliseconds(game.LastPlayed).LocalDateTime.ToString("MMM dd · HH:mm"),16,true));
Grid.SetColumn(mid,1);grid.Children.Add(mid);var right=Text(Time(game.Seconds),22,false);right.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(right,2);
grid.Children.Add(right);host.Children.Add(new Border{Background=Scene56(CardBrush),CornerRadius=new(12),Padding=new(16),Margin=new(0,0,0,12),Child=grid});
}
}
}
}
