/*
 * Provides the social features of an account service over HTTP: friends, profiles, search, profile
 * images and shared media. Every request is built by Request, which needs a connected account and
 * attaches a bearer token decrypted from the user's folder. Reads go through Get, which merges
 * identical in-flight requests and keeps friends, profile and search JSON for 12 seconds. Writes
 * go through Send, which clears that cache and raises an activity generation that WaitActivity
 * polls. Media files are stored under names that contain their SHA-256 hash, and each is written
 * to a uniquely named .partial file that is moved into place only after its size and hash match.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Lanraro;

// A user token is decrypted in RAM for a single request.
public static class SocialService
{
    /// <summary>
    /// Shared media metadata keyed by media id, filled by CacheShared58 and SharedInfo52; nothing
    /// in this class removes entries, so the same object is handed to every later caller.
    /// </summary>
    static readonly ConcurrentDictionary<string, SharedMedia52> sharedInfo58 = new();
    /// <summary>
    /// The shared-media client has a five-minute timeout because its transfers can reach the 25 MB
    /// that Validate allows; all other calls use the 20-second client.
    /// </summary>
    static readonly HttpClient sharedHttp52 = new() { Timeout = TimeSpan.FromMinutes(5) };
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Copies Store.Json and switches to camelCase for outgoing bodies only; responses are still
    /// read with Store.Json.
    /// </summary>
    static readonly JsonSerializerOptions sendJson = new(Store.Json) { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// cache52 maps a key to its fetch time and raw JSON, and pending52 maps a key to its in-flight
    /// task; both are plain dictionaries, so every access holds cacheLock52.
    /// </summary>
    static readonly Dictionary<string, (DateTime At, string Json)> cache52 = [];
    static readonly Dictionary<string, Task<string>> pending52 = [];
    static readonly object cacheLock52 = new();

    // A verified local file is copied into private local storage so it does not
    // have to be downloaded again.
    internal static void CacheShared58(SharedMedia52 media, string file)
    {
        // Validation comes first because Id, Hash and Format are then used to build a file name.
        SocialShared52.Validate(media);
        using(var stream=File.OpenRead(file))
        {
            // A file whose length or lowercase hex SHA-256 differs from the metadata is ignored
            // without error, and nothing is recorded for it.
            if(stream.Length != media.Bytes || Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != media.Hash)return;
        }
        string folder=Path.Combine(Store.Root,"SharedMedia");
        Directory.CreateDirectory(folder);
        // Uses the same id-hash.format name as DownloadShared52, so a file cached here is later
        // returned there without a download.
        string destination=Path.Combine(folder,media.Id+"-"+media.Hash+"."+media.Format);
        // If a file with that name already exists, it is kept as is.
        if(!File.Exists(destination))File.Copy(file,destination);
        // The metadata is recorded only after the file check has passed.
        sharedInfo58[media.Id]=media;
    }

    // Upload an immutable asset.
    public static async Task<SharedMedia52> UploadShared52(string user,string kind,string file,string peer="")
    {
        using HttpRequestMessage request=Request(user,HttpMethod.Put,"/social/shared/"+kind+(peer.Length>0?"?peer="+Uri.EscapeDataString(peer):""));
        // The file is streamed as the raw request body; the request's using declaration disposes
        // the content with it.
        request.Content=new StreamContent(File.OpenRead(file));
        using HttpResponseMessage response=await sharedHttp52.SendAsync(request);
        await Check(response);
        // A JSON null answer becomes an IOException, so callers always receive metadata or an
        // exception.
        var media=JsonSerializer.Deserialize<SharedMedia52>(await response.Content.ReadAsStringAsync(),Store.Json)?? throw new IOException("Upload failed.");
        SocialShared52.Validate(media);
        // Caches the local file under the returned identity; CacheShared58 copies it only if the
        // server's size and hash match this exact file.
        CacheShared58(media,file);
        // With a peer, the cached metadata for the peer id is changed in place to point at the new
        // upload, and every holder of that object sees the change.
        if(peer.Length>0 && sharedInfo58.TryGetValue(peer,out var existing))existing.ThumbnailId=media.Id;
        return media;
    }

    // Shared media metadata is immutable, so it is cached after the first lookup.
    public static async Task<SharedMedia52> SharedInfo52(string user,string id)
    {
        // The id must be exactly 32 lowercase hex characters; it is checked before it is looked up
        // or placed in a URL.
        if(!Regex.IsMatch(id,"\\A[a-f0-9]{32}\\z"))throw new IOException("Invalid media identity.");
        if(sharedInfo58.TryGetValue(id,out var known))return known;
        // This route is not one of Get's timed routes, so Get only merges concurrent identical
        // lookups; the result is then kept in the permanent cache.
        var media=await Get<SharedMedia52>(user,"/social/shared/"+id+"?info=1");
        sharedInfo58[id]=media;
        return media;
    }

    // The download is kept only when its size and hash match the metadata.
    public static async Task<string> DownloadShared52(string user,SharedMedia52 media)
    {
        SocialShared52.Validate(media);
        string folder=Path.Combine(Store.Root,"SharedMedia");
        Directory.CreateDirectory(folder);
        string destination=Path.Combine(folder,media.Id+"-"+media.Hash+"."+media.Format);
        // A file that already exists is returned without hashing it again, because its name
        // already contains the verified hash.
        if(File.Exists(destination))return destination;
        using HttpRequestMessage request=Request(user,HttpMethod.Get,"/social/shared/"+media.Id);
        using HttpResponseMessage response=await sharedHttp52.SendAsync(request,HttpCompletionOption.ResponseHeadersRead);
        await Check(response);
        // A GUID in the temporary name keeps concurrent downloads of the same media from writing
        // to one file.
        string pending=destination+"."+Guid.NewGuid().ToString("N")+".partial";
        try
        {
            using(var input=await response.Content.ReadAsStreamAsync())
            using(var output=File.Create(pending))
            {
                byte[] buffer=new byte[65536];long size=0;int read;
                while((read=await input.ReadAsync(buffer))>0)
                {
                    // The size is checked before each write, so an oversize body fails before its
                    // extra bytes are written. Example: with Bytes=100000 and 65536-byte reads,
                    // the second read brings size to 131072 and throws.
                    size+=read;if(size>media.Bytes)throw new IOException("Media exceeds its declared size.");
                    await output.WriteAsync(buffer.AsMemory(0,read));
                }
                // A body shorter than the declared size is rejected as well.
                if(size!=media.Bytes)throw new IOException("Incomplete media download.");
            }
            // Hashing starts only after the output stream is disposed, so every written byte is on
            // disk.
            await using(var check=File.OpenRead(pending))
                if(Convert.ToHexString(await SHA256.HashDataAsync(check)).ToLowerInvariant()!=media.Hash)throw new IOException("Media integrity mismatch.");
            // The file is moved with overwrite, so a copy of the same media that another download
            // placed first is replaced.
            File.Move(pending,destination,true);
            return destination;
        }
        finally{if(File.Exists(pending))File.Delete(pending);}
    }

    /// <summary>
    /// Resolves the metadata through the id check and permanent cache of SharedInfo52, then
    /// downloads and verifies against it.
    /// </summary>
    public static async Task<string> DownloadShared52(string user,string id)
    {
        var media=await SharedInfo52(user,id);
        return await DownloadShared52(user,media);
    }

    static string TokenPath(string user)=>Path.Combine(Store.UserRoot(user),"service-token.bin");
    public static bool Connected(string user)
    {
        string originPath=Path.Combine(Store.UserRoot(user),"service-origin.txt");
        // A token counts only when the service is online and the stored origin text equals the
        // current address, so a token saved for another address is never sent.
        return AccountService.Online && File.Exists(TokenPath(user)) && File.Exists(originPath) && File.ReadAllText(originPath)==AccountService.Address;
    }
    static HttpRequestMessage Request(string user,HttpMethod method,string route)
    {
        // Every request is guarded here, which is why UploadProfile checks Connected itself in
        // order to return quietly instead of throwing.
        if(!Connected(user))throw new IOException("Connect your shared account service and log in to use friends.");
        string service=AccountService.Endpoint;
        // The token is decrypted with DPAPI in CurrentUser scope and no extra entropy, so only the
        // same Windows user can read it; the plain text lives only long enough to build the
        // header.
        string token=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenPath(user)),null,DataProtectionScope.CurrentUser));
        // Routes arrive with their query strings already escaped by the callers, and the route is
        // appended directly to the endpoint.
        return new HttpRequestMessage(method,new Uri(service+route)){Headers={Authorization=new AuthenticationHeaderValue("Bearer",token)}};
    }
    // Identical concurrent reads share one request; friends, profile and search
    // results are cached briefly.
    public static async Task<T> Get<T>(string user,string route,CancellationToken cancellation=default)
    {
        // Only these routes are time-cached; every other route is only merged while in flight.
        bool cached=route=="/social/friends"||route.StartsWith("/social/profile/",StringComparison.Ordinal)||route.StartsWith("/social/search?",StringComparison.Ordinal);
        // The key includes the service address and the user, so cached answers are never shared
        // across services or accounts.
        string key=AccountService.Address+"|"+user+"|"+route;
        Task<string> network;
        lock(cacheLock52)
        {
            // A cache hit is at most 12 seconds old and is deserialised again for each caller, so
            // callers never share one mutable object.
            if(cached&&cache52.TryGetValue(key,out var entry)&&DateTime.UtcNow-entry.At<TimeSpan.FromSeconds(12))
                return JsonSerializer.Deserialize<T>(entry.Json,Store.Json)!;
            // A second caller awaits the first caller's task and so also shares its cancellation
            // token; because FetchJson is async, a failure in Request is captured in the task and
            // is not thrown inside the lock.
            if(!pending52.TryGetValue(key,out network!))
            {
                network=FetchJson(user,route,cancellation);
                pending52[key]=network;
            }
        }
        try
        {
            string raw=await network;
            // The raw string is stored, not the object, so every reader gets its own copy.
            if(cached)lock(cacheLock52)cache52[key]=(DateTime.UtcNow,raw);
            return JsonSerializer.Deserialize<T>(raw,Store.Json)??throw new IOException("Empty account response.");
        }
        finally{lock(cacheLock52)pending52.Remove(key);}
    }
    static async Task<string> FetchJson(string user,string route,CancellationToken cancellation)
    {
        using var req=Request(user,HttpMethod.Get,route);
        using var res=await http.SendAsync(req,cancellation);await Check(res);return await res.Content.ReadAsStringAsync(cancellation);
    }
    /// <summary>
    /// Clears cached reads for all users and addresses, then raises the activity generation.
    /// </summary>
    public static void Invalidate52(){lock(cacheLock52)cache52.Clear();Interlocked.Increment(ref activity36);}
    /// <summary>
    /// A counter that only increases; it is read and written through Interlocked because watcher
    /// events arrive on other threads.
    /// </summary>
    static long activity36;
    public static long LastActivityGeneration()=>Interlocked.Read(ref activity36);
    // Waits until a social write or a change in the user's folder (profile, playtime) moves the
    // generation past since, or until the timeout passes.
    public static async Task<long> WaitActivity(string folder,long since,TimeSpan timeout)
    {
        using var watcher=new FileSystemWatcher(folder){EnableRaisingEvents=true};
        // Each Changed event in the folder raises the generation; the watcher and its handler end
        // when the method returns.
        watcher.Changed+=(_,_)=>Interlocked.Increment(ref activity36);
        // Polls every 250 ms. Example: since=5 and a Send elsewhere raises the generation to 6, so
        // the loop ends within 250 ms and returns 6; on timeout it returns 5.
        for(var end=DateTime.UtcNow+timeout;LastActivityGeneration()==since&&DateTime.UtcNow<end;)await Task.Delay(250);
        return LastActivityGeneration();
    }
    public static async Task Send(string user,string route,object value)
    {
        using var req=Request(user,HttpMethod.Post,route);
        req.Content=JsonContent.Create(value,options:sendJson);
        // The cache is invalidated only after Check passes, so a failed write leaves cached reads
        // in place.
        using var res=await http.SendAsync(req);await Check(res);Invalidate52();
    }
    static async Task Check(HttpResponseMessage res)
    {
        if(res.IsSuccessStatusCode)return;
        Dictionary<string,string>? error=null;
        // An error body that is not JSON is ignored, and the fallback message is used instead.
        try{error=await res.Content.ReadFromJsonAsync<Dictionary<string,string>>();}catch(JsonException){}
        // The service's "error" text becomes the exception message shown to the caller.
        throw new IOException(error?.GetValueOrDefault("error")??"Account service unavailable.");
    }
    public static async Task<string> UploadGameIcon(string user,byte[] png)
    {
        using var req=Request(user,HttpMethod.Put,"/social/game-icon");
        req.Content=new ByteArrayContent(png);req.Content.Headers.ContentType=new MediaTypeHeaderValue("image/png");
        using var res=await http.SendAsync(req);await Check(res);
        var json=await res.Content.ReadFromJsonAsync<Dictionary<string,string>>();
        // A success response without a "url" value is treated as a failure.
        return json?.GetValueOrDefault("url")??throw new IOException("Missing game icon URL.");
    }
    public static Task<SocialFriends> Friends(string user)=>Get<SocialFriends>(user,"/social/friends");
    public static Task<SocialProfile> Profile(string user,string target)=>Get<SocialProfile>(user,"/social/profile/"+Uri.EscapeDataString(target));
    public static Task<SearchResult> Search(string user,string query,int offset=0)=>Get<SearchResult>(user,"/social/search?q="+Uri.EscapeDataString(query)+"&offset="+offset);
    /// <summary>
    /// Posts {username: target} to /social/ followed by the action; the action is not escaped, so
    /// FriendAction can pass a path such as "friend/" followed by its action.
    /// </summary>
    public static Task Change(string user,string action,string target)=>Send(user,"/social/"+action,new{username=target});
    // Answers with the relations as they stand after the change.
    public static async Task<SocialFriends> FriendAction(string user,string action,string target){await Change(user,"friend/"+action,target);return await Friends(user);}
    public static Task<SearchResult> SearchPeople(string user,string query)=>Search(user,query);
    // The signed-in user never appears among the peers a search offers.
    public static IEnumerable<SocialProfile> PeerOverlay(string user,SearchResult result)=>result.Users.Where(p=>!p.Username.Equals(user,StringComparison.OrdinalIgnoreCase));
    // A favourite clip leaves the showcase; the profile upload carries the shorter list to the service.
    public static async Task DeleteShared52(Account account,string id){account.Showcase.Remove(id);Store.Write(Path.Combine(Store.UserRoot(account.Username),"account.json"),account);await UploadProfile(account);}
    public static async Task UploadProfile(Account account)
    {
        // Without a connection the profile is not sent, and no error is raised.
        string user=account.Username;if(!Connected(user))return;
        // Send every profile field; service defaults would otherwise erase a
        // customised social profile when a newly adopted image is synchronised.
        await Send(user,"/social/profile",new{account.DisplayName,account.Bio,account.ProfileColor,account.NameColor,account.NameFont,account.ProfileEffect,account.StatusText,account.StatusStyle,account.StatusFont,account.NameplateEffect,account.NameplateTint,account.EffectScale,account.EffectTint,account.NameplateScale,account.EffectFade,account.EffectOffsetX,account.EffectOffsetY,account.NameplateBackground,account.ProfileFrame,account.AvatarFrame,account.NameplateFrame,account.HideFriends,MusicColor=account.MusicColor??"",account.MusicLink,account.MusicDesign,account.MusicId,account.MusicTitle,account.MusicBackgroundId,account.Showcase});
        foreach(var asset in new[]{("avatar",account.Avatar),("banner",account.Banner),("effect",account.EffectImage),("nameplate",account.NameplateImage)})
        {
            // A marker file per kind holds the hash of the last successful upload, or an empty
            // string after a delete.
            string kind=asset.Item1,path=asset.Item2,marker=Path.Combine(Store.UserRoot(user),"uploaded-"+kind+".txt");
            // Avatar and banner are always checked, but effect and nameplate only when a file or
            // marker exists, so optional images that were never set send no DELETE.
            if((kind is not "effect" and not "nameplate"||File.Exists(path)||File.Exists(marker)))
            {
            string hash=File.Exists(path)?Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path))).ToLowerInvariant():"";
            // The request is skipped when the marker matches. Example: after an avatar is removed,
            // hash is "" while the marker holds the old hash, so a DELETE is sent and the marker
            // becomes "".
            if(!(File.Exists(marker)&&await File.ReadAllTextAsync(marker)==hash))
            {
            using var req=Request(user,File.Exists(path)?HttpMethod.Put:HttpMethod.Delete,"/social/media/"+Uri.EscapeDataString(user)+"/"+kind);
            // Files over 20 MB are rejected before sending, and a ".gif" extension selects
            // image/gif, while all others are sent as PNG.
            if(File.Exists(path)){var info=new FileInfo(path);if(info.Length>20*1024*1024)throw new IOException("Profile image exceeds 20 MB.");req.Content=new StreamContent(File.OpenRead(path));req.Content.Headers.ContentType=new MediaTypeHeaderValue(Path.GetExtension(path)==".gif"?"image/gif":"image/png");}
            // The marker is written only after a successful response, so a failed upload is tried
            // again on the next call.
            using var res=await http.SendAsync(req);await Check(res);await File.WriteAllTextAsync(marker,hash);
            }
            }
        }
    }

    public class SearchResult
    {
        public List<SocialProfile> Users { get; set; } = [];
        public int? NextOffset { get; set; }
    }

    // Profile media is hash-addressed; a path is returned only when the exact
    // file has already been downloaded.
    public static string CachedMedia52(SocialProfile person,string kind)
    {
        // Any kind not listed falls through to the avatar.
        var media=kind=="banner"?person.Banner:kind=="effect"?person.Effect:kind=="nameplate"?person.Nameplate:person.Avatar;
        // The username, a 64-hex hash and gif or png format are checked before they form a path;
        // failing media yields "" rather than an exception.
        if(media==null||!Store.ValidUser(person.Username)||!Regex.IsMatch(media.Hash,"\\A[a-f0-9]{64}\\z")||!new[]{"gif","png"}.Contains(media.Format))return"";
        // Uses the same folder layout as DownloadMedia, so only files written there are found
        // here.
        string path=Path.Combine(Store.Root,"SocialMedia",person.Username.ToLowerInvariant(),kind+"-"+media.Hash+"."+media.Format);
        return File.Exists(path)?path:"";
    }
    public static Task<string> DownloadMedia(string user,SocialProfile profile,bool banner)=>DownloadMedia(user,profile,banner?"banner":"avatar");
    public static async Task<string> DownloadMedia(string user,SocialProfile profile,string kind)
    {
        // Unknown kinds throw here, before any property is read.
        if(!new[]{"avatar","banner","effect","nameplate"}.Contains(kind))throw new IOException("Invalid media type.");
        // A profile without this image returns "" without a request.
        var media=kind=="banner"?profile.Banner:kind=="effect"?profile.Effect:kind=="nameplate"?profile.Nameplate:profile.Avatar;if(media==null)return"";
        if(!Store.ValidUser(profile.Username)||!Regex.IsMatch(media.Hash,"\\A[a-f0-9]{64}\\z")||!new[]{"gif","png"}.Contains(media.Format))throw new IOException("Invalid profile media.");
        string folder=Path.Combine(Store.Root,"SocialMedia",profile.Username.ToLowerInvariant());
        Directory.CreateDirectory(folder);
        string path=Path.Combine(folder,kind+"-"+media.Hash+"."+media.Format);
        if(File.Exists(path))return path;
        using var req=Request(user,HttpMethod.Get,"/social/media/"+Uri.EscapeDataString(profile.Username)+"/"+kind);
        using var res=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead);await Check(res);
        // Content-Length is checked early when present; the read loop enforces the same limit when
        // it is absent.
        if(res.Content.Headers.ContentLength>20*1024*1024)throw new IOException("Image exceeds 20 MB.");
        using var input=await res.Content.ReadAsStreamAsync();
        using var memory=new MemoryStream();
        var buffer=new byte[16384];int count;
        // The limit is checked before each write, so the buffer never exceeds 20 MB.
        while((count=await input.ReadAsync(buffer))>0){if(memory.Length+count>20L*1024*1024)throw new IOException("Image exceeds 20 MB.");memory.Write(buffer,0,count);}
        var bytes=memory.ToArray();
        // The hash is checked in memory before anything is written to disk.
        if(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()!=media.Hash)throw new IOException("Profile image integrity mismatch.");
        // Writing to a unique partial name and then moving it means readers never see a
        // half-written image.
        string pending=path+"."+Guid.NewGuid().ToString("N")+".partial";
        await File.WriteAllBytesAsync(pending,bytes);
        File.Move(pending,path,true);return path;
    }
}

public sealed class SharedMedia52
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Format { get; set; } = "";
    public string Hash { get; set; } = "";
    public long Bytes { get; set; }
    public string ThumbnailId { get; set; } = "";
}

public sealed class PublicFriends52
{
    public bool Hidden { get; set; }
    public List<SocialProfile> Friends { get; set; } = [];
}

public static class SocialShared52
{
    public static void Validate(SharedMedia52 media)
    {
        // Id must be 32 lowercase hex characters and Hash 64, and Format must be gif, png, mp4 or
        // m4a. Bytes may be 1 to 26214400, so 26214400 passes while 0 or 26214401 throws.
        if(!Regex.IsMatch(media.Id,"\\A[a-f0-9]{32}\\z")||!Regex.IsMatch(media.Hash,"\\A[a-f0-9]{64}\\z")
            ||!new[]{"gif","png","mp4","m4a"}.Contains(media.Format)
            ||media.Bytes<=0||media.Bytes>25L*1024*1024)throw new IOException("Invalid shared media.");
    }
}

public sealed class SocialNotificationSummary
{
    public int Requests {get;set;}
    public int Messages {get;set;}
    public List<SocialConversation52> Conversations {get;set;}=[];
}

public sealed class SocialConversation52
{
    public string Username {get;set;}="";
    public string Body {get;set;}="";
    public long LatestId {get;set;}
    public SharedMedia52? Attachment {get;set;}
    public SocialProfile? Profile {get;set;}
}

public sealed class MessagePage
{
    public List<DirectMessage> Messages {get;set;}=[];
    public long LatestMessageId {get;set;}
}

public sealed class DirectMessage
{
    public long Id {get;set;}
    public string Sender {get;set;}="";
    public string Body {get;set;}="";
    public SharedMedia52? Attachment {get;set;}
    public long Created {get;set;}
    public string Kind {get;set;}="";
}

public class GameHours
{
    public string Game { get; set; } = "";
    public long Seconds { get; set; }
    public long LastPlayed { get; set; }
}

public class SocialMedia
{
    public string Format { get; set; } = "";
    public string Hash { get; set; } = "";
}
/// <summary>
/// Inherits Account's fields, so a profile can carry the same fields UploadProfile sends, plus
/// state reported by the service and the hashes of its images.
/// </summary>
public class SocialProfile : Account
{
    public bool Online { get; set; }
    public string CurrentGame { get; set; } = "";
    public bool Following { get; set; }
    public string FriendState { get; set; } = "";
    public string RequestFrom { get; set; } = "";
    public int Followers { get; set; }
    public SocialMedia? Avatar { get; set; }
    public SocialMedia? Banner { get; set; }
    public SocialMedia? Effect { get; set; }
    public SocialMedia? Nameplate { get; set; }
    public List<GameHours> Activity { get; set; } = [];
}

public class SocialFriends
{
    public List<SocialProfile> Friends { get; set; } = [];
    public List<SocialProfile> Incoming { get; set; } = [];
    public List<SocialProfile> Outgoing { get; set; } = [];
    public List<SocialProfile> Following { get; set; } = [];
}
