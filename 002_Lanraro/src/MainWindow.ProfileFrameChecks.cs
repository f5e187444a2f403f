/*
 * Renders avatar frames 11–24 and profile frames 19–32 to bitmaps at two scales, throwing when a
 * frame paints too little or draws into the content area. Comparison sheets go through the render
 * callback. A preview account is then swapped in to show the live profile page at alternating
 * interface scales, and the real account and scale are restored afterwards. Finally it opens the
 * profile editor for each frame kind, clicks the last choice, and writes result.json.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using static Lanraro.AvatarFrame;

namespace Lanraro;
public partial class MainWindow {
    [StructLayout(LayoutKind.Sequential)]struct CursorInfo{public int Size;public int Flags;public IntPtr Handle;public System.Drawing.Point Position;}
    async Task VerifyFrames(string root,Action<FrameworkElement,string> render) {
        // Exactly 25 avatar and 33 profile choices are required, so indices 24 and 32 are the last
        // ones checked in the editor.
        ExpectFrames(AvatarFrame.Names.Length==25&&ProfileFrame.Names.Length==33,"Frame choices missing");
        Directory.CreateDirectory(Path.Combine(root,"frames"));
        var checkedFrames=0;
        var sheet=new StackPanel{Width=1020,Background=new SolidColorBrush(Color.FromRgb(12,9,17))};
        for(var index=0;index<14;index++) {
            foreach(var avatar in new[]{true,false})
                foreach(var scale in new[]{1d,1.2}) {
                    // Avatars are 146×146 or 175×175 (146×1.2 truncated); profiles are 650×380 or
                    // 780×456.
                    var width=(int)((avatar?146:650)*scale);
                    var height=(int)((avatar?146:380)*scale);
                    FrameworkElement frame=avatar?new AvatarFrame(index+11):new ProfileFrame(index+19){OutsideContent=true};
                    frame.Width=width;
                    frame.Height=height;
                    frame.Measure(new Size(width,height));
                    frame.Arrange(new Rect(0,0,width,height));
                    var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);
                    bitmap.Render(frame);
                    // Pbgra32 uses four bytes per pixel with alpha at offset 3, hence stride
                    // width*4.
                    var pixels=new byte[width*height*4];
                    bitmap.CopyPixels(pixels,width*4,0);
                    var painted=0;
                    for(var y=0;y<height;y++)
                        for(var x=0;x<width;x++) {
                            var alpha=pixels[(y*width+x)*4+3];
                            if(alpha>0)painted++;
                            // For avatars the forbidden zone is a centered disk of radius
                            // 0.37×width, about 54 px at width 146. For profiles it is the
                            // rectangle inset 33 px on each side. Alpha up to 4 is tolerated for
                            // faint antialiasing.
                            if((avatar?Math.Pow(x-width/2d,2)+Math.Pow(y-height/2d,2)<Math.Pow(width*0.37,2):x>33&&x<width-33&&y>33&&y<height-33)&&alpha>4)
                                throw new IOException($"Frame enters content: {index} / {avatar} / {width}x{height} / {x},{y} alpha={alpha} actual={frame.ActualWidth}x{frame.ActualHeight}");
                        }
                    // Any nonzero alpha counts as painted, and an avatar needs more than 100 such
                    // pixels, a profile more than 300.
                    ExpectFrames(painted>(avatar?100:300),"Empty frame: "+index);
                    checkedFrames++;
                }
            var row=new Grid{Width=1020,Height=300,Margin=new Thickness(0,8,0,10)};
            row.Children.Add(new TextBlock{Text=$"{index+1} · {ReferenceBorders46.Names[index]}",Foreground=Brushes.White,FontSize=20,Margin=new Thickness(24,6,0,0)});
            row.Children.Add(new Border{Width=184,Height=184,CornerRadius=new CornerRadius(92),Background=new LinearGradientBrush(Color.FromRgb(44,40,70),Color.FromRgb(99,49,76),45),
                Child=new TextBlock{Text="PR",FontSize=60,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center},
                HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(50,72,0,0)});
            row.Children.Add(new AvatarFrame(index+11){Width=240,Height=240,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(22,44,0,0)});
            row.Children.Add(new Border{Width=608,Height=198,CornerRadius=new CornerRadius(10),Background=new LinearGradientBrush(Color.FromRgb(32,28,48),Color.FromRgb(68,32,51),0),Padding=new Thickness(28),
                Child=new StackPanel{Children={
                    new TextBlock{Text="Lanraro",FontSize=32,Foreground=Brushes.White},
                    new TextBlock{Text="@lanraro",FontSize=18,Foreground=Brushes.Gray},
                    new TextBlock{Text="Profile content stays clear",FontSize=16,Foreground=Brushes.White,Margin=new Thickness(0,28,0,0)}}},
                HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(360,74,0,0)});
            row.Children.Add(new ProfileFrame(index+19){OutsideContent=true,Width=672,Height=262,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(328,42,0,0)});
            sheet.Children.Add(row);
            // The sheet is flushed after every fourth row and after the last row, giving pairs-1
            // to pairs-4 (indices 3, 7, 11, 13).
            if(index%4==3||index==13) {
                // An infinite height lets the stack grow to fit its rows before arranging at that
                // desired height.
                sheet.Measure(new Size(1020,double.PositiveInfinity));
                sheet.Arrange(new Rect(0,0,1020,sheet.DesiredSize.Height));
                render(sheet,$"frames/pairs-{index/4+1}");
                sheet.Children.Clear();
            }
        }
        // The real account and scale are saved so the finally block restores them even when a
        // check throws.
        var saved=account;
        var savedScale=preferences.InterfaceScale;
        try {
            for(var index=0;index<14;index++) {
                // Even indices use scale 1 and odd ones 1.2, so both scales appear in the live
                // layout.
                preferences.InterfaceScale=index%2==0?1:1.2;
                ApplyInterface();
                account=new Account{Username="Preview",DisplayName="Frame preview",ProfileFrame=index+19,AvatarFrame=index+11,StatusText="Ready to play",Bio="Your profile stays readable"};
                ShowProfile();
                // The delay gives the dispatcher time to build the profile; Single then throws
                // unless exactly one ProfileFrame exists.
                await Task.Delay(80);
                UpdateLayout();
                var frame=Descendants<ProfileFrame>(Body).Single();
                ExpectFrames(frame.ActualWidth>200&&frame.ActualHeight>200,$"Actual frame collapsed at {index}");
                // Only four of the fourteen live previews are saved as images.
                if(index is 0 or 5 or 9 or 13)render((FrameworkElement)Content,$"frames/profile-{index}");
            }
        } finally {
            account=saved;
            preferences.InterfaceScale=savedScale;
            ApplyInterface();
        }
        foreach(var choice in new[]{"Avatar frame","Profile frame"}) {
            OpenProfileEditor(choice,new Account{Username="Preview",DisplayName="Preview"});
            await Task.Delay(180);
            // The button with tooltip "Error signal" is treated as the final frame choice; Single
            // fails if there is none or more than one.
            var last=Descendants<Button>(ModalHost).Single(button => object.Equals(button.ToolTip,"Error signal"));
            // The containing scroll viewer is scrolled to the end before the click.
            Descendants<ScrollViewer>(ModalHost).First(viewer => viewer.IsAncestorOf(last)).ScrollToEnd();
            await Task.Delay(100);
            last.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Task.Delay(100);
            // The click must leave the draft on the highest index, 24 for avatars or 32 for
            // profiles.
            ExpectFrames(choice=="Avatar frame"?profileDraft.AvatarFrame==24:profileDraft.ProfileFrame==32,"Last frame cannot be selected");
            render((FrameworkElement)Content,$"frames/editor-{choice.Replace(' ','-')}");
            // The bypass flag is raised only around the close so the editor shuts without its
            // confirmation step.
            profileConfirmBypass=true;
            CloseProfileEditor(false);
            profileConfirmBypass=false;
        }
        // Apart from checks, which is 14×2×2 = 56, the summary values are fixed literals.
        Store.Write(Path.Combine(root,"frames/result.json"),new{passed=true,avatarFrames=14,profileFrames=14,profilePreviews=14,checks=checkedFrames,editor=true,delays=new[]{100,120}});
    }
}
