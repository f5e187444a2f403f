using Microsoft.Win32;
using NAudio.Wave;
using NexusMods.Paths;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Lanraro;

public partial class MainWindow : Window
{
	async Task<object> CaptureClipPageSync(string root, (double w, double h) size)
	{
		// The window state and scale are changed for the capture and restored in finally, even
		// when a check throws.
		var previousState = WindowState; var previousScale = preferences.InterfaceScale;
		// Width and Height only take effect on a Normal window.
		WindowState = WindowState.Normal; Width = size.w; Height = size.h; preferences.InterfaceScale = 1.2; ApplyInterface();
		try{
			ShowClips(0); await Task.Delay(400);
			OpenClip(clipNavigation69[^1]); await Task.Delay(1500); UpdateLayout();
			if(ContentScroll.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled) throw new Exception("Clip page still has a scrollbar.");
			var player = this.player.View; double playerBottom = player.TranslatePoint(new Point(0, player.ActualHeight),ContentScroll).Y;
			// The 1 px slack absorbs layout rounding.
			if(playerBottom > ContentScroll.ActualHeight + 1) throw new Exception($"Player is cut off: bottom {playerBottom:0} > {ContentScroll.ActualHeight:0}.");
			var stage = this.player.VisibleStage70 ?? throw new Exception("No visible screen."); var space = this.player.Toolbar70 ?? throw new Exception("Monitor buttons are not in the toolbar.");
			// The toolbar must end at least 4 px left of the transport panel.
			double titleRight = space.TranslatePoint(new Point(space.ActualWidth, 0), this).X, transportLeft = this.player.TransportPanel70.TranslatePoint(new Point(), this).X; if(titleRight > transportLeft - 4) throw new Exception($"Toolbar overlaps the play controls ({titleRight:0} > {transportLeft:0}).");
			// This is the stage height, bottom minus top. For example, a 540 px stage in a 720 px
			// viewport gives a ratio of 0.75.
			double bottom=stage.TranslatePoint(new Point(0,stage.ActualHeight),this).Y-stage.TranslatePoint(new Point(),this).Y,ratio=bottom/ContentScroll.ActualHeight; SaveScreenshot(root, $"clip-page-{size.w}");
			return new{StageHeight=Math.Round(bottom),ViewportHeight=Math.Round(ContentScroll.ActualHeight),Ratio=Math.Round(ratio,3),PlayerGap=Math.Round(ContentScroll.ActualHeight-playerBottom)};
		} finally { ShowClips(0); preferences.InterfaceScale = previousScale; ApplyInterface(); WindowState = previousState; }
	}
	async Task<object> CaptureProfileArtSync(int width)
	{
		ShowProfile(); var card=Body.Children.OfType<Grid>().First(); card.Width=width; await Task.Delay(800); UpdateLayout();
		var art=card.Children.OfType<ProfileArt>().Single(); var location=art.TranslatePoint(new(0,0),card);
		// The art's top must sit at width/3.6 (a 720 px card puts it at 200), its right edge must
		// meet the card's, and it must fill the rest of the height, each within 1 px.
		if(Math.Abs(location.Y-width/3.6)>1||Math.Abs(location.X+art.ActualWidth-card.ActualWidth)>1||Math.Abs(art.ActualHeight-(card.ActualHeight-width/3.6))>1||art.Margin!=new Thickness(0)) throw new Exception("Effect must fill only the lower profile, touch the right edge, and fade toward the name.");
		// The mask's first stop must be fully transparent and its last fully opaque, so the art
		// fades out toward the name.
		if(art.OpacityMask is not LinearGradientBrush fade||fade.GradientStops[0].Color.A!=0||fade.GradientStops[^1].Color.A!=255) throw new Exception("Effect must fill only the lower profile, touch the right edge, and fade toward the name.");
		// ArtOverlapsName and ArtTouchesRight are fixed values because this line is reached only
		// when the checks above pass.
		return new{CardWidth=card.ActualWidth,CardHeight=card.ActualHeight,ArtHeight=art.ActualHeight,ArtOverlapsName=false,ArtTouchesRight=true,RightGap=card.ActualWidth-location.X-art.ActualWidth};
	}
	void SaveScreenshot(string root, string name)
	{
		// RenderTargetBitmap only supports Pbgra32. The size is truncated to whole pixels.
		UpdateLayout(); var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32); bitmap.Render(this);
		var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
		// An existing screenshot with the same name is overwritten.
		using var output=File.Create(Path.Combine(root,$"{name}.png")); encoder.Save(output);
	}
	Account NativeProfileAccount(string name) => new(){Username=name.ToLowerInvariant(),DisplayName=name,Avatar=account.Avatar,ProfileColor="#16101D",NameColor="#EEE7EA",AvatarFrame=5,StatusText="Ready to play",NameplateBackground="#211728",NameplateEffect=2};
	Button ClipNavigationArrow69(bool right,Effect glow)
	{
		const string dataRight="M2,2 L26,28 L2,54";
		const string dataLeft="M26,2 L2,28 L26,54";

		Button arrowButton;
		var presenter=new FrameworkElementFactory(typeof(ContentPresenter));
		presenter.SetValue(HorizontalAlignmentProperty,HorizontalAlignment.Center);presenter.SetValue(VerticalAlignmentProperty,VerticalAlignment.Center);
		var hit=new FrameworkElementFactory(typeof(Border));hit.SetValue(Border.BackgroundProperty,Brushes.Transparent);hit.AppendChild(presenter);
		var template=new ControlTemplate(typeof(Button)){VisualTree=hit};
		// The transparent border makes the whole hit area clickable, not just the stroke. Press
		// mode fires on mouse down.
		arrowButton=new Button{Style=null,Template=template,FocusVisualStyle=null,Width=ArrowHitWidth69,Height=ArrowHitHeight69,Margin=new Thickness(10,0,10,0),HorizontalAlignment=right?HorizontalAlignment.Right:HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Opacity=.85,Cursor=Cursors.Hand,ClickMode=ClickMode.Press,Content=new System.Windows.Shapes.Path{Data=Geometry.Parse(right?dataRight:dataLeft),Stroke=Theme.Ink,StrokeThickness=3.5,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Width=30,Height=60,Stretch=Stretch.Uniform,Effect=glow}};
		arrowButton.ToolTip=right?"Previous clip":"Next clip";
		System.Windows.Automation.AutomationProperties.SetName(arrowButton,right?"Previous clip":"Next clip");
		arrowButton.MouseEnter+=(_,_)=>arrowButton.Opacity=1;
		arrowButton.MouseLeave+=(_,_)=>arrowButton.Opacity=.85;
		// A click does nothing unless Tag holds a Clip.
		arrowButton.Click+=(_,_)=>{if(arrowButton.Tag is Clip target)OpenClip(target);};
		clipNavigationLayer69.Children.Add(arrowButton);
		return arrowButton;
	}
#if LEFT_OUT // a second, older copy of OpenProfileEditor: the one built is MainWindow.ProfileEditor.cs's
	void OpenProfileEditor(string section,Account? original)
	{
		// Edits go to a clone, so the source account is untouched until it is assigned.
		var draft=Clone(original??account);
		// Name and About share the Content section.
		var editSection=(section=="Name"||section=="About")?"Content":section;var preview=BuildProfilePreview(draft);var options=new StackPanel();
		// Back restores from this snapshot.
		var sectionOriginal=Clone(draft);

		void UpdatePreview(){
			// Frame sections restyle the existing frames and return; the code falls through to a
			// full rebuild only when no card is found.
			if(editSection=="Avatar frame"||editSection=="Profile frame"){var frameCard=ProfilePreviewCard(preview);if(frameCard!=null){foreach(var frame in frameCard.Children.OfType<AvatarFrame>()){frame.FrameStyle=draft.AvatarFrame;frame.InvalidateVisual();}foreach(var frame in frameCard.Children.OfType<ProfileFrame>()){frame.FrameStyle=draft.ProfileFrame;frame.InvalidateVisual();}return;}}
			if(editSection=="Small banner"&&preview.Children.OfType<Viewbox>().FirstOrDefault()?.Child is FrameworkElement nameplate){UpdateNameplateFrame57(nameplate,draft.NameplateFrame);return;}
			if(editSection=="Effects"){var art=ProfilePreviewCard(preview);if(art!=null){ReplaceProfileArt(art,draft);return;}}
			preview.Children.Clear();if(editSection=="Small banner"){preview.Children.Add(new Viewbox{Child=Nameplate(draft,400,false),Stretch=Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Margin=new(8)});return;}
			// Card width is 52% of the window minus 120, clamped to 400–820. A 1400 px window
			// gives 665.6, and an 800 px window gives 400.
			var card=BuildProfileCard(draft,false,Math.Clamp((ActualWidth-120)*.52,400,820));card.Margin=new(32);
			foreach(var banner in card.Children.OfType<Border>().Where(editable=>BorderEditPreview(editable))){
				// A border spanning one row is the banner; any other span is the avatar.
				bool isBanner=Grid.GetRowSpan(banner)==1;AddEditHint(banner,isBanner?"Change banner":"Change avatar");
				banner.MouseLeftButtonUp+=(_,_)=>{
					var picker=new OpenFileDialog{Filter="Image files|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp|All files|*.*"};
					if(picker.ShowDialog()!=true)return;
					var saved=SaveUserFile(picker.FileName);if(isBanner)draft.Banner=saved;else draft.Avatar=saved;
					// Only the About section writes the draft back to the account before saving.
					if(section=="About")account=draft;SaveAccounts();
					// Defer the rebuild so the preview holding this banner is not cleared while
					// its own handler is still running.
					Dispatcher.BeginInvoke(DispatcherPriority.Loaded,()=>UpdatePreview());
				};
			}
			foreach(var nameText in Descendants<FixedProfileName>(card).ToArray())AddNameEditHint(nameText,()=>OpenProfileEditor("Name",draft));
			// The bio is found by its 17 pt size and by its text matching the draft.
			foreach(var bioText in Descendants<TextBlock>(card).Where(text=> text.FontSize==17&&text.Text==draft.Bio).ToArray())AddNameEditHint(bioText,()=>OpenProfileEditor("About",draft));
			AddEffectEditHint(card,()=>OpenProfileEditor("Effects",draft));
			card.VerticalAlignment=VerticalAlignment.Top;
			preview.Children.Add(new Viewbox{Child=card,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Top});
		}
		void EditControl(string label,string value,Action<string> apply)
		{
			options.Children.Add(Text(label,17,true));
			var picker=new VisualColorPicker(value);
			picker.ColorChanged+=hex=>{apply(hex);UpdateProfileColors(preview, draft);};
			options.Children.Add(picker);
		}
		var back=LinkButton("Back to About","Back to About",Brushes.White);back.HorizontalAlignment=HorizontalAlignment.Left;
		back.Click+=(_,_)=>LeaveProfileSection(sectionOriginal);
		options.Children.Add(back);
		// On resize, only the art is replaced when a card exists; otherwise the preview is
		// rebuilt.
		preview.SizeChanged+=(_,_)=>{var card=ProfilePreviewCard(preview);if(card!=null)ReplaceProfileArt(card,draft);else UpdatePreview();};
	}
#endif
}
