/*
 * Runs self-tests against the live MainWindow: each Test method drives the real UI (opens editors,
 * sets sliders, raises clicks), throws when a check fails and returns an anonymous summary object.
 * RecordUiTest wraps one test and records either its summary or its exception. Retest and
 * SaveUiTestShot save PNG screenshots of the whole window into the same report root. The tests
 * share window state (account, profileDraft, ModalHost, player), so most close the editor, modal
 * or clip they opened before returning, leaving the window ready for the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using NAudio.Wave;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using XamlAnimatedGif;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FileDialog = Microsoft.Win32.OpenFileDialog;
using Image = System.Windows.Controls.Image;
using Rect = System.Windows.Rect;
using Shapes = System.Windows.Shapes;
using Point = System.Windows.Point;
using Brush = System.Windows.Media.Brush;
using System.Windows.Forms;
using DragEventArgs = System.Windows.DragEventArgs;
using DataFormats = System.Windows.DataFormats;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SystemColors = System.Windows.SystemColors;
using SystemFonts = System.Windows.SystemFonts;
using Path = System.IO.Path;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
namespace Lanraro;
public partial class MainWindow
{
    /// <summary>
    /// A throwing test is caught and stored as ok=false with the full exception text, so one
    /// failure never stops the run; the caller owns the results list and passes the same list to
    /// every call.
    /// </summary>
    private static async Task RecordUiTest(List<object> results,string root,string id,Func<Task<object>> run)
    {
        try
        {
            results.Add(new{id,ok=true,result=await run()});
        }
        catch(Exception e)
        {
            results.Add(new{id,ok=false,error=e.ToString()});
        }
        // This runs after both branches and writes the whole list each time, so results from
        // earlier tests are already on disk if a later test hangs or crashes.
        Store.Write(Path.Combine(root,"results.json"),results);
    }

    private void SaveUiTestShot(string root,string file)
    {
        // Forces a layout pass so ActualWidth/ActualHeight and any changes the test just made are
        // current before rendering; without it the shot can show the previous state.
        UpdateLayout();
        // The size is truncated to whole pixels and rendered at 96 DPI, so the PNG is in
        // device-independent units regardless of screen scaling.
        RenderTargetBitmap shot=new((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);
        shot.Render(this);
        PngBitmapEncoder encoder=new();
        encoder.Frames.Add(BitmapFrame.Create(shot));
        using FileStream stream=File.Create(Path.Combine(root,file+".png"));
        encoder.Save(stream);
    }

    private async Task<object> TestUiEffects()
    {
        account.ProfileEffect=1; OpenProfileEditor("Colors");
        await Task.Delay(180);
        var profileArt=Descendants<ProfileArt>(ModalHost).Single(); var art=profileArt.Child;
        // Single throws when zero or several sliders carry this tooltip, which also fails the
        // test.
        Slider fade=Descendants<Slider>(ModalHost).Single(s=>s.ToolTip?.ToString()=="Drag to move the fade");
        fade.Value=.15;
        // The offset of gradient stop 6 of the opacity mask tracks the fade position; moving the
        // slider from .15 to .80 must raise it.
        double strongerFromMiddle=((LinearGradientBrush)profileArt.OpacityMask).GradientStops[6].Offset;
        fade.Value=.80;
        double strongerFromWeak=((LinearGradientBrush)profileArt.OpacityMask).GradientStops[6].Offset;
        // ReferenceEquals checks that the same art element is still the child, so moving the fade
        // restyled the running animation instead of rebuilding it.
        if(strongerFromWeak<=strongerFromMiddle||!ReferenceEquals(art,profileArt.Child))throw new Exception("Fade reloaded animation or did not move.");
        profileDraft.ProfileColor="#EEE7EA";
        // If Parent is not a Grid, the cast throws InvalidCastException before the null check is
        // reached.
        Grid previewGrid=(Grid)profileArt.Parent??throw new Exception("No preview");
        UpdateProfileColors((Grid)previewGrid.Parent,profileDraft); Retest("fade-light");
        profileDraft.ProfileColor="#FF99B8"; UpdateProfileColors((Grid)((Grid)profileArt.Parent).Parent,profileDraft); Retest("fade-pink");
        CloseProfileEditor(false);
        ImageCrop crop=new(Path.Combine(AppContext.BaseDirectory,"Assets","Effects","0.gif"),true,this,4,true);
        // The crop is started but not awaited, so the test can inspect its popup while it is open.
        var cropResult=CropInApp(crop); await Task.Delay(100);
        Viewbox preview=Descendants<Viewbox>(ModalHost).Single();
        // The popup must stay within 650 wide and 560 high, and DownOnly means the image may only
        // shrink to fit, never grow.
        if(preview.Width>650||preview.MaxHeight>560||preview.StretchDirection!=StretchDirection.DownOnly)throw new Exception("Crop popup too big.");
        Retest("crop-medium");
        // Invokes the nested-modal cancel callback, if set, then awaits the crop so it has
        // finished before the modal is dismissed.
        nestedModalCancel?.Invoke(); await cropResult;
        DismissModal();
        return new{along=strongerFromWeak-strongerFromMiddle,image=true,maxWidth=650,maxHeight=560};
    }

    private async Task<object> TestUiClip()
    {
        // Folder is set after reading, so the clip always points at the UITestClip folder beside
        // the running app, whatever the JSON held.
        Clip clip=Store.Read(Path.Combine(AppContext.BaseDirectory,"UITestClip","clip.json"),new Clip());
        clip.Folder=Path.Combine(AppContext.BaseDirectory,"UITestClip");
        OpenClip(clip);
        object result=await player.VerifyRevision14Pointer();
        Retest("");
        ShowClips(0);
        return result;
    }

    private async Task<object> TestRealClip()
    {
        Clip clip=Store.Read(Path.Combine(AppContext.BaseDirectory,"RealClip","clip.json"),new Clip());
        clip.Folder=Path.Combine(AppContext.BaseDirectory,"RealClip");
        OpenClip(clip);
        object result=await player.VerifyRevision14Pointer();
        ShowClips(0);
        return result;
    }

    private async Task<object> TestEffectsPreserveImage()
    {
        ShowProfile(); OpenProfileEditor("Effects"); await Task.Delay(400);
        // The preview panel is the first Grid in the modal that directly holds a ProfileArt.
        IEnumerable<Grid> panels=Descendants<Grid>(ModalHost); Grid previewPanel=panels.First(g=>g.Children.OfType<ProfileArt>().Any());
        Border target=previewPanel.Children.OfType<Border>().First(b=>Grid.GetRowSpan(b)==1&&Grid.GetRow(b)==0); UIElement? image=target.Child;
        Button[] buttons=Descendants<Button>(ModalHost).Where(b=>b.Content is StackPanel sp&&sp.Children.OfType<ProfileArt>().Any()).ToArray();
        // Skips the first effect button and clicks up to twelve more, waiting 35 ms after each
        // click.
        foreach(Button b in buttons.Skip(1).Take(12))
        {
            b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); await Task.Delay(35);
            // After every click the same image element must remain, the panel must still be loaded
            // and exactly one ProfileArt must exist.
            if(!ReferenceEquals(image,target.Child)||!previewPanel.IsLoaded||previewPanel.Children.OfType<ProfileArt>().Count()!=1)throw new Exception("Effect selection replaced profile media.");
        }
        Descendants<ComboBox>(ModalHost).Single().SelectedIndex=1; await Task.Delay(60);
        // One pixel of slack absorbs layout rounding.
        if(previewPanel.Children.OfType<ProfileArt>().Single().ActualWidth>previewPanel.ActualWidth+1)throw new Exception("Fill exceeds profile area.");
        Retest("profile-effects");
        CloseProfileEditor(false);
        return new{effect=12,image=true,fit=true};
    }

    private async Task<object> TestCoachmarks()
    {
        Clear("Status designs",null);
        UniformGrid sample=new(){Columns=4}; Body.Children.Add(sample);
        HashSet<string> designs=[];
        for(int f=0;f<8;f++)
        {
            // StatusFonts[f] requires at least eight fonts, otherwise the loop throws.
            ComicStatus bubble=new("Lanraro — ready to play!",f,StatusTypeface(StatusFonts[f]));
            sample.Children.Add(bubble);
            // Measure and Arrange are called by hand so the bubble has a 225×100 size before any
            // layout pass renders it.
            bubble.Measure(new System.Windows.Size(225,100)); bubble.Arrange(new Rect(0,0,225,100));
            RenderTargetBitmap r=new(225,100,96,96,PixelFormats.Pbgra32); r.Render(bubble);
            // The stride is 225 px × 4 bytes of Pbgra32 = 900, so 900 × 100 = 90,000 bytes hold
            // the whole image.
            byte[] pixels=new byte[900*100]; r.CopyPixels(pixels,900,0);
            // HashSet.Add returns false for a pixel hash already seen, so two pixel-identical
            // designs fail the test.
            if(!designs.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pixels))))throw new Exception("Duplicate bubble design.");
        }
        await Task.Delay(100);
        Retest("status-designs");
        ShowProfile();
        if(Descendants<PencilMark>(Body).Count()<3)throw new Exception("Direct profile edit hints missing.");
        account.NameColor="#000000";
        FixedProfileName nameUnderTest=new(){Foreground=Brushes.Black,StrongShadow=true};
        // Brush does not overload ==, so this compares references and requires the shared
        // Brushes.White instance.
        if(nameUnderTest.ShadowInk!=Brushes.White)throw new Exception("Black name has no white outline.");
        // designs reports the StatusFonts length, not the eight bubbles checked.
        return new{templates=8,designs=StatusFonts.Length,hints=3,whiteOutline=true};
    }

    private async Task<object> TestCropZoom()
    {
        // First throws if Assets/Nameplates holds no PNG.
        ImageCrop crop=new(Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory,"Assets","Nameplates"),"*.png").First(),true,this,4,true);
        Slider zoom=Descendants<Slider>((DependencyObject)crop.Content).Single();
        if(zoom.Minimum!=1||zoom.Value!=1||zoom.IsSnapToTickEnabled)throw new Exception("Crop starts below full coverage or snaps.");
        // Each value is set and read back; a difference above 0.0001 means the slider rounded or
        // snapped it.
        foreach(double value in new double[]{1.01,1.17,1.33,1.69,2.03})
        {
            zoom.Value=value;
            if(Math.Abs(zoom.Value-value)>0.0001)throw new Exception("Crop zoom snapped.");
        }
        crop.Close();
        // Task.FromResult lets this synchronous check return through the async signature.
        return await Task.FromResult<object>(new{zoom=100,fullCoverage=true,smooth=true});
    }

    private async Task<object> TestDiscordPresence()
    {
        using DiscordPresence presence=new(()=>activity?.CurrentGame??"",null);
        string status=Path.Combine(Store.Root,"discord-presence-status.json");
        Stopwatch wait=Stopwatch.StartNew();
        // Polls the status file every 200 ms for up to 15 s; the using declaration disposes the
        // presence on every exit.
        while(wait.Elapsed.TotalSeconds<15)
        {
            await Task.Delay(200);
            if(!File.Exists(status))continue;
            using JsonDocument doc=JsonDocument.Parse(File.ReadAllText(status));
            // GetBoolean throws if connected is not a JSON boolean, and GetProperty below throws
            // if applicationId or image is absent; either fails the test.
            if(doc.RootElement.TryGetProperty("connected",out JsonElement connected)&&connected.GetBoolean())
                return new{connected=true,applicationId=doc.RootElement.GetProperty("applicationId").GetString(),image=doc.RootElement.GetProperty("image").GetString(),source="Live local Discord SET_ACTIVITY acknowledgement"};
        }
        // After 15 s the error carries the status file's text, or a fixed message when the file
        // never appeared.
        throw new IOException("Live Discord did not acknowledge: "+(File.Exists(status)?File.ReadAllText(status):"No local IPC client"));
    }
    /// <summary>
    /// Saves the window as name.png in the UI-test report folder.
    /// </summary>
    void Retest(string name) => SaveUiTestShot(root, name);
    /// <summary>
    /// Restyles the preview's card for the draft's colours in place: ReplaceProfileArt keeps the
    /// running effect and only reapplies its appearance.
    /// </summary>
    void UpdateProfileColors(Grid preview, Account draft) { if (ProfilePreviewCard(preview) is { } card) ReplaceProfileArt(card, draft); }
}
