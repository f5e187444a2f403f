/*
 * Nested helper classes of MainWindow hold per-view state and event handlers for the friends list,
 * profile text editing, modal dialogs, library covers and the clip library page. Most keep a
 * reference back to the window and forward their work to its methods. FriendsPage loads friends or
 * search results into a panel and checks IsCurrent() after each await, so results arriving for a
 * page that has since been replaced are discarded. LibraryPage changes recording, filter and
 * selection state on the window and then usually calls ShowClips(0) to rebuild from the first
 * page. ModalCompletion clears the modal host and completes a task with whether the primary action
 * ran.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Interop;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using XamlAnimatedGif;
using NAudio.Wave;
using GameFinder.RegistryUtils;
using NexusMods.Paths;
using GameFinder.Common;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.EADesktop;
namespace Lanraro;
public partial class MainWindow:Window{
private sealed partial class FriendsPage {
/// <summary>
/// The version and user fields are passed together to FriendsPageCurrent to tell whether this page
/// instance is still the one shown. personTiles is passed by ref so AddPersonTile can create or
/// replace it, and it is set back to null whenever people is cleared.
/// </summary>
public string openUsername;public MainWindow window;public int version;public string user;public TextBox query;public Button search;public StackPanel people;public System.Windows.Controls.Primitives.UniformGrid? personTiles;public TextBlock info;
internal bool MatchesOpenUsername(SocialProfile p)=>SameUsername(p,openUsername);
internal void ReloadPage()=>window.ShowFriends(openUsername);
internal bool IsCurrent()=>window.FriendsPageCurrent(version,user);
internal Task OpenChat(SocialProfile person)=>window.OpenFriendChat52(person);
internal void AddTile(SocialProfile person)=>window.AddPersonTile(person,people,ref personTiles);
internal Task LoadFriends()=>ShowFriends();
internal async void OnSearchClick(object sender,RoutedEventArgs e)=>await SearchPeople();
/// <summary>
/// Only Enter starts a search; marking the event handled keeps other handlers from also acting on
/// it.
/// </summary>
internal async void OnQueryKeyDown(object sender,KeyEventArgs e){if(e.Key!=Key.Enter)return;e.Handled=true;await SearchPeople();}
internal async Task SearchPeople()
{
var query = this.query.Text.Trim();
// After trimming, a query shorter than two characters shows the friends list instead of searching,
// so an empty box or a single letter falls back to friends.
if (query.Length < 2)
{
await this.ShowFriends();
return;
}
// The button stays disabled while the search is awaited, so a second click cannot start an
// overlapping search.
this.search.IsEnabled = false;
try
{
var result = await SocialService.Search(this.user, query,0);
// If IsCurrent() is false once the search returns, the results are dropped and the panel is left
// untouched.
if (!this.IsCurrent())
return;
this.people.Children.Clear();
this.personTiles = null;
this.people.Children.Add(this.window.Text("Search results",19,false));
// The signed-in user is left out of the results by a case-insensitive username comparison.
foreach (var person in result.Users.Where(p=>!p.Username.Equals(this.user,StringComparison.OrdinalIgnoreCase)))
this.AddTile(person);
// A child count of one means nothing was added after the heading.
if (this.people.Children.Count==1)
this.people.Children.Add(this.window.Text("No accounts found",15,true));
}
catch(Exception exception)
{
Store.Log(exception.Message);
this.info.Text="Search unavailable. Try again.";
}
finally
{
// Search is re-enabled on success, failure and the early return after IsCurrent().
this.search.IsEnabled=true;
}
}
internal async Task ShowFriends()
{
try
{
var friends=await SocialService.Friends(this.user);
if (!this.IsCurrent())
return;
// The fetched list is cached on the window, and requests are marked viewed before notifications
// are refreshed, so the refresh runs against the updated state.
this.window.ownFriendsCache=friends;this.window.MarkRequestsViewed(this.user,friends);this.window.RefreshSocialNotifications();this.people.Children.Clear();
this.personTiles=null;
this.people.Children.Add(this.window.Text($"Friends · {friends.Friends.Count}",22,false));
foreach (var friend in friends.Friends)
this.AddTile(friend);
if (friends.Friends.Count==0)
this.people.Children.Add(this.window.Text("No friends yet",16,true));
// Incoming requests are handed ShowFriends as their follow-up action, the same callback the Cancel
// buttons below receive.
this.window.AddFriendRequests61(this.people,friends.Incoming,this.ShowFriends);
foreach (var request in friends.Outgoing)
{
this.people.Children.Add(this.window.Text("Sent to @"+request.Username,15,true));
// Each outgoing request gets a label and a Cancel button that sends "friend/remove" for that
// username.
this.people.Children.Add(this.window.SocialButton("Cancel","friend/remove",request.Username,this.ShowFriends));
}
}
catch(Exception exception)
{
Store.Log(exception.Message);
// The error text is written only while IsCurrent() still holds.
if(this.IsCurrent()) this.info.Text="Couldn't load friends. Try Search again.";
}
}
}
/// <summary>
/// Binds one profile to a click handler that opens a chat with that person through the page.
/// </summary>
private sealed class PersonJoinHandler{public SocialProfile person;
public  FriendsPage panel;
internal async void OnJoinClick(object sender,RoutedEventArgs e)
{await panel.OpenChat(person);
}
}
private sealed class FrameCountProbe {
/// <summary>
/// Holds PresentedFrames63 counts captured earlier, indexed in the same order as the pairs later
/// passed to FrameDelta.
/// </summary>
public long[] before;
internal object FrameDelta((AnimatedProfileImage g,Animator animator)p,int i)
{
// The result pairs the GIF file name (empty when there is no source URI) with frames presented
// since the snapshot; for example, before[i] of 40 and a current count of 52 gives a delta of 12.
return new{name=Path.GetFileName(AnimationBehavior.GetSourceUri(p.g)?.LocalPath??""),delta=MainWindow.ReadInt64OrZero(p.animator,"PresentedFrames63")-before[i]};
}
}
/// <summary>
/// When kind is "Status" the editor saves text, style and font; any other kind saves only the
/// trimmed text as the bio.
/// </summary>
private sealed class ProfileTextEditor {
public TextBox input;
public int selectedStyle;
public MainWindow window;
public string selectedFont;
public string kind;
internal string GetInput()
{
return input.Text;
}
internal string GetFont()
{
return selectedFont;
}
internal void OnSave(object sender,RoutedEventArgs e)
{
// A font name longer than 80 characters is stored as "Minecraft" instead.
if(kind=="Status"){window.account.StatusText=input.Text.Trim();window.account.StatusStyle=selectedStyle;window.account.StatusFont=selectedFont.Length<=80?selectedFont:"Minecraft";}else window.account.Bio=input.Text.Trim();
// The profile is saved and the modal dismissed before ShowProfile redraws, so the redraw shows the
// stored values.
window.SaveProfile();window.DismissModal();window.ShowProfile();
}
}
/// <summary>
/// Font and style choices are written straight into the editor's fields, so the preview shows
/// exactly what OnSave will store.
/// </summary>
private sealed class StatusPreview {
public Grid sample;
public ProfileTextEditor editor;
internal void Refresh()
{
// Each refresh replaces the sample with a new ComicStatus built from the current text, style and
// font.
sample.Children.Clear();
sample.Children.Add(new ComicStatus(editor.input.Text,editor.selectedStyle,editor.window.StatusTypeface(editor.selectedFont)));
}
internal void SelectFont(string font)
{editor.selectedFont=font;
Refresh();
}
internal void SelectStyle(int style)
{editor.selectedStyle=style;
Refresh();
}
internal void OnTextChanged(object sender,TextChangedEventArgs e)
{Refresh();
}
}
/// <summary>
/// Records calls in actions, refreshed and submitted so they can be checked afterwards, and finds
/// modal buttons by tooltip.
/// </summary>
private sealed class ModalTestHarness {
public MainWindow window;
public List<string> actions;
public int refreshed;
public List<(string,string)> submitted;
internal Button FindButton(string tip) {
// Layout is updated first so recently added modal content is in place before the button search.
window.UpdateLayout();
var button=MainWindow.Descendants<Button>(window.ModalHost).FirstOrDefault(b=>Equals(b.ToolTip,tip));
// A missing button throws with the tooltips of every button that was found, showing what the modal
// offered.
if(button==null)throw new IOException("Missing button: "+tip+". Available: "+string.Join(", ",MainWindow.Descendants<Button>(window.ModalHost).Select(b=>b.ToolTip)));
return button;
}
internal Task RecordAction(string action,string user) {
actions.Add(action+":"+user);
return Task.CompletedTask;
}
internal Task CountRefresh() {
refreshed++;
return Task.CompletedTask;
}
internal Task<SharedMedia52> SubmitMedia(string kind,string file,string peer){
submitted.Add((kind,file));
// Format is "m4a" for "music", "png" for any kind containing "thumbnail" (such as
// "clip-thumbnail"), otherwise "mp4"; the hash is lowercase hex SHA-256 of the whole file, so the
// file must exist and be readable.
return Task.FromResult(new SharedMedia52{Id=Guid.NewGuid().ToString("N"),Owner=window.account.Username,Kind=kind,Format=kind=="music"?"m4a":kind.Contains("thumbnail")?"png":"mp4",Hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(),Bytes=new FileInfo(file).Length});}
}
private sealed class ToolTipMatch {
public string tip;
internal bool Matches(Button b)
{
// object.Equals compares the string tooltip by value and treats two nulls as a match.
return object.Equals(b.ToolTip,this.tip);
}
}
private sealed class LibraryCover {
public string path;
public Grid cover;
public Image image;
public Border badge;
internal async Task LoadPoster()
{
var poster=await LibraryPosterCache.Load(this.path);
// The Tag is checked after the await, so a cover tagged "Preferred55" during loading keeps its
// image instead of the cached poster.
if(poster!=null&&!object.Equals(this.cover.Tag,"Preferred55"))this.image.Source=poster;
}
internal void OnMouseEnter(object sender,MouseEventArgs e)
{
// The badge fades to full opacity in 120 ms on enter and back to 0.7 in 180 ms on leave; each new
// animation replaces the one running.
this.badge.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(1,TimeSpan.FromMilliseconds(120))); 
}
internal void OnMouseLeave(object sender,MouseEventArgs e)
{
this.badge.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(.7,TimeSpan.FromMilliseconds(180))); 
}
}
private sealed class ModalCompletion {
public MainWindow window;
public TaskCompletionSource<bool> completion;
public Action primary;
internal void Close(bool value)
{
// TrySetResult means a repeated close does not throw and only the first result counts;
// nestedModalCancel is cleared along with the host.
window.ModalHost.Children.Clear();window.ModalHost.Visibility=Visibility.Collapsed;window.nestedModalCancel=null;completion.TrySetResult(value);
}
internal void OnCancel(object sender,RoutedEventArgs e)
{Close(false);
}
internal void OnPrimary(object sender,RoutedEventArgs e)
{primary?.Invoke();Close(true);
}
internal void Cancel()
{
Close(false);
}
}
private sealed partial class LibraryPage {
public MainWindow window;
/// <summary>
/// Index of the first clip on the current page; pages step by 24.
/// </summary>
public int offset;
public string libraryRoot;
public List<Clip> all;
public ComboBox filter;
public WrapPanel filters;
public DockPanel selectionBar;
public List<Clip> visible;
public List<Grid> faces;
internal void Rebuild()
{
window.BuildLibrary(offset);
}
internal async void OnToggleBufferClick(object sender,RoutedEventArgs e)
{
await window.Guard(ToggleBuffer);
}
internal async Task ToggleBuffer()
{if(window.engine.Running){await window.engine.Stop();}
else await window.StartBuffer();
window.preferences.AutoBuffer=window.engine.Running;
Store.Write(Path.Combine(window.UserFolder,"settings.json"),window.preferences);
window.ShowClips(0);
}
internal void OnReplayClick(object sender,RoutedEventArgs e)
{
window.Replay();
}
internal void OnRecordClick(object sender,RoutedEventArgs e)
{
window.Record();
}
internal void OnShowClipsClick(object sender,RoutedEventArgs e)
{
window.ShowClips(0);
}
internal void OnFrameRateClick(object sender,RoutedEventArgs e)
{
window.OpenSettingsSection("Recording","Frame rate");
}
internal void OnDisplaysClick(object sender,RoutedEventArgs e)
{
window.OpenSettingsSection("Displays",null);
}
internal void OnResolutionClick(object sender,RoutedEventArgs e)
{
window.OpenSettingsSection("Recording","Resolution");
}
internal (List<Clip>,Dictionary<string,long>) LoadClips()
{
return MainWindow.LoadLibrary70(libraryRoot);
}
internal bool IsNew(string id)
{return !all.Any(c=>c.Id==id);
}
internal void OnCategoryChanged(object sender,SelectionChangedEventArgs e)
{
// A category change is stored on the window and the view restarts at the first page.
window.libraryCategory=(string)filter.SelectedItem;window.ShowClips(0);
}
internal ComboBox AddFilter(string[] items,string value,Action<string> apply)
{var box=new ComboBox{ItemsSource=items,SelectedItem=value,Width=165,FontSize=17,Margin=new(0,0,8,10),MinHeight=46};
box.SelectionChanged+=( s,e)=>apply((string)box.SelectedItem);
filters.Children.Add(box);
return box;
}
/// <summary>
/// These setters only store the value on the window and do not call ShowClips themselves.
/// </summary>
internal void SetKind(string v)
{
window.libraryKind=v;
}
internal void SetDate(string v)
{
window.libraryDate=v;
}
internal void SetSort(string v)
{
window.librarySort=v;
}
internal void OnFavoritesToggle(object sender,RoutedEventArgs e)
{window.favoritesOnly=!window.favoritesOnly;window.ShowClips(0);
}
internal void OnSelectionToggle(object sender,RoutedEventArgs e)
{window.selectionMode=!window.selectionMode;if(!window.selectionMode)window.selectedClips.Clear();window.ShowClips(0);
}
internal void BuildSelectionBar()
{selectionBar.Children.Clear();
if(!window.selectionMode)return;
var delete=window.Action("Delete selected",(_,_)=>window.RemoveSelected());delete.IsEnabled=window.selectedClips.Count>0;delete.SetValue(DockPanel.DockProperty,Dock.Left);selectionBar.Children.Add(delete);
// The label uses the same test as OnSelectAllClick, so it names what a click will do.
var center=new StackPanel{Orientation=Orientation.Horizontal};center.Children.Add(window.Action(visible.Count>0&&visible.All(IsSelected)?"Deselect all":"Select all",OnSelectAllClick));var favorite=window.Action("Favorite selected",OnFavoriteSelectedClick);favorite.IsEnabled=window.selectedClips.Count>0;center.Children.Add(favorite);selectionBar.Children.Add(center);
var count=window.Text($"{window.selectedClips.Count} selected",18,false);count.VerticalAlignment=VerticalAlignment.Center;count.Margin=new(16,0,0,10);count.SetValue(DockPanel.DockProperty,Dock.Right);selectionBar.Children.Add(count);
}
internal bool IsSelected(Clip c)
{
return window.selectedClips.Contains(c.Id);
}
internal void OnSelectAllClick(object sender,RoutedEventArgs e)
{
// Whether every visible clip is selected decides the toggle. ShowClips runs after either branch.
if(visible.Count>0&&visible.All(IsSelected))window.selectedClips.Clear();else foreach(var c in visible)window.selectedClips.Add(c.Id);window.ShowClips(0);
}
internal void OnFavoriteSelectedClick(object sender,RoutedEventArgs e)
{
// Selected clips are looked up across all loaded clips, not only visible ones, and each is written
// individually.
foreach(var c in all.Where(IsSelectedClip)){c.Favorite=true;ClipLibrary.Write(c);}window.ShowClips(0);
}
internal bool IsSelectedClip(Clip c)
{
return window.selectedClips.Contains(c.Id);
}
internal void LayoutCards()
{
// For example, a width of 1000 gives max(2, 3) = 3 columns and floor((1000 - 36) / 3) = 321 per
// card; widths below 600 are treated as 600, so there are always at least two columns.
var width=Math.Max(600,window.Body.ActualWidth);var columns=Math.Max(2,(int)(width/310));var gap=18;var cardWidth=Math.Floor((width-(gap*(columns-1)))/columns);
// The last card in each row gets no right gap, so rows end flush with the edge.
for(var i=0;i<faces.Count;i++){faces[i].Width=cardWidth;faces[i].Margin=new(0,0,i%columns==columns-1?0:gap,20);}
}
internal void OnCardsLoaded(object sender,RoutedEventArgs e)
{
LayoutCards();
}
internal void OnCardsSizeChanged(object sender,SizeChangedEventArgs e)
{
LayoutCards();
}
internal void OnPreviousPage(object sender,RoutedEventArgs e)
{
// Previous clamps at zero; both directions move by 24 clips.
window.ShowClips(Math.Max(0,offset-24));
}
internal void OnNextPage(object sender,RoutedEventArgs e)
{
window.ShowClips(offset+24);
}
}
}
