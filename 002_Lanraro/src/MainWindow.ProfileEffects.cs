/*
 * Builds profile visuals and runs scripted self-checks on them. VerifyProfile59 and
 * VerifyProfileFrameScale44 drive the live window, change the shared account and preferences, and
 * inspect the resulting element tree or rendered pixels. VerifyProfile59 writes its outcome to
 * result.json and then shuts the application down. The remaining methods produce pieces those
 * views use: a fade mask, a modal effect picker, a static or animated image, and an FFmpeg-style
 * argument list for cropping media.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lanraro;
public partial class MainWindow
{
    internal async Task VerifyProfile59(string root)
    {
        // The root folder must exist before fixtures are read, snapshots are taken or result.json
        // is written under it.
        Directory.CreateDirectory(root);var snapshots=new SnapshotScope{ owner=this,root=root };
        try
        {
            // A fixed size and a scale of 1 keep timings and snapshots comparable between runs.
            Tag = "Lanraro.AnimatedNotification"; Width = 1180; Height = 800;
            preferences.InterfaceScale = 1; ApplyInterface();
            var sample = CloneProfile(account);
            // The .gif extensions make ProfileImage return the animated player rather than a
            // static Image.
            sample.Banner = Path.Combine(root,"fixtures","own-banner.gif");
            sample.Avatar = Path.Combine(root,"fixtures","own-avatar.gif");
            sample.EffectImage = Path.Combine(root,"fixtures","own-effect.gif");
            sample.DisplayName = "Avery Sample";
            var measurements = new List<object>();
            // Alternating passes measure each mode twice, so a warm-up effect does not fall on
            // only one mode.
            foreach(var optimized in new[]{false,true,false,true})
            {
                AnimatedProfileImage.PauseOutsideViewport = optimized;
                Clear("Profile"); var started=System.Diagnostics.Stopwatch.StartNew();
                Body.Children.Add(BuildProfileCard(sample,false,500));
                // The spacer pushes the grid far enough down that, at this window size, the
                // optimized check below expects its images to be offscreen.
                Body.Children.Add(new Border{ Height=320 });
                var grid=new UniformGrid{ Columns=4 }; Body.Children.Add(grid);
                // Eight hosts in four columns give two rows of animated avatars.
                for(var i=0;i<8;i++)grid.Children.Add(new ImageHost59{ Child=ProfileImage(sample.Avatar),Width=140,Height=100,Margin=new Thickness(8) });
                UpdateLayout();
                // entryMs covers only building and the synchronous layout; the 2.5 s wait lets
                // animation settle before CPU sampling.
                var entry=started.Elapsed.TotalMilliseconds; await Task.Delay(2500);
                // Process caches its figures until Refresh is called, so the CPU delta covers
                // exactly the 5 s window.
                using var process=System.Diagnostics.Process.GetCurrentProcess();var before=process.TotalProcessorTime.TotalSeconds;await Task.Delay(5000);process.Refresh();
                var live=Descendants<AnimatedProfileImage>(Body).Count(i=>!i.Paused);
                // Bytes are divided by 1048576 to give MiB, e.g. 209715200 bytes gives 200.0.
                measurements.Add(new{optimized,entryMs=entry,cpuDelta=process.TotalProcessorTime.TotalSeconds-before,liveGifs=live,privateMb=process.PrivateMemorySize64/1048576.0});
                // Only optimized passes check pausing: every grid image must start paused, and at
                // least one must resume once the grid is scrolled into view.
                if(optimized)
                {
                    var images=Descendants<AnimatedProfileImage>(grid).ToArray();
                    if(images.Any(i=>!i.Paused)) throw new IOException("Offscreen profile GIFs keep animating.");
                    ContentScroll.ScrollToBottom(); await Task.Delay(200);
                    if(images.All(i=>i.Paused)) throw new IOException("Profile GIFs did not resume after scrolling.");
                    ContentScroll.ScrollToTop(); await Task.Delay(100); snapshots.Snapshot("profile");
                }
            }
            await OpenShowcase52(account,true);UpdateLayout();
            // Single and the casts expect exactly one Border in ModalHost, whose Grid's first
            // child is a DockPanel; any other shape throws and is reported as a failure.
            if(((DockPanel)((Grid)ModalHost.Children.OfType<Border>().Single().Child).Children[0]).Children.OfType<Button>().Any(b=>Equals(b.ToolTip,"×"))) throw new IOException("Favorite close X remains.");
            snapshots.Snapshot("favorite-back-only");DismissModal();
            EditInlineProfile("Status");await Task.Delay(100);
            // Brushes are compared by reference, so a separately created transparent brush would
            // also fail this check.
            if(Descendants<Button>(ModalHost).Single(b=>Equals(b.ToolTip,"Bubble shape")).Background!=Brushes.Transparent) throw new IOException("Status shape retains decorative background.");
            snapshots.Snapshot("status-no-background");DismissModal();Body.Children.Clear();
            Body.Children.Add(Soundtrack53(new Account{ Username="Preview",MusicLink="https://www.youtube.com/watch?v=M7lc1UVf-VE",MusicTitle="Song title"},true));
            await Task.Delay(300);var dots=Descendants<Button>(Body).Single(b=>Equals(b.ToolTip,"Music options"));
            // The options button passes only with a transparent background and TextBlock content
            // carrying a drop shadow.
            if(dots.Background!=Brushes.Transparent||dots.Content is not TextBlock content||content.Effect is not System.Windows.Media.Effects.DropShadowEffect){throw new IOException("Music options have a backing shape.");}
            snapshots.Snapshot("dots-shadow-only");
            // Any exception above is written as ok=false instead, and the finally block always
            // resets the static pause flag and shuts down.
            Store.Write(Path.Combine(root,"result.json"),new{ok=true,measurements,favoriteBackOnly=true,statusNoBackground=true,dotsShadowOnly=true});
        }
        catch(Exception ex){ Store.Write(Path.Combine(root,"result.json"),new{ok=false,error=ex.ToString()});}
        finally{ AnimatedProfileImage.PauseOutsideViewport=false; Application.Current.Shutdown();}
    }
    /// <summary>
    /// Builds a left-to-right mask that is transparent at the left and opaque white at the right.
    /// position is clamped to 0..1 and moves the centre of a smoothstep ramp from 0.15 to 0.80. The
    /// ramp spans ±0.3 around that centre. For example, position 0.5 puts the centre at 0.475,
    /// places stops from 0.175 to 0.775, and gives the middle stop opacity 128.
    /// </summary>
    internal static LinearGradientBrush ProfileBlendMask(double position)
    {
        const int steps = 12;
        var start = 0.15 + Math.Clamp(position, 0, 1) * 0.65;
        var mask = new LinearGradientBrush { StartPoint = new(0, .5), EndPoint = new(1, .5) };
        mask.GradientStops.Add(new(Colors.Transparent, 0));

        for (var step = 0; step <= steps; step++)
        {
            var fraction = step / (double)steps;
            // Smoothstep (3f² − 2f³) makes the fade start and end gently.
            var ease = fraction * fraction * (3 - 2 * fraction);
            var opacity = (byte)Math.Round(ease * 255);
            // Near the edges, locations clamp to 0 or 0.97, so several stops can share a location.
            var location = Math.Clamp(start - .3 + fraction * .6, 0, .97);
            mask.GradientStops.Add(new(Color.FromArgb(opacity, 255, 255, 255), location));
        }

        mask.GradientStops.Add(new(Colors.White, 1));
        return mask;
    }
    /// <summary>
    /// Shows a modal effect picker and returns the clicked index if Apply is pressed; Cancel or
    /// closing the dialog returns initial. selected is shared with the click closures.
    /// </summary>
    private int ChooseEffect(int initial)
    {
        var d = Dialog("Profile effects"); d.Width=830; d.Height=670; d.SizeToContent=SizeToContent.Manual;var root=new DockPanel();
        var heading=new StackPanel();heading.Children.Add(Text("Profile effects",24));
        heading.Children.Add(Text("30 designs. Preview, then apply.",13,true));
        DockPanel.SetDock(heading,Dock.Top);root.Children.Add(heading);
        var selected=initial; var bottom=new StackPanel{Orientation=Orientation.Horizontal};
        var live=new ProfileArt(selected,d,true) { Width=200,Height=105}; bottom.Children.Add(live);
        bottom.Children.Add(Action("Apply",(_,_)=>{ d.DialogResult=true; })); bottom.Children.Add(Action("Cancel",(_,_)=>{ d.DialogResult=false; }));
        DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
        var grid=new UniformGrid{ Columns=3}; var buttons=new List<Button>();
        for(var index=0;index<ProfileArt.Names.Length;index++)
        {
            var choice=index;var panel=new StackPanel();panel.Children.Add(new ProfileArt(index,d){ Height=90,Width=210});
            panel.Children.Add(Text(ProfileArt.Names[index],12));
            var button=new Button{ Content=panel,Padding=new Thickness(6),Margin=new Thickness(4),BorderBrush=index==selected?Theme.Ink:Theme.Pink};
            // The preview is replaced rather than updated and reinserted at index 0, keeping it
            // before the Apply and Cancel buttons; every border is repainted so only the chosen
            // one is Ink.
            button.Click+=(_,_)=>{ selected=choice; bottom.Children.Remove(live); live=new ProfileArt(choice,d,true) { Width=200,Height=105}; bottom.Children.Insert(0,live); for(var i=0;i<buttons.Count;i++) buttons[i].BorderBrush=i==choice?Theme.Ink:Theme.Pink; }; buttons.Add(button);grid.Children.Add(button);
        }
        root.Children.Add(new ScrollViewer { Content=grid,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}); d.Content=root;
        return d.ShowDialog()==true?selected:initial;
    }
    /// <summary>
    /// Two auto rows are added only when the grid has none. The two handlers share one
    /// ProfileLayoutFit instance, so its fields persist between load and resize.
    /// </summary>
    private void FitProfileCard44(Grid layout,Grid card)
    {
        var fit=new ProfileLayoutFit{ layout=layout,card=card };
        if(layout.RowDefinitions.Count==0)
        {
            layout.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });
        }
        // fitting and stacked are shared by both handlers through the one ProfileLayoutFit.
        layout.Loaded+=fit.OnLoaded;
        layout.SizeChanged+=fit.OnSizeChanged;
    }
    /// <summary>
    /// For scales 100% and 120%, renders the profile with frame style 0 and then 1, and counts
    /// clearly changed pixels above and beside the card. The account, scale and interface are
    /// restored in finally even on failure.
    /// </summary>
    private async Task VerifyProfileFrameScale44(Action<FrameworkElement,string> render)
    {
        var original=account;var scale=preferences.InterfaceScale;
        try
        {
            account=new Account{ Username="Preview",DisplayName="Frame verification",ProfileFrame=1,StatusText="Ready",Bio="Profile frame at 120%"};
            foreach(var size in new[]{1.0,1.2})
            {
                preferences.InterfaceScale=size;ApplyInterface();ShowProfile();ContentScroll.ScrollToTop();
                await Task.Delay(150);UpdateLayout();var frame=Descendants<ProfileFrame>(Body).Single();
                var card=(Grid)frame.Parent;var content=(FrameworkElement)Content;
                // The short delays after each invalidation give the frame time to redraw before
                // pixels are captured.
                frame.FrameStyle=0;frame.InvalidateVisual();await Task.Delay(50);
                var baseline=RenderContentPixels(content);
                frame.FrameStyle=1;frame.InvalidateVisual();await Task.Delay(50);
                var styled=RenderContentPixels(content);
                var bounds=card.TransformToAncestor(content).TransformBounds(new Rect(0,0,card.ActualWidth,card.ActualHeight));
                int top=0,sides=0,width=(int)content.ActualWidth,height=(int)content.ActualHeight;
                for(var y=0;y<height;y++)for(var x=0;x<width;x++)
                {
                    if(x>bounds.Left&&x<bounds.Right&&y>bounds.Top&&y<bounds.Bottom) continue;
                    // The buffer is indexed as four bytes per pixel in rows of width pixels.
                    var index=(y*width+x)*4;
                    // The summed difference of the first three channels must reach 40; diffs of
                    // 10, 10 and 10 (30) are ignored as noise.
                    if(Math.Abs(styled[index]-baseline[index])+Math.Abs(styled[index+1]-baseline[index+1])+Math.Abs(styled[index+2]-baseline[index+2])<40) continue;
                    // Changed pixels directly below the card fall into neither count.
                    if(y<bounds.Top) top++; else if(x<bounds.Left||x>bounds.Right) sides++;
                }
                // The image is rendered before the threshold check, so it exists even when the
                // check throws.
                render(content,$"profile-frame-{(int)(size*100)}");
                if(top<50||sides<50) throw new IOException($"Profile frame is clipped at {size*100}%: top={top}, sides={sides}.");
            }
        }
        finally{account=original;preferences.InterfaceScale=scale;ApplyInterface();}
    }
    /// <summary>
    /// Non-GIF paths get a static, stretched-to-fill image that ignores hit testing; GIFs get the
    /// animated player, returned as an Image.
    /// </summary>
    private Image ProfileImage(string path)
    {
        if(!Path.GetExtension(path).Equals(".gif",StringComparison.OrdinalIgnoreCase))
            return new Image{ Source=LoadImage(path,1200), IsHitTestVisible=false,Stretch=Stretch.UniformToFill};
        var player=new AnimatedProfileImage(path,this);
        return player;
    }
    internal static async Task CropProfileMedia(string input,string output,(int X,int Y,int W,int H) crop,bool banner,double ratio=3.6)
    {
        // Avatars are 512×512; banners are 1440 wide and 1440/ratio tall, so the default 3.6 gives
        // 400.
        var gif=Path.GetExtension(input).Equals(".gif",StringComparison.OrdinalIgnoreCase);var width=banner?1440:512;var height=banner?(int)Math.Round(1440/ratio):512;
        // Crops, scales down while keeping aspect ratio, then pads to the exact size, centred on a
        // fully transparent background.
        var filter=$"crop={crop.W}:{crop.H}:{crop.X}:{crop.Y},scale={width}:{height}:force_original_aspect_ratio=decrease:flags=lanczos,pad={width}:{height}:((ow-iw)/2):((oh-ih)/2):color=0x00000000";
        var args=new List<string>{"-y","-hide_banner","-loglevel","error","-i",input};
        // GIFs are resampled to 20 fps and split so a 128-colour palette with a transparent slot
        // is generated and applied; loop 0 repeats forever. Other inputs yield a single frame.
        if(gif) args.AddRange(new[]{"-filter_complex","fps=20,"+filter+",split[a][b];[a]palettegen=max_colors=128:reserve_transparent=1[p];[b][p]paletteuse=dither=bayer:bayer_scale=3:diff_mode=rectangle","-loop","0"});
        else args.AddRange(new[]{"-frames:v","1","-vf",filter});
        // The output path must come last in the argument list.
        args.Add(output);await Media.Run(args);
    }
}
