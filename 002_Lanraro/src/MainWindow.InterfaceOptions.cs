using Microsoft.Win32;
using GameFinder.Common;
using GameFinder.RegistryUtils;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.EADesktop;
using GameFinder.StoreHandlers.Xbox;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http.Headers;
using System.IO;
using System.IO.Compression;
#if LEFT_OUT // namespace Lanraro.Native exists nowhere in the program
using Lanraro.Native;
#endif
using File = System.IO.File;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Web;
using Microsoft.CSharp;
using Microsoft.Web.WebView2.Core;
using OneOf;
using Color = System.Windows.Media.Color;
using FormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;
namespace Lanraro;
public partial class MainWindow
{
   private StackPanel InterfaceOptions(){
    var draft=settingsDraft??preferences;
    var stack=new StackPanel();
    stack.Children.Add(Text("Interface",25));
    AddButtonAppearance61(stack,draft);
    // An uploaded font is listed only while its file still exists.
    var fonts=new ComboBox{ItemsSource=new[]{"Minecraft","Silkscreen","VT323","DotGothic16"}.Concat(File.Exists(draft.InterfaceFontFile)?new[]{draft.InterfaceFont}:Array.Empty<string>()).Distinct().ToArray(),SelectedItem=draft.InterfaceFont,FontSize=18};
    fonts.Tag="SettingsNoDraft";
    SettingRow(stack,"Application font",fonts);
    var scale=new Slider{Minimum=.9,Maximum=1.2,Value=draft.InterfaceScale,TickFrequency=.01,IsSnapToTickEnabled=false,SmallChange=.01,LargeChange=.01,IsMoveToPointEnabled=true,ToolTip="Interface size"};
    var size=new StackPanel{Tag="SettingsNoDraft"};
    var percent=Text($"{scale.Value*100:0}%",18);
    size.Children.Add(percent);
    ContinuousSlider.Attach(scale);
    size.Children.Add(scale);
    var exactSize=new TextBox{Text=$"{scale.Value*100:0}%",Width=110,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
    exactSize.LostKeyboardFocus+=(_,_)=>{
        // "150%" is clamped to 1.2; unparseable text restores the current value.
        if(double.TryParse(exactSize.Text.Trim().TrimEnd('%'),out var value))scale.Value=Math.Clamp(value/100.0,.9,1.2);
        exactSize.Text=$"{scale.Value*100:0}%";
    };
    size.Children.Add(exactSize);
    SettingRow(stack,"Content size",size);
    fonts.SelectionChanged+=(_,_)=>{if(fonts.SelectedItem is not string font)return;
        // Picking a built-in font drops the uploaded file path.
        if(new[]{"Minecraft","Silkscreen","VT323","DotGothic16"}.Contains(font))draft.InterfaceFontFile="";
        draft.InterfaceFont=font;SaveLiveFont(draft);
    };
    // Size is written to preferences and saved on every change, not held in the draft.
    scale.ValueChanged+=(_,_)=>{draft.InterfaceScale=scale.Value;percent.Text=$"{scale.Value*100:0}%";exactSize.Text=percent.Text;preferences.InterfaceScale=scale.Value;ApplyInterface();Store.Write(Path.Combine(UserFolder,"settings.json"),preferences);};
    stack.Children.Add(Action("Upload font",(_,_)=>{var dialog=new OpenFileDialog{Filter="Font files|*.ttf;*.otf"};if(dialog.ShowDialog(this)!=true)return;try{if(new FileInfo(dialog.FileName).Length>10*1024*1024)throw new IOException("Choose a font smaller than 10 MB.");
        var typeface=new System.Windows.Media.GlyphTypeface(new Uri(dialog.FileName));
        var name=typeface.FamilyNames.Values.FirstOrDefault()??throw new IOException("This font has no family name.");
        if(!typeface.CharacterToGlyphMap.ContainsKey('A'))throw new IOException("Choose a font containing Latin letters.");
        var folder=Path.Combine(UserFolder,"fonts");
        Directory.CreateDirectory(folder);
        // A GUID file name keeps uploads from overwriting each other.
        var target=Path.Combine(folder,Guid.NewGuid().ToString("N")+Path.GetExtension(dialog.FileName));
        File.Copy(dialog.FileName,target,false);
        draft.InterfaceFontFile=target;
        draft.InterfaceFont=name;
        SaveLiveFont(draft);
        fonts.ItemsSource=new[]{"Minecraft","Silkscreen","VT323","DotGothic16",name};
        fonts.SelectedItem=name;
    }catch(Exception error){Store.Log(error.ToString());Notify("This font couldn't be loaded. Choose another TTF or OTF file.");}}));
    var discord=new CheckBox{Content="Show Lanraro on Discord",IsChecked=draft.DiscordPresence,Margin=new Thickness(0,18,0,12)};
    discord.Checked+=(_,_)=>{draft.DiscordPresence=true;RefreshDiscordPresence();};
    discord.Unchecked+=(_,_)=>{draft.DiscordPresence=false;RefreshDiscordPresence();};
    stack.Children.Add(discord);
    return stack;
   }
   /// <summary>
   /// The presence client reads preferences.DiscordPresence on every pass, so a change needs only a
   /// client to exist: one is made if the account started without it.
   /// </summary>
   void RefreshDiscordPresence(){if(!testMode&&discordPresence==null)discordPresence=new(()=>activity?.CurrentGame??"",()=>preferences.DiscordPresence);}
   /// <summary>
   /// A duplicate Id makes ToDictionary throw, which the refresh logs.
   /// </summary>
   private static (List<Clip> Clips,Dictionary<string,long> Sizes) LoadLibrary70(string root){var clips=ClipLibrary.List(root);return(clips,clips.ToDictionary(c=>c.Id,c=>c.Size));}
   /// <summary>
   /// Example clip line: "a1/Intro/12.5/2048/x.mp4,y.png"; a missing size reads 0.
   /// </summary>
   private static string Signature70(List<Clip> clips,Dictionary<string,long> sizes)=>string.Join("|",clips.Select(c=>c.Id+"/"+c.Name+"/"+c.Duration.ToString("0.###")+"/"+sizes.GetValueOrDefault(c.Id)+"/"+string.Join(",",c.PublicFiles)));
   private (List<Clip> Clips,Dictionary<string,long> Sizes)? LibraryFromCache70(string root,int version,int offset)
   {var cached=libraryCache70;
    var currentVersion=ClipLibrary.Version70;
    // A cache built under another library version is discarded, so nothing is returned until the
    // refresh completes.
    if(cached is {} value&&value.Version!=currentVersion)cached=null;
    // Loads on a worker thread; the continuation runs on the UI context so it can update the cache
    // and rebuild the page.
    Task.Run(()=>LoadLibrary70(root)).ContinueWith(task=>{
        if(task.Exception!=null){Store.Log("Library refresh: "+task.Exception.GetBaseException().Message);return;}
        var data=task.Result;var signature=Signature70(data.Clips,data.Sizes);
        var changed=cached==null||cached.Value.Root!=root||cached.Value.Signature!=signature;
        libraryCache70=(root,data.Clips,data.Sizes,signature,currentVersion);
        // Redraws only if the contents differ, a cache existed, and the user is still on the same
        // Clips navigation; otherwise a stale load would redraw a page they left.
        if(changed&&cached!=null&&page=="Clips"&&navigationVersion==version)BuildLibrary(offset);
    },TaskScheduler.FromCurrentSynchronizationContext());
    // Returns the previous snapshot immediately, or null when there is none for this root.
    return cached is {} data&&data.Root==root?(data.Clips,data.Sizes):null;
   }
}
