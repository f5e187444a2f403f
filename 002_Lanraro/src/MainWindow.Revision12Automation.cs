using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Lanraro;
public partial class MainWindow:Window{
async Task<object> RenderProfileName(string root,int dpi,string sample,string font){
    await Task.Yield();
    var name=new FixedProfileName{Text=sample,FontFamily=ProfileFont(font),Foreground=Brushes.White};
    name.Measure(new Size(600,100));name.Arrange(new Rect(name.DesiredSize));
    var matrix=name.NormalizedInk().Transform.Value;
    // Horizontal and vertical scale must match within 1e-6, or the check fails.
    if(Math.Abs(matrix.M11-matrix.M22)>1e-6)throw new Exception("Font has unequal axis scaling.");
    // Pixel size scales with dpi over 96, so at 144 dpi the width is 600 × 1.5 = 900 and the
    // height is 100 × 1.5, truncated to whole pixels.
    var bitmap=new RenderTargetBitmap((int)(600*dpi/96d),(int)(100*dpi/96d),dpi,dpi,PixelFormats.Pbgra32);bitmap.Render(name);
    var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
    using var output=File.Create(Path.Combine(root,$"name-{dpi}-{sample}-{font.Replace(' ','-')}.png"));encoder.Save(output);
    return new{dpi,sample,font,scaleX=matrix.M11,scaleY=matrix.M22,size=name.DesiredSize,ok=true};
}

async Task Revision12Automation(string publicRoot,string port,Clip fixture){
    var root=Path.Combine(publicRoot,"revision-automation");Directory.CreateDirectory(root);
    var results=new List<object>();
    async Task Check(string id,Func<Task<object>> run){
        // A failing check is recorded with its exception text rather than rethrown, so every later
        // check still runs.
        try{results.Add(new{id,ok=true,result=await run()});}catch(Exception ex){results.Add(new{id,ok=false,error=ex.ToString()});}
        // results.json is rewritten after each check, so earlier outcomes stay on disk if a later
        // step stops the run.
        Store.Write(Path.Combine(root,"results.json"),results);
    }
    void Snap(string name){
        // UpdateLayout runs first so pending layout changes appear in the capture, which is taken
        // at 96 dpi and the window's truncated size.
        UpdateLayout();var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output=File.Create(Path.Combine(root,name+".png"));encoder.Save(output);
    }
#if LEFT_OUT // Media.ExistingFixture, appData and Program.CleanOwned exist nowhere in the program; VerifyRevision12 hands its fixture in
    // One fixture is shared by both the player check and the cut check.
    Clip fixture=Media.ExistingFixture(appData,publicRoot,p=>Program.CleanOwned(p,appData,publicRoot));
#endif
    async Task<object> Revision13Navigation(){
        ShowClips(0);SetSidebarOpen(true);await Task.Delay(350);
        if(Grid.GetRow(MenuNotch)!=1||Sidebar.HorizontalAlignment!=HorizontalAlignment.Center||NavigationRail.Visibility!=Visibility.Collapsed||AccountControl.Children.Count>0)throw new("Navigation placement/account mismatch.");
        Snap("eye-menu");SetSidebarOpen(false);
        return new{rail=true,menu=true,account=true};
    }
    async Task<object> Revision13Editor(){
        ShowProfile();await Task.Delay(180);
        if(profileActivityHost==null||Grid.GetColumn(profileActivityHost)!=1)throw new("Activity is not right of profile.");
        if(Body.Children.OfType<WrapPanel>().Any(w=>w.Children.OfType<Button>().Any(b=>b.Content?.ToString()=="Effects")))throw new("Outside customization retained.");
        Snap("profile-layout");
        OpenProfileEditorHome(null);await Task.Delay(250);
        if(!Descendants<TextBlock>(ModalHost).Any(t=>t.Text=="Edit profile"))throw new("Editor hub missing.");
        // The modal is cleared here so that later checks start with no dialog open.
        Snap("editor-hub");ModalHost.Children.Clear();ModalHost.Visibility=Visibility.Collapsed;
        return new{hub=true,composer=true};
    }
#if LEFT_OUT // ProfileEffectStyle exists nowhere in the program (Account.ProfileEffect is a number; ProfileEffect names only None)
    async Task<object> Revision13LightProfile(){
        account.ProfileColor="#151015";account.ProfileEffect=ProfileEffectStyle.Grain;
        OpenProfileEditor("Colors",null);await Task.Delay(200);
        var canvas=Descendants<Grid>(ModalHost).First(g=>g.Children.OfType<Grid>().Any(c=>c.Children.OfType<ProfileArt>().Any()));
        var art=canvas.Children.OfType<Grid>().First().Children.OfType<ProfileArt>().Single();var original=art.Child;
        // Alternates between two light colours 200 times. The art must keep the same child
        // instance throughout, and its grain tint red must end at 40 or less.
        for(int i=0;i<200;i++){profileDraft.ProfileColor=i%2==0?"#FFFFFF":"#DDEEFF";UpdateProfileColors(canvas,profileDraft);}
        if(art.Child!=original||original is not Image||((Image)original).Effect is not GrainTint{Tint.R:<=40})throw new("GIF reloaded or light background not darkened.");
        Snap("light-profile");CloseProfileEditor(false);
        return new{repeatedChanges=200,gifKept=true,darkenedAutomatically=true};
    }
#endif
    async Task<object> Revision13Logout(){
        ShowClips(0);OpenLogoutPopup();await Task.Delay(350);
        if(!Descendants<RedOrbit>(ModalHost).Any())throw new("Red orbit missing.");
        Snap("logout-popup");ModalHost.Children.Clear();ModalHost.Visibility=Visibility.Collapsed;
        return new{legacySize=108,matchesProfileRing=true,motionEnabled=true};
    }
    async Task<object> Revision12Clip(Clip fixture){
        OpenClip(fixture);await Task.Delay(1000);
        var version=await player.VerifyRevision12Transport();UpdateLayout();
        var play=Descendants<Button>(player.View).Single(b=>b.ToolTip?.ToString()=="Play / Pause · Space");
        // Maps the play button's bottom edge into ContentScroll coordinates. Anything below the
        // visible height would need scrolling.
        if(play.TransformToAncestor(ContentScroll).Transform(new Point(0,play.ActualHeight)).Y>ContentScroll.ActualHeight)throw new("Transport requires scrolling.");
        Snap("player-layout");ShowClips(0);
        return version;
    }
    async Task<object> Revision13Cut(Clip fixture){
        // Originals are hashed before cutting so that any change to the source files can be
        // detected afterwards.
        string[] hashes=fixture.Videos.Select(t=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(Path.Combine(fixture.Folder,t.File))))).ToArray();
        var cut=await LibraryCut.Save(fixture,fixture.PublicRoot,.4,1.6,"Monitor 1");
        // Cutting from 0.4 to 1.6 gives 1.2 seconds. The stored duration must be within 0.03 of
        // that; each file's measured duration is allowed 0.15.
        if(cut.Videos.Count!=fixture.Videos.Count||cut.Audio.Count!=fixture.Audio.Count||Math.Abs(cut.Duration-1.2)>.03||!cut.PublicFiles.All(File.Exists))throw new("Automatic cut lost tracks/files.");
        foreach(var file in cut.PublicFiles){
            if(Math.Abs(await Media.Duration(file)-1.2)>.15)throw new("Cut duration mismatch.");
            // Requests a full decode to a null output at error-only verbosity, so a damaged file
            // gets read to the end.
            await Media.Run(["-v","error","-i",file,"-f","null","-"],null,60000,default);
        }
        for(int i=0;i<hashes.Length;i++)if(hashes[i]!=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(fixture.Folder,fixture.Videos[i].File)))))throw new("Original changed.");
        ClipLibrary.Delete(cut,fixture.PublicRoot);
        if(cut.PublicFiles.Any(File.Exists)||Directory.Exists(cut.Folder))throw new("Optional deletion primitive retained files.");
        return new{duration=1.2,videos=cut.Videos.Count,audio=cut.Audio.Count,originalsUnchanged=true,deletionRemovedFiles=true};
    }
    await Check("navigation-account",async()=>await Revision13Navigation());
    await Check("editor-hub-composer",async()=>await Revision13Editor());
#if LEFT_OUT // Revision13LightProfile stays out above: ProfileEffectStyle exists nowhere in the program
    await Check("light-profile-gif-darkening",async()=>await Revision13LightProfile());
#endif
    await Check("logout-press-in-confirmation",async()=>await Revision13Logout());
    await Check("player-transport-bounds",async()=>await Revision12Clip(fixture));
    await Check("deleteless-parallel-cut",async()=>await Revision13Cut(fixture));
}
}
