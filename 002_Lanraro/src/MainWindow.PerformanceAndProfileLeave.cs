/*
 * Holds two self-timing checks, a playback probe and the profile editor's leave-and-save flow.
 * VerifyPerformance61 and VerifyClipMenu62 drive the real window through profile cards, the logout
 * popup and the clip options menu, then write JSON and PNG reports into a given folder.
 * VerifyPlaybackProbe does the same for one clip played while the capture engine runs. The profile
 * helpers compare a working draft with a JSON-cloned baseline; when they differ,
 * ConfirmProfileLeave shows a single modal prompt whose Save and Cancel buttons run actions
 * supplied by the caller. The remaining helpers size the profile preview card, jump to a settings
 * section and build the drifting settings gear.
 */
using System;

using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using WpfPoint = System.Windows.Point;
using XamlAnimatedGif;

namespace Lanraro;

public partial class MainWindow:Window
{
 /// <summary>
 /// Measures rendering profile by profile and always ends the application, whether it succeeds or
 /// throws. The result file holds each profile's build time and every probe.Measure result; on
 /// failure, the results gathered so far are written with the exception text instead.
 /// </summary>
 internal async Task VerifyPerformance61(string root)
 {
  Directory.CreateDirectory(root);var probe=new PerformanceProbe{window=this,root=root};
  var results=new List<object>();
  // The cursor position and the Topmost flag are captured before anything changes, so the finally
  // block can put them back.
  GetCursorPos(out var original);
  bool wasTopmost=Topmost;
  try
  {
   verifyingCore=true;
   // A fixed 1600 by 1000 window at a fixed place keeps samples comparable between runs; hiding
   // and showing it again with Topmost set brings it to the front before activation.
   Width=1600;Height=1000;Left=60;Top=50;
   Topmost=true;
   Hide();
   Show();
   ShowPerformanceWindow61(new WindowInteropHelper(this).Handle,9);
   WindowState=WindowState.Normal;
   Activate();
   // The interface scale is forced to 1 and applied, then the layout gets 1.5 s to settle before
   // any timing starts.
   preferences.InterfaceScale=1;
   ApplyInterface();
   await Task.Delay(1500);
   // A missing profiles.json gives an empty list, so the loop is skipped and only the clips and
   // popup samples are taken.
   var profiles=Store.Read(Path.Combine(root,"profiles.json"),new List<Account>());
   foreach(var sample in profiles)
   {
    account=sample;
    Clear("Profile");
    // The stopwatch covers building the header and the card plus the forced UpdateLayout, so entry
    // is build-plus-layout time in milliseconds, taken before any rendering wait.
    var stopwatch=Stopwatch.StartNew();
    AddProfileHeader52(sample,false);
    var card=BuildProfileCard(sample,true,700);
    Body.Children.Add(card);
    UpdateLayout();
    double entry=stopwatch.Elapsed.TotalMilliseconds;
    // Four seconds pass before measuring so that loading and entry work stay out of the idle
    // sample; the second Measure passes true where the first passes false.
    await Task.Delay(4000);
    results.Add(await probe.Measure(sample.Username+"-idle",false));
    results.Add(await probe.Measure(sample.Username+"-moving",true));
    // When diagnose.flag exists, extra samples are taken, each with one more rendering feature
    // removed, so their costs can be compared.
    if(File.Exists(Path.Combine(root,"diagnose.flag")))
    {
     // ToArray takes a snapshot before CacheMode changes, so the tree is not walked while it is
     // being modified; these caches stay cleared for the rest of the run.
     foreach(var item in Descendants<UIElement>(this).Where(i=>i.CacheMode!=null).ToArray())item.CacheMode=null;
     await Task.Delay(1500);
     results.Add(await probe.Measure(sample.Username+"-without-caches-idle",false));
     results.Add(await probe.Measure(sample.Username+"-without-caches-moving",true));
     // Each image is stored with its effect so the effect can be put back right after the sample
     // without shaders.
     var effects=Descendants<Image>(card).Select(i=>(i,i.Effect)).ToArray();
     foreach(var item in effects)item.Item1.Effect=null;
     results.Add(await probe.Measure(sample.Username+"-without-shader",false));
     foreach(var item in effects)item.Item1.Effect=item.Item2;
     foreach(var image in Descendants<AnimatedProfileImage>(card)) XamlAnimatedGif.AnimationBehavior.GetAnimator(image)?.Pause();
     results.Add(await probe.Measure(sample.Username+"-paused-images",false));
    }
    // The profile's summary entry: its build time and, for each image on the card, its type, its
    // pixel size when the source is a BitmapSource (null otherwise) and its effect's type name.
    results.Add(new{sample.Username,profile=entry,props=Descendants<Image>(card).Select(i=>new{type=i.GetType().Name,width=(i.Source as BitmapSource)?.PixelWidth,height=(i.Source as BitmapSource)?.PixelHeight,effect=i.Effect?.GetType().Name}).ToArray()});
   }
   Clear("Clips");
   // Twelve actions with empty handlers fill the page behind the popup, so the hover samples
   // include a busy background.
   for(int index=0;index<12;index++)Body.Children.Add(Action("Preview clip "+index,(_,_)=>{}));
   OpenLogoutPopup();
   UpdateLayout();
   await Task.Delay(400);
   // Mouse enter and leave are raised as routed events instead of moving the cursor, so each
   // button's hover state is measured without real input; a button with no ToolTip gives the label
   // "account-" alone.
   foreach(var button in Descendants<Button>(ModalHost).ToArray()){button.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice,0){RoutedEvent=UIElement.MouseEnterEvent});results.Add(await probe.Measure("account-"+button.ToolTip,false));button.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice,0){RoutedEvent=UIElement.MouseLeaveEvent});}
   if(File.Exists(Path.Combine(root,"diagnose.flag")))
   {
    // The cast assumes the window content is a Grid; any other content throws here, which lands in
    // the catch and writes ok=false.
    foreach(var child in ((Grid)this.Content).Children.OfType<FrameworkElement>())child.Effect=null;
    results.Add(await probe.Measure("",false));
   }
   // RenderCapability.Tier keeps the rendering tier in its high word, so shifting right by 16
   // gives 0, 1 or 2.
   Store.Write(Path.Combine(root,"result.json"),new{ok=true,renderTier=RenderCapability.Tier>>16,results});
  }
  catch(Exception exception)
  {
   Store.Write(Path.Combine(root,"result.json"),new{ok=false,error=exception.ToString(),results});
  }
  finally
  {
   Topmost=wasTopmost;
   // This runs after either result write, and also when the write in the catch block throws, so
   // the cursor is always restored and the application always shuts down.
   SetCursorPos(original.X,original.Y);
   Application.Current.Shutdown();
  }
 }
 /// <summary>
 /// Reads and writes the same verifyingCore flag that VerifyPerformance61 sets.
 /// </summary>
 internal bool SuppressProbeKeys62{get=>verifyingCore;set=>verifyingCore=value;}
 /// <summary>
 /// Opens the clip options menu beside a test button in both button appearances and checks where
 /// the menu lands and which artwork it uses. For each appearance it writes a placement JSON and a
 /// PNG of the menu. The first failing check throws IOException; the finally block still closes the
 /// menu and restores the appearance that was active on entry.
 /// </summary>
 internal async Task<object> VerifyClipMenu62(string root)
 {
  Directory.CreateDirectory(root);Clear("Clip options placement");
  var test=new Grid{Width=600,Height=260,HorizontalAlignment=HorizontalAlignment.Left};Body.Children.Add(test);
  // The button sits at 90,25 inside a fixed 600 by 260 grid, so its right edge has a known place
  // to compare with the popup.
  var dots=new Button{Content="⋮",Width=40,Height=44,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new(90,25,0,0)};test.Children.Add(dots);
  ContextMenu? menu=null;var cases=new List<object>();bool oldClassic=ButtonArtwork.CurrentClassic;
  try
  {
   foreach(var classic in new[]{false,true})
   {
    // A new menu is built after ApplyAppearance so that it picks up that appearance; the same
    // three items are added each time.
    ButtonArtwork.ApplyAppearance(classic);menu=ClipOptionsMenu62(FontFamily);
    foreach(var header in new[]{"Open file location","Add to Favorite clips","Delete"})menu.Items.Add(new MenuItem{Header=header});
    // UpdateLayout before opening gives the button a real ActualWidth, and the 300 ms wait lets
    // the popup be placed before its position is read.
    menu.PlacementTarget=dots;dots.ContextMenu=menu;UpdateLayout();menu.IsOpen=true;await Task.Delay(300);
    // Both points are screen coordinates in device pixels, so the tolerances below are in pixels.
    var standardButton=dots.PointToScreen(new WpfPoint(dots.ActualWidth,0));var actualPopup=menu.PointToScreen(new WpfPoint(0,0));
    Store.Write(Path.Combine(root,"placement-"+(classic?"Classic":"NEW")+".json"),new{buttonRight=standardButton.X,buttonTop=standardButton.Y,popupLeft=actualPopup.X,popupTop=actualPopup.Y,buttonWidth=dots.ActualWidth,buttonHeight=dots.ActualHeight,popupWidth=menu.ActualWidth,popupHeight=menu.ActualHeight,placement=menu.Placement.ToString()});
    // The popup must start at least 1 pixel right of the button's right edge and within 3 pixels
    // of its top. With buttonRight 400 and buttonTop 200, a popupLeft of 400.5 fails, while a
    // popupLeft of 401 with popupTop 202.5 passes.
    if(actualPopup.X<standardButton.X+1||Math.Abs(actualPopup.Y-standardButton.Y)>3)throw new IOException($"Clip options placement: buttonRight={standardButton.X:0.00}, buttonTop={standardButton.Y:0.00}, popupLeft={actualPopup.X:0.00}, popupTop={actualPopup.Y:0.00}.");
    if(Descendants<LanraroTileSurface>(menu).Any(s=>ButtonArtwork.GetClassic(s)!=classic))throw new IOException("Clip menu did not retain the chosen button shape.");
    // The size is rounded up and kept at 1 or more, because RenderTargetBitmap rejects a zero
    // dimension; a menu 181.2 wide gives 182 pixels.
    var bitmap=new RenderTargetBitmap(Math.Max(1,(int)Math.Ceiling(menu.ActualWidth)),Math.Max(1,(int)Math.Ceiling(menu.ActualHeight)),96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(menu);
    var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(Path.Combine(root,"clip-menu-"+(classic?"Classic":"NEW")+".png")))encoder.Save(stream);
    cases.Add(new{appearance=classic?"Classic":"NEW",expanded=true,popupLeft=actualPopup.X,popupTop=actualPopup.Y,buttonRight=standardButton.X});
    menu.IsOpen=false;await Task.Delay(150);
   }
   return new{expanded=true,cases,note="Custom placement prioritizes physical right, then left only when there is insufficient screen space."};
  }
  finally
  {if(menu!=null)menu.IsOpen=false;ButtonArtwork.ApplyAppearance(oldClassic);}
 }
 /// <summary>
 /// Plays one clip while the capture engine records, then writes the clock probe and
 /// smooth-playback reports to ProbeReport/complete.json. The clip's JSON path is read from
 /// probe-path.txt beside the executable, and the clip's Folder is set to that file's directory.
 /// </summary>
 async Task VerifyPlaybackProbe()
 {
  var root=Path.Combine(AppContext.BaseDirectory,"ProbeReport");Directory.CreateDirectory(root);
  preferences.AutoBuffer=false;
  string clipPath=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"probe-path.txt")).Trim();
  var clip=Store.Read<Clip?>(clipPath,null)!;clip.Folder=Path.GetDirectoryName(clipPath)!;
  var reports=new List<object>();
  try
  {
   // Capture runs at 30 fps with automatic buffering off and writes into the capture folder under
   // the report root.
   await engine.Start(new(){Fps=30,AutoBuffer=false,BufferSeconds=30},Path.Combine(root,"capture"));
   OpenClip(clip);await player!.WaitForFrames();reports.Add(await player.ProbeClock());
   // The inner catch keeps the clock report when only the smooth-playback check fails; both kinds
   // of failure are stored as an exception entry and not rethrown.
   try{reports.Add(await player.VerifySmoothPlayback(2.4,false));}catch(Exception exception){reports.Add(new{exception=exception.ToString()});}
  }
  catch(Exception exception){reports.Add(new{exception=exception.ToString()});}
  finally
  {
   // The engine is stopped only if it is running, and complete.json is written on every path with
   // whatever reports were gathered.
   if(engine.Running)await engine.Stop();
   Store.Write(Path.Combine(root,"complete.json"),reports);
  }
 }
 /// <summary>
 /// Deep-copies a profile by a JSON round trip with the shared Store.Json options, so the copy
 /// shares no objects with the source and holds only what those options serialize.
 /// </summary>
 static Account CloneProfile(Account value)=>JsonSerializer.Deserialize<Account>(JsonSerializer.Serialize(value,Store.Json),Store.Json)!;
 /// <summary>
 /// The baseline is captured once per edit session: later calls keep the first snapshot until
 /// profileEditorOriginal is set back to null.
 /// </summary>
 void EnsureProfileOriginal(){if(profileEditorOriginal==null&&account!=null)profileEditorOriginal=CloneProfile(account);}
 /// <summary>
 /// A change is found by comparing the serialized JSON of the draft and of the baseline; with no
 /// draft or no baseline it reports no change.
 /// </summary>
 bool ProfileChanged(Account? original)=>profileDraft!=null&&original!=null&&JsonSerializer.Serialize(profileDraft,Store.Json)!=JsonSerializer.Serialize(original,Store.Json);
 /// <summary>
 /// Refuses a new media action while one is running or within 450 ms of the last one ending. If the
 /// last one ended at 0 ms, a call at 300 ms returns false and a call at 500 ms returns true. Each
 /// true result needs a matching EndProfileMedia, or later calls keep returning false.
 /// </summary>
 bool BeginProfileMedia(){if(profileMediaBusy||(DateTime.UtcNow-lastProfileMedia).TotalMilliseconds<450)return false;profileMediaBusy=true;return true;}
 void EndProfileMedia(){profileMediaBusy=false;lastProfileMedia=DateTime.UtcNow;}
 /// <summary>
 /// Returns true when it has shown the unsaved prompt, meaning the caller must not close yet; false
 /// means closing may go ahead. The Cancel path sets profileConfirmBypass while it closes, so a
 /// ConfirmProfileDismiss reached during that close returns false instead of prompting again. The
 /// finally clears the flag even if closing throws.
 /// </summary>
 bool ConfirmProfileDismiss()
 {
  if(profileConfirmBypass||!ProfileChanged(profileEditorOriginal))return false;
  ConfirmProfileLeave(()=>CloseProfileEditor(true),()=>{profileConfirmBypass=true;try{CloseProfileEditor(false);}finally{profileConfirmBypass=false;}});
  return true;
 }
 /// <summary>
 /// With no changes, the draft is reset to a fresh copy of the baseline. With changes, Save stores
 /// a copy of the draft as the account and takes a copy of that as the new baseline, while Cancel
 /// resets the draft to the original. Both paths then reopen the editor home. Cloning each time
 /// keeps the draft, the account and the baseline from sharing objects.
 /// </summary>
 void LeaveProfileSection(Account original)
 {
  if(!ProfileChanged(original))
  {
   profileDraft=CloneProfile(original);OpenProfileEditorHome(profileDraft);return;
  }
  ConfirmProfileLeave(()=>{account=CloneProfile(profileDraft!);SaveProfile();profileEditorOriginal=CloneProfile(account);OpenProfileEditorHome(profileDraft);},()=>{profileDraft=CloneProfile(original);OpenProfileEditorHome(profileDraft);});
 }
 /// <summary>
 /// Shows at most one prompt; if one is already up, the call returns without running either action.
 /// Save and Cancel run their action first and then remove the overlay. The nestedModalCancel set
 /// at the end removes the prompt without running either action, and every way out restores the
 /// handler that was there before.
 /// </summary>
 void ConfirmProfileLeave(Action save,Action discard)
 {
  if(ModalHost.Children.OfType<Grid>().Any(g=>Equals(g.Tag,"ProfileUnsavedPrompt")))return;
  var overlay=new Grid{Tag="ProfileUnsavedPrompt",Background=new SolidColorBrush(System.Windows.Media.Color.FromArgb(220,0,0,0))};
  var panel=new StackPanel();panel.Children.Add(Text("Unsaved changes",27,false));panel.Children.Add(Text("Save your profile changes before leaving?",17,true));
  var actions=new WrapPanel();panel.Children.Add(actions);Action? previousCancel=nestedModalCancel;
  void Close(){ModalHost.Children.Remove(overlay);nestedModalCancel=previousCancel;}
  actions.Children.Add(Action("Save",(_,_)=>{save();Close();}));
  actions.Children.Add(Action("Cancel",(_,_)=>{discard();Close();}));
  overlay.Children.Add(new Border{Child=panel,Background=Theme.Yellow,BorderBrush=Theme.Pink,BorderThickness=new(1),CornerRadius=new(18),Padding=new(28),Margin=new(24),MaxWidth=540,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center});
  ModalHost.Children.Add(overlay);nestedModalCancel=()=>{ModalHost.Children.Remove(overlay);overlay.Children.Clear();nestedModalCancel=previousCancel;};
 }
 static Grid? ProfilePreviewCard(Grid preview)=>preview.Children.OfType<Viewbox>().FirstOrDefault()?.Child as Grid;
 /// <summary>
 /// Gives the largest width that fits the area with 32 units of margin on each side, with the
 /// height limit divided by the fixed ratio, and never less than 200. For a 1000 by 600 area the
 /// width limit is 936 and the height limit is 536 / 0.6624 ≈ 809, so the result is about 809.
 /// </summary>
 static double PreviewCardWidth(FrameworkElement area)=>Math.Max(200,Math.Min(Math.Max(200,area.ActualWidth-64),Math.Max(200,(area.ActualHeight-64)/0.6623931623931624)));
 static void ResizeProfileCard(Grid card,double width)
 {
  // The width is written only when it differs by more than 0.1, so repeated calls with the same
  // size do not start a new layout pass.
  if(width<=0)return;if(Math.Abs(card.Width-width)>.1)card.Width=width;
  // The banner row is width / 3.6, and the body row grows with its content but never goes below
  // max(240, width / 2.6). At width 720 the banner is 200 and the body is at least about 277.
  double banner=width/3.6;card.RowDefinitions[0].Height=new(banner);card.RowDefinitions[1].Height=GridLength.Auto;card.RowDefinitions[1].MinHeight=Math.Max(240,width/2.6);
  foreach(var border in card.Children.OfType<Border>())
  {
   // Single-row borders in row 0 follow the banner height. Two-row borders exactly 116 wide are
   // moved to 58 above the banner's bottom edge, and avatar frames to 73 above it, so at banner
   // 200 their top margins are 142 and 127.
   if(Grid.GetRow(border)==0&&Grid.GetRowSpan(border)==1)border.Height=banner;
   else if(Grid.GetRowSpan(border)==2&&border.Width==116)border.Margin=new(24,banner-58,0,0);
  }
  foreach(var frame in card.Children.OfType<AvatarFrame>())frame.Margin=new(9,banner-73,0,0);
 }
 static void ClipSettingsTile(Button button)=>button.Clip=null;
 /// <summary>
 /// Copies only the two font fields from the draft into the live preferences, writes all
 /// preferences to settings.json and applies them at once; other draft changes are not saved here.
 /// </summary>
 void SaveLiveFont(Preferences draft){preferences.InterfaceFont=draft.InterfaceFont;preferences.InterfaceFontFile=draft.InterfaceFontFile;Store.Write(Path.Combine(UserFolder,"settings.json"),preferences);ApplyInterface();}
 void OpenSettingsSection(string section,string? field=null)
 {
  // DeferSettingsNavigation receives this same call as a callback; when it returns true, nothing
  // else happens here.
  if(DeferSettingsNavigation(()=>OpenSettingsSection(section,field)))return;
  // The section is chosen by clicking the button whose ToolTip matches, with Audio mapped to the
  // Voice & Audio button; an unknown name clicks nothing.
  ShowSettings();Descendants<Button>(Body).FirstOrDefault(b=>Equals(b.ToolTip,section=="Audio"?"Voice & Audio":section))?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
  // A field is found by its label text inside a SettingRow grid. That row is scrolled into view
  // and its first Control child gets focus; a field that is not found is ignored.
  if(field!=null){var group=Descendants<Grid>(Body).FirstOrDefault(g=>Equals(g.Tag,"SettingRow")&&g.Children.OfType<TextBlock>().Any(t=>t.Text==field));group?.BringIntoView();(group?.Children.OfType<Control>().FirstOrDefault())?.Focus();}
 }
 void InitializeSettingsHint()
 {
  var glyph=new SettingsGear{Width=23,Height=23};var stack=new Grid{Width=56,Height=30};
  glyph.HorizontalAlignment=HorizontalAlignment.Center;glyph.VerticalAlignment=VerticalAlignment.Center;stack.Children.Add(glyph);
  gearUpdateDot61=new NoticeDot61{Tag="UpdateAvailable61",HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Visibility=Visibility.Collapsed};stack.Children.Add(gearUpdateDot61);
  // A width of 56 matches the inner grid and leaves room to the right of the centred gear for the
  // dot.
  SettingsHint.Width=56;SettingsHint.Content=stack;glyph.CacheMode=new BitmapCache();
  var glow=new DropShadowEffect{Color=System.Windows.Media.Color.FromRgb(238,155,205),BlurRadius=15,ShadowDepth=0,Opacity=.55};
  glyph.Effect=glow;
  var drift=new System.Windows.Media.TranslateTransform();SettingsHint.RenderTransform=drift;
  // The drift of 2 units sideways, easing in and out over 1.5 s each way, starts only on Loaded;
  // once one of the handlers below removes it, none of them starts it again.
  SettingsHint.Loaded+=(_,_)=>{var animation=new DoubleAnimation(0,2,TimeSpan.FromSeconds(1.5)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseInOut}};drift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,animation);};
  // Passing null to BeginAnimation removes the animation, so X goes back to its base value; the
  // other handlers also set X to 0 explicitly.
  Activated+=(_,_)=>drift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,null);
  Deactivated+=(_,_)=>{drift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,null);drift.X=0;};
  IsVisibleChanged+=(_,_)=>{if(IsVisible)return;drift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,null);drift.X=0;};
  StateChanged+=(_,_)=>{if(WindowState==WindowState.Minimized){drift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,null);drift.X=0;}};
 }
}
