#if LEFT_OUT // namespace Lanraro.Verification exists nowhere in the program
using Lanraro.Verification;
#endif

using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using System.Windows.Forms;
using System.Windows.Controls;
using Panel = System.Windows.Controls.Panel;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace Lanraro;

public partial class MainWindow
{
    async Task<object> VerifyRevision24Engine(string root) {
        using var devices = new MMDeviceEnumerator();
        var selected = devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Concat(devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            .Where(d => d.DataFlow == DataFlow.Render && d.FriendlyName.Contains("EKSA", StringComparison.OrdinalIgnoreCase) ||
                d.DataFlow == DataFlow.Capture && (d.FriendlyName.Contains("fifine", StringComparison.OrdinalIgnoreCase) ||
                    d.FriendlyName.Contains("Sonar - Microphone", StringComparison.OrdinalIgnoreCase)))
            .Select(d => {
                // Only the endpoint ID and whether it is an output are kept, because each device
                // object is disposed as soon as it has been read.
                var value = (d.ID, d.DataFlow == DataFlow.Render);
                d.Dispose();
                return value;
            })
            .ToArray();
        // Every selected endpoint, output or microphone, is enabled for recording, so each saved
        // clip should carry exactly selected.Length audio tracks.
        var microphones = selected.Select(d => d.Item1).ToList();
        var preferences = new Preferences {
            SeparateAudioTracks = true,
            AutoBuffer = false,
            Fps = 60,
            ReplaySeconds = 6,
            BufferSeconds = 12,
            EnabledAudio = microphones,
            ExtraSystemAudio = selected.Where(d => d.Item2).Select(d => d.Item1).ToList(),
            DisabledDisplays = System.Windows.Forms.Screen.AllScreens.Skip(1).Select(s => s.DeviceName).ToList()
        };
        Clip? saved = null;
        // The handler keeps whichever clip the Saved event reported last, so later checks on saved
        // refer to the most recent save.
        void onSaved(Clip clip) => saved = clip;
        engine.Saved += onSaved;
        try {
            await engine.Start(preferences, Path.Combine(root, "engine-clips"));
            // Eight seconds of capture gives the buffer more than the six seconds requested by the
            // replay below.
            await Task.Delay(8000);
            await engine.Replay(6);
            Check(saved != null && saved.Audio.Count == selected.Length, "Saved replay lost a selected microphone or output.");
            foreach(var track in saved!.Audio) {
                // A six-second replay may come up to 0.1 s short before it counts as truncated.
                Check(await  Media.Duration(Path.Combine(saved.Folder, track.File))>=5.9, "Saved microphone audio ended early.");
                // -xerror makes the decoder fail on the first error, and the null output means the
                // file is only decoded, never written.
                await Media.Run(["-v","error","-xerror","-i",Path.Combine(saved.Folder,track.File),"-f","null","-"]);
            }
            foreach(var recorded in new[] { saved }) {
            foreach(var movie in recorded.PublicFiles) {
                var probe = JsonDocument.Parse(await Media.Run(["-v","error","-select_streams","a","-show_streams","-of","json",movie],Media.Probe)).RootElement;
                var streams = probe.GetProperty("streams");
                Check(streams.GetArrayLength() == selected.Length, "Public MP4 did not retain separate audio tracks.");
                await Media.Run(["-v","error","-xerror","-i",movie,"-map","0:a","-f","null","-"]);
                for(int i=0;i<recorded.Audio.Count;i++) {
                    // Each source file holds a single track, so a:0 is used here, while the
                    // published movie is read at track a:i.
                    var originalPackets=await Media.Run(["-v","error","-select_streams","a:0","-show_packets","-show_entries","packet=data_hash","-show_data_hash","sha256","-of","csv=p=0",Path.Combine(recorded.Folder,recorded.Audio[i].File)],Media.Probe);
                    var publishedPackets=await Media.Run(["-v","error","-select_streams","a:"+i,"-show_packets","-show_entries","packet=data_hash","-show_data_hash","sha256","-of","csv=p=0",movie],Media.Probe);
                    var original=originalPackets.Split('\n',StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    // Each published packet hash must appear among the source hashes. A subset is
                    // enough, so a trimmed track passes but any re-encoded packet fails. Order and
                    // duplicate packets are not compared.
                    Check(publishedPackets.Split('\n',StringSplitOptions.RemoveEmptyEntries).All(original.Contains),"Published audio was re-encoded or altered.");
                }
            }
            }
            await engine.ToggleRecording();
            await Task.Delay(4000);
            await engine.ToggleRecording();
            // This runs after the manual recording has stopped, so saved is whatever clip the
            // Saved handler received last.
            Check(saved.SeparateAudioTracks, "Manual recording did not remember separate audio mode.");
            foreach(var recorded in new[] { saved }) {
            foreach(var movie in recorded.PublicFiles) {
                var probe = JsonDocument.Parse(await Media.Run(["-v","error","-select_streams","a","-show_streams","-of","json",movie],Media.Probe)).RootElement;
                var streams = probe.GetProperty("streams");
                Check(streams.GetArrayLength() == selected.Length, "Public MP4 did not retain separate audio tracks.");
                await Media.Run(["-v","error","-xerror","-i",movie,"-map","0:a","-f","null","-"]);
                for(int i=0;i<recorded.Audio.Count;i++) {
                    var originalPackets=await Media.Run(["-v","error","-select_streams","a:0","-show_packets","-show_entries","packet=data_hash","-show_data_hash","sha256","-of","csv=p=0",Path.Combine(recorded.Folder,recorded.Audio[i].File)],Media.Probe);
                    var publishedPackets=await Media.Run(["-v","error","-select_streams","a:"+i,"-show_packets","-show_entries","packet=data_hash","-show_data_hash","sha256","-of","csv=p=0",movie],Media.Probe);
                    var original=originalPackets.Split('\n',StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    Check(publishedPackets.Split('\n',StringSplitOptions.RemoveEmptyEntries).All(original.Contains),"Published audio was re-encoded or altered.");
                }
            }
            }
            OpenClip(saved);
            await player.VerifyAutomaticStart().WaitAsync(TimeSpan.FromSeconds(12));
            player.PauseForBackground();
            // The player is disposed and cleared before the next replay, so no video surface from
            // this check stays open.
            player.Dispose();
            player = null;
            engine.SetSeparateAudio(false);
            await engine.Replay(6);
            Check(!saved.SeparateAudioTracks,"Combined audio mode did not update live.");
            foreach(var movie in saved.PublicFiles) {
                using var probe=JsonDocument.Parse(await Media.Run(["-v","error","-select_streams","a","-show_streams","-of","json",movie],Media.Probe));
                var streams=probe.RootElement.GetProperty("streams");
                // In combined mode the same public files must now hold exactly one mixed audio
                // stream.
                Check(streams.GetArrayLength()==1,"Combined audio regression.");
                await Media.Run(["-v","error","-xerror","-i",movie,"-map","0:a","-f","null","-"]);
            }
            return new { vod=true,wav=true,ownership=true,persistence=true,manual=true,combined=true,duration=saved.Duration,audioTracks=selected.Length,names=saved.Audio.Select(a=>new{a.Name,a.Role}).ToArray(),player=true };
        } finally {
            // The handler is detached before stopping, so later saves cannot overwrite saved.
            engine.Saved -= onSaved;
            await engine.Stop();
        }
    }
    internal async Task VerifyRevision25(string folder)
    {
        var root=Path.Combine(AppContext.BaseDirectory,"Ui25Report");
        Directory.CreateDirectory(root);
        // Renders target alone into <name>.png under root and hands back the image.
        BitmapSource Checkpoint(string name,FrameworkElement target)=>new CaptureProbe{owner=this,root=root}.Snapshot(name,target);
        verifyingCore=true;
        var evidence=new List<object>();
        string? phase="setup";
        var stalls=new List<object>();
        var beat=Stopwatch.StartNew();
        double lastBeat=0,maxBeat=0;
        // Send priority lets the heartbeat tick ahead of normal UI work, so a gap between ticks
        // measures how long the dispatcher was blocked.
        var timer=new DispatcherTimer(DispatcherPriority.Send){Interval=TimeSpan.FromMilliseconds(10)};
        timer.Tick += (_,_) => {
            var now=beat.Elapsed.TotalMilliseconds;
            // Ticks at 100 ms and 180 ms give an 80 ms gap, which is over 65 and is logged as a
            // stall under the current phase.
            if(now-lastBeat>65)stalls.Add(new{phase,gap=now-lastBeat});
            maxBeat=Math.Max(maxBeat,now-lastBeat);
            lastBeat=now;
        };
        try
        {
            await Task.Delay(600);
            await InstalledGames.Refresh();
            ShowProfile();
            await Task.Delay(150);
            // Requirement: friends live below the profile card, not under Activity.
            Require((profileFriendsHost?.Parent as StackPanel)?.Children.OfType<Grid>().Any()==true,"Friends are not beneath the profile card.");
            Require(!profileActivityHost.Children.OfType<StackPanel>().Any(h=>Descendants<StackPanel>(h).Any(s=>Equals(s.Tag,"CachedFriends"))),"Friends still under Activity.");
            evidence.Add(new{dedicatedColumn=true});

            // Requirement: every picture/style remains complete at the tall layout and at full width.
            account.Avatar=Path.Combine(AppContext.BaseDirectory,"Assets","Lanraro-presence.png");
            int visible=0;
            foreach(var width in new[]{1000,1400}) {
                Width=width;Height=900;
                // Style 0 is skipped, and each remaining frame style is checked at both widths.
                for(int style=1;style<ProfileFrame.Names.Length;style++) {
                    account.ProfileFrame=style;
                    OpenProfileEditor("Profile frame",null);
                    await Task.Delay(260);
                    UpdateLayout();
                    var overlay=Descendants<ProfileFrame>(ModalHost).Single(f=>f.OutsideContent);
                    var overlayHost=(Grid)overlay.Parent!;
                    var modal=(Grid)overlayHost.Parent;
                    var shot=Checkpoint($"frame-{width}-{style}",modal);
                    var overlayOrigin=overlay.TranslatePoint(new(),modal);
                    // The buffer holds four bytes per pixel. For a 200×100 shot that is 80,000
                    // bytes with a stride of 800.
                    var pixels=new byte[shot.PixelWidth*shot.PixelHeight*4];
                    shot.CopyPixels(pixels,shot.PixelWidth*4,0);
                    int content=0;
                    for(int y=0;y<shot.PixelHeight;y++)
                    for(int x=0;x<shot.PixelWidth;x++) {
                        // Only count artwork outside the overlay.
                        if(x>=overlayOrigin.X && x<overlayOrigin.X+overlay.ActualWidth && y>=overlayOrigin.Y && y<overlayOrigin.Y+overlay.ActualHeight) continue;
                        int i=(y*shot.PixelWidth+x)*4;
                        // A pixel counts as content when any of its first three channels is above
                        // 80, so near-black pixels are ignored.
                        if(pixels[i]>80||pixels[i+1]>80||pixels[i+2]>80) content++;
                    }
                    // More than 60 such pixels outside the overlay must survive for the frame to
                    // count as visible.
                    Require(content>60,$"Profile frame {style} is invisible at {width}: {content} pixels.");
                    Require(overlay.Margin.Left==0&&overlayOrigin.Y>=30,"Frame still clipped by negative layout margin.");
                    visible++;
                }
                CloseProfileEditor(false);
            }
            evidence.Add(new{fullStack=visible});

            // Requirement: the smallest compact card must contain an avatar without a left inset at full width.
            var banner=(Border)Nameplate(account,260,false);
            Body.Children.Clear();
            Body.Children.Add(banner);
            await Task.Delay(50);
            UpdateLayout();
            var avatarImage=((Grid)banner.Child).Children.OfType<Grid>().Last().Children.OfType<Border>().Single();
            var position=avatarImage.TranslatePoint(new(),banner);
            Require(Math.Abs(position.X)<.01,"Small banner avatar has a left inset.");
            Require(banner.ActualWidth==260,"Small profile was not resized.");
            Checkpoint("small-banner",banner);
            evidence.Add(new{edgeToEdge=true,width=260});

            // Requirement: activity is one entry per game and helper processes are Desktop.
            var activity=new StackPanel();
            // These two entries differ only by a trademark sign and must collapse into a single
            // activity line.
            AddActivity(activity,[new(){Game="Rocket League",Seconds=180,LastPlayed=1},new(){Game="Rocket League®",Seconds=1560,LastPlayed=2}],"",false,false);
            Require(Descendants<System.Windows.Controls.TextBlock>(activity).Count(t=>GameIdentity.Key(t.Text)=="rocketleague")==1,"Duplicate game activity remains.");
            foreach(var helper in new[]{"EasyAntiCheat_EOS.exe","RocketLeague_EAC.exe","BEService.exe","game-bootstrapper.exe"}) Require(DesktopContext.Classify(helper)=="Desktop","Helper detected as game: "+helper);
            Require(GameIdentity.Key(DesktopContext.Classify("RocketLeague.exe"))=="rocketleague","Fallback lost main game.");
            evidence.Add(new{differentScales=true,helpers=4});

            // Requirement: every clip opens at the top and native video remains stable through repeated entry/back.
            var clip=Store.Read<Clip>(Path.Combine(folder,"clip.json"));clip.Folder=folder;double maxEntry=0,maxBack=0;
            timer.Start();
            for(int n=0;n<20;n++)
            {
                // The heartbeat baseline is reset here, so time spent before this iteration is not
                // charged to the open phase.
                lastBeat=beat.Elapsed.TotalMilliseconds;
                phase="open "+n;
                var watch=Stopwatch.StartNew();
                OpenClip(clip);ContentScroll.ScrollToTop();await Task.Delay(25);var p=player!;
                await p.VerifyAutomaticStart().WaitAsync(TimeSpan.FromSeconds(12));
                maxEntry=Math.Max(maxEntry,watch.Elapsed.TotalMilliseconds);
                Require(p.AutoProgress>.1,"Clip did not start automatically.");
                foreach(var video in Descendants<MpvSurface>(Body)) { video.UpdateRegion(); Require(!video.VisibleRegion.IsEmpty,"Prepared native video remained hidden."); }
                if(n==0) { phase="native screenshot";evidence.Add(await p.VerifyShortNativeSnapshot(root)); }
                phase="back "+n;
                watch.Restart();
                ShowClips(0);
                // Back time is taken right after the synchronous ShowClips call and before the
                // delay, and it must stay under 100 ms.
                maxBack=Math.Max(maxBack,watch.Elapsed.TotalMilliseconds);
                await Task.Delay(90);
                Require(!Descendants<MpvSurface>(Body).Any(),"Back left a video window.");
            }
            // These ten rapid open/back cycles are not timed one by one. Only the heartbeat
            // catches a stall during them.
            for(int n=0;n<10;n++)
            {
                OpenClip(clip);await Task.Delay(10);ShowClips(0);await Task.Delay(35);
            }
            phase="library full render";
            ShowClips(0);
            // The heartbeat keeps running for 1.5 s so that the full library render counts toward
            // maxBeat.
            await Task.Delay(1500);
            timer.Stop();
            Store.Write(Path.Combine(root,"latency.json"),new{stalls,beat=maxBeat,entry=maxEntry,back=maxBack});
            Require(maxBeat<300,"UI heartbeat stalled for "+maxBeat+"ms.");Require(maxBack<100,"Back blocked for "+maxBack+"ms.");
            evidence.Add(new{entries=20,backs=10,entryMs=maxEntry,backMs=maxBack,beatMs=maxBeat,duration=clip.Duration});

            // Requirement: presence art matches the active game and Lanraro remains available as separate art.
            foreach(var game in new[]{"Rocket League®","Rematch","Overwatch 2","Counter-Strike 2","EA SPORTS FC 27"}) {
                await GameArtwork.FetchArtwork(game);
                var image=GameArtwork.PresenceImage(game);
                Require(image!=null,"No Discord game artwork for "+game);
                // Serializing and then parsing checks the asset names exactly as they would be
                // sent.
                using var packet=JsonDocument.Parse(JsonSerializer.Serialize(DiscordPresence.Activity(game,"lanraro",1)));
                var assets=packet.RootElement.GetProperty("assets");
                // The game art must be the large image, with the app's own art kept separate as
                // the small image.
                Require(assets.GetProperty("large_image").GetString()==image&&assets.GetProperty("small_image").GetString()=="lanraro","Game/Lanraro images swapped.");
                evidence.Add(new{game,image});
            }
            Store.Write(Path.Combine(root,"result.json"),new{ok=true,evidence});
        }
        catch(Exception error) { Store.Write(Path.Combine(root,"result.json"),new{ok=false,error=error.ToString(),evidence}); }
        finally
        {
            timer.Stop();player?.Dispose();player=null;int spin=0;
            while(spin++<200&&SoftwareVideo.PendingCleanup>0)await Task.Delay(25);
            verifyingCore=false;
            // The application always exits after this check, whether it passed or failed.
            System.Windows.Application.Current.Shutdown();
        }
    }

}
