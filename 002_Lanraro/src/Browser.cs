/*
 * Hosts a WebView2 control that plays a YouTube video or playlist through a generated HTML page
 * and lets C# drive playback of a time range. Initialize checks the link, creates a browser
 * environment that allows autoplay, and subscribes to JSON messages posted by the page. Those
 * messages fill Duration, Position, Playing, Ready and Error, and they complete the ready task. It
 * then writes the page to a uniquely named file served under a virtual HTTPS host and navigates to
 * it. PlayRange waits for that ready signal, while the other controls call page functions
 * directly; MusicLink53.Parse normalizes accepted links.
 */
using System.IO;
using System.Text.Json;
namespace Lanraro;
public sealed class LinkedAudio55:Microsoft.Web.WebView2.Wpf.WebView2
{
    /// <summary>
    /// Completed by either the page's ready message or an error message, so an awaiting PlayRange
    /// wakes in both cases; TrySetResult ignores later repeats.
    /// </summary>
    readonly TaskCompletionSource ready=new();
    /// <summary>
    /// Empty means no failure; once the page reports an error it stays set, and PlayRange throws
    /// it.
    /// </summary>
    public string Error="";
    public double Duration,Position;
    public bool Playing,Ready;
    public event Action? Updated;
    public event Action<string>? Failed;

    public async Task Initialize(string link)
    {
        // Called only for validation: an unsupported link throws here, before any browser setup or
        // file writing.
        MusicLink53.Parse(link);
        DefaultBackgroundColor=System.Drawing.Color.Black;
        // The autoplay flag lets lanraroPlay start sound from script without a click inside the
        // page.
        var environment=await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,Path.Combine(Store.Root,"MusicWeb56"),new("--autoplay-policy=no-user-gesture-required"));
        await EnsureCoreWebView2Async(environment);CoreWebView2.Settings.AreDevToolsEnabled=false;CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;
        CoreWebView2.WebMessageReceived+=(sender,e)=>
        {
            // A malformed message, or a value of the wrong JSON type, throws into the empty catch;
            // keys read before the failure keep their new values and Updated is not raised.
            try{using var json=JsonDocument.Parse(e.WebMessageAsJson);var r=json.RootElement;
                // Error codes 101 and 150 get the embedding message, any other code a generic one;
                // ready is completed so a waiting PlayRange rethrows this text, and the remaining
                // keys are skipped.
                if(r.TryGetProperty("error",out var err)){string code=err.ToString();Error=code is "101" or "150"?"This video disables playback inside apps. Choose another link or an audio file.":"The provider couldn't play this link ("+err+").";ready.TrySetResult();Failed?.Invoke(Error);return;}
                // The page's ready message also carries duration, which the next line reads from
                // the same message.
                if(r.TryGetProperty("ready",out _)){Ready=true;ready.TrySetResult();}
                if(r.TryGetProperty("duration",out var d))Duration=d.GetDouble();
                if(r.TryGetProperty("position",out var p))Position=p.GetDouble();
                // Updated fires for every parsed non-error message, including the one sent every
                // 100 ms by the page's timer.
                if(r.TryGetProperty("playing",out var play))Playing=play.GetBoolean();Updated?.Invoke();
            }catch{}
        };
        // A unique file never needs cache invalidation; loading by local HTTPS keeps YouTube's origin valid.
        var folder=Path.Combine(Store.Root,"MusicPlayer");Directory.CreateDirectory(folder);
        var file=Guid.NewGuid().ToString("N")+".html";
        await File.WriteAllTextAsync(Path.Combine(folder,file),Page(link));
        // The mapping must exist before Source is set; the page's YouTube origin option names this
        // same host, so the two must stay in step.
        CoreWebView2.SetVirtualHostNameToFolderMapping("ixnovik.space",folder,Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
        // Navigation is not awaited; readiness arrives later through the ready message.
        Source=new Uri("https://ixnovik.space/"+file);
    }
    public async Task PlayRange(double start,double end,bool loop=false)
    {
        if(Error.Length>0)throw new IOException(Error);
        // WaitAsync throws TimeoutException if neither ready nor an error arrives within 25
        // seconds.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(25));
        if(Error.Length>0)throw new IOException(Error);
        // Num writes invariant-culture numbers, so 12.5 never becomes "12,5", which would split
        // into two script arguments.
        await CoreWebView2.ExecuteScriptAsync($"lanraroPlay({Media.Num(start)},{Media.Num(end)},{(loop?"true":"false")})");
    }
    /// <summary>
    /// Pause requires only that the browser core exists, whereas range changes and seeks are
    /// silently skipped until Ready.
    /// </summary>
    public async Task PauseAudio(){if(CoreWebView2!=null)await CoreWebView2.ExecuteScriptAsync("lanraroPause()");}
    public async Task ChangeRange58(double start,double end){if(Ready)await CoreWebView2.ExecuteScriptAsync($"lanraroRange({Media.Num(start)},{Media.Num(end)})");}
    public async Task SeekAudio(double time){if(Ready)await CoreWebView2.ExecuteScriptAsync("lanraroSeek("+Media.Num(time)+")");}

    internal static string Page(string link)
    {
        MusicLink53 m=MusicLink53.Parse(link);
        const string script="<script>let controller,limit=0,rangeStart=0,loopRange=false;const send=x=>window.chrome.webview.postMessage(x);";
        // This Spotify branch is never reached while MusicLink53.Parse rejects open.spotify.com
        // links. It also defines no lanraroRange.
        if(m.Provider=="Spotify")
            return "<!doctype html><meta name=referrer content=strict-origin-when-cross-origin><style>html,body,#player,iframe{margin:0;width:100%;height:100%;border:0;background:#050505}</style><div id=player></div>"+script+"window.onSpotifyIframeApiReady=api=>api.createController(document.getElementById('player'),{url:"+JsonSerializer.Serialize(m.Url)+",width:'100%',height:'100%'},c=>{controller=c;c.addListener('ready',()=>send({ready:true}));c.addListener('playback_update',e=>{let d=e.data;send({duration:d.duration/1000,position:d.position/1000,playing:!d.isPaused});if(limit&&d.position/1000>=limit){c.pause();limit=0;}})});function lanraroPlay(s,e){limit=e;controller.seek(s);controller.play()}function lanraroPause(){controller.pause()}function lanraroSeek(s){controller.seek(s)}</script><script src='https://open.spotify.com/embed/iframe-api/v1' async></script>";
        // Works on the normalized URL from Parse: a watch link yields v and an empty list, and a
        // playlist link yields list and an empty videoId; a pasted watch link that carried list
        // was already reduced to the video.
        var uri=new Uri(m.Url);var query=System.Web.HttpUtility.ParseQueryString(uri.Query);string video=query["v"]??"";string list=query["list"]??"";
        // In the page, a 100 ms timer posts time and state and enforces limit: at the limit it
        // seeks back to rangeStart when looping, otherwise it pauses and clears limit; a limit of
        // 0 disables the check. lanraroRange resumes playback only if the state was 1 (playing)
        // before the seek.
        return "<!doctype html><meta name=referrer content=strict-origin-when-cross-origin><style>html,body,#player,iframe{margin:0;width:100%;height:100%;border:0;background:#050505}</style><div id=player></div>"+script+"function onYouTubeIframeAPIReady(){controller=new YT.Player('player',{videoId:"+JsonSerializer.Serialize(video)+",playerVars:{origin:'https://ixnovik.space',playsinline:1,rel:0"+(list.Length>0?",listType:'playlist',list:"+JsonSerializer.Serialize(list):"")+"},events:{onReady:()=>send({ready:true,duration:controller.getDuration()}),onError:e=>send({error:e.data})}})}function lanraroPlay(s,e,l=false){rangeStart=s;loopRange=l;limit=e;controller.seekTo(s,true);controller.playVideo()}function lanraroRange(s,e){let active=controller.getPlayerState()===1;limit=e;rangeStart=s;controller.seekTo(s,true);if(active)controller.playVideo()}function lanraroPause(){controller.pauseVideo()}function lanraroSeek(s){controller.seekTo(s,true)}setInterval(()=>{if(!controller?.getCurrentTime)return;let p=controller.getCurrentTime();send({duration:controller.getDuration(),position:p,playing:controller.getPlayerState()===1});if(limit&&p>=limit){if(loopRange){controller.seekTo(rangeStart,true);controller.playVideo()}else{controller.pauseVideo();limit=0}}},100)</script><script src='https://www.youtube.com/iframe_api'></script>";
    }
}
public sealed record MusicLink53(string Url,string Embed,string Provider,string Artwork)
{
    public static MusicLink53 Parse(string value)
    {
        // Accepts only absolute https links without user info; surrounding whitespace is trimmed
        // first.
        if(!Uri.TryCreate(value.Trim(),UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.UserInfo.Length>0)throw new IOException("Paste a YouTube or YouTube Music link.");
        if(uri.Host=="open.spotify.com")throw new IOException("Spotify has been removed. Use YouTube or an audio file.");
        if(uri.Host is "youtube.com" or "www.youtube.com" or "music.youtube.com" or "youtu.be")
        {
            var query=System.Web.HttpUtility.ParseQueryString(uri.Query);
            // For youtu.be the id is the path, for the other hosts the v query value.
            string id=uri.Host=="youtu.be"?uri.AbsolutePath.Trim('/'):query["v"]??"";
            string list=query["list"]??"";
            // A valid 11-character id wins over a playlist, so a watch link with both returns only
            // the video, with a thumbnail URL as artwork.
            if(System.Text.RegularExpressions.Regex.IsMatch(id,"^[A-Za-z0-9_-]{11}$"))return new("https://www.youtube.com/watch?v="+id,"https://www.youtube.com/embed/"+id+"?autoplay=0&rel=0","YouTube","https://i.ytimg.com/vi/"+id+"/hqdefault.jpg");
            // Used only when there is no valid id; playlists get empty artwork.
            if(System.Text.RegularExpressions.Regex.IsMatch(list,"^[A-Za-z0-9_-]{10,100}$"))return new("https://www.youtube.com/playlist?list="+list,"https://www.youtube.com/embed/videoseries?list="+list,"YouTube","");
        }
        // Reached for other hosts and for YouTube links with neither a valid id nor a valid list.
        throw new IOException("Use a YouTube or YouTube Music link.");
    }
}
public sealed class MusicInfo53{public string Title{get;set;}="";public string Artwork{get;set;}="";}
public sealed class SocialEvent53{public long LatestId{get;set;}}
