using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lanraro;

public partial class MainWindow : Window
{
    private readonly TranslateTransform parallaxPosition = new();
    private readonly RotateTransform parallaxRotation = new();
    private List<AudioOption> audioOptions = new();
    private Clip[] clipNavigation69 = Array.Empty<Clip>();
    private readonly DispatcherTimer atmosphereTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private int previousScene = -1;
    private readonly HashSet<string> unreadFriends61 = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string, WeakReference<NoticeDot61>)> friendDots61 = new();
    private readonly SemaphoreSlim galleryEncoder = new(1, 1);
    private string libraryKind = "All types";
    private string libraryDate = "Any date";
    private string librarySort = "Newest first";
    private string libraryCategory = "All games";
    private readonly HashSet<string> selectedClips = new();
    private readonly DispatcherTimer libraryMigrationTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly Dictionary<string, MusicInfo53> musicInfo53 = new();
    private readonly Engine engine = new();
    private Preferences preferences = new();
    private readonly CaptureNotifications captureNotifications = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string page = "Clips";
    private readonly Dictionary<string, (ProgressBar, TextBlock)> inputMeters = new();
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(7) };
    private readonly DispatcherTimer sidebarCloseTimer = new() { Interval = TimeSpan.FromMilliseconds(220) };
    private readonly ScaleTransform navigationScale = new(.9, .9);
    private readonly Stack<string> pageHistory = new();
    private readonly DispatcherTimer profileSyncTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Dictionary<string, SocialProfile> profileSnapshots52 = new(StringComparer.OrdinalIgnoreCase);
    private readonly RecordingIndicator recordingIndicator = new();
    private string settingsBaseline = "";
    private Dictionary<string, long> messageNotified52 = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer socialNoticeTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    private Dictionary<string, bool> friendOnline = new();
    private readonly CaptureNotifications socialPopup = new();
    private string notifiedUpdate61 = "";
    private readonly DispatcherTimer updatePoll61 = new() { Interval = TimeSpan.FromMinutes(10) };

    public MainWindow(bool smoke = false)
    {
        testMode = smoke;
        InitializeComponent();
        InitializeSettingsHint();
        InitializeNotices61();
        InitializeShortcutEditing();
        // With the origin at top centre, the sidebar shrinks toward its top edge. Because the
        // scale comes before the slide in the group, the slide offset is not scaled.
        Sidebar.RenderTransformOrigin = new(.5, 0);
        TransformGroup sidebar = new();
        sidebar.Children.Add(navigationScale);
        sidebar.Children.Add(SidebarSlide);
        Sidebar.RenderTransform = sidebar;
        InitializeLibraryMigration();
        InstallNavigationIcons();
        InitializeSocialNotifications();
        InitializeAtmosphere();
        FontFamily = new(new Uri("pack://application:,,,/"), "./Assets/#Minecraft");
#if LEFT_OUT // the "Account" page is the sharing smoke test's (see Loaded), against a social model this program has nowhere
        profileSyncTimer.Tick += (_,_) => { if(page == "Account" && !testMode) ShowAccountAsync(); };
#endif
        // QueueProfileSync restarts this timer; its tick uploads the profile.
        profileSyncTimer.Tick += UploadProfileTick;
        // Minimizing or leaving the window pauses playback and closes the menu.
        StateChanged += WindowStateChanged;
        Deactivated += WindowDeactivated;
        Closed += DisposePresence;
        sidebarCloseTimer.Tick += (_,_) => { sidebarCloseTimer.Stop(); SetSidebarOpen(false); };
#if LEFT_OUT // RegionOverlay is named nowhere else in the program, and nothing tells what it overlays
        SourceInitialized += (_,_) => RegionOverlay.Attach(this);
#endif
        // Hotkeys need the window handle; the start-up tasks (tray, update check, recovery, auto
        // buffer, the smoke flag probes) run once it exists.
        SourceInitialized += (_,_) => { CreateHotkeys(smoke); RunStartupTasks(smoke); };
        toastTimer.Tick += (_,_) => Toast.Visibility = Visibility.Collapsed;
        // Engine events arrive off the UI thread. Invoke blocks the engine until the UI has
        // handled them.
        engine.Notice += message => Dispatcher.Invoke(()=>Notify(message));
        engine.Saved += clip => Dispatcher.Invoke(()=>ClipSaved(clip));
        MemoryTrim70.Watch(this);
        // Disposal runs before Environment.Exit(0), which ends the process even if foreground
        // threads or timers are still alive. When UpdateApplier.AbortApplication is set, the
        // applier is started on the way out.
        Closed += (_,_) => { if(panelClosed52 != null) ClosePanel52();
#if LEFT_OUT // RegionOverlay and UpdateApplier are named nowhere else in the program, and nothing tells what they do
            RegionOverlay.Hide();
#endif
            _ = engine.DisposeAsync();hotkeys?.Dispose();player?.Dispose();socialLiveCancel53?.Cancel();sidebarCloseTimer.Stop();libraryMigrationTimer.Stop();atmosphereTimer.Stop();profileSyncTimer.Stop();updatePoll61.Stop();captureNotifications.Dispose();socialNoticeTimer.Stop();socialPopup.Dispose();recordingIndicator.Dispose();tray?.Dispose();
#if LEFT_OUT // UpdateApplier exists nowhere in this program
            if(UpdateApplier.AbortApplication)Run(()=>UpdateApplier.Start());
#endif
            Environment.Exit(0);};
#if LEFT_OUT // UpdateIndicators and CheckLiveNotice61 are named nowhere else in the program (StatusTick is its status tick), and the "Account" page is the sharing smoke test's
        timer.Tick += (_,_) => { UpdateIndicators(); if(page == "Account" && !testMode) CheckLiveNotice61(); };timer.Start();
#else
        timer.Tick += StatusTick;timer.Start();
#endif
        Closing += OnClosing;
        StateChanged += (_,_) => { if(WindowState == WindowState.Minimized && preferences != null && account != null && preferences.MinimizeToTray && tray != null) SendToTray(); };
        // Auto-buffer starts only when the window is minimized, the engine is idle and no clip
        // player is open.
        Deactivated += (_,_) => { if(WindowState == WindowState.Minimized && preferences != null && preferences.AutoBuffer && !engine.Running && player == null) _ = Guard(StartBuffer); };
        // Registration throws once the test account exists, so later runs fall back to logging in
        // with the same credentials.
        if(smoke) { string password = "Lanraro-integration-test-only"; try { account = Store.Register("LanraroTest", password); } catch { account = Store.Login("LanraroTest", password); } } else account = Store.Session();
        if(account == null) ShowLogin(); else LoadAccount();
        Loaded += async (_, _) =>
        {
            if(testMode)
            {
                // VerifyLinked55 runs only on the isolated TestData root, so a real profile is never
                // written to; a probe window with its own root leaves checking to its own verifier.
                if(System.IO.Path.GetFileName(Store.Root) != "TestData") return;
                string linkRoot=System.IO.Path.Combine(AppContext.BaseDirectory,"LinkedMusicReport");if(!System.IO.Directory.Exists(linkRoot))linkRoot=System.IO.Path.Combine(Store.Root,"LinkedMusicReport");
                await VerifyLinked55(linkRoot);return;
            }
            socialClosed53 = true;
            captureNotifications.Show(CaptureSignal.ReplayOn, preferences.NotificationSounds);
            _ = Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    // Update and save checks wait 12 s so they stay out of startup. Failures are
                    // only logged.
                    await Task.Delay(12000);
#if LEFT_OUT // ShowAttributedSave36, AppScheme71 and GameReporter are named nowhere else in the program
                    await Task.WhenAll(Task.Run(() => ShowAttributedSave36(AppScheme71.FromRegistry(), GameReporter.TryLatest(), null)), UpdateItem61.StartCheck(null));
#else
                    await CheckUpdateNotification();
#endif
                }
                catch (Exception exception) { Store.Log("Background start failed: " + exception); }
            })).Task;
#if LEFT_OUT // the promo screenshot run reads another library model (one clip list file, Clip.Screenshot, App.RequestedPage/PromoClip, CaptureWindow)
            if(System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory,"PromoView55.flag")))
            {
                string root=System.IO.Path.Combine(AppContext.BaseDirectory,"ScreenshotPromoReport");if(!System.IO.Directory.Exists(root))root=System.IO.Path.Combine(Store.Root,"ScreenshotPromoReport");System.IO.Directory.CreateDirectory(root);
                try
                {
                    ((App)Application.Current).RequestedPage="Clips";((App)Application.Current).PromoClip="";await Task.Delay(2600);
                    ShowClips(0);await Task.Delay(2400);
                    string sample=System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory,"promo-screenshot-clip.txt")).Trim();
                    Clip[] clips=StoragePaths.Usable(Store.Read<List<Clip>>(Store.Path(ClipFolder),[])).ToArray();
                    // The clip whose screenshot matches the sample is swapped into index 0, so
                    // clips[0] opens it. With no match, the first usable clip opens. With no
                    // clips, indexing throws and complete.json records failure.
                    for(int i=0;i<clips.Length;i++)if(clips[i].Screenshot.Equals(sample,StringComparison.OrdinalIgnoreCase))(clips[0],clips[i])=(clips[i],clips[0]);
                    OpenClip(clips[0],true);await Task.Delay(900);
                    await CaptureWindow(System.IO.Path.Combine(root,"studio.png"));await Task.Delay(1200);
                    await CaptureWindow(System.IO.Path.Combine(root,"managed.png"));
                    selectedClips.Add("sample");ShowLibrary();await Task.Delay(1000);
                    await CaptureWindow(System.IO.Path.Combine(root,"screenshot-view.png"));
                    Store.Write(System.IO.Path.Combine(root,"complete.json"),new{success=true});
                }
                catch(Exception exception)
                {
                    Store.Write(System.IO.Path.Combine(root,"complete.json"),new{success=false,error=exception.ToString()});
                }
                finally
                {
                    // Shutdown sits in finally so the promo run always exits, whether it succeeds
                    // or fails.
                    Application.Current.Shutdown();
                }
                return;
            }
#endif
            // This local name hides the account field. The field is read explicitly as
            // this.account further down.
#if LEFT_OUT // the sharing smoke test runs against a social, cloud and voice model this program has nowhere (UserDatabase, SocialSnapshot, SocialClip, MediaTransport, VoiceChat)
            string? account = System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "sharing-smoke.flag")) && UserDatabase.Connected() ? UserDatabase.CurrentUser() : null;
#else
            string? account = null;
#endif
            // The normal start path ends here. Everything after it runs only for the sharing smoke
            // test.
#if LEFT_OUT // ShowVerificationNoticeIfNeeded and EvaluateCloudTelemetry53 belong to that model too
            if (account == null) { SetSidebarOpen(false);ShowVerificationNoticeIfNeeded();UpdateItem61.StartCheck(null); _ = EvaluateCloudTelemetry53(true); return; }
#else
            if (account == null) { SetSidebarOpen(false);_ = CheckUpdateNotification(); return; }
#endif
#if LEFT_OUT // the rest of the sharing smoke test: UserDatabase, SocialSnapshot, SocialClip, MediaTransport, VoiceChat, Guid42 and UpdateItem61 exist nowhere in this program
            if (tray != null) tray.Text = "Lanraro · " + account;
            SetSidebarOpen(false);
            page = "Account";
            try
            {
                await Task.Delay(2200);
                Task<SocialSnapshot> socialTask = UserDatabase.Social(account);
                await Task.WhenAll(UpdateItem61.StartCheck(null), socialTask);
                SocialSnapshot social = await socialTask;
                // The account view is shown only if the signed-in user still matches the smoke
                // account.
                if(string.Equals(this.account?.Username, account, StringComparison.OrdinalIgnoreCase))ShowAccount(social);
                object peer = await UserDatabase.Send(account, System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "sharing-smoke-friend.txt")).Trim(), "Phase 2 real-time smoke");
                int unread = 0;
                // This polls once a second until the friend's conversation shows an unread
                // message. If that conversation is not listed, reading Unread throws and the run
                // is recorded as failed.
                while (unread < 1) { SocialSnapshot snapshot = await UserDatabase.Social(account); unread = snapshot.Conversations.FirstOrDefault(conversation => string.Equals(conversation.Username, System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "sharing-smoke-friend.txt")).Trim(), StringComparison.OrdinalIgnoreCase)).Unread; if (unread < 1) await Task.Delay(1000); }

                bool cloud = await UserDatabase.SyncData(account,true);
                await Task.Delay(3500);
                SocialClip[] cloudClips = await UserDatabase.SocialClips(account);

                ushort udpPort = SocialMedia.FreePort();
                string myId = Guid42.New();
                ulong key = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
                MediaTransport outbound = new(UserDatabase.MediaPassword());
                VoiceChat? voice = null;
                string expected = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "sharing-smoke-voice.txt")).Trim();
                string? peerEndpoint = null;
                // There are at most 180 offers, with 1000 to 4999 ms between them, so about 3 to
                // 15 minutes before giving up. Each offer expires 3 minutes after it is sent.
                for (int attempt = 0; attempt < 180; attempt++)
                {
                    outbound.Connect("127.0.0.1", udpPort);
                    await UserDatabase.SendVoiceOffer(account, expected, myId, key, DateTime.UtcNow.AddMinutes(3));
                    SocialSnapshot call = await UserDatabase.Social(account);
                    DirectMessage[] received = await UserDatabase.Read(account, expected);
                    outbound.Connect("127.0.0.1", udpPort);
                    // A call counts as answered if either the conversation carries this call id or
                    // a "voice-answer" message has a matching id token. Single throws if the
                    // conversation is missing, and the run is then recorded as failed.
                    bool answered = call.Conversations.Single(conversation => string.Equals(conversation.Username, expected, StringComparison.OrdinalIgnoreCase)).VoiceCallId == myId ||
                                    received.Any(message => message.Kind == "voice-answer" && SocialService.TryToken(message.Body, "id") == myId);
                    if (answered) { voice = new(account, expected, key, udpPort, outbound, preferences.VoiceInput, preferences.VoiceOutput); break; }
                    // An unanswered attempt closes the transport, so the next attempt connects
                    // again from scratch.
                    outbound.Close();
                    try { await Task.Delay(1000 + Random.Shared.Next(0, 4000)); } catch { }
                }
                if (voice == null) throw new InvalidOperationException("The real-time voice chat was not answered.");
                await Task.Delay(6000);
                voice.ToggleDeafen();
                await Task.Delay(2500);
                voice.ToggleMute();
                await Task.Delay(2500);
                voice.Dispose();
                await UserDatabase.SendVoiceClosed(account, expected, myId, "Smoke test completed");
                Store.Write(System.IO.Path.Combine(AppContext.BaseDirectory, "sharing-smoke-complete.json"), new { success = true, account, social.FriendRequests, snapshot = peer, unread, cloudSync = cloud, clipStorage = cloudClips.Length, voice = true, peerEndpoint });
            }
            catch (Exception exception)
            {
                Store.Write(System.IO.Path.Combine(AppContext.BaseDirectory, "sharing-smoke-complete.json"), new { success = false, error = exception.ToString() });
            }
            finally
            {
                // The 8 s delay runs on success and on failure alike, before the long-sync check
                // and the shutdown.
                await Task.Delay(8000);
            }
#endif
            if(System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory,"long-sync.flag")))await VerifyLongSync();
            Application.Current.Shutdown();
        };
    }

    internal async Task VerifyLinked55(string root)
    {
        Directory.CreateDirectory(root);var results=new System.Collections.Generic.List<object>();
        try
        {
            foreach(string link in new[]{"https://www.youtube.com/watch?v=M7lc1UVf-VE","https://www.youtube.com/watch?v=AhaI5eg6zpE"})
            {
                LinkedAudio55 player=new(){Height=200,Width=200,Visibility=Visibility.Visible,IsHitTestVisible=false};Body.Children.Clear();
                // The player sits at x = -4096 inside a zero-size clipping canvas. It stays in the
                // visual tree and gets laid out, but nothing of it is visible.
                Canvas scratch=new(){Width=0,Height=0,ClipToBounds=true};Canvas.SetLeft(player,-4096);scratch.Children.Add(player);Body.Children.Add(scratch);
                double? firstPlayingPosition=null;
                // This records the first position seen past 0.05 s while playing. Playing the
                // 12–16 s range should put it at 11.7 s or later, which is what "moved" checks.
                player.Updated+=()=>{if(player.Playing&&player.Position>.05)firstPlayingPosition??=player.Position;};
                string error="";player.Failed+=message=>error=message;
                try
                {
                        MusicInfo53 info=await MusicInfo53(link);ImageSource? image=await MusicArt53(info.Artwork);
                        if(info.Title.Length==0||image==null)throw new IOException("Song title or artwork did not load.");
                    await player.Initialize(link);
                    // The loop waits up to 25 s for the player to become ready and stops early on
                    // a reported error.
                    var ready=System.Diagnostics.Stopwatch.StartNew();while(!player.Ready&&error.Length==0&&ready.Elapsed.TotalSeconds<25)await Task.Delay(100);
                    // The loop waits up to 20 s for the range to finish, meaning not playing and
                    // past 12.2 s.
                    if(player.Ready){await player.PlayRange(12,16,false);ready.Restart();while((player.Playing||player.Position<12.2)&&error.Length==0&&ready.Elapsed.TotalSeconds<20)await Task.Delay(100);}
                    // "stopped" allows 0.5 s of slack past the 16 s range end.
                    results.Add(new{provider=link,ready=player.Ready,duration=player.Duration,position=player.Position,playing=player.Playing,error,firstPlayingPosition,moved=firstPlayingPosition>=11.7,stopped=player.Position<=16.5&&!player.Playing});await player.PauseAudio();
                }
                catch(Exception exception)
                {
                        results.Add(new{provider=link,error=exception.Message});
                    }
                finally{player.Dispose();}
                // result.json is rewritten after every link with all results so far, so a later
                // failure keeps the earlier entries.
                Store.Write(Path.Combine(root, "result.json"), results);
            }
        }
        finally{Application.Current.Shutdown();}
    }

    private async Task<MusicInfo53> MusicInfo53(string link)
    {
        // Results are cached by the exact link string for the life of the window, and failures are
        // not cached.
        if(musicInfo53.TryGetValue(link, out MusicInfo53? cached))return cached;
        MusicLink53 parsed=MusicLink53.Parse(link);
        string endpoint=parsed.Provider=="Spotify"?"https://open.spotify.com/oembed?url=":"https://www.youtube.com/oembed?format=json&url=";
        using JsonDocument json=JsonDocument.Parse(await musicHttp53.GetStringAsync(endpoint+Uri.EscapeDataString(parsed.Url)));
        // GetProperty throws if "title" is missing, while a null title falls back to the provider
        // name. A thumbnail_url that is present but null gives an empty artwork string.
        MusicInfo53 info=new(){Title=json.RootElement.GetProperty("title").GetString()??parsed.Provider,Artwork=json.RootElement.TryGetProperty("thumbnail_url",out var thumbnail)?thumbnail.GetString()??"":parsed.Artwork};
        return musicInfo53[link]=info;
    }

    private async Task<ImageSource?> MusicArt53(string url)
    {
        // The probe hook, when set, replaces the whole download path.
        if(musicArtProbe63!=null)return await musicArtProbe63(url);
        // Only absolute https URLs on the listed hosts are fetched. Anything else gives no image.
        if(!Uri.TryCreate(url,UriKind.Absolute,out Uri? art)||art.Scheme!=Uri.UriSchemeHttps||!new[]{"i.scdn.co","image-cdn-ak.spotifycdn.com","i.ytimg.com"}.Contains(art.Host))return null;
        // The cache file is named by the SHA-256 of the URL as 64 hex characters, so the same URL
        // always reuses one file.
        string cache=Path.Combine(Store.Root,"MusicArt",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))+".jpg");
        if(!File.Exists(cache))
        {
            byte[] bytes=await musicHttp53.GetByteArrayAsync(art);
            // Downloads over 3 MiB (3,145,728 bytes) are discarded without being cached and give
            // no image.
            if(bytes.Length>3L*1024*1024)return null;Directory.CreateDirectory(Path.GetDirectoryName(cache)!);await File.WriteAllBytesAsync(cache,bytes);
        }
        return LoadImage(cache,300);
    }

    private async Task SetMusicLink53()
    {
        if(account == null)return;
        TextBox input = new() { MaxLength = 2048, ToolTip = "Song URL", FontSize = 16 };
        TextBlock hint = Text("A valid link opens Edit song automatically", 14, true);
        StackPanel content = new();
        content.Children.Add(Text("Paste a YouTube or YouTube Music song link",17,true));
        content.Children.Add(input);
        content.Children.Add(hint);
        bool opening=false,closed=false;int generation=0;
        input.TextChanged+=async(_,_)=>
        {
            // Each keystroke takes a new generation number. After the await, a metadata reply is
            // dropped if the panel has closed, a newer keystroke has arrived, or the text has
            // changed.
            int current=++generation;string link=input.Text.Trim();
            Lanraro.Clip.NormalizeMusicProvider(link,out _,out MusicInfo53? info);
            hint.Text=info==null?"Waiting for a valid YouTube or Spotify track link":"Loading song information";
            if(info==null)return;
            try
            {
                MusicInfo53 metadata=await this.MusicInfo53(link);if(closed||current!=generation||input.Text.Trim()!=link)return;
                hint.Text="Title overview\n"+metadata.Title;
                if(opening||closed)return;
                // Both flags are set before the panel closes, so any pending keystroke
                // continuation or button click returns early and the editor opens only once.
                opening=true;closed=true;ClosePanel52();await EditSong55(false,link);
            }
            catch(Exception exception)
            {
                if(!closed&&current==generation&&input.Text.Trim()==link)hint.Text="Song link failed\n"+exception.Message;
            }
        };
        content.Children.Add(Action("Edit song",async(_,_)=>
        {
            try
            {
                string link=input.Text.Trim();Lanraro.Clip.NormalizeMusicProvider(link,out _,out MusicInfo53? info);
                if(info==null)throw new InvalidOperationException("Use a YouTube or Spotify track link.");
                // This path checks only opening, so a click after a keystroke has started the
                // editor does nothing.
                MusicInfo53 metadata=await this.MusicInfo53(link);if(opening)return;
                opening=true;closed=true;ClosePanel52();await EditSong55(false,link);
#if LEFT_OUT // Notices30 is named nowhere else in the program
            }catch(Exception exception){Notify("Song link failed: "+Notices30.Clean(exception.Message));}
#else
            }catch(Exception exception){Notify("Song link failed: "+exception.Message);}
#endif
        }));
        OpenPanel52(content, "Choose song link", 600, null, new Action(() =>
        {
            // This disposes the linked player held in the music card's Tag. A missing card or a
            // Tag of another type is ignored.
            closed=true;
#if LEFT_OUT // CardByKey72 and MusicCardQualifier72 are named nowhere else in the program
            try{((LinkedAudio55)CardByKey72("MusicLink",MusicCardQualifier72()).Tag).Dispose();}catch{};
#endif
        }), true).Background = Scene56(1);
        panelClosed52 = ()=>
        {
            closed=true;
#if LEFT_OUT // CardByKey72 and MusicCardQualifier72 exist nowhere in this program
            try{((LinkedAudio55)CardByKey72("MusicLink",MusicCardQualifier72()).Tag).Dispose();}catch{}
#endif
        };
        await Task.CompletedTask;
    }

    private async Task VerifyLongSync()
    {
        string root=System.IO.Path.Combine(AppContext.BaseDirectory,"LongSyncReport");System.IO.Directory.CreateDirectory(root);
        bool slow=System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory,"15fps-test.flag"));
        try
        {
            string folder;object capture;
            string synced=System.IO.Path.Combine(AppContext.BaseDirectory,"synced-clip.txt");
            // If synced-clip.txt exists, its folder is reused and the capture step is skipped.
            if(System.IO.File.Exists(synced)){folder=System.IO.File.ReadAllText(synced).Trim();capture=new{reused=true};}
            else
            {
                // The slow run captures 6.2 s at 15 fps and the normal run 62.2 s at 60 fps. The
                // clip folder is then read from capture-sync.json in root.
                capture=await VerifyCapturedSync(root,slow?15:60,0,"Auto",slow?6.2:62.2);
                using JsonDocument json=JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(root,"capture-sync.json")));
                folder=json.RootElement.GetProperty("clip").GetString()!;
            }
            Clip clip=Store.Read<Clip>(System.IO.Path.Combine(folder,"clip.json"),null!);clip.Folder=folder;
            // The engine keeps capturing into root\background, so playback is measured while
            // capture is running.
            await engine.Start(new Preferences{Fps=60,AutoBuffer=false,BufferSeconds=90},System.IO.Path.Combine(root,"background"));
            OpenClip(clip);
            await player!.WaitForFrames();
            object startup=await player.VerifyFinalCycle(0,false);
            object playback=await player.VerifySmoothPlayback(slow?4:45,false,slow?15:60);
            Store.Write(System.IO.Path.Combine(root,"complete.json"),new{success=true,capture,startup,playback,scenario=slow?"6-second 15 FPS capture calibration and 4-second internal playback while capture is running.":"62-second native capture with 60 FPS on two monitors; 45 seconds of continuous internal playback while capture is running."});
        }
        catch(Exception exception)
        {
            Store.Write(System.IO.Path.Combine(root,"complete.json"),new{success=false,error=exception.ToString()});
        }
        finally
        {
            // The player is disposed and the engine stopped even when verification throws.
            player?.Dispose();player=null;
            if(engine.Running)await engine.Stop();
        }
    }

    private string UserFolder => Store.UserRoot(account!.Username);

    /// <summary>
    /// A blank preference falls back to a Lanraro folder under the user's Videos folder.
    /// </summary>
    private string ClipFolder => !string.IsNullOrWhiteSpace(preferences.ClipFolder) ? preferences.ClipFolder : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Lanraro");

    private void Notify(string text)
    {
        Status.Text = text;
        Toast.Visibility = Visibility.Collapsed;
        // Every notice uses the Failed signal. No popup is shown in test mode.
        if(!testMode) captureNotifications.Show(CaptureSignal.Failed, preferences.NotificationSounds, text, null, null);
    }

    private void SidebarEnter(object sender, MouseEventArgs e)
    {
        sidebarCloseTimer.Stop();
        if(!navigationOpen) SetSidebarOpen(true);
    }

    private void SidebarLeave(object sender, MouseEventArgs e)
    {
        sidebarCloseTimer.Stop();
        // Leaving the sidebar replaces the initial 220 ms close delay with 500 ms. Entering it
        // again stops the pending close.
        sidebarCloseTimer.Interval = TimeSpan.FromMilliseconds(500);
        sidebarCloseTimer.Start();
    }

    private void RailExpand(object sender, RoutedEventArgs e) => SetSidebarOpen(true);

    private void HintNavigationClick(object sender, RoutedEventArgs e)
    {
        SetSidebarOpen(!navigationOpen);
        // Marking the event handled keeps the click from bubbling to parent handlers.
        e.Handled = true;
    }

    private void NotchClick(object sender, MouseButtonEventArgs e)
    {
        SetSidebarOpen(!navigationOpen);
        e.Handled = true;
    }

    private void RailAccount(object sender, RoutedEventArgs e)
    {
        SetSidebarOpen(true);
        ContextMenu? menu = AccountControl.Children.OfType<Button>().FirstOrDefault()?.ContextMenu;
        if(menu != null) menu.IsOpen = true;
    }

    private void SetSidebarOpen(bool open)
    {
        if(navigationOpen == open) return;
        navigationOpen = open;
        // The revision counter lets a fade-out that finishes late see that a newer open or close
        // has started since. Without it, a stale completion could collapse a sidebar the user has
        // just reopened.
        int revision = ++navigationAnimation;
        if(open) Sidebar.Visibility = Visibility.Visible;
        CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
        TimeSpan duration = TimeSpan.FromMilliseconds(open ? 330 : 200);
        navigationScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(open ? 1 : .25, duration) { EasingFunction = ease });
        navigationScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(open ? 1 : .25, duration) { EasingFunction = ease });
        SidebarSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(open ? 0 : -22, duration) { EasingFunction = ease });
        DoubleAnimation fade = new(open ? 1 : 0, duration) { EasingFunction = ease };
        fade.Completed += (_,_) => { if(!open && navigationAnimation == revision) Sidebar.Visibility = Visibility.Collapsed; };
        Sidebar.BeginAnimation(OpacityProperty, fade);
    }

    internal bool StartsMinimized => preferences.StartMinimized;

    /// <summary>The window leaves the taskbar; the tray icon brings it back (RestoreForNotice61).</summary>
    private void SendToTray() => Hide();

    private void CreateTray()
    {
        tray = new() { Text = "Lanraro", Visible = true, Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application };
        // Tray events arrive on the Windows Forms thread and are marshalled onto the WPF
        // dispatcher.
        tray.DoubleClick += (_,_) => Dispatcher.BeginInvoke(new Action(() => RestoreForNotice61()));
        System.Windows.Forms.ContextMenuStrip menu = new() { BackColor = System.Drawing.Color.Black, ForeColor = System.Drawing.Color.White, ShowImageMargin = false, Renderer = new DarkRenderer() };
        menu.Items.Add("Open Lanraro", null, (_,_) => Dispatcher.BeginInvoke(new Action(() => RestoreForNotice61())));
        menu.Items.Add("Save Replay", null, (_,_) => Dispatcher.BeginInvoke(new Action(() => Replay())));
        menu.Items.Add("Record / Stop", null, (_,_) => Dispatcher.BeginInvoke(new Action(() => Record())));
        menu.Items.Add("Exit", null, (_,_) => Dispatcher.BeginInvoke(new Func<Task>(async () => await Exit())));
        tray.ContextMenuStrip = menu;
    }

    private void ApplyKeys()
    {
        try
        {
            // Hotkey errors are shown and logged rather than thrown. The hints use only the first
            // binding of each action.
            hotkeys?.Apply(preferences, new Action(Replay), new Action(Record), new Action(Screenshot));
            ReplayHint.Text = preferences.ReplayKeys[0] + "   Replay";
            RecordHint.Text = preferences.RecordKeys[0] + "   Record";
        }
        catch(Exception exception)
        {
            Notify(exception.Message);
            Store.Log(exception.Message);
        }
    }

    private void LoadAccount()
    {
        // Unread friend state is cleared when a different user signs in.
        if(socialNoticeUser != account!.Username) UpdateUnreadFriends61(Array.Empty<SocialConversation52>());
        string settings = System.IO.Path.Combine(UserFolder, "settings.json");
        preferences = Store.Read(settings, new Preferences());
        if(!testMode) RecoverAudioSelection69(settings);
        // A missing settings file means first run, so defaults are written once, with revision 2.
        if(!testMode && !System.IO.File.Exists(settings))
        {
            preferences.AutoBuffer = true;
            preferences.StartWithWindows = true;
            preferences.NotificationSounds = true;
            preferences.DefaultsRevision = 2;
            Store.Write(settings, preferences);
        }
        // Test mode never auto-buffers and leaves Windows startup registration alone.
        if(testMode) preferences.AutoBuffer = false; else SetStartup(preferences.StartWithWindows);
        if(System.IO.Path.GetFileName(Store.Root) == "TestData" && string.IsNullOrEmpty(preferences.ClipFolder)) preferences.ClipFolder = System.IO.Path.Combine(UserFolder, "Clips");
        // If validation fails, all preferences fall back to defaults.
        try { preferences.Validate(); } catch { preferences = new(); }
        string folder = StoragePaths.ClipFolder(ClipFolder, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Lanraro"));
        // If the configured folder is unusable, the fallback folder is saved and the user is told.
        if(!folder.Equals(ClipFolder, StringComparison.OrdinalIgnoreCase))
        {
            preferences.ClipFolder = folder;
            Store.Write(settings, preferences);
            Notify("Recording folder unavailable · using " + folder);
        }
        Recovery.CleanScratch(ClipFolder);
        if(activity?.Username != account.Username)
        {
            activity?.Dispose();
            activity = new(account.Username);
        }
        // The presence client reads the game and the setting through lambdas, so later changes
        // apply without rebuilding it.
        if(!testMode && discordPresence == null) discordPresence = new(() => activity?.CurrentGame ?? "", () => preferences.DiscordPresence);
        ApplyInterface();
        Identity.Text = account.Username;
        Sidebar.IsEnabled = true;
        UpdateAccountControl();
        ApplyKeys();
        ShowClips(0);
    }

    private TextBlock Text(string text, double size = 15, bool dim = false) =>
        new() { Text = text, FontSize = size, Foreground = dim ? Theme.Muted : Theme.Ink, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };

    private Button Action(string text, RoutedEventHandler click)
    {
        Button button = new() { HorizontalAlignment = HorizontalAlignment.Left };
        SetActionLabel(button, text);
        button.Click += click;
        return button;
    }
}

/// <summary>
/// Gives memory back while the window is minimized or hidden: a full collection, then the
/// process's working set is emptied, so an idle tray copy holds little resident memory.
/// </summary>
static class MemoryTrim70
{
    [System.Runtime.InteropServices.DllImport("psapi.dll")] static extern bool EmptyWorkingSet(IntPtr process);

    internal static void Watch(Window window)
    {
        void Trim()
        {
            if (window.WindowState != WindowState.Minimized && window.IsVisible) return;
            GC.Collect(); GC.WaitForPendingFinalizers();
            using var self = Process.GetCurrentProcess();
            EmptyWorkingSet(self.Handle);
        }
        window.StateChanged += (_, _) => Trim();
        window.IsVisibleChanged += (_, _) => Trim();
    }
}
