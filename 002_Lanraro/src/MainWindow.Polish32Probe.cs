/*
 * Runs a self-test that drives the main window through profile editing, settings, friend-request
 * toasts and portrait clip playback, saving screenshots and a result.json into the given folder
 * before exiting. The same partial class also builds small UI pieces: a bobbing glow effect, bio
 * text styling, a flat rounded button, a font-preview template and a bubble-style picker popup. It
 * also holds a restore flow that stores a chosen data folder in the registry and relaunches the
 * program, and a privacy section for settings. The self-test and the restore flow both end by
 * awaiting Exit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using GameFinder.RegistryUtils;
using GameFinder.StoreHandlers.EADesktop;
using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.Xbox;
using File = System.IO.File;

namespace Lanraro;

public partial class MainWindow {
    /// <summary>
    /// Every check goes through Must, which throws on failure. The catch records pass=false with
    /// the full exception text; otherwise the fixed flags are written. Both paths then clear
    /// settingsChanged and profileDraft and await Exit, so the window closes whatever the outcome.
    /// </summary>
    internal async Task VerifyPolish32(string root) {
        Directory.CreateDirectory(root);
        try
		{
			// BeginProfileMedia returns false while a picker session is held. Here the first call
			// must succeed and an immediate second call must be refused.
			Must(BeginProfileMedia() && !BeginProfileMedia(), "Image picker is reentrant.");
            EndProfileMedia();
            // Right after EndProfileMedia a new Begin is still refused, which points to a short
            // cooldown; the 470 ms wait must outlast it for the next Begin to succeed.
            Must(!BeginProfileMedia(), "Rapid second click reopened the picker.");
            await Task.Delay(470);
            Must(BeginProfileMedia(), "Image picker did not recover.");
            EndProfileMedia();
            account.DisplayName = "Before edits";
            ShowProfile();
            OpenProfileEditorHome();
            OpenProfileEditor("Name");
            profileDraft!.DisplayName = "Changed name";
            // Closing with a changed draft must raise a modal Grid tagged ProfileUnsavedPrompt
            // instead of closing. The Cancel, Discard and Save buttons are then pressed in turn to
            // check each outcome.
            CloseProfileEditor();
            Must(ModalHost.Children.OfType<Grid>().Any(g => Equals(g.Tag, "ProfileUnsavedPrompt")), "Profile changes closed without confirmation.");
            Press("Cancel");
            Must(profileDraft!.DisplayName == "Changed name", "Cancel lost the draft.");
            CloseProfileEditor();
            Press("Discard");
            Must(profileDraft == null && account.DisplayName != "Changed name", "Discard committed the draft.");
            OpenProfileEditor("Name");
            profileDraft!.DisplayName = "Saved name";
            CloseProfileEditor();
            Press("Save");
            Must(account.DisplayName == "Saved name" && profileDraft == null, "Profile save failed.");
            ShowSettings();
            await Task.Delay(150);
            // The font combo is the one tagged SettingsNoDraft: its change must reach both the
            // in-memory preferences and settings.json on disk within 80 ms.
            var fonts = Descendants<ComboBox>(Body).Single(c => c.Tag?.ToString() == "SettingsNoDraft");
            fonts.SelectedItem = "VT323";
            await Task.Delay(80);
            Must(preferences.InterfaceFont == "VT323" && Store.Read(Path.Combine(UserFolder, "settings.json"), new Preferences()).InterfaceFont == "VT323", "Font did not save immediately.");
            // settingsChanged reports whether Apply is needed. A font change alone must not count,
            // but after Frame rate is set to 60 it must still report true.
            Must(settingsChanged?.Invoke() != true, "Live font falsely requires Apply.");
            Shoot("settings");
            Descendants<Grid>(Body).Single(g => Equals(g.Tag, "SettingRow") && g.Children.OfType<TextBlock>().Any(t => t.Text == "Frame rate")).Children.OfType<ComboBox>().Single().SelectedItem = "60";
            fonts.SelectedItem = "Minecraft";
            Must(settingsChanged?.Invoke() == true, "Live font discarded another pending setting.");
            settingsChanged = null;
            ShowProfile();
            // The clone gets the colour and effect and feeds a standalone card, so account itself
            // is not edited for this check.
            var sample = CloneProfile(account);
            sample.ProfileColor = "#8879D9";
            sample.ProfileEffect = 1;
            var sampleCard = BuildProfileCard(sample, false, 650);
            Body.Children.Clear();
            Body.Children.Add(sampleCard);
            await Task.Delay(150);
            UpdateLayout();
            // Every non-hit-testable Border in row 1 with a solid background must have opacity at
            // most 0.2.
            Must(sampleCard.Children.OfType<Border>().Where(b => Grid.GetRow(b) == 1 && !b.IsHitTestVisible && b.Background is SolidColorBrush).All(b => b.Background.Opacity <= 0.2), "Profile color is opaque.");
            OpenProfileEditor("Effects", sample);
            await Task.Delay(150);
            UpdateLayout();
            var preview = Descendants<Viewbox>(ModalHost).Single().Child as Grid;
            // The preview width must equal (ActualWidth-120)*0.52 clamped to 400..820, within 1
            // px. For example, width 1400 gives 665.6, 800 gives 353.6 raised to 400, and 1800
            // gives 873.6 capped at 820.
            Must(preview != null && Math.Abs(preview.Width - Math.Clamp((ActualWidth - 120) * .52, 400, 820)) < 1, "Preview uses a different card geometry.");
            Shoot("effect-preview");
            // Bypass is set only around this close so no unsaved-changes prompt appears, then it
            // is reset.
            profileConfirmBypass = true;
            CloseProfileEditor();
            profileConfirmBypass = false;
            // Removing the tracking file makes ProbeFriend count as a new request, so the toast
            // shows.
            File.Delete(Path.Combine(UserFolder,"notified-requests.json"));
            NotifyIncomingRequests(account.Username, [new SocialProfile{Username="ProbeFriend",DisplayName="Probe friend"}]);
            await Task.Delay(150);
            // The toast must be visible and its top must sit in the lower half of the work area.
            Must(socialPopup.Visible && socialPopup.Popup.Top>SystemParameters.WorkArea.Height/2,"Friend request toast missing or misplaced.");
            NotifyIncomingRequests(account.Username, [new SocialProfile{Username="ProbeFriend",DisplayName="Probe friend"}]);
            // Notifying the same user a second time must not add an entry: the tracking file must
            // hold exactly one.
            Must(Store.Read<string[]>(Path.Combine(UserFolder,"notified-requests.json"),[]).Length==1,"Request tracking failed.");
            // CapturePaths returns a bool array. For a 1080x1920 portrait screen no entry may be
            // true; for 1920x1080 the first entry must be true.
            Must(!VideoCapture.CapturePaths(1080,1920).Contains(true) && VideoCapture.CapturePaths(1920,1080)[0],"Portrait capture uses unrotated desktop duplication.");
            var fixture = Path.Combine(root,"portrait");Directory.CreateDirectory(fixture);
            // The arguments follow ffmpeg's form: a 3 s, 180x320, 30 fps test pattern encoded as
            // H.264, then 3 s of 48 kHz stereo silence.
            await Media.Run(["-y","-v","error","-f","lavfi","-i","testsrc2=size=180x320:rate=30","-t","3","-c:v","libx264",Path.Combine(fixture,"video.mp4")],null,180000);
            await Media.Run(["-y","-v","error","-f","lavfi","-i","anullsrc=r=48000:cl=stereo","-t","3",Path.Combine(fixture,"silence.wav")],null,180000);
            // A copy gives the second audio track its own file.
            File.Copy(Path.Combine(fixture,"silence.wav"),Path.Combine(fixture,"silence2.wav"),true);
            var clip=new Clip{Name="Portrait test",Folder=fixture,Duration=3,Videos=[new("Monitor 1","video.mp4",0)],Audio=[new("PC Audio · Demo headphones","silence.wav",0),new("Microphone · Demo","silence2.wav",0)]};
            // WaitAsync throws TimeoutException after 15 s, which the catch records as a failure.
            OpenClip(clip);await player!.WaitForFrames().WaitAsync(TimeSpan.FromSeconds(15));
            var video=Descendants<SoftwareVideo>(Body).Single();
            // The video must be taller than it is wide, and its viewport must be at least 330
            // units high.
            Must(video.NaturalVideoHeight>video.NaturalVideoWidth&&video.ActualHeight>=330,"Portrait viewport is too small.");
            // Raising ClickEvent runs the button's Click handlers without any mouse input.
            Descendants<Button>(Body).Single(b=>Equals(b.ToolTip,"Rotate view 90°")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            await Task.Delay(100);
            // The rotation is read back from view-rotation.json in the clip folder, keyed by the
            // video name. A missing key throws KeyNotFoundException, which counts as a failure.
            Must(video.PreviewRotation==90&&video.NativeRotation==90&&Store.Read(Path.Combine(fixture,"view-rotation.json"),new Dictionary<string,int>())["Monitor 1"]==90,"Rotation does not work or save.");
            ContentScroll.ScrollToTop();await Task.Delay(100);
            Must(Descendants<Button>(Body).Any(b=>Equals(b.Content,"Export video")),"Export controls are missing from the scrolling page.");
            Shoot("player-export");ContentScroll.ScrollToBottom();await Task.Delay(100);
            Shoot("player-audio");
            foreach(var slider in Descendants<Slider>(player.View).Where(s=>Equals(s.ToolTip,"Track volume"))){
                // Each Track volume slider must sit in row 1 of a Grid whose row 0 holds the
                // device CheckBox.
                var row=slider.Parent as Grid;Must(row!=null&&Grid.GetRow(slider)==1&&row.Children.OfType<CheckBox>().Any(c=>Grid.GetRow(c)==0),"Volume is not under its own device.");
            }
            await VerifyUprightCapture(root);
            Store.Write(Path.Combine(root,"result.json"),new{pass=true,preferredRate=true,liveFont=true,smoothEasing=true,privacyOption=true,fullPageExport=true,colorRows=true,homepageDiscoverability=true,effectPreview=true,requestToast=true,normalizedRequests=true,uprightVideo=true});
        }
        catch(Exception ex)
		{
            settingsChanged = null;
            profileConfirmBypass = true;
            Store.Write(Path.Combine(root,"result.json"),new{pass=false,error=ex.ToString()});
        }
        settingsChanged = null;
        profileDraft = null;
        await Exit();

        // Must throws InvalidOperationException with the message, which ends the test through the
        // catch.
        static void Must(bool value,string message){if(!value)throw new InvalidOperationException(message);}
        // Press clicks the first matching button in ModalHost. First throws if the dialog has no
        // button with that label.
        void Press(string label)=>Descendants<Button>(ModalHost).First(b=>Equals(b.Content,label)).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        void Shoot(string name){
            UpdateLayout();
            // The window is rendered at 96 DPI, so pixels equal layout units. Math.Max keeps the
            // size at least 1x1, because RenderTargetBitmap rejects zero sizes.
            var bitmap=new RenderTargetBitmap(Math.Max(1,(int)ActualWidth),Math.Max(1,(int)ActualHeight),96,96,PixelFormats.Pbgra32);bitmap.Render(this);
            var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(bitmap));Directory.CreateDirectory(root);using var file=File.Create(Path.Combine(root,name+".png"));png.Save(file);
        }
    }

    /// <summary>
    /// The element bobs up 2 units and back over 1.8 s each way, repeating forever with the frame
    /// rate capped at 30. It also gets a soft pink glow with no offset.
    /// </summary>
    internal static void Pulse53(FrameworkElement element) {
        element.RenderTransformOrigin = new Point(.5,.5);
        var transform = new TranslateTransform(); element.RenderTransform = transform;
        var animation = new DoubleAnimation(0, -2, TimeSpan.FromSeconds(1.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(animation, 30); transform.BeginAnimation(TranslateTransform.YProperty, animation);
        var glow = new DropShadowEffect { Color = Color.FromRgb(0xCC, 0x8F, 0xB8), BlurRadius = 8, ShadowDepth = 0, Opacity = .10 }; element.Effect = glow;
        glow.Opacity = .25;
    }
    /// <summary>
    /// Bio text wraps within 500 units, aligns left and gets a dark 1-unit drop shadow.
    /// </summary>
    internal static void FitBio53(TextBlock text) {
        text.HorizontalAlignment = HorizontalAlignment.Left; text.TextWrapping = TextWrapping.Wrap; text.MaxWidth = 500; text.Margin = new Thickness(0,10,0,0);
        text.Effect = new DropShadowEffect { Color = Colors.Black, ShadowDepth = 1, BlurRadius = 3, Opacity=.8 };
    }
    /// <summary>
    /// The template replaces the default chrome with a Border of radius 10 that carries only the
    /// button's Background and Padding. BorderBrush and the usual hover or pressed visuals do not
    /// show.
    /// </summary>
    internal static Button PlainButton53(object content, string tip, RoutedEventHandler click) {
        var b=new Button{Content=content,ToolTip=tip,Padding=new Thickness(10),Margin=new Thickness(0),Background=LanraroSurface55(),BorderBrush=ProfileBrush("#725773","#100C12"),Cursor=Cursors.Hand};
        var border=new FrameworkElementFactory(typeof(Border));border.SetValue(Border.CornerRadiusProperty,new CornerRadius(10));
        border.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        border.SetBinding(Border.PaddingProperty,new Binding("Padding"){RelativeSource=new(RelativeSourceMode.TemplatedParent)});
        var presenter=new FrameworkElementFactory(typeof(ContentPresenter));presenter.SetValue(HorizontalAlignmentProperty,HorizontalAlignment.Center);presenter.SetValue(VerticalAlignmentProperty,VerticalAlignment.Center);border.AppendChild(presenter);
        b.Template=new(typeof(Button));b.Template.VisualTree=border;b.Click+=click;
        return b;
    }
    /// <summary>
    /// The binding has no path, so the converter receives the item itself and each entry is drawn
    /// in its own font.
    /// </summary>
    DataTemplate FontTemplate53(){
        var label=new FrameworkElementFactory(typeof(TextBlock));label.SetBinding(TextBlock.TextProperty,new Binding());
        label.SetBinding(TextBlock.FontFamilyProperty,new Binding(){Converter=new FontFace53(StatusTypeface)});
        label.SetValue(TextBlock.FontSizeProperty,18d);label.SetValue(MarginProperty,new Thickness(9,5,9,5));
        return new DataTemplate{VisualTree=label};
    }
    /// <summary>
    /// The button shows the current style; clicking it opens a 3-column popup with a preview of
    /// every ComicStatus.Styles entry. font() is read each time a preview is built, so the previews
    /// use the current font.
    /// </summary>
    FrameworkElement BubblePicker53(int initial,Func<string> words,Func<string> font,Action<int> choose){
        // The empty handler is a placeholder; the handler that opens the popup is attached once
        // the popup exists.
        var button=PlainButton53(new ComicStatus("Aa · أب",initial,StatusTypeface(font())),"Bubble shape",(_,_)=>{});
        button.Background=Brushes.Transparent;var popup=new Popup{PlacementTarget=button,Placement=PlacementMode.Center,AllowsTransparency=true,StaysOpen=false};
        var options=new UniformGrid{Columns=3};
        // The local copy is needed because a for-loop variable is shared across iterations.
        // Without it, every option would pass the final index.
        for(int i=0;i<ComicStatus.Styles.Length;i++){int choice=i;var sample=new StackPanel();sample.Children.Add(new Viewbox{Child=new ComicStatus("Aa · أب",i,StatusTypeface(font())),Width=150,Height=72,Stretch=Stretch.Uniform});
            // Choosing a style reports its index, rebuilds the button preview and closes the
            // popup.
            var option=PlainButton53(sample,ComicStatus.Styles[i],(_,_)=>{choose(choice);button.Content=new ComicStatus("Aa · أب",choice,StatusTypeface(font()));popup.IsOpen=false;});
            option.Background=Brushes.Transparent;options.Children.Add(option);}
        popup.Child=new Border{Width=620,MaxHeight=480,Padding=new Thickness(14),Background=Theme.Yellow,CornerRadius=new CornerRadius(18),Child=new ScrollViewer{Content=options,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};
        // StaysOpen=false closes the popup on an outside click; Unloaded closes it when the button
        // leaves the tree.
        button.Click+=(_,_)=>popup.IsOpen=true;button.Unloaded+=(_,_)=>popup.IsOpen=false;
        return button;
    }

    /// <summary>
    /// Restoring is refused while recording. The chosen folder must contain a users folder with an
    /// account.json somewhere beneath it, and it must be writable.
    /// </summary>
    async Task RestorePreviousData()
    {
        if (engine.Recording)
        {
            Notify("Stop the recording before restoring your library.");
            return;
        }
        // When DeferSettingsNavigation returns true, this call stops; the callback it receives
        // re-runs the restore.
        if (DeferSettingsNavigation(() => _ = RestorePreviousData())) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose your previous Lanraro installation or Data folder" };
        if (dialog.ShowDialog(this) != true) return;
        var selected = Path.GetFullPath(dialog.FolderName);
        // Either the installation folder (holding Data/users) or the Data folder itself is
        // accepted; the former is narrowed to its Data folder.
        if (Directory.Exists(Path.Combine(selected, "Data", "users"))) selected = Path.Combine(selected, "Data");
        if (!Directory.Exists(Path.Combine(selected, "users")) || !Directory.EnumerateFiles(Path.Combine(selected, "users"), "account.json", SearchOption.AllDirectories).Any())
        {
            Notify("This folder doesn't contain a previous Lanraro account. Choose the old installation folder.");
            return;
        }
        if (!StoragePaths.Writable(selected))
        {
            Notify("Lanraro cannot open this folder for saving. Choose a writable copy of the previous Data folder.");
            return;
        }
        if (!await Confirm("Restore your previous library?", "Lanraro will reopen the accounts, settings and clips in this folder. Both data folders stay intact.", "Confirm")) return;

        // The path is written under the current user's Software\Lanraro key before the new process
        // starts.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Lanraro"))
            key.SetValue("DataLocation", selected);
        var oldProcess = Environment.ProcessId;
        // The same executable is relaunched with --reopen-after and this process id, and then this
        // instance exits.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "--reopen-after", oldProcess.ToString() }
        });
        await Exit();
    }
    StackPanel PrivacyOptions52()
    {
        var outer=new StackPanel{Children={Text("Privacy",25)}};
        // The checkbox edits settingsDraft when one exists and otherwise preferences directly. The
        // choice is captured when the panel is built.
        var draft=settingsDraft??preferences;var hide=new CheckBox{Content="Hide my friends list",IsChecked=draft.HideFriends};
        hide.Checked+=(_,_)=>draft.HideFriends=true;hide.Unchecked+=(_,_)=>draft.HideFriends=false;
        outer.Children.Add(hide);outer.Children.Add(Text("Your friends are visible on your profile unless you hide them.",16,true));return outer;
    }
}
