using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using XamlAnimatedGif;
using Microsoft.Win32;

namespace Lanraro;

public partial class MainWindow
{
    async void RemoveSelected()
    {
        // The selection is copied into an array before the prompt, so clearing selectedClips
        // afterwards cannot change what gets deleted. With nothing selected this returns without
        // asking.
        var targets = ClipLibrary.List(ClipFolder).Where(c => selectedClips.Contains(c.Id)).ToArray();
        if (targets.Length == 0 || !await Confirm($"Delete {targets.Length} clips?", "These videos and their saved audio tracks will be removed.", "Delete")) return;
        // All targets are deleted before the selection is cleared, and the list is redrawn once at
        // the end rather than after each file.
        await Guard(async () => { foreach (var c in targets) ClipLibrary.Delete(c, ClipFolder); selectedClips.Clear(); selectionMode = false; ShowClips(); });
    }

    /// <summary>
    /// Only string items trigger apply. Each change redraws from offset 0.
    /// </summary>
    void Combo(ComboBox box, IEnumerable<string> values, Action<string> apply) { foreach (var v in values) box.Items.Add(v); box.SelectionChanged += (_, _) => { if (box.SelectedItem is string s) { apply(s); ShowClips(0); } }; }

#if LEFT_OUT // another program's library card: widget, MediaButton, Folder.Video, ClipPreview.Button, GlassButton/Menu/Item styles, Clip.ThumbPath/VideoPath/Ratio
    void ClipCard(Clip clip)
    {
        var root = new Grid { Margin = new Thickness(14), Tag = clip.Id, Cursor = Cursors.Hand, Background = Brushes.Transparent };
        root.RenderTransform = new ScaleTransform(1, 1);
        root.RenderTransformOrigin = new Point(.5, .5);
        var thumb = new Border{Height=230,CornerRadius=new CornerRadius(12),Background=Brushes.Black,Cursor=Cursors.Hand}; if(File.Exists(clip.ThumbPath??""))thumb.Child=new Image{Source=Bitmap(clip.ThumbPath!),Stretch=System.Windows.Media.Stretch.UniformToFill};
        bool webm = Path.GetExtension(clip.VideoPath).Equals(".webm", StringComparison.OrdinalIgnoreCase);
        var square = clip.Ratio is "4:3" or "5:4" or "1:1";
        // Ratios other than the six listed, including null, fall through to the wide layout.
        string layout = square ? "square" : (clip.Ratio is "9:16" or "16:9" or "4:5") ? "portrait" : "wide";
        bool wide = layout == "wide";
        // An empty ratioText means the play icon is shown in place of a badge. WebM overrides the
        // ratio label even for square clips.
        var ratioText = webm ? "WebM" : square ? clip.Ratio : "";
        // Square cards use 118. Other cards use 50 for WebM, or 171 or 207 depending on what
        // widget.Clip returns.
        var person = layout == "square" ? 118.0 :
            square ? 46.0 :
            webm ? 50.0 :
            widget.Clip(clip) == "w169" ? 171 : 207;
        var videoZoom = square ? 1.12 : (webm || wide ? 1.42 : 1.16);
        if (square) thumb.Opacity = 0;
        var play=new Image{Width=54,Height=54,Source=Play(),IsHitTestVisible=false,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center}; play.Effect=new DropShadowEffect{Color=Colors.Black,Opacity=.55,BlurRadius=14,ShadowDepth=0};
        bool fav=clip.Favorite;
        // The tint stays visible in selection mode, for favourites and for selected clips.
        bool selecting = selectionMode || fav || selectedClips.Contains(clip.Id);
        var media=new Border{Width=widget.ArtworkWidth(clip),Height=widget.Fit(clip)[1],CornerRadius=new CornerRadius(square?4:18),ClipToBounds=true,Child=thumb,Effect=square?null:new DropShadowEffect{BlurRadius=28,ShadowDepth=10,Opacity=.32}};
        var favMark=new Border{Width=34,Height=34,CornerRadius=new CornerRadius(17),Background=new SolidColorBrush(Color.FromArgb(14,4,8,18)),Margin=new Thickness(4),Padding=new Thickness(4),Effect=new DropShadowEffect{Color=ProfileColor("#FFD76C"),BlurRadius=18,ShadowDepth=0,Opacity=.78},Child=new Image{Source=Star(),Stretch=System.Windows.Media.Stretch.Uniform,IsHitTestVisible=false}};
        root.Children.Add(new StackPanel{Children={media,new Border{Height=16},new Grid{Height=42,Children={new Border{Height=1,CornerRadius=new CornerRadius(.5),Background=new SolidColorBrush(Color.FromArgb(55,245,247,255)),VerticalAlignment=System.Windows.VerticalAlignment.Center},new Border{Width=45,Height=37,CornerRadius=new CornerRadius(18.5),RenderTransform=new ScaleTransform(.78,.78),RenderTransformOrigin=new Point(.5,.5),Child=new Image(){Source=Person(),Stretch=System.Windows.Media.Stretch.Uniform,Margin=new Thickness(0,0,0,5)}}}}}});
        if(webm){play.Margin=new Thickness(0,0,16,16);play.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;play.VerticalAlignment=System.Windows.VerticalAlignment.Bottom;}
        if(square)play.Margin=new Thickness(0,0,16,16);
        // Later children draw over earlier ones, so the selection tint covers the whole card. A
        // WPF element can have only one parent, so play is placed either directly or inside the
        // WebM badge, never both. Square clips show the ratio badge and no play icon.
        root.Children.Add(new Grid{Cursor=Cursors.Hand,Children={
            favMark,
            ratioText=="" ? play : new Border{HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=square?System.Windows.VerticalAlignment.Bottom:System.Windows.VerticalAlignment.Center,Margin=new Thickness(8),Padding=new Thickness(7,1,7,3),CornerRadius=new CornerRadius(4),Background=new SolidColorBrush(Color.FromArgb(200,0,0,0)),Child=ratioText=="WebM"?new Grid{Children={new System.Windows.Controls.TextBlock{Text=ratioText,Foreground=Brushes.White,FontSize=13,FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,20,6)},play}}:new StackPanel{Children={new System.Windows.Controls.TextBlock{Text=ratioText,Foreground=Brushes.White,FontSize=13,FontWeight=FontWeights.Bold,HorizontalAlignment=System.Windows.HorizontalAlignment.Center},new Border{Height=4},new Border{Width=square?10:19,Height=square?10:19,CornerRadius=new CornerRadius(square?1:2),Background=Brushes.White,HorizontalAlignment=System.Windows.HorizontalAlignment.Center}}}},
            new Border{Width=media.Width,Height=media.Height,CornerRadius=media.CornerRadius,Background=new SolidColorBrush(Color.FromArgb(35,0,0,0)),Opacity=fav?0:1,Child=new Viewbox{Width=person,Height=person,Child=new Image(){Width=person,Height=person,Source=Person(),Stretch=System.Windows.Media.Stretch.Uniform}}},
            clip.Videos.Any ()&&File.Exists (Folder.Video(clip.Folder,clip.Videos[0]))?new Viewbox{Width=person*0.785,Height=person*0.785,Stretch=System.Windows.Media.Stretch.Uniform,Child=widget.Badge(Folder.Video(clip.Folder,clip.Videos[0]),videoZoom)}:new Border{Width=Math.Max(42,person*0.785),Height=Math.Max(42,person*0.785),CornerRadius=new CornerRadius(Math.Max(42,person*0.785)/2),Background=new LinearGradientBrush(Colors.DarkGray,Colors.Gray,90),Child=new System.Windows.Controls.TextBlock{Text="♪",Foreground=new SolidColorBrush(Color.FromArgb(216,0,0,0)),FontSize=Math.Max(42,person*0.785)*.55,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center}},
            new Border{Background=new SolidColorBrush(Color.FromArgb(120,16,6,34)),CornerRadius=new CornerRadius(18),Visibility=selecting?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed}
        }});
        var star = new System.Windows.Controls.Button { Width = 38, Height = 38, Style = GlassButton(), Content = fav ? "★" : "☆", Margin = new Thickness(0, 8, 9, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, FontSize = 20, Foreground = fav ? ProfileBrush("#FFD76C", "#100C12") : Brushes.White };
        // Handled stops the click from bubbling further. The new state is written at once, not on
        // redraw.
        star.Click += (_, e) => { e.Handled = true; clip.Favorite = !clip.Favorite; star.Content = clip.Favorite ? "★" : "☆"; star.Foreground = clip.Favorite ? ProfileBrush("#FFD76C", "#100C12") : Brushes.White; ClipLibrary.Write(clip); };
        var menu = CardMenu(clip);
        var actions = new Grid();
        // This matches the condition the MouseLeave handler restores to, so a redraw and a
        // hover-out agree.
        actions.Opacity = selectionMode || fav || selectedClips.Contains(clip.Id) ? 1 : 0;
        actions.Children.Add (star);
        var footer=new Grid{Height=42,Background=new SolidColorBrush(Color.FromArgb(178,0,0,0)),VerticalAlignment=System.Windows.VerticalAlignment.Bottom};
        var delete=MediaButton.New("Widget-Delete-Button-v2.png","", "🗑");
        var globe=MediaButton.New(null,"","🌐");
        var more=MediaButton.New("Widget-MenuButton-v2.png","", "⋮");
        var more3 = more.FindName("ButtonGlyph") as System.Windows.Controls.TextBlock;
        // FindName returns null when the button has no element named ButtonGlyph, and the glyph
        // tweaks are then skipped.
        if (more3 != null) { more3.FontSize = 25; more3.FontWeight = FontWeights.Bold; more3.Margin = new Thickness(0, -9, 0, 0); }
        menu.PlacementTarget=more;
        menu.Opened += (_, _) => ButtonArtwork.Animate(menu);
        footer.Children.Add(globe);footer.Children.Add(delete);footer.Children.Add(more);
        actions.Children.Add(footer);
        ((StackPanel)root.Children[0]).Children.Add(actions);
        root.MouseEnter+=(_,_)=>actions.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(1,TimeSpan.FromMilliseconds(120)));
        // clip.Favorite is read when the pointer leaves, so starring a clip while hovering keeps
        // its actions visible afterwards.
        root.MouseLeave+=(_,_)=>actions.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(selectionMode || clip.Favorite || selectedClips.Contains(clip.Id)?1:0,TimeSpan.FromMilliseconds(220)));
        more.Click += (_, e) => { e.Handled = true; menu.PlacementTarget = more; menu.IsOpen = true; };
        delete.Click += async (_, _) => { if (await Confirm ("Delete clip?", "This video and its saved audio will be removed.", "Delete")) await Guard(() => { ClipLibrary.Delete(clip, ClipFolder); ShowClips(); return Task.CompletedTask; }); };
        var open = ClipPreview.Button(clip);
        // The first existing public file wins; otherwise the first existing video in the clip
        // folder is used. If neither exists, nothing opens. The path is quoted so spaces survive
        // the /select argument. The open button is added last, so it sits above the other card
        // layers.
        globe.Click += (_, __) => { var p=clip.PublicFiles.Select(f => Path.Combine(clip.PublicRoot, f)).FirstOrDefault(File.Exists) ?? clip.Videos.Select (t => Path.Combine (clip.Folder, t.File)).FirstOrDefault (File.Exists); if (p!=null) Process.Start(new ProcessStartInfo("explorer.exe","/select,\"" + p + "\"") { UseShellExecute = true }); }; root.Children.Add(open);
        open.Click += async (_, _) => {
            if (selectionMode)
            {
                // HashSet.Add returns false for an existing id, so this one line toggles
                // membership. Removing the last id leaves selection mode.
                if (!selectedClips.Add(clip.Id)) selectedClips.Remove(clip.Id);
                if (selectedClips.Count == 0) selectionMode = false;
                ShowClips(offset);
            }
            else await Guard(() => OpenClipPrepared66(clip));
        };
        clips.Children.Add(root);
    }

    ContextMenu CardMenu(Clip clip)
    {
        var menu = new ContextMenu { Style = Menu(), Background = new SolidColorBrush(Color.FromRgb(11, 14, 26)), Foreground = Brushes.White, Padding = new Thickness(5), HasDropShadow = true, Width=128 };
        var select = new MenuItem { Header = "☑ Select", Style = Item(), Background = Brushes.Transparent, Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromArgb(55, 130, 140, 245)), BorderThickness = new Thickness(0) };
        select.Click += (_, e) =>
        {
            e.Handled = true;
            selectionMode = true;
            // Selection mode is switched on first. If this click removed the only selected id, it
            // is switched straight off again.
            if (!selectedClips.Add(clip.Id)) selectedClips.Remove(clip.Id);
            if (selectedClips.Count == 0) selectionMode = false;
            ShowClips(offset);
        };
        menu.Items.Add(select);
        var add = new MenuItem { Header = "⊕ Add", Style = Item(), Background = Brushes.Transparent, Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromArgb(55, 130, 140, 245)), BorderThickness = new Thickness(0) };
        add.Click += async (_, _) => await AddFavoriteFromLibrary53(clip);
        menu.Items.Add(add);
        menu.Items.Add (Separator ());
        var delete = new MenuItem { Header = "❌ Delete", Style = Item(), Background = new SolidColorBrush(Color.FromArgb(190, 140, 36, 45)), Foreground =  new SolidColorBrush(Color.FromRgb(226,218,250)), BorderBrush = new SolidColorBrush(Color.FromRgb(178, 65, 72)), BorderThickness = new Thickness(1) };
        // This runs the bulk removal over the current selection. If nothing is selected, no prompt
        // appears.
        delete.Click += (_, _) => RemoveSelected();
        menu.Items.Add(delete);
        return menu;
    }
#endif
}
