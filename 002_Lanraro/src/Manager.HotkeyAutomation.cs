/*
 * Builds the profile card and runs profile image changes, modal prompts and dialogs, sidebar and
 * title-bar handlers, window closing and shutdown, and audio trimming and waveform extraction.
 * BuildProfileCard stacks a banner row and a details row in one Grid, then layers the avatar, its
 * frame and the profile frame over both rows by z-index, and re-derives the banner geometry
 * whenever the card resizes. ChooseImage crops a picked file into the user folder, writes the new
 * path into the account and both drafts, then goes through SaveProfile and ShowProfile. OnClosing
 * hides the window unless the exiting flag set by Exit is on. Exit stops the timers, waits a
 * bounded time on recording, sync and capture teardown, disposes each service, and ends the
 * process.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NAudio.Wave;
using Application=System.Windows.Application;
using Color=System.Windows.Media.Color;
using Cursors=System.Windows.Input.Cursors;
using HorizontalAlignment=System.Windows.HorizontalAlignment;
using Image=System.Windows.Controls.Image;
using Panel=System.Windows.Controls.Panel;
using Point=System.Windows.Point;

namespace Lanraro;

public partial class MainWindow
{
    Grid BuildProfileCard(Account displayed,bool editable,double? width=null)
    {
        // Default width is the window width minus 120, clamped to 400..820: a 1000-wide window
        // gives 880, clamped to 820; a 600-wide window gives 480.
        var card=new Grid{Background=new SolidColorBrush(Color.FromRgb(10,7,13)),Width=width??Math.Clamp(ActualWidth-120,400,820),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(32)};
        // Banner keeps a 3.6:1 aspect, the same ratio ChooseImage passes to the crop dialog and
        // CropProfileMedia; a width of 820 gives a banner about 227.8 high.
        var bannerHeight=card.Width/3.6;
        card.RowDefinitions.Add(new RowDefinition{Height=new GridLength(bannerHeight)});
        // The details row is at least 240 high, or width/2.6 when larger, so an 820-wide card gets
        // about 315.
        card.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto,MinHeight=Math.Max(240,card.Width/2.6)});
        var banner=new Border{Tag="ProfileBanner52",Height=bannerHeight,Background=Theme.Pink,CornerRadius=new CornerRadius(16,16,0,0),ClipToBounds=true,Cursor=Cursors.Hand,ToolTip="Change banner"};
        if(File.Exists(displayed.Banner))banner.Child=ProfileImage(displayed.Banner);
        else banner.Child=new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/Lanraro-background.png")),Stretch=Stretch.UniformToFill,Opacity=0.7};
        // The hand cursor and tooltip from the initializer are cleared so a read-only card shows
        // neither; the editable case adds its own hint and click handler further down.
        banner.Cursor=Cursors.Arrow;banner.ToolTip=null;
        card.Children.Add(banner);
        // The 78 top padding keeps text below the avatar, which hangs 58 below the banner edge.
        var body=new Border{Background=null,CornerRadius=new CornerRadius(0,0,16,16),Padding=new Thickness(28,78,28,24)};
        Grid.SetRow(body,1);
        var details=new StackPanel{HorizontalAlignment=HorizontalAlignment.Left,Width=card.Width-56};
        // 56 is the body's 28 left plus 28 right padding, with a floor of 120 so the details panel
        // never collapses on a very narrow card.
        card.SizeChanged+=(_,_)=>{details.Width=Math.Max(120,card.ActualWidth-56);ResizeProfileCard(card,card.ActualWidth);};
        // Blank display names fall back to the username.
        var name=new FixedProfileName{Text=string.IsNullOrWhiteSpace(displayed.DisplayName)?displayed.Username:displayed.DisplayName,FontSize=28,Margin=new Thickness(0,0,0,12)};
        name.TextWrapping=TextWrapping.NoWrap;name.TextTrimming=TextTrimming.CharacterEllipsis;
        name.Foreground=ProfileBrush(displayed.NameColor,"#EEE7EA");
        name.FontFamily=ProfileFont(displayed.NameFont);
        TextElement.SetForeground(details,Theme.Ink);
        name.StrongShadow=true;
        details.Children.Add(ProfileIdentity(displayed,name,editable));
        // This bio block is only added in the read-only branch; the editable branch builds its own
        // with an "About me" placeholder.
        var bio=Text(string.IsNullOrWhiteSpace(displayed.Bio)?"":displayed.Bio,17,false);
        FitBio53(bio);
        bio.Foreground=Theme.Ink;
        if(editable)
        {
            var actions=new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            var edit=Action("Edit profile",new RoutedEventHandler((_,_)=>EditProfile()));
            edit.VerticalAlignment=VerticalAlignment.Top;edit.Margin=new Thickness(0,14,12,0);edit.Height=48;edit.MinHeight=0;
            actions.Children.Add(edit);
            // && binds tighter than ||, so a stored MusicId alone is enough, while a link needs to
            // be non-empty and not a Spotify link.
            if(displayed.MusicId.Length>0||displayed.MusicLink.Length>0&&!displayed.MusicLink.Contains("open.spotify.com"))
            {
                var music=ProfileMusic52(displayed,true);
                Grid.SetColumn(music,1);
                actions.Children.Add(music);
            }
            details.Children.Add(actions);
            var about=Text(string.IsNullOrWhiteSpace(displayed.Bio)?"About me":displayed.Bio,17,false);
            FitBio53(about);
            about.Foreground=Theme.Ink;
            about.Cursor=Cursors.Hand;about.ToolTip="Edit about me";
            // Handled stops the click from reaching handlers further up the tree.
            about.MouseLeftButtonUp+=(_,e)=>{EditInlineProfile("About");e.Handled=true;};
            details.Children.Add(about);
        }
        else
        {
            // Unlike the editable branch, Spotify links get through here; ProfileMusic52 turns
            // them into a zero-height Border.
            if(displayed.MusicId.Length>0||displayed.MusicLink.Length>0)
            {
                var music=ProfileMusic52(displayed,false);
                music.Width=Math.Max(120,details.Width);
                // Keeps the player as wide as the details panel after layout, with the same 120
                // floor.
                details.SizeChanged+=(_,_)=>music.Width=Math.Max(120,details.ActualWidth);
                details.Children.Add(music);
            }
            if(bio.Text.Length>0)details.Children.Add(bio);
        }
        body.Child=details;
        Panel.SetZIndex(body,3);
        card.Children.Add(body);
        var tint=ProfileBrush(displayed.ProfileColor,"#100C12");
        tint.Opacity=0.14;
        var shade=new Border{Background=tint,IsHitTestVisible=false,CornerRadius=new CornerRadius(0,0,16,16)};
        Grid.SetRow(shade,1);
        // Inserting at the body's index places the 14%-opacity tint before the body in child
        // order, in the same row, and it does not take hits.
        card.Children.Insert(card.Children.IndexOf(body),shade);
        ReplaceProfileArt(card,displayed);
        // 116 wide with corner radius 58 makes a circle; the top margin of bannerHeight-58 centres
        // it on the banner's bottom edge.
        var avatar=new Border{Width=116,Height=116,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(24,bannerHeight-58,0,0),Background=Theme.Yellow,BorderBrush=Theme.Cream,BorderThickness=new Thickness(7),CornerRadius=new CornerRadius(58),Cursor=Cursors.Hand,ToolTip="Change avatar"};
        Grid.SetRowSpan(avatar,2);
        // 102 is 116 minus the 7-wide border on both sides; the ellipse clip centred at 51,51
        // rounds the image to that inner circle.
        var face=new Grid{Tag="ProfileAvatarFace52",Width=102,Height=102,Clip=new EllipseGeometry(new Point(51,51),51,51)};
        if(File.Exists(displayed.Avatar))face.Children.Add(ProfileImage(displayed.Avatar));
        else face.Children.Add(new TextBlock{Text=displayed.Username.Substring(0,1).ToUpperInvariant(),FontSize=50,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center});
        avatar.Child=face;
        Panel.SetZIndex(avatar,10);
        avatar.Cursor=Cursors.Arrow;avatar.ToolTip=null;
        card.Children.Add(avatar);
        // 146 wide at offsets 9 and bannerHeight-73 puts the frame's centre at x 82 and y
        // bannerHeight, the same point as the avatar's centre (24+58, bannerHeight-58+58).
        var avatarFrame=new AvatarFrame(displayed.AvatarFrame){Width=146,Height=146,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(9,bannerHeight-73,0,0)};
        Grid.SetRowSpan(avatarFrame,2);
        Panel.SetZIndex(avatarFrame,11);
        card.Children.Add(avatarFrame);
        // The -32 margin cancels the card's own 32 margin so the profile frame can draw over the
        // whole outer area; z-index 8 puts it above the body (3) and below the avatar (10) and its
        // frame (11).
        var frame=new ProfileFrame(displayed.ProfileFrame){OutsideContent=true,Margin=new Thickness(-32)};
        Grid.SetRowSpan(frame,2);
        Panel.SetZIndex(frame,8);
        card.Children.Add(frame);
        if(editable)
        {
            AddEditHint(banner,"Change banner");
            banner.MouseLeftButtonUp+=(_,e)=>{e.Handled=true;ChooseImage(true);};
            AddEditHint(avatar,"Change avatar");
            avatar.MouseLeftButtonUp+=(_,e)=>{e.Handled=true;ChooseImage(false);};
            AddNameEditHint(name,()=>OpenProfileEditor("Name",null));
        }
        // Repeats the 3.6 ratio and the -58 and -73 offsets on each resize so the avatar and its
        // frame stay centred on the banner edge, and reclips the banner to its new size with 16
        // radius corners.
        card.SizeChanged+=(_,_)=>{
            banner.Clip=new RectangleGeometry(new Rect(0,0,banner.ActualWidth,banner.ActualHeight),16,16);
            var height=card.ActualWidth/3.6;
            card.RowDefinitions[0].Height=new GridLength(height);
            banner.Height=height;
            avatar.Margin=new Thickness(24,height-58,0,0);
            avatarFrame.Margin=new Thickness(9,height-73,0,0);
        };
        InstallProfileStatus42(card,displayed,name,editable,body);
        return card;
    }

    /// <summary>The card's name line: the name in a panel of its own, where AddNameEditHint can wrap it in place.</summary>
    UIElement ProfileIdentity(Account person,FixedProfileName name,bool editable)
    {
        var identity=new StackPanel();
        identity.Children.Add(name);
        return identity;
    }

    void UpdateAccountControl()
    {
        AccountControl.Children.Clear();
    }

    void EditProfile()
    {
        OpenProfileEditorHome(null);
    }

    void SaveProfile()
    {
        // The control refresh and revision bump happen before account.json is written and the sync
        // is queued.
        UpdateAccountControl();
        profileRevision++;
        Store.Write(System.IO.Path.Combine(UserFolder,"account.json"),account);
        QueueProfileSync();
    }

    async void ChooseImage(bool banner)
    {
        // When BeginProfileMedia refuses, nothing else runs; past this point, the finally block
        // calls EndProfileMedia on every exit, cancellation included.
        if(!BeginProfileMedia())return;
        try
        {
            var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif",Multiselect=false};
            if(dialog.ShowDialog(this)!=true)return;
            try
            {
                // 20971520 bytes is 20 × 1024 × 1024, so larger files stop here with a message
                // through Notify.
                if(new FileInfo(dialog.FileName).Length>20971520L)throw new IOException("Choose an image smaller than 20 MB.");
                var preview=System.IO.Path.Combine(UserFolder,"crop-source.png");
                // These ffmpeg-style arguments write only the first frame of the chosen file as a
                // PNG preview for the crop dialog.
                await Media.Run(["-y","-hide_banner","-loglevel","error","-i",dialog.FileName,"-frames:v","1",preview],null,30000);
                var gif=System.IO.Path.GetExtension(dialog.FileName).Equals(".gif",StringComparison.OrdinalIgnoreCase);
                // A GIF goes to the crop dialog as the original file and keeps a .gif extension;
                // other formats are cropped from the PNG preview and saved as PNG.
                var crop=new ImageCrop(gif?dialog.FileName:preview,banner,this,3.6,false);
                if(crop.ShowDialog()!=true){File.Delete(preview);return;}
                var extension=gif?".gif":".png";
                var path=System.IO.Path.Combine(UserFolder,(banner?"banner-":"avatar-")+Guid.NewGuid().ToString("N")+extension);
                // The crop is written to a side file such as avatar-<guid>.gif.partial.gif and
                // moved onto the final name only once CropProfileMedia has finished.
                var temp=path+".partial"+extension;
                await CropProfileMedia(dialog.FileName,temp,crop.Selection,banner,3.6);
                File.Move(temp,path,true);
                File.Delete(preview);
                if(banner)account.Banner=path;
                else account.Avatar=path;
                // Copying both paths into the open editor draft and its original keeps a later
                // save or revert there from bringing back the old image.
                foreach(var draft in new[]{profileDraft,profileEditorOriginal})if(draft!=null){draft.Avatar=account.Avatar;draft.Banner=account.Banner;}
                SaveProfile();
                ShowProfile();
                refreshProfilePreview?.Invoke();
            }
            catch(Exception error){Notify(error.Message);}
        }
        finally{EndProfileMedia();}
    }

    async Task<string> Prompt(string title,string value)
    {
        var input=new System.Windows.Controls.TextBox{Text=value,MaxLength=100,FontSize=19};
        // The result is the edited text when the modal returns true, otherwise null; input is
        // capped at 100 characters.
        return await PresentModal(title,input,null,"Save",560)?input.Text:null;
    }

    Task<bool> Confirm(string title,string body,string primaryLabel="Delete")
    {
        return PresentModal(title,Text(body,17,true),null,primaryLabel,560);
    }

    Window Dialog(string title)
    {
        // Height follows the content, and the window opens centred on the main window.
        var dialog=new Window{Title=title,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner,Width=450,SizeToContent=SizeToContent.Height};
        dialog.Background=Theme.Yellow;dialog.Foreground=Theme.Ink;dialog.FontFamily=base.FontFamily;dialog.Padding=new Thickness(24);
        dialog.WindowStyle=WindowStyle.ToolWindow;
        dialog.ResizeMode=ResizeMode.NoResize;
        Appearance.DarkTitle(dialog);
        return dialog;
    }

    /// <summary>A message in a Dialog window with one button that closes it.</summary>
    Task Dialog(string heading,string title,string message,string button)
    {
        var dialog=Dialog(title);var stack=new StackPanel();
        stack.Children.Add(Text(heading,25));stack.Children.Add(Text(message,17,true));
        var close=Action(button,(_,_)=>dialog.Close());close.HorizontalAlignment=HorizontalAlignment.Right;stack.Children.Add(close);
        // ShowDialog blocks until the button closes the window, so the returned task is already
        // complete.
        dialog.Content=stack;dialog.ShowDialog();
        return Task.CompletedTask;
    }

    void ClipsClick(object s,RoutedEventArgs e)
    {
        // Each sidebar handler closes the sidebar before switching page.
        SetSidebarOpen(false);
        ShowClips(0);
    }

    void FriendsClick(object s,RoutedEventArgs e)
    {
        SetSidebarOpen(false);
        ShowFriends(null);
    }

    void SettingsClick(object s,RoutedEventArgs e)
    {
        SetSidebarOpen(false);
        ShowSettings();
    }

    void ProfileClick(object s,RoutedEventArgs e)
    {
        SetSidebarOpen(false);
        ShowProfile();
    }

    void TitleDrag(object s,MouseButtonEventArgs e)
    {
        // A double click toggles maximize and goes no further, so it never starts a drag.
        if(e.ClickCount==2){WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;return;}
        if(e.LeftButton!=MouseButtonState.Pressed)return;
        // A maximized window is dragged through DragMaximizedTitle rather than DragMove.
        if(WindowState==WindowState.Maximized){DragMaximizedTitle(e);return;}
        DragMove();
    }

    void Minimize(object s,RoutedEventArgs e)
    {
        WindowState=WindowState.Minimized;
    }

    void Maximize(object s,RoutedEventArgs e)
    {
        WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
    }

    void CloseApp(object s,RoutedEventArgs e)
    {
        Close();
    }

    void OnClosing(object s,CancelEventArgs e)
    {
        // Closing is refused outright while verifyingCore is set.
        if(verifyingCore){e.Cancel=true;return;}
        // Exit sets exiting before it calls Close, so that close goes through; every other close
        // is cancelled and the window only hides.
        if(exiting)return;
        e.Cancel=true;
        // When DeferSettingsNavigation returns true, pausing and hiding are left to the callback
        // passed to it, which first reshows Settings if that page is current.
        if(DeferSettingsNavigation(()=>{if(page=="Settings")ShowSettings();player?.PauseForBackground();Hide();}))return;
        player?.PauseForBackground();
        Hide();
    }

    internal async Task Exit()
    {
        // The exiting flag makes a second call return at once.
        if(exiting)return;
        if(DeferSettingsNavigation(()=>_=Exit()))return;
        // Set before any await so OnClosing lets the final Close through and a repeated call
        // returns early.
        exiting=true;
        socialNoticeTimer.Stop();
        timer.Stop();
        profileSyncTimer.Stop();
        libraryMigrationTimer.Stop();
        hotkeys?.Suspend();
        try
        {
            if(engine.Recording)
            {
                // An active recording gets up to 45 seconds to stop; a timeout or error is logged
                // and shutdown goes on.
                try{await engine.ToggleRecording().WaitAsync(TimeSpan.FromSeconds(45));}
                catch(Exception error){Store.Log("Exit recording preserved: "+error.Message);}
            }
            if(activity is not null)
            {
                activity.Persist(false);
                // exitSyncProbe, when set, stands in for activity.Sync; either way the wait is
                // capped at 2 seconds.
                try{await (exitSyncProbe?.Invoke()??activity.Sync()).WaitAsync(TimeSpan.FromSeconds(2));}
                catch(Exception error){Store.Log("Exit sync: "+error.Message);}
            }
            try{await engine.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(15));}
            catch(Exception error){Store.Log("Exit capture: "+error.Message);}
        }
        finally
        {
            // Each cleanup runs in its own try, so one failing disposal is logged and the rest
            // still run.
            foreach(var cleanup in new Action[]{()=>player?.Dispose(),()=>discordPresence?.Dispose(),()=>activity?.Dispose(),()=>captureNotifications.Dispose(),()=>recordingIndicator.Dispose(),()=>socialPopup.Dispose(),()=>hotkeys?.Dispose(),()=>tray?.Dispose(),()=>ProcessJob.Close()})
            {
                try{cleanup();}
                catch(Exception error){Store.Log("Exit cleanup: "+error.Message);}
            }
            exitCompletedProbe?.Invoke();
            // By now exiting is set, so OnClosing lets this Close through before the application
            // shuts down and the process exits with code 0.
            Close();
            Application.Current.Shutdown();
            Environment.Exit(0);
        }
    }

    FrameworkElement ProfileMusic52(Account person,bool editable)
    {
        // A Spotify link, matched without regard to case, yields a zero-height Border in place of
        // a soundtrack player.
        if(!person.MusicLink.Contains("open.spotify.com",StringComparison.OrdinalIgnoreCase))return Soundtrack53(person,editable);
        return new Border{Height=0};
    }

    internal static Task TrimMusic52(string source,string output,double start,double seconds)
    {
        // start must be a finite value of 0 or more and seconds must be finite and in (0, 30]:
        // 12.5 and 30 pass, 31 throws.
        if(!double.IsFinite(start)||start<0||!double.IsFinite(seconds)||seconds<=0||seconds>30)throw new IOException("Choose a part up to 30 seconds.");
        // -ss before -i seeks the input; only the first audio stream is kept, video is dropped,
        // and the clip is encoded as 128k AAC with faststart.
        return Media.Run(["-y","-v","error","-ss",Media.Num(start),"-i",source,"-t",Media.Num(seconds),"-map","0:a:0","-vn","-c:a","aac","-b:a","128k","-movflags","+faststart",output],null,180000);
    }

    internal static async Task<float[]> AudioPeaks55(string source)
    {
        // A temporary file with a unique name under Store.Root/preview; the finally block deletes
        // it on success and on failure.
        var wav=System.IO.Path.Combine(Store.Root,"preview","wave-"+Guid.NewGuid().ToString("N")+".wav");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(wav));
        try
        {
            // Decoding to mono 8000 Hz 16-bit PCM keeps the temporary WAV small.
            await Media.Run(["-y","-v","error","-i",source,"-vn","-ac","1","-ar","8000","-c:a","pcm_s16le",wav],null,180000);
            return await Task.Run(()=>
            {
                using var reader=new AudioFileReader(wav);
                // AudioFileReader hands out 32-bit float samples and reports Length in those
                // bytes, so dividing by 4 gives the sample count.
                var total=reader.Length/4;
                var peaks=new float[512];
                var buffer=new float[8192];
                long position=0;
                int read;
                while((read=reader.Read(buffer,0,buffer.Length))>0)
                {
                    for(var i=0;i<read;i++)
                    {
                        // Each sample goes to bucket index*512/total, capped at 511: for 80000
                        // samples (10 seconds), sample 40000 lands in bucket 256.
                        var slot=(int)Math.Min(511L,(position+i)*512/Math.Max(1L,total));
                        peaks[slot]=Math.Max(peaks[slot],Math.Abs(buffer[i]));
                    }
                    position+=read;
                }
                var loudest=peaks.Max();
                // Scaling by the loudest bucket puts the largest peak at 1; silent audio stays all
                // zeros rather than dividing by zero.
                if(loudest>0)
                    for(var i=0;i<512;i++)peaks[i]/=loudest;
                return peaks;
            });
        }
        finally
        {
            if(File.Exists(wav))File.Delete(wav);
        }
    }

    Task EditProfileMusic52(bool pick=false)
    {
        return EditSong55(pick,null);
    }
}
