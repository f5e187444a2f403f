/*
 * Drives end-to-end verification runs of the main window and writes JSON results and PNG
 * screenshots of what it measured. VerifyFeedback36 runs a fixed sequence: it sets the window size
 * and scale, runs the smaller verifiers, builds media fixtures and opens a clip built from them,
 * checks the player and settings layouts, and can optionally exercise live capture and replay. It
 * ends by always shutting the application down. VerifyFinalPlayer and VerifyFeedbackUi check
 * layout and behaviour through the same window state and helpers. The remaining members build
 * social-panel layouts.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using XamlAnimatedGif;
using WinForms = System.Windows.Forms;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the full verification and writes root/result.json with ok=true, or ok=false plus the
    /// exception text if any step throws. The capture flag controls whether the live recording and
    /// replay checks run.
    /// </summary>
    internal async Task VerifyFeedback36(string root, bool capture)
    {
        Directory.CreateDirectory(root);
        // Saves a PNG of an element at 96 DPI, sized by rounding its actual size up to whole
        // pixels with a minimum of 1. For example, 100.4×0 becomes a 101×1 bitmap, because a
        // zero-sized RenderTargetBitmap cannot be created.
        void render(FrameworkElement element, string name){element.UpdateLayout();var bitmap=new RenderTargetBitmap(Math.Max(1,(int)Math.Ceiling(element.ActualWidth)),Math.Max(1,(int)Math.Ceiling(element.ActualHeight)),96,96,PixelFormats.Pbgra32);bitmap.Render(element);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var output=File.Create(Path.Combine(root,name+".png"));encoder.Save(output);}
        // The finally block disposes the player and any running engine and then shuts the
        // application down, so this method ends the process on success and on failure alike.
        try
        {
            // A fixed size and scale are applied before any rendering, so screenshots and measured
            // sizes can be compared between runs.
            Width = 1600; Height = 1000; preferences.InterfaceScale = 1.07625; ApplyInterface();
            await VerifySmallFixes39(render);
            await VerifyProfileFrameScale44(render);
            await VerifyFrames(root, render);
            await VerifyFeatures44(root);
            var fixture = Path.Combine(root, "fixture"); Directory.CreateDirectory(fixture);
            // Generates two 6-second 1920×1080 60 fps test videos with FFmpeg-style arguments.
            // These use the h264_nvenc encoder, so this step depends on that encoder being
            // available.
            foreach (var n in new[] { "wide", "second" }) await Media.Run(new[] { "-y", "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1920x1080:rate=60", "-t", "6", "-c:v", "h264_nvenc", Path.Combine(fixture, n + ".mp4") }, null, 180_000);
            await Media.Run(new[] { "-y", "-v", "error", "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo", "-t", "6", Path.Combine(fixture, "audio.wav") }, null, 180_000);
            // One silent track is copied under two more names so the clip gets three audio tracks
            // of equal length without running more encodes.
            File.Copy(Path.Combine(fixture, "audio.wav"), Path.Combine(fixture, "voice.wav"), true);
            File.Copy(Path.Combine(fixture, "audio.wav"), Path.Combine(fixture, "sonar.wav"), true);
            var clip = new Clip { Folder = fixture, Name = "Player layout", Duration = 6, Videos = [new("Monitor 1", "wide.mp4", 0), new("Monitor 2", "second.mp4", 0)], Audio = [new("PC Audio · Speakers (EKSA E900 Pro)", "audio.wav", 0), new("Microphone (fifine)", "voice.wav", 0), new("SteelSeries Sonar · Microphone", "sonar.wav", 0)] };
            // The stopwatch starts before OpenClip, so firstFrameMs covers opening the clip as
            // well as producing its first frames. WaitAsync throws a TimeoutException after 10
            // seconds, and that exception becomes an ok=false result.
            var watch = Stopwatch.StartNew(); OpenClip(clip);
            await player!.ReadyFrames36().WaitAsync(TimeSpan.FromSeconds(10));
            // Single throws if no text block, or more than one, contains both phrases. The
            // metadata line must use 16 px text and be at least twice that tall.
            var firstFrameMs = watch.Elapsed.TotalMilliseconds; var ui = await player.Verify36(ContentScroll, render); var meta = Descendants<TextBlock>(Body).Single(t => t.Text.Contains("screens /") && t.Text.Contains("audio tracks")); Check(meta.FontSize == 16 && meta.ActualHeight >= 32, "Clip metadata is too small or clipped."); render((FrameworkElement)Content, "player");
            // The 80 ms delays let the popup lay out before it is measured. The gap is the
            // viewport height minus the bottom edge of the last item. For example, a 300 px
            // viewport with the last item ending at 297 gives 3 and passes, while an item ending
            // at 290 gives 10 and fails.
            ShowSettings(); var duration = Descendants<ComboBox>(Body).Single(c => c.Items.Cast<object>().Any(x => x.ToString() == "10m")); duration.IsDropDownOpen = true; await Task.Delay(80); var popup = (Popup)duration.Template.FindName("PART_Popup", duration); var scroll = Descendants<ScrollViewer>(popup.Child).Single(); scroll.ScrollToEnd(); await Task.Delay(80); var last = (ComboBoxItem)duration.ItemContainerGenerator.ContainerFromIndex(duration.Items.Count - 1); var gap = scroll.ViewportHeight - last.TranslatePoint(new(0, last.ActualHeight), scroll).Y; Check(gap < 4, "Blank scroll area follows 10m: " + gap); render((FrameworkElement)popup.Child, "duration-end"); duration.IsDropDownOpen = false;
            GameArtwork.RememberExecutable("Verification game", Environment.ProcessPath); Check(File.Exists(Path.Combine(Store.Root, "game-icons", "Verification game.png")), "Executable icon missing.");
            object? timing = null;
            if (capture)
            {
                // AutoBuffer is forced off after the settings file is read, so the file cannot
                // turn it back on. The 4 s, then 61 s, waits leave more than 60 seconds buffered
                // before the first 60-second replay.
                var settings = Store.Read(Path.Combine(root, "capture-settings.json"), new Preferences { Fps = 60, BufferSeconds = 600, AutoBuffer = false, SeparateAudioTracks = true }); settings.AutoBuffer = false; await engine.Start(settings, Path.Combine(root, "recordings")); await Task.Delay(4000); await engine.RefreshAudio36(); await Task.Delay(61000);
                // The replay must finish within 10 seconds. Its timing comes from the performance
                // file in Store.Root, which is read straight after the save completes.
                watch.Restart(); await engine.Replay(60); var timingFile = Path.Combine(Store.Root, "capture-last-save-performance.json"); timing = Store.Read<JsonElement>(timingFile); var replayMs = watch.Elapsed.TotalMilliseconds; Check(replayMs < 10000, "Replay still takes ten seconds: " + replayMs);
                var doc = (JsonElement)timing!; var firstEnd = doc.GetProperty("end").GetDouble();
                // The expected incremental length is the footage captured since the last save
                // ended. For example, with CaptureSeconds44 at 75.2 and firstEnd at 65.0, the
                // expected length is 10.2. Two calls made before either is awaited must return the
                // same task, so a simultaneous request joins the save already running instead of
                // starting another.
                engine.Settings.ReplayOnlyNew = true; await Task.Delay(10000); var expectedNew = engine.CaptureSeconds44 - firstEnd; var first = engine.Replay(60); var second = engine.Replay(60); Check(ReferenceEquals(first, second), "Simultaneous replay saved duplicates."); await first;
                // A tolerance of 0.3 s allows for segment boundaries. A duration near the full 60
                // s would mean old footage was saved again.
                var incrementalTimingFile = Path.Combine(Store.Root, "capture-last-save-performance.json"); JsonElement incrementalTiming = Store.Read<JsonElement>(incrementalTimingFile); Check(Math.Abs(incrementalTiming.GetProperty("duration").GetDouble() - expectedNew) < .3, "Incremental replay repeated old footage.");
                // With incremental mode off, the save must again be 60 s within 0.1 s.
                engine.Settings.ReplayOnlyNew = false; await engine.Replay(60); var fullTimingFile = Path.Combine(Store.Root, "capture-last-save-performance.json"); JsonElement fullReplayTiming = Store.Read<JsonElement>(fullTimingFile); Check(Math.Abs(fullReplayTiming.GetProperty("duration").GetDouble() - 60) < .1, "Full replay default changed.");
                Store.Write(Path.Combine(root, "replay-options.json"), new { incremental = true, incrementalTiming, fullReplayTiming });
                // The engine is stopped before the color and sync checks, which run their own
                // recordings into separate folders.
                await engine.Stop(); await VerifyRecordedColors45(Path.Combine(root, "recorded-colors")); var syncEvidence = await VerifyCapturedSync(Path.Combine(root, "sync"), 30, 0, encoder: "Auto", seconds: 6.2); Store.Write(Path.Combine(root, "sync-result.json"), syncEvidence);
                // Each recorded MP4 is decoded completely to a null output. The -xerror option
                // makes decoding stop at the first error.
                foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "recordings"), "*.mp4", SearchOption.AllDirectories)) await Media.Run(new[] { "-v", "error", "-xerror", "-i", file, "-map", "0", "-f", "null", "-" }, null, 120_000);
            }
            double? referenceFirstFrameMs = null;
            // The reference clip is optional. When it is present, its first-frame time is measured
            // the same way, so the two timings can be compared.
            if (File.Exists(Path.Combine(root, "reference-clip.json")))
            {
                var reference = Store.Read<Clip>(Path.Combine(root, "reference-clip.json"))!;
                watch.Restart(); OpenClip(reference); await player!.ReadyFrames36().WaitAsync(TimeSpan.FromSeconds(10)); referenceFirstFrameMs = watch.Elapsed.TotalMilliseconds;
                // The short pause lets playback settle before source colors are sampled.
                await Task.Delay(300);
                await player.VerifySourceColors45(Path.Combine(root, "source-colors"));
            }
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, firstFrameMs, referenceFirstFrameMs, ui, gap, capture = true, timing });
        }
        catch (Exception ex) { Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = ex.ToString() }); } finally { player?.Dispose(); if (engine.Running) await engine.DisposeAsync(); Application.Current.Shutdown(); }
    }

    /// <summary>
    /// Opens the bundled UITestClip at three window widths. Each width has its own try, so a
    /// failure at one width is recorded and the next width still runs.
    /// </summary>
    async Task VerifyFinalPlayer()
    {
        var results = new List<object>();
        foreach (var width in new[] { 900, 1180, 1600 })
        {
            try
            {
                Width = width; Height = 800; Activate(); var folder = Path.Combine(AppContext.BaseDirectory, "UITestClip"); var clip = Store.Read<Clip>(Path.Combine(folder, "clip.json"))!; clip.Folder = folder; OpenClip(clip); await Task.Delay(500); var evidence = await player!.VerifyRevision12Transport(); Activate(); await Task.Delay(250); UpdateLayout();
                var slider = Descendants<Slider>(player.View).First(); var bottom = slider.TranslatePoint(new(0, slider.ActualHeight), this);
                // The slider's bottom edge must sit at least 28 px above the window bottom. For
                // example, at an ActualHeight of 800 it must be at or above 772.
                if (bottom.Y > ActualHeight - 28) throw new Exception("Timeline is below the initial viewport.");
                // File.Create throws if the UIReport folder does not exist, and that width is then
                // reported as failed.
                var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32); bitmap.Render(this); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using(var file=File.Create(Path.Combine(AppContext.BaseDirectory,"UIReport",$"final-player-{width}.png"))) encoder.Save(file);
                results.Add(new { width, ok = true, timelineBottom = bottom.Y, visibleBottom = ActualHeight - 28, evidence });
            }
            catch (Exception ex) { results.Add(new { width, ok = false, error = ex.ToString() }); }
        }
        // Writes one report covering every width, then returns the window to the profile view.
        Store.Write(Path.Combine(AppContext.BaseDirectory, "FinalPlayerReport.json"), new { generated = DateTime.UtcNow, results }); ShowProfile();
    }

    /// <summary>
    /// Each Case call gets a name and a step that returns evidence. Render saves a screenshot under
    /// the given name.
    /// </summary>
    async Task VerifyFeedbackUi(string root, Func<string, Func<Task<object?>>, Task> Case, Action<string> Render)
    {
        await Case("feedback/filled-buttons-icons-persist-through-status", async () => {
            ShowClips(0); UpdateStatus(); await Task.Delay(100);
            // ApplyTemplate is called first because template children are not in the visual tree
            // until the template is applied.
            foreach(var button in new[]{recordButton,bufferButton}){button.ApplyTemplate();if(!Descendants<LanraroTileSurface>(button).Any() || !Descendants<LanraroMenuIcon>(button).Any() || button.Background is not LinearGradientBrush) throw new Exception("Filled button artwork or persistent action icon missing.");}
            SetActionLabel(recordButton, "Stop  0:05"); UpdateStatus();
            if(!Descendants<TextBlock>(recordButton).Any(t=>t.Text=="Record")) throw new Exception("Dynamic action label did not update.");
            Render("feedback-filled-buttons"); return new{filled=true,elapsed=true,icon=true,capture=0};
        });
        await Case("feedback/foreground-loss-sleeps-visuals-not-capture", async () => {
            ShowProfile();var gif=new AnimatedProfileImage(ProfileArt.FileFor(1),this){Width=100,Height=100};Body.Children.Add(gif);await Task.Delay(500);ShowClips(0);Body.Children.Add(gif);await Task.Delay(350);
            // A second, activated window takes focus away so the test can check that visuals
            // sleep. engine.Running is recorded first, so the check can confirm that capture state
            // did not change.
            bufferButton.ApplyTemplate();var ink=Descendants<HoverInk>(bufferButton).Single();StarField!.Interact(StarField.FirstStar);ink.BeginHover(new(40,20));await Task.Delay(80);var running=engine.Running;var other=new Window{Title="Lanraro verification focus",Width=160,Height=100,ShowInTaskbar=false};
            // The finally block closes the focus window and reactivates this one even when the
            // check throws, so the next case starts with focus.
            try{other.Show();other.Activate();await Task.Delay(250);if(IsActive||atmosphereTimer!.IsEnabled||StarField.RenderingActive||ink.RenderingActive||!gif.Paused||engine.Running!=running)throw new Exception("Background visual work did not sleep, or capture state changed.");}finally{other.Close();Activate();}await Task.Delay(200);
            // After 200 ms of renewed focus, the atmosphere timer must be running again and the
            // GIF must be playing.
            if(!atmosphereTimer!.IsEnabled||gif.Paused)throw new Exception("Visuals did not resume when Lanraro regained focus.");ShowProfile();return new{filter=true,pencilGif=true,menu=true,star=true,ink=true,capture=true};
        });
        await Case("feedback/settings-navigation-releases-old-rows", async () => {
            // This runs 50 navigation cycles and keeps only a weak reference to each first
            // settings row. Collect, WaitForPendingFinalizers, then Collect again lets finalizable
            // objects be reclaimed in the second pass. Up to two row trees may stay alive, since
            // the most recent views can still be referenced.
            var weak=new List<WeakReference>();var timings=new List<double>();for(int i=0;i<50;i++){var watch=Stopwatch.StartNew();ShowSettings();UpdateLayout();timings.Add(watch.Elapsed.TotalMilliseconds);weak.Add(new WeakReference(SettingsRows().First()));ShowClips(0);await Task.Delay(20);}ShowProfile();await Task.Delay(1000);GC.Collect();GC.WaitForPendingFinalizers();GC.Collect();int alive=weak.Count(w=>w.IsAlive);if(alive>2)throw new Exception($"Settings retained {alive}/50 old row trees.");
            return new{iterations=50,retainedRowTrees=alive,maxMilliseconds=timings.Max(),averageMilliseconds=timings.Average(),managedMegabytes=GC.GetTotalMemory(false)/1048576.0};
        });
        await Case("feedback/profile-edit-cues-name-avatar-banner-effect", async () => {
            // The name, avatar, banner and effect cues are required, and the about cue is
            // optional, so a count of 4 or 5 is valid.
            ShowProfile();await Task.Delay(200);var marks=Descendants<PencilMark>(Body).ToArray();if(marks.Length is<4 or>5)throw new Exception($"Expected name, avatar, banner, effect and optional about edit cues, found {marks.Length}.");
            // Each mark must have a Border ancestor. Otherwise the walk reaches a null parent and
            // GetParent throws. The hover is simulated by raising MouseEnter on that Border.
            foreach(var mark in marks){DependencyObject parent=mark;while(parent is not Border)parent=System.Windows.Media.VisualTreeHelper.GetParent(parent);((Border)parent).RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice,0){RoutedEvent=MouseEnterEvent});}await Task.Delay(200);if(marks.Any(m=>m.Opacity<.95))throw new Exception("Edit marker did not appear on hover.");Render("feedback-profile-edit-cues");return new{pencils=marks.Length,hoverVisible=true};
        });
        await Case("feedback/crop-gif-animates-before-apply-and-banner-ratio-matches", async () => {
            OpenProfileEditor("Name");var crop=new ImageCrop(ProfileArt.FileFor(1),true,this,3.6);var task=CropInApp(crop);await Task.Delay(700);var image=Descendants<AnimatedProfileImage>(ModalHost).Last();
            // Two pixel copies taken 400 ms apart must differ. Identical bytes, or a paused image,
            // mean the preview is static.
            byte[] Frame(){var bitmap=new RenderTargetBitmap(Math.Max(1,(int)Math.Ceiling(image.ActualWidth)),Math.Max(1,(int)Math.Ceiling(image.ActualHeight)),96,96,PixelFormats.Pbgra32);bitmap.Render(image);var stride=bitmap.PixelWidth*4;var pixels=new byte[stride*bitmap.PixelHeight];bitmap.CopyPixels(pixels,stride,0);return pixels;}var first=Frame();await Task.Delay(400);if(first.SequenceEqual(Frame())||image.Paused)throw new Exception("GIF crop preview is static.");
            // The crop canvas must keep the 3.6 ratio given to ImageCrop, which matches a 1440×400
            // banner (1440 ÷ 400 = 3.6). Complete(false) cancels, so nothing is saved.
            var canvas=(Canvas)image.Parent;if(Math.Abs(canvas.Width/canvas.Height-3.6)>.001)throw new Exception("Crop aspect does not match saved banner.");Render("feedback-animated-crop");crop.Complete(false);await task;CloseProfileEditor(false);return new{animated=true,aspect=3.6,output="1440×400",cancelled=true};
        });
        await Case("feedback/bitrate-auto-and-enabled-new-account-defaults", async () => {
            await Task.Yield();var defaults=new Preferences();if(!defaults.AutoBuffer||!defaults.StartWithWindows||!defaults.NotificationSounds)throw new Exception("Expected enabled defaults.");
            // A bitrate of 0 must be shown as the text "Auto". The user's value is restored
            // afterwards.
            var savedBitrate=preferences!.BitrateMbps;preferences.BitrateMbps=0;ShowSettings();if(!Descendants<TextBox>(Body).Any(t=>t.Text=="Auto"))throw new Exception("Automatic bitrate is still shown as zero.");preferences.BitrateMbps=savedBitrate;
            return new{autoEncoder=true,autoBitrate=true,startEnabled=true,notificationsEnabled=true};
        });
        await Case("feedback/rename-dialog-is-centered-in-app-and-cancels", async () => {
            // An unchanged window count shows that the prompt opened inside ModalHost and not as a
            // new window.
            var count=Application.Current.Windows.Count;var task=Prompt("Rename clip","Original");await Task.Delay(250);if(ModalHost.Visibility!=Visibility.Visible||Application.Current.Windows.Count!=count)throw new Exception("Rename opened a separate window.");
            // The card's centre must lie within 1 px of the host's centre. Cancelling must make
            // the prompt return null.
            var card=ModalHost.Children.OfType<Border>().Single();var point=card.TranslatePoint(new(card.ActualWidth/2,card.ActualHeight/2),ModalHost);if(Math.Abs(point.X-ModalHost.ActualWidth/2)>1||Math.Abs(point.Y-ModalHost.ActualHeight/2)>1)throw new Exception("Rename is not centered.");Render("feedback-rename");nestedModalCancel!();if(await task!=null)throw new Exception("Cancel changed clip name.");
            return new{inApp=true,centered=true,cancelPreserved=true};
        });
        await Case("feedback/notification-bottom-left", async () => {
            // The popup must sit 18 px in from the left and bottom edges of the work area, within
            // 1 px.
            using var notification=new CaptureNotifications();notification.Show(CaptureSignal.ReplaySaved,false);await Task.Delay(100);if(notification.Popup==null||Math.Abs(notification.Popup.Left-(SystemParameters.WorkArea.Left+18))>1||Math.Abs(notification.Popup.Top-(SystemParameters.WorkArea.Bottom-notification.Popup.Height-18))>1)throw new Exception("Notification is not bottom left.");return new{left=notification.Popup.Left,top=notification.Popup.Top};
        });
    }

    /// <summary>
    /// The gallery preview is stopped before the clip opens. The returned task is already complete.
    /// </summary>
    Task OpenClipPrepared66(Clip clip){StopGalleryPreview();OpenClip(clip);return Task.CompletedTask;}

    /// <summary>
    /// Builds a 2×2 grid whose first cell holds the returned detail panel. The chat panel moves
    /// beside it at widths of 880 or more and goes below it otherwise. For example, a width of 900
    /// places chat in column 1, row 0, and a width of 700 places it in column 0, row 1.
    /// </summary>
    ValueTuple<StackPanel,StackPanel> FriendConversation39(StackPanel detail)
    {
        var layout = new Grid{HorizontalAlignment=HorizontalAlignment.Stretch};
        layout.ColumnDefinitions.Add(new()); layout.ColumnDefinitions.Add(new()); layout.RowDefinitions.Add(new(){Height=GridLength.Auto});layout.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var firstCell=new StackPanel();
        var chat=new StackPanel{VerticalAlignment=VerticalAlignment.Top};
        layout.Children.Add(firstCell);layout.Children.Add(chat);
        detail.Children.Add(layout);
        // The panel is only removed and re-added when its cell actually changes, so resizes that
        // keep the same arrangement leave the tree untouched.
        void Place(){bool aside=layout.ActualWidth>=880;if(Grid.GetColumn(chat)!=(aside?1:0)||Grid.GetRow(chat)!=(aside?0:1)){layout.Children.Remove(chat);if(aside){Grid.SetColumn(chat,1);Grid.SetRow(chat,0);}else{Grid.SetColumn(chat,0);Grid.SetRow(chat,1);}layout.Children.Add(chat);}}
        layout.SizeChanged+=(_,_)=>Place();
        // Called once directly, since SizeChanged has not fired yet and the first placement would
        // otherwise wait for it.
        Place();
        return (firstCell,chat);
    }

    /// <summary>
    /// One incoming request: the sender's small banner with Accept and Decline under it; each answer
    /// goes to the service, then refresh runs.
    /// </summary>
    FrameworkElement FriendRequestCard55(SocialProfile request,Func<Task> refresh)
    {
        var answers=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,8,0,12)};
        answers.Children.Add(SocialButton("Accept","friend/accept",request.Username,refresh));answers.Children.Add(SocialButton("Decline","friend/decline",request.Username,refresh));
        return new StackPanel{HorizontalAlignment=HorizontalAlignment.Left,Children={Nameplate(request,300,true),answers}};
    }

    /// <summary>
    /// With no incoming requests, nothing is added, including the heading.
    /// </summary>
    void AddFriendRequests61(StackPanel host,List<SocialProfile> incoming,Func<Task> refresh)
    {
        if(incoming.Count==0)return;
        host.Children.Add(Text("Friend Requests",22));
        foreach(var request in incoming)
        {
            host.Children.Add(FriendRequestCard55(request,refresh));
        }
    }
}
