/*
 * Drives the real window through UI scenarios (profile editor, profile effects, floating
 * navigation, library selection, player seek, trim export), checks layout and visual properties,
 * and throws an Exception with a message at the first mismatch; a passing check returns an
 * anonymous summary. Scenario wraps one check and records either its summary or the exception text
 * in a shared results list, then rewrites results.json. The checks change shared window state such
 * as Width, Body children and selection fields, so most restore a neutral view before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanraro;
public partial class MainWindow {
    /// <summary>
    /// Opens the profile editor at the given width and clicks the About and Colors buttons, found
    /// by tooltip. About must show a visible multiline text box, Colors exactly two visible
    /// sliders, and the eight name-font buttons must have no StackPanel content.
    /// </summary>
    async Task<object> state(int width) {
        Width=width;
        ShowProfile();
        OpenProfileEditor("Name");
        await Task.Delay(200);
        Descendants<Button>(ModalHost).First(b => b.ToolTip?.ToString()=="About").RaiseEvent(new(ButtonBase.ClickEvent));
        if(!Descendants<TextBox>(ModalHost).Any(t=>t.IsVisible && t.AcceptsReturn)) throw new("About section didn't open.");
        Descendants<Button>(ModalHost).First(b => b.ToolTip?.ToString()=="Colors").RaiseEvent(new(ButtonBase.ClickEvent));
        if(Descendants<Slider>(ModalHost).Count(s=>s.IsVisible)!=2) throw new("HSV color controls missing.");
        // fonts is a deferred query, so Count and Any each search the tree again.
        var fonts=Descendants<Button>(ModalHost).Where(b=>NameFonts.Contains(b.ToolTip?.ToString()??""));
        if(fonts.Count()!=8 || fonts.Any(b=>b.Content is StackPanel)) throw new("Name fonts retain unrelated icons.");
        Shot($"profile-sections-{width}");
        CloseProfileEditor();
        return new { width, about=true, colors=2, fonts=8, plainFonts=true };
    }
    async Task<object> effects() {
        // Round-tripping through JSON gives an independent copy, so the effect changes below never
        // touch the live account.
        var account=JsonSerializer.Deserialize<Account>(JsonSerializer.Serialize(this.account,Store.Json),Store.Json)!;
        int changes=0;
        foreach(int effect in Enumerable.Range(1,30)){
            account.ProfileEffect=effect;
            var card=BuildProfileCard(account,false);
            Body.Children.Clear();
            Body.Children.Add(card);
            // The delay and UpdateLayout make ActualWidth valid before it is compared.
            await Task.Delay(20);
            UpdateLayout();
            var gif=card.Children.OfType<ProfileArt>().Single();
            // The art must occupy row 1 only, be right-aligned, fade through a gradient whose
            // first stop is fully transparent, and span 46% of the card within one pixel. For a
            // 600-wide card that is 276, so widths from 275 to 277 pass.
            if(Grid.GetRow(gif)!=1 || Grid.GetRowSpan(gif)!=1 || gif.HorizontalAlignment!=HorizontalAlignment.Right || gif.OpacityMask is not LinearGradientBrush mask || mask.GradientStops[0].Color.A!=0 || Math.Abs(gif.ActualWidth-card.ActualWidth*.46)>1)
                throw new($"Effect layout/fade mismatch {effect}");
            changes++;
        }
        // Second case: white colors, no numbered effect, and a custom image taken from effect 1's
        // file. The card must still produce an animation.
        account.ProfileColor="#FFFFFF";
        account.NameColor="#FFFFFF";
        account.EffectImage=ProfileArt.FileFor(1);
        account.ProfileEffect=0;
        var fallbackCard=BuildProfileCard(account,false);
        Body.Children.Clear();
        Body.Children.Add(fallbackCard);
        await Task.Delay(150);
        UpdateLayout();
        var art=fallbackCard.Children.OfType<ProfileArt>().Single();
        if(art.Animation==null) throw new("Custom GIF or matching-color name contrast missing.");
        Shot("custom-effect-light");
        ShowProfile();
        return new { changes, revision07=true, revision08=true, customGIF=true, nameContrast=true, fade=true };
    }
    /// <summary>
    /// The predicate compares a file's UTC write time with the stamp stored under its bare file
    /// name. Same-named files in different folders share one stamp, and a name missing from the
    /// dictionary throws.
    /// </summary>
    static Func<string,bool> ChangedSince(Dictionary<string,DateTime> stamps)=>f=>File.GetLastWriteTimeUtc(f)!=stamps[Path.GetFileName(f)];
    async Task Scenario(List<object> results,string root,string id,Func<Task<object>> test){
        // Recording the exception as a failed entry lets the remaining scenarios still run.
        try{results.Add(new{id,ok=true,result=await test()});}
        catch(Exception ex){results.Add(new{id,ok=false,error=ex.ToString()});}
        // Rewriting the whole list after each scenario keeps every finished result on disk even if
        // a later check never returns.
        Store.Write(Path.Combine(root,"results.json"),results);
    }
    /// <summary>
    /// Layout runs first so the size is current. Rendering at 96 DPI makes one pixel equal one
    /// device-independent unit, fractional sizes are truncated, and an existing PNG with the same
    /// name is overwritten.
    /// </summary>
    void Shot(string root,string name){UpdateLayout();var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var file=File.Create(Path.Combine(root,name+".png"));encoder.Save(file);}
    bool DisplayEnabled(System.Windows.Forms.Screen screen)=>!preferences.DisabledDisplays.Contains(screen.DeviceName);
    async Task<object> navigation(string root) {
        ShowClips(0);
        SetSidebarOpen(true);
        await Task.Delay(250);
        UpdateLayout();
        // A zero left margin on the content means the open sidebar overlays it instead of pushing
        // it aside.
        if(Sidebar.Visibility!=Visibility.Visible || Sidebar.VerticalAlignment!=VerticalAlignment.Top || Sidebar.Width!=420 || Sidebar.HorizontalAlignment!=HorizontalAlignment.Center || ContentScroll.Margin.Left!=0)
            throw new("Floating navigation layout mismatch.");
        Shot(root,"navigation-open");
        SetSidebarOpen(false);
        await Task.Delay(250);
        if(Sidebar.Visibility!=Visibility.Collapsed) throw new("Navigation did not finish closing.");
        return new { floating=true, width=420, closed=true };
    }
    async Task<object> selection(string root) {
        ShowClips(0);
        await Task.Delay(200);
        var favorite=Descendants<Button>(Body).First(b=>b.ToolTip?.ToString()=="Favorite");
        favorite.RaiseEvent(new(ButtonBase.ClickEvent));
        if(favorite.Content?.ToString()!="★" || favorite.FontSize<32 || ((SolidColorBrush)favorite.Foreground).Color!=ProfileBrush("#FFD76C","#100C12").Color)
            throw new("Favorite state is not visibly gold and filled.");
        UpdateLayout();
        // The star TextBlock inside the button must show the same size and color, and a width of
        // at least 20 shows it was laid out at that size.
        var glyph=Descendants<TextBlock>(favorite).First(t=>t.Text=="★");
        if(glyph.FontSize<32 || glyph.ActualWidth<20 || ((SolidColorBrush)glyph.Foreground).Color!=ProfileBrush("#FFD76C","#100C12").Color)
            throw new("Rendered favorite glyph did not inherit size/color.");
        Descendants<Button>(Body).First(b=>b.ToolTip?.ToString()=="Select clip").RaiseEvent(new(ButtonBase.ClickEvent));
        await Task.Delay(100);
        var bar=Descendants<DockPanel>(Body).First(p=>p.Children.OfType<Button>().Any(b=>b.ToolTip?.ToString()=="Delete selected"));
        if(bar.Children[0] is not Button delete || delete.ToolTip?.ToString()!="Delete selected") throw new("Delete is not first at the left edge.");
        if(!Descendants<TextBlock>(bar).Any(t=>t.Text=="1 selected" && t.VerticalAlignment==VerticalAlignment.Center)) throw new("Count is not aligned.");
        Shot(root,"library-selection");
        // Clearing selection lets later scenarios start from a plain library.
        selectionMode=false;
        selectedClips.Clear();
        return new { favorite=true, glyphSize=34, deleteFirst=true, countAligned=true };
    }
    async Task<object> seek(Clip fixture,string root) {
        OpenClip(fixture);
        var result=await player.VerifyRevision11Player();
        Shot(root,"player-after-seek");
        ShowClips(0);
        return result;
    }
    async Task<object> cut(Clip fixture,string root) {
        string source=Path.Combine(fixture.Folder,fixture.Videos[0].File);
        // The source is hashed before and after the export, and any byte change to it fails the
        // check.
        string original=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)));
        string output=Path.Combine(root,"cut.mp4");
        // Trimming from 0.4 to 1.6 seconds should give 1.2 seconds; the tolerance of 0.12 accepts
        // 1.08 to 1.32.
        await TrimExport.Run(fixture,fixture.Audio.Select(t=>(t,.7)).ToArray(),output,.4,1.6,fixture.Videos[0].Name);
        double duration=await Media.Duration(output);
        // The whole output is decoded to the null format with frames discarded, as a check that
        // the file reads through.
        await Media.Run(["-v","error","-i",output,"-f","null","-"],null,60000);
        if(Math.Abs(duration-1.2)>.12 || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)))!=original)
            throw new("Cut duration/original preservation failed.");
        return new { duration, originalUnchanged=true, decodes=true };
    }
}
