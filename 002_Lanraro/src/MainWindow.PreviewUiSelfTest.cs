/*
 * Runs a fixed series of UI checks against the live main window. Each check drives the window by
 * showing pages, opening editors and popups, and raising synthetic click, hover, key and mouse
 * events. It then inspects the resulting visual tree and throws on any mismatch. PreviewUiSelfTest
 * runs the checks in order, records a pass or failure per check, and rewrites results.json after
 * each one. Shot saves the whole window as a PNG into the UiPreview folder, which
 * PreviewUiSelfTest creates first. Checks share window state such as account, ModalHost and page,
 * so each one starts from whatever the previous check left showing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Lanraro;

public partial class MainWindow
{
    private async Task<object> VerifyRevision12Account()
    {
        // Fixed account values make the layout and font comparisons below repeatable.
        account.DisplayName="Homelander"; account.NameFont="Minecraft"; account.StatusText="The only justice in this world"; account.Bio="About me";
        // The nameplate image is reused as the avatar, so both come from one known file.
        account.NameplateImage=Path.Combine(AppContext.BaseDirectory,"Assets","Nameplates","banner-0.png"); account.Avatar=account.NameplateImage;
        // The delay gives the profile page time to build before its tree is searched.
        ShowProfile(); await Task.Delay(120);
        var name=Descendants<FixedProfileName>(Body).First();
        // Single throws if the name's Grid holds zero or several Borders, which also fails the
        // check through run's catch.
        var status=((Grid)name.Parent).Children.OfType<Border>().Single();
        if(Grid.GetColumn(status)!=1||status.ToolTip?.ToString()!="Edit status")throw new Exception("Status is not next to name.");
        Shot("profile-inline");
        // The avatar is taken as the only Border inside the last inner Grid of a 400-wide
        // nameplate.
        var small=(Border)Nameplate(account,400,false);var avatar=((Grid)small.Child).Children.OfType<Grid>().Last().Children.OfType<Border>().Single();
        if(avatar.Width!=100||avatar.Height!=100||avatar.BorderThickness.Left!=0)throw new Exception("Avatar has margins.");
        if(Descendants<FixedProfileName>(small).Single().FontFamily.Source!=name.FontFamily.Source)throw new Exception("Small banner font mismatch.");
        OpenProfileEditorHome(); if(Descendants<Button>(ModalHost).Any(b=>b.ToolTip?.ToString() is "About" or "Status"))throw new Exception("Inline sections still in hub.");
        DismissModal(); EditInlineProfile("Status");
        if(ModalHost.Children.OfType<Border>().Single().Width>430)throw new Exception("Inline popup too big.");
        DismissModal(); OpenProfileEditor("Small banner"); await Task.Delay(180); Shot("small-banner");
        // The check fails only when the presets folder exists and still contains eyes.gif.
        if(Directory.Exists(Path.Combine(AppContext.BaseDirectory,"Assets","Nameplates"))&&File.Exists(Path.Combine(AppContext.BaseDirectory,"Assets","Nameplates","eyes.gif")))throw new Exception("Eyes preset remains.");
        // The returned anonymous object becomes the value stored in results.json.
        CloseProfileEditor(false); return new { profile=true, inline=true, avatar=true, small=true, eyes=true };
    }

    private async Task<object> VerifyEffectsEditor()
    {
        OpenProfileEditor("Effects");await Task.Delay(150);
        var upload=Descendants<Button>(ModalHost).Single(b=>b.ToolTip?.ToString()=="Upload effect");
        var row=(StackPanel)upload.Parent;
        if(row.Children[0]!=upload||!row.Children.OfType<ComboBox>().Any())throw new Exception("Upload or fit controls misplaced.");
        Shot("effects-editor");CloseProfileEditor(false);return new { upload=true, fit=true };
    }

    private async Task<object> VerifyProfileActivity()
    {
        // Twelve passes with two assertions each give the 24 reported in checks.
        for(var i=0;i<12;i++)
        {
            ShowProfile();
            if(!Descendants<TextBlock>(profileActivityHost).Any(t=>t.Text=="Activity"))throw new Exception("Activity was empty before network.");
            OpenProfileEditor("Status");CloseProfileEditor(false);
            if(!Descendants<TextBlock>(profileActivityHost).Any(t=>t.Text=="Activity"))throw new Exception("Activity disappeared after editing.");
        }
        await Task.Delay(100);return new { checks=24 };
    }

    private async Task<object> VerifyVoiceAudio()
    {
        ShowSettings();var tabs=Descendants<Button>(Body).Where(b=>b.ToolTip?.ToString()=="Voice & Audio").ToArray();
        if(tabs.Length!=1)throw new Exception("Voice & Audio tab missing.");
        // Raising ClickEvent directly triggers the tab's click handlers without real mouse input.
        tabs[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await Task.Delay(100);
        var texts=Descendants<TextBlock>(Body).Select(t=>t.Text).ToArray();
        if(!texts.Contains("Audio devices")||!texts.Contains("Voice · Microphones"))throw new Exception("Device groups missing.");
        Shot("voice-audio");return new { tab=true, groups=true };
    }

    private async Task<object> VerifyRevision13Player()
    {
        ShowClips(0);OpenLogoutPopup();await Task.Delay(250);
        // A left border thickness of 0 is taken to mean the popup has no frame.
        if(ModalHost.Children.OfType<Border>().Single().BorderThickness.Left!=0)throw new Exception("Logout still framed.");
        // The popup is closed by clearing ModalHost directly, and then the window's top-level
        // children must no longer carry a BlurEffect.
        Shot("logout");(ModalHost.Children).Clear();ModalHost.Visibility=Visibility.Collapsed;await Task.Delay(100);
        if(((Grid)Content).Children.OfType<FrameworkElement>().Any(e=>e.Effect is BlurEffect))throw new Exception("Logout blur not restored.");
        return new { logout=true, blur=true };
    }

    private async Task<object> VerifyRevision14Account()
    {
        ShowClips(0);OpenLogoutPopup();await Task.Delay(300);var all=Descendants<Button>(ModalHost).ToArray();
        if(all.Length!=2||all[0].ToolTip?.ToString()!="Profile"||all[1].ToolTip?.ToString()!="Log out")throw new Exception("Unexpected account actions.");
        var eyes=Descendants<RedOrbit>(ModalHost).Single();if(eyes.Visibility!=Visibility.Collapsed)throw new Exception("Effects visible before hovering.");
        all[0].RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice,0){RoutedEvent=Mouse.MouseEnterEvent});
        // Hovering Profile must give a blue accent, with a B channel of at least 200, and must not
        // set Threatened.
        if(eyes.Accent.B<200||eyes.Threatened)throw new Exception("Profile hover not blue.");Shot("account-blue");
        all[1].RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice,0){RoutedEvent=Mouse.MouseEnterEvent});
        // The inequality compares transform references, so both buttons must share one transform
        // object for the shake.
        if(!eyes.Threatened||all[0].RenderTransform!=all[1].RenderTransform)throw new Exception("Shared logout shake missing.");Shot("account-red");
        // Escape is sent as PreviewKeyDown on the window and must close the popup while leaving
        // the page on Clips.
        RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(this),0,Key.Escape){RoutedEvent=Keyboard.PreviewKeyDownEvent});await Task.Delay(80);
        if(ModalHost.Visibility!=Visibility.Collapsed||page!="Clips")throw new Exception("Esc changed page.");
        // A preview mouse-down raised on ModalHost itself acts as a click outside the popup.
        OpenLogoutPopup();ModalHost.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,0,MouseButton.Left){RoutedEvent=Mouse.PreviewMouseDownEvent});await Task.Delay(80);
        if(ModalHost.Visibility!=Visibility.Collapsed||page!="Clips")throw new Exception("Outside close changed page.");
        return new { actions=2, hoverColour=true, eyes=true, updatedShake=true, escapeLayer=true, outsideLayer=true };
    }

    private async Task<object> RealClipSelfTest()
    {
        var folder=Path.Combine(AppContext.BaseDirectory,"RealClip");
        // Folder is set after reading, so the clip resolves against the RealClip directory even if
        // clip.json is missing and the default Clip is used.
        var clip=Store.Read(Path.Combine(folder,"clip.json"),new Clip());clip.Folder=folder;OpenClip(clip);
        // The result comes from the player's own check, and the Clips page is shown again
        // afterwards.
        var result=await player.VerifyRevision13Player();Shot("real-clip-player");ShowClips();return result;
    }

    public async Task<object> PreviewUiSelfTest()
    {
        var root=Path.Combine(AppContext.BaseDirectory,"UiPreview");
        Directory.CreateDirectory(root);
        var results=new List<object>();
        // A failing check stores e.ToString() instead of stopping the run, and writing after every
        // check keeps earlier results on disk if a later one hangs.
        async Task run(string id,Func<Task<object>> task){try{results.Add(new{id,ok=true,value=await task()});}catch(Exception e){results.Add(new{id,ok=false,error=e.ToString()});}Store.Write(Path.Combine(root,"results.json"),results);}
        await run("revision12-account",VerifyRevision12Account);
        await run("effects-editor",VerifyEffectsEditor);
        await run("profile-activity",VerifyProfileActivity);
        await run("voice-audio",VerifyVoiceAudio);
        await run("revision13-player",VerifyRevision13Player);
        await run("revision14-account",VerifyRevision14Account);
        await run("real-clip",RealClipSelfTest);
        return results;
    }

    private void Shot(string name)
    {
        UpdateLayout();
        // The size is truncated to whole pixels, and at 96 DPI one pixel equals one
        // device-independent unit.
        var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any earlier shot with the same name.
        using var file=File.Create(Path.Combine(AppContext.BaseDirectory,"UiPreview",name+".png"));
        encoder.Save(file);
    }
}
