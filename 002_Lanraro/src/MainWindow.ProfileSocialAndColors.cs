using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Lanraro;

public partial class MainWindow
{
	void AddProfileSocial(string target, bool own, SocialProfile? remote = null)
	{
		if (account is not { Username: var user }) return;
		var host = new StackPanel
		{
			MaxWidth = 1080, HorizontalAlignment = HorizontalAlignment.Stretch,
			Margin = new Thickness(0, 15, 0, 0)
		};
		if (profileActivityHost != null) profileActivityHost.Children.Add(host);
		else Body.Children.Add(host);
		var view = new SocialView { owner = this, own = own, user = user, target = target, remote = remote, host = host, peopleSignature = "" };
		// When offline, only the own profile gets cached games and a notice. The function returns
		// before the tools and the polling loop are created.
		if (!SocialService.Connected(user))
		{
			if (own)
			{
				AddActivity(host, activity?.Games ?? new(), "", false, false);
				var friends=profileFriendsHost ?? host;
				friends.Children.Add(Text("Friends", 23, false));
				friends.Children.Add(Text("Friends are unavailable while offline. Reconnect to refresh your friends.", 16, true));
			}
			return;
		}
			if (own)
			{
				var tools = new WrapPanel();
				tools.Children.Add(Action("Search / Add friend", view.OnSearch));
				tools.Children.Add(Action("Refresh", view.OnShowProfile));
				host.Children.Add(tools);
			}
		var activityPanel = view.activityPanel = new StackPanel();
		host.Children.Add(activityPanel);
		if (own)
			AddActivity(activityPanel, OwnActivity(), activity?.CurrentGame ?? ownSocialCache?.CurrentGame ?? "", true, false);
		var peoplePanel = view.peoplePanel = new StackPanel { Tag = "CachedFriends", MinHeight = 130 };
		(profileFriendsHost ?? host).Children.Add(peoplePanel);
		var peopleSignature = "";
		// Cached friends are painted at once so the panel is filled before the first poll
		// finishes.
		if (own && ownFriendsCache is not null) view.RenderFriends(ownFriendsCache);
		_ = view.LoadSocialAsync();
		// Only OperationCanceledException ends this loop; any other failure waits 2 seconds and
		// tries again. Each pass waits up to 25 seconds for new activity, reloads both caches,
		// then repaints on the UI thread with the same signature string used for the first paint
		// below.
		_=Task.Run(async()=>{while(true){try{var d=Store.UserRoot(user);var since=SocialService.LastActivityGeneration();_=await SocialService.WaitActivity(d,since,TimeSpan.FromSeconds(25));ownSocialCache=await SocialService.Profile(user,user);ownFriendsCache=await SocialService.Friends(user);await Dispatcher.InvokeAsync(()=>view.RenderFriends(ownFriendsCache));}catch(OperationCanceledException){return;}catch{await Task.Delay(TimeSpan.FromSeconds(2));}}});
	}

	Button SocialButton(string label, string action, string target, Func<Task> refresh)
	{
		var button = Action(label, (_, _) => { });
		var pending = false;
		// action is captured and reassigned, so follow and unfollow alternate on each successful
		// click. A sent friend request leaves the button disabled.
		button.Click += async (_, _) =>
		{
			if (account is null) return;
			button.IsEnabled = false;
			try
			{
				await SocialService.Change(account.Username, action, target);
				if (action == "follow") { action = "unfollow"; SetActionLabel(button, "Unfollow"); }
				else if (action == "unfollow") { action = "follow"; SetActionLabel(button, "Follow"); }
				else if (action == "friend/request") { pending = true; SetActionLabel(button, "Request sent"); }
				// If refresh throws, the label has already switched and the error is only shown.
				await refresh();
			}
			catch (Exception e) { Notify(e.Message); }
			finally { button.IsEnabled = !pending; }
		};
		return button;
	}

	void AddPerson(Panel host, SocialProfile person)
	{
		// The snapshot is stored before the card is built. A click reloads the profile and falls
		// back to this snapshot if loading fails.
		profileSnapshots52[person.Username] = person;
		var card = IdentityButton55(person, 300, true, async (_, _) => { try { var current = await SocialService.Profile(account!.Username, person.Username); profileSnapshots52[person.Username] = current; } catch { } await ShowRemoteProfile(person.Username); });
		host.Children.Add(card);
	}

	void SearchFriends() => ShowFriends(null);

	/// <summary>
	/// A hash of an element's rendered pixels.
	/// </summary>
	static string RenderHash(FrameworkElement element) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(RenderContentPixels(element)));

	void InstallProfileStatus42(Grid card, Account person, FixedProfileName name, bool editable, Border lower)
	{
		// Other people with a blank status get no bubble; the owner gets a "Set status"
		// placeholder.
		if (!editable && string.IsNullOrWhiteSpace(person.StatusText)) return;
		var status = StatusBubble(string.IsNullOrWhiteSpace(person.StatusText) ? "Set status" : person.StatusText, person);
		status.HorizontalAlignment = HorizontalAlignment.Left;
		status.VerticalAlignment = VerticalAlignment.Top;
		status.Margin = new Thickness(156, 8, 0, 0);
		Grid.SetRow(status, 1); Panel.SetZIndex(status, 12); card.Children.Add(status);
		var positioning = false;
		card.Loaded += (_, _) => position();
		card.SizeChanged += (_, _) => position();
		if (editable)
		{
			status.Cursor = Cursors.Hand;
			status.ToolTip = "Edit status";
			// A null result means the prompt was cancelled. If saving fails, the previous status
			// is restored and saved.
			status.MouseLeftButtonUp += async (_, _) => { var previous = account!.StatusText; var value = await Prompt("Status", account.StatusText); if (value == null) return; account.StatusText = value; try { SaveProfile(); } catch { account.StatusText = previous; SaveProfile(); } };
		}
		void position()
		{
			// A zero height means the lower border is not laid out yet. The flag blocks re-entry
			// while alignment and margin change.
			if (positioning || lower.ActualHeight <= 0) return;
			positioning = true;
			var overlap = name.OverlapsStatus(card.ActualWidth, lower.ActualHeight, status.DesiredSize.Width);
			status.VerticalAlignment = overlap ? VerticalAlignment.Bottom : VerticalAlignment.Top;
			status.Margin = overlap ? new Thickness(156, 0, 0, 8) : new Thickness(156, 8, 0, 0);
			positioning = false;
		}
	}

	/// <summary>
	/// Only an exact "#RRGGBB" is accepted; null, "#ABC" and "#FF000000" all use the fallback. The
	/// fallback itself is not checked and must be a color ColorConverter accepts.
	/// </summary>
	internal static SolidColorBrush ProfileBrush(string? hex, string fallback = "#100C12") => new((Color)ColorConverter.ConvertFromString(System.Text.RegularExpressions.Regex.IsMatch(hex ?? "", @"\A#[0-9a-fA-F]{6}\z") ? hex! : fallback));
	/// <summary>
	/// "Minecraft" and any name not in NameFonts resolve to the bundled Minecraft font.
	/// </summary>
	internal FontFamily ProfileFont(string name) => name != "Minecraft" && NameFonts.Contains(name) ? new FontFamily(new Uri("pack://application:,,,/"), $"./Assets/Fonts/#{name}") : new FontFamily(new Uri("pack://application:,,,/"), "./Assets/#Minecraft");
	string? ChooseProfileColor(string initial)
	{
		var dialog = Dialog("Choose color"); dialog.Width = 450;
		var panel = new StackPanel(); panel.Children.Add(Text("Choose color", 24, false));
		var swatch = new Border { Height = 64, CornerRadius = new CornerRadius(8), Background = ProfileBrush(initial), Margin = new Thickness(0, 0, 0, 14) };
		panel.Children.Add(swatch);
		var hex = new TextBox { Text = initial, MaxLength = 7 }; panel.Children.Add(hex);
		// The updating flag stops sliders and the hex box from setting each other in a loop.
		var sliders = new Slider[3]; var labels = new TextBlock[3]; var updating = false; var start = ProfileBrush(initial).Color;
		for (var index = 0; index < 3; index++)
		{
			var captured = index; panel.Children.Add(Text(new[] { "Red", "Green", "Blue" }[index], 13, true));
			var row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
			sliders[index] = new Slider { Minimum = 0, Maximum = 255, Value = new[] { start.R, start.G, start.B }[index], IsSnapToTickEnabled = true, TickFrequency = 1, Margin = new Thickness(0, 0, 8, 12) };
			// The label shows the channel as a percentage: 128 shows "50%" and 255 shows "100%".
			labels[index] = new TextBlock { Text = $"{sliders[index].Value / 2.55:0}%" };
			row.Children.Add(sliders[index]); Grid.SetColumn(labels[index], 1); row.Children.Add(labels[index]); panel.Children.Add(row);
				// The label updates even during a sync so it follows hex edits. Slider values
				// become uppercase hex, so 255,128,0 gives "#FF8000".
				sliders[index].ValueChanged += (_, _) => { labels[captured].Text = $"{sliders[captured].Value / 2.55:0}%"; if (updating) return; updating = true; hex.Text = $"#{(int)sliders[0].Value:X2}{(int)sliders[1].Value:X2}{(int)sliders[2].Value:X2}"; swatch.Background = ProfileBrush(hex.Text); updating = false; };
		}
			// Partial input is ignored until the box holds a complete six-digit code.
			hex.TextChanged += (_, _) => { if (updating || !System.Text.RegularExpressions.Regex.IsMatch(hex.Text, @"\A#[0-9a-fA-F]{6}\z")) return; updating = true; var color = ProfileBrush(hex.Text).Color; sliders[0].Value = color.R; sliders[1].Value = color.G; sliders[2].Value = color.B; swatch.Background = ProfileBrush(hex.Text); updating = false; };
		var palette = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
		string[] swatches = ["#000000", "#100C12", "#EEE7EA", "#FF9CAA", "#F4D64A", "#45BDD0", "#8879D9", "#B37451", "#6BA782", "#5E657A"];
		foreach (var value in swatches)
		{
			var button = new Button { Width = 32, Height = 32, Padding = new Thickness(0), Background = ProfileBrush(value), ToolTip = value, Content = new Border { Width = 18, Height = 18, Background = ProfileBrush(value) } };
			button.Click += (_, _) => hex.Text = value; palette.Children.Add(button);
		}
		panel.Children.Add(palette);
		// Apply closes the dialog only while the text is a valid code.
		var actions = new WrapPanel(); actions.Children.Add(Action("Apply", (_, _) => { if (System.Text.RegularExpressions.Regex.IsMatch(hex.Text, @"\A#[0-9a-fA-F]{6}\z")) dialog.DialogResult = true; })); actions.Children.Add(Action("Cancel", (_, _) => dialog.DialogResult = false)); panel.Children.Add(actions);
		dialog.Content = panel;
		// Cancel or closing the window returns the initial value unchanged. An applied value is
		// upper-cased, so "#ff8000" becomes "#FF8000".
		return dialog.ShowDialog() == true ? hex.Text.ToUpperInvariant() : initial;
	}
	async Task VerifyProfileMedia(string root, Func<string, Func<Task<object?>>, Task> test)
	{
		var hashes = new HashSet<string>(); var sheet = new UniformGrid { Columns = 5 };
		var effects = new EffectTest { owner = this, hashes = hashes, sheet = sheet, root = root };
		// Effects 1 to 30 are tested, so Names[0] is never used. The audio hash and silence check
		// skip the first 40 bytes; silent means every byte is within ±1 as signed.
#if LEFT_OUT // written against another program's avatar effects (EmojiImage, AvatarEffect, Ui, ProfileArt.Emoji, a VideoCapture method, ProjectAvatarAudio); EffectCheck is this program's
		for (var i = 1; i <= 30; i++) { var choice = i; await test($"profile/effect/{ProfileArt.Names[i]}", async () => { var emoji = EmojiImage.Create(ProfileArt.Emoji(choice), Ui.TooltipPx); var a = await AvatarEffect.Create(new Account(), emoji, IsLoaded); if (a is null) return null; for (var t = 0.0; t <= AvatarEffect.Loop; t += 1.0 / MusicMotionFps70) a.Transform(t); var video = a.Panel is { IsLoaded: false } panel ? await VideoCapture(panel, 3.2, box: AvatarEffect.Box).ContinueWith(_ => (object?)null) : null; if (video is null) { var frames = a.FrameCache(MusicMotionFps70); var audio = a.AudioWave(AvatarEffect.Loop); ProjectAvatarAudio(ref frames, ref audio, AvatarEffect.Loop, MusicMotionFps70, AvatarEffect.DoubleRows); var wave = File.OpenRead(audio); using var reader = new BinaryReader(wave); reader.BaseStream.Seek(40, SeekOrigin.Begin); var bytes = reader.ReadBytes((int)reader.BaseStream.Length); hashes.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))); video = new { frames = frames.Count, silent = bytes.All(x => Math.Abs((sbyte)x) <= 1) }; } if (a.Panel is not null) { a.Panel.Measure(new Size(420, 300)); a.Panel.Arrange(new Rect(0, 0, 420, 300)); sheet.Children.Add(new Border { Child = a.Panel, Margin = new Thickness(7) }); } emoji.Discard(); return new { choice, hash = a.FrameHash(0, MusicMotionFps70), video }; }); }
#else
		for (var i = 1; i <= 30; i++) await test($"profile/effect/{ProfileArt.Names[i]}", new EffectCheck { choice = i, test = effects }.RunAsync);
#endif
		sheet.Measure(new Size(1200, 1000)); sheet.Arrange(new Rect(0, 0, 1200, sheet.DesiredSize.Height));
		// At 96 dpi one unit is one pixel; the height is rounded up to whole pixels.
		var target = new RenderTargetBitmap(1200, (int)Math.Ceiling(sheet.ActualHeight), 96, 96, PixelFormats.Pbgra32); target.Render(sheet);
		var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(target)); using (var stream = File.Create(Path.Combine(root, "profile-effects.png"))) encoder.Save(stream);
		await test("profile/effect-animation-hides-and-minimizes", effects.RunAnimationTest);
		var source = effects.source = Path.Combine(root, "animated-source.gif");
		// This creates a 128x96 test pattern at 10 fps for 1.5 seconds (15 frames), set to loop
		// forever.
		await Media.Run(["-y","-v","error","-f","lavfi","-i","testsrc2=size=128x96:rate=10","-t","1.5","-loop","0",source]);
		foreach (var banner in new[] { false, true })
			foreach (var shifted in new[] { false, true })
				await test("profile/gif-" + (banner ? "banner" : "avatar") + "-" + (shifted ? "shifted" : "center"), async () =>
				{
					// The sizes are 140x140 for the centered avatar, 315x100 for the shifted
					// avatar and 900x300 for the banner.
					var wide = banner || shifted; var w = wide ? (banner ? 900d : 315) : 140; var h = wide ? (banner ? 300d : 100) : 140;
					var media = new AnimatedProfileImage(source, this) { Width = w, Height = h };
					// The banner briefly holds a margin of minus half its width (-450), then the
					// animation is cleared, which restores the local margin.
					if (banner) { media.BeginAnimation(MarginProperty, new ThicknessAnimation(new Thickness(-w / 2), TimeSpan.Zero) { FillBehavior = FillBehavior.HoldEnd }); await Task.Delay(100); media.BeginAnimation(MarginProperty, null); }
					Window probe = new()
					{
						Width = 900, Height = 420, WindowStyle = WindowStyle.None, AllowsTransparency = true,
						Background = Brushes.Transparent, Owner = this, Content = media
					};
					// At 124% scaling or more, the probe size is rounded up to whole device
					// pixels.
					if (VisualTreeHelper.GetDpi(this).DpiScaleY >= 1.24)
					{
						var dpi = VisualTreeHelper.GetDpi(this).DpiScaleY;
						probe.Width = Math.Ceiling(probe.Width * dpi) / dpi;
						probe.Height = Math.Ceiling(probe.Height * dpi) / dpi;
					}
					var avatar = media.Source is not null;
					probe.Show();
					var rendered = RenderHash(probe.Content as FrameworkElement ?? throw new InvalidOperationException("missing GIF render target"));
					await Task.Delay(220);
					return new { avatar, banner, shifted, editor = wide, frame = media.ProcessedHash, source = media.SourceHash, rendered };
				});
		// The run ends by writing effect 1 to the saved profile.
		account.ProfileEffect=1;
		SaveProfile();
		ShowProfile();
	}
	internal async Task<object?> VerifyProfileViewport63(string root,string gif)
	{
		if(!File.Exists(gif)||!Path.GetExtension(gif).Equals(".gif",StringComparison.OrdinalIgnoreCase)) throw new IOException("A local animated GIF fixture is required.");
		Directory.CreateDirectory(root);var checks=new List<string>();var starts=AnimatedProfileImage.StartedCount;
		Window probe=new()
		{Width=360,Height=320,Left=Left+40,Top=Top+40,Title="Profile viewport verification",ShowInTaskbar=false,Owner=this,Background=Brushes.Black,Tag="Lanraro.AnimatedNotification"};
		// The close state is tracked so the finally block never closes the probe twice.
		var closed=false;probe.Closed+=(_,_)=>closed=true;
		var first=new AnimatedProfileImage(gif,probe){Width=160,Height=110};
		var last=new AnimatedProfileImage(gif,probe){Width=160,Height=110};
		// The 650-high spacer in a 320-high window keeps the last GIF outside the viewport until
		// scrolled.
		var content=new StackPanel();content.Children.Add(first);content.Children.Add(new Border{Height=650});content.Children.Add(last);
		var scroll=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Visible,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
		probe.Content=scroll;
		try
		{
			fact(!first.SourceInitialized&&!last.SourceInitialized,"Constructed images do not start GIF decoder or frame-cache tasks.");
			probe.Show();probe.UpdateLayout();
			await wait(()=>first.SourceInitialized&&!first.Paused&&first.SourceStartCount==1,"The first visible GIF starts and plays.");
			await done(first);
			fact(!last.SourceInitialized&&last.SourceStartCount==0,"The loaded offscreen GIF keeps its static first frame without a decoder.");
			fact(last.IsLoaded&&last.IsVisible&&!last.InViewport,"The deferred image is a real loaded child outside the native viewport.");
			scroll.ScrollToBottom();probe.UpdateLayout();
			await wait(()=>last.SourceInitialized&&last.SourceStartCount==1&&!last.Paused&&first.Paused,"Scrolling starts the newly visible GIF and pauses the first.");
			await done(last);fact(first.SourceStartCount==1&&last.SourceStartCount==1,"Each GIF decoder starts once.");
			scroll.ScrollToTop();probe.UpdateLayout();
			await wait(()=>!first.Paused&&last.Paused,"Scrolling back resumes the first GIF and pauses the last.");
			await done(first);fact(first.SourceStartCount==1&&last.SourceStartCount==1,"Returning to a previous GIF reuses its animator and sequence.");
			probe.WindowState=WindowState.Minimized;
			await wait(()=>first.Paused&&last.Paused,"Minimizing the owner pauses all initialized GIFs.");
			probe.WindowState=WindowState.Normal;probe.UpdateLayout();
			await wait(()=>!first.Paused&&last.Paused,"Restoring the owner resumes only the visible GIF.");
			probe.Close();await Task.Delay(100);
			fact(!first.SourceInitialized&&!last.SourceInitialized,"Unloading releases both GIF sources.");
			var result=new {migrated=true,checks,sharedStarts=AnimatedProfileImage.StartedCount-starts,first=first.SourceStartCount,last=last.SourceStartCount};
			Store.Write(Path.Combine(root,"viewport63.json"),result);return result;
		}
		catch(Exception error)
		{
			// A result file is written on failure too, listing the checks that passed before the
			// error.
			Store.Write(Path.Combine(root,"viewport63.json"),new{migrated=false,error=error.ToString(),checks,sharedStarts=AnimatedProfileImage.StartedCount-starts});
			throw;
		}
		finally{if(!closed)probe.Close();}
		void fact(bool condition,string check)
		{
			if(!condition)throw new IOException(check);
			checks.Add(check);
		}
		async Task wait(Func<bool> condition,string check)
		{
			// This polls up to 50 times at 100 ms, about 5 seconds, then tests once more.
			for(var attempt=0;attempt<50&&!condition();attempt++)await Task.Delay(100);
			fact(condition(),check);
		}
		async Task done(AnimatedProfileImage image)
		{
			// After 500 ms the image must still be animating.
			await Task.Delay(500);
			fact(!image.Paused,"The visible GIF keeps playing.");
		}
	}
	async Task VerifyRecordedColors45(string root)
	{
		Directory.CreateDirectory(root);
		var blocks=new StackPanel{Orientation=Orientation.Horizontal};
		foreach(var c in new[]{Color.FromRgb(32,32,32),Color.FromRgb(128,128,128),Color.FromRgb(240,240,240),Color.FromRgb(192,48,64)})
			blocks.Children.Add(new Border{Width=120,Height=180,Background=new SolidColorBrush(c)});
		// The first entry of AllScreens is used, and its Bounds are in physical pixels.
		var screen=System.Windows.Forms.Screen.AllScreens[0].Bounds;
		var fixture=new Window{Owner=this,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,Width=480,Height=180,Left=screen.Left+100,Top=screen.Top+100,Topmost=true,ShowInTaskbar=false,Content=blocks};
		// The Saved handler is removed and the engine stopped in finally, even when a check
		// throws.
		Clip? saved=null;System.Action<Clip> onSaved=clip=>saved=clip;engine.Saved+=onSaved;
		try
		{
			fixture.Show();await Task.Delay(200);
			// (60,90) is the center of each 120x180 block. PointToScreen returns device pixels,
			// which is the unit screen Bounds also use.
			var points=blocks.Children.OfType<Border>().Select(b=>b.PointToScreen(new Point(60,90))).ToArray();
			var expected=new List<System.Drawing.Color>();
			// Each reference color is read back from the desktop, one pixel at the center of each
			// block, rather than taken from the brush.
			using(var bitmap=new System.Drawing.Bitmap(1,1))using(var graphics=System.Drawing.Graphics.FromImage(bitmap))
				foreach(var p in points)
				{
					graphics.CopyFromScreen((int)p.X,(int)p.Y,0,0,new System.Drawing.Size(1,1));
					expected.Add(bitmap.GetPixel(0,0));
				}
			await engine.Start(new Preferences{Fps=60,AutoBuffer=false,BufferSeconds=30,Quality=23},Path.Combine(root,"clips"));
			// The clip is taken 1.8 seconds after start, runs about 3.2 seconds, and is sampled at
			// 0.5 seconds.
			await Task.Delay(1800);
			await engine.ToggleRecording();await Task.Delay(3200);await engine.ToggleRecording();await engine.Stop();
			if(saved is null)throw new IOException("No color recording saved");
			var image=Path.Combine(root,"recorded.png");
			await Media.Run(["-y","-v","error","-ss","0.5","-i",Path.Combine(saved.Folder,saved.Videos[0].File),"-frames:v","1",image]);
			var frame=new FormatConvertedBitmap(new BitmapImage(new Uri(image)),PixelFormats.Bgr32,null,0);
			var pixels=new byte[frame.PixelWidth*frame.PixelHeight*4];frame.CopyPixels(pixels,frame.PixelWidth*4,0);
			double error=0;
			for(var i=0;i<points.Length;i++)
			{
				// This assumes the recording covers the first screen from its top-left corner at
				// one frame pixel per screen pixel.
				int x=(int)(points[i].X-screen.Left),y=(int)(points[i].Y-screen.Top);
				// Bgr32 uses 4 bytes per pixel and a stride of width*4. For example, pixel (10,2)
				// in a 1920-wide frame starts at (2*1920+10)*4 = 15400.
				var at=(y*frame.PixelWidth+x)*4;
				// The expected values are reordered to B,G,R to match the byte order of Bgr32.
				var e=new[]{expected[i].B,expected[i].G,expected[i].R};
				// The error is the largest difference on any single channel across all patches,
				// and the limit is 8.
				for(var c=0;c<3;c++)error=Math.Max(error,Math.Abs(pixels[at+c]-e[c]));
			}
			Store.Write(Path.Combine(root,"result.json"),new{closed=error<=8,maxError=error,detail="Physical desktop patch pixels versus recorded MP4 decoded independently"});
			if(error>8)throw new IOException("Recording colors differ from screen: "+error);
		}
		finally{fixture.Close();engine.Saved-=onSaved;if(engine.Running)await engine.Stop();}
	}

	void DragMaximizedTitle(MouseButtonEventArgs e)
	{
		// The grab point is kept as a fraction of the width, for example x=300 in a 1200-wide
		// window gives 0.25. Math.Max guards against a zero width.
		var start=e.GetPosition(this);var fraction=start.X/Math.Max(1,ActualWidth);
		MouseEventHandler? move=null;MouseButtonEventHandler? up=null;
		// A release without a drag drops the handlers. If the window is no longer maximized, it is
		// placed so the cursor keeps its grab point.
		up=(_,_)=>{MouseMove-=move;MouseLeftButtonUp-=up;if(WindowState==WindowState.Maximized)return;var p=PointToScreen(Mouse.GetPosition(this));Left=p.X-ActualWidth*fraction;Top=p.Y-start.Y;};
		// Dragging starts only after the pointer moves the drag distance on either axis while the left
		// button is still pressed, because DragMove requires a pressed left button. Both handlers
		// are removed first so they never fire again.
		move=(_,args)=>{if(args.LeftButton!=MouseButtonState.Pressed)return;var p=args.GetPosition(this);if(Math.Max(Math.Abs(p.X-start.X),Math.Abs(p.Y-start.Y))>=SystemParameters.MinimumHorizontalDragDistance){MouseMove-=move;MouseLeftButtonUp-=up;ReleaseMouseCapture();DragMove();}};
		MouseMove+=move;MouseLeftButtonUp+=up;CaptureMouse();
	}
}
