// Stand-in for the account and social service that Lanraro's AccountService and SocialService call, which can't be
// had. ASP.NET Core on 127.0.0.1, everything kept in memory (lost when it stops). It serves only the routes the client
// calls, with the shapes the client reads. Sign-in is a plain stand-in: it checks the names and password hashes it
// stored and hands out random bearer tokens.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AccountServiceStandIn;

public static class StandIn
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var app = builder.Build();
        var data = new Data();
        // Sign-in: the body is {user, password, code}; the answer {username, token, recoveryCode} or {error}.
        app.MapPost("/register", (Credentials c) => data.Register(c));
        app.MapPost("/login", (Credentials c) => data.Login(c));
        app.MapPost("/recover", (Credentials c) => data.Recover(c));
        app.MapGet("/game-icons/{file}", (string file) => data.GameIcon(file));
        var social = app.MapGroup("/social").AddEndpointFilter(async (context, next) => data.Me(context.HttpContext) is null ? Data.Error(401, "Sign in to the account service again.") : await next(context));
        social.MapGet("/friends", (HttpContext http) => data.Friends(data.Me(http)!));
        social.MapGet("/profile/{name}", (HttpContext http, string name) => data.Profile(data.Me(http)!, name));
        social.MapGet("/search", (HttpContext http, string? q, int? offset) => data.Search(data.Me(http)!, q ?? "", offset ?? 0));
        social.MapGet("/profile-friends/{name}", (HttpContext http, string name) => data.PublicFriends(data.Me(http)!, name));
        social.MapGet("/notifications", (HttpContext http) => data.Notifications(data.Me(http)!));
        social.MapGet("/events", (HttpContext http, long? after) => data.Events(data.Me(http)!, after ?? 0, http.RequestAborted));
        social.MapGet("/messages/{peer}", (HttpContext http, string peer, long? after, int? wait) => data.Messages(data.Me(http)!, peer, after ?? 0, wait == 1, http.RequestAborted));
        social.MapPost("/messages/{peer}", (HttpContext http, string peer, Post post) => data.Post(data.Me(http)!, peer, post));
        social.MapPost("/read", (HttpContext http, ReadMark mark) => data.MarkRead(data.Me(http)!, mark));
        social.MapPost("/activity", (HttpContext http, Activity activity) => data.Activity(data.Me(http)!, activity));
        social.MapPost("/profile", (HttpContext http, JsonObject profile) => data.SaveProfile(data.Me(http)!, profile));
        foreach (var action in new[] { "friend/request", "friend/accept", "friend/decline", "friend/remove", "follow", "unfollow" })
            social.MapPost("/" + action, (HttpContext http, Target target) => data.Relate(data.Me(http)!, action, target.Username ?? ""));
        social.MapGet("/media/{name}/{kind}", (string name, string kind) => data.Media(name, kind));
        social.MapPut("/media/{name}/{kind}", async (HttpContext http, string name, string kind) => data.PutMedia(data.Me(http)!, name, kind, http.Request.ContentType ?? "", await Body(http, Data.ImageLimit)));
        social.MapDelete("/media/{name}/{kind}", (HttpContext http, string name, string kind) => data.DeleteMedia(data.Me(http)!, name, kind));
        social.MapPut("/game-icon", async (HttpContext http) => data.PutGameIcon(await Body(http, Data.ImageLimit), http.Request.Scheme + "://" + http.Request.Host));
        social.MapPut("/shared/{kind}", async (HttpContext http, string kind, string? peer) => data.PutShared(data.Me(http)!, kind, peer ?? "", await Body(http, Data.SharedLimit)));
        social.MapGet("/shared/{id}", (string id, int? info) => data.Shared(id, info == 1));
        return app;
    }

    /// <summary>The request body, or null when it passes the limit.</summary>
    static async Task<byte[]?> Body(HttpContext http, long limit)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[65536]; int read;
        while ((read = await http.Request.Body.ReadAsync(buffer)) > 0) { if (memory.Length + read > limit) return null; memory.Write(buffer, 0, read); }
        return memory.ToArray();
    }
}

public sealed record Credentials(string? User, string? Password, string? Code);
public sealed record Target(string? Username);
public sealed record Post(string? Body, string? MediaId, string? ClientId);
public sealed record ReadMark(string? Peer, long Last);
public sealed record Activity(string? Device, string? Current, List<GameHours>? Games);
public sealed class GameHours { public string Game { get; set; } = ""; public long Seconds { get; set; } public long LastPlayed { get; set; } }
public sealed class SharedMedia { public string Id { get; set; } = ""; public string Owner { get; set; } = ""; public string Kind { get; set; } = ""; public string Format { get; set; } = ""; public string Hash { get; set; } = ""; public long Bytes { get; set; } public string ThumbnailId { get; set; } = ""; }

sealed class Data
{
    public const long ImageLimit = 20L * 1024 * 1024, SharedLimit = 25L * 1024 * 1024;
    static readonly string[] MediaKinds = ["avatar", "banner", "effect", "nameplate"];
    // The profile fields the client uploads; everything else in a profile is computed here.
    static readonly string[] ProfileFields = ["displayName", "bio", "profileColor", "nameColor", "nameFont", "profileEffect", "statusText", "statusStyle", "statusFont", "nameplateEffect", "nameplateTint", "effectScale", "effectTint", "nameplateScale", "effectFade", "effectOffsetX", "effectOffsetY", "nameplateBackground", "profileFrame", "avatarFrame", "nameplateFrame", "hideFriends", "musicColor", "musicLink", "musicDesign", "musicId", "musicTitle", "musicBackgroundId", "showcase"];
    static readonly JsonSerializerOptions web = new(JsonSerializerDefaults.Web);

    internal sealed record Blob(string Format, string Hash, byte[] Bytes);
    sealed record Relation(string State, string From);
    sealed record Message(long Id, string Sender, string To, string Body, SharedMedia? Attachment, long Created, string Kind, string ClientId);
    internal sealed class User
    {
        public required string Name; public byte[] Salt = [], Hash = []; public string RecoveryHash = "";
        public JsonObject Profile = new();
        public Dictionary<string, Blob> Media = [];
        public Dictionary<string, List<GameHours>> Devices = [];
        public string Current = ""; public DateTime Seen;
        public HashSet<string> Following = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, long> Read = new(StringComparer.OrdinalIgnoreCase);
        public long LatestEvent;
    }

    readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> tokens = [];
    readonly Dictionary<string, Relation> relations = [];
    readonly List<Message> messages = [];
    readonly Dictionary<string, (SharedMedia Meta, byte[] Bytes)> shared = [];
    readonly Dictionary<string, byte[]> gameIcons = [];
    // Message ids and event ids come from one sequence, so a client can resume events after a message id.
    long sequence;
    TaskCompletionSource pulse = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    static byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    static string RecoveryHash(string code) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(code.Trim().ToUpperInvariant())));
    static string Pair(string a, string b) => string.Join('|', new[] { a.ToLowerInvariant(), b.ToLowerInvariant() }.Order());

    public User? Me(HttpContext http)
    {
        string header = http.Request.Headers.Authorization.ToString();
        lock (this)
        {
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.TryGetValue(header[7..], out var name)) return null;
            var user = users[name]; user.Seen = DateTime.UtcNow; return user;
        }
    }

    // A change another user should see wakes the waiting event and message reads.
    void Touch(User user, long id) { user.LatestEvent = id; var old = pulse; pulse = new(TaskCreationOptions.RunContinuationsAsynchronously); old.TrySetResult(); }

    /// <summary>Long polls answer within 15 s, inside the client's 20 s timeout.</summary>
    async Task Wait(Func<bool> ready, CancellationToken cancel)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!cancel.IsCancellationRequested)
        {
            Task next;
            lock (this) { if (ready()) return; next = pulse.Task; }
            var left = end - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return;
            await Task.WhenAny(next, Task.Delay(left, cancel));
        }
    }

    IResult SignedIn(User user, string recoveryCode)
    {
        string token = Hex(RandomNumberGenerator.GetBytes(32));
        tokens[token] = user.Name.ToLowerInvariant();
        return Results.Json(new { username = user.Name, token, recoveryCode });
    }

    public IResult Register(Credentials c)
    {
        string name = c.User ?? "", password = c.Password ?? "";
        if (!Regex.IsMatch(name, @"\A[A-Za-z0-9_]{3,24}\z")) return Error(400, "Username: 3 to 24 letters, numbers or underscores.");
        if (password.Length is < 8 or > 128) return Error(400, "Password: 8 to 128 characters.");
        lock (this)
        {
            if (users.ContainsKey(name)) return Error(409, "That username is taken.");
            var user = new User { Name = name, Salt = RandomNumberGenerator.GetBytes(32) };
            user.Hash = Derive(password, user.Salt);
            string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            user.RecoveryHash = RecoveryHash(code);
            users[name] = user;
            return SignedIn(user, code);
        }
    }

    public IResult Login(Credentials c)
    {
        lock (this)
            return users.TryGetValue(c.User ?? "", out var user) && CryptographicOperations.FixedTimeEquals(Derive(c.Password ?? "", user.Salt), user.Hash)
                ? SignedIn(user, "") : Error(401, "Username or password is incorrect.");
    }

    public IResult Recover(Credentials c)
    {
        if ((c.Password ?? "").Length is < 8 or > 128) return Error(400, "Password: 8 to 128 characters.");
        lock (this)
        {
            // Each recovery code works once: a new one replaces it.
            if (!users.TryGetValue(c.User ?? "", out var user) || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(RecoveryHash(c.Code ?? "")), Encoding.ASCII.GetBytes(user.RecoveryHash)))
                return Error(401, "Username or recovery code is incorrect.");
            user.Salt = RandomNumberGenerator.GetBytes(32); user.Hash = Derive(c.Password!, user.Salt);
            string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            user.RecoveryHash = RecoveryHash(code);
            foreach (var stale in tokens.Where(t => t.Value == user.Name.ToLowerInvariant()).Select(t => t.Key).ToList()) tokens.Remove(stale);
            return SignedIn(user, code);
        }
    }

    Relation? RelationOf(User a, User b) => relations.GetValueOrDefault(Pair(a.Name, b.Name));
    bool Online(User user) => DateTime.UtcNow - user.Seen < TimeSpan.FromMinutes(2);

    /// <summary>A profile as the viewer sees it: the uploaded fields plus presence, relation, activity and media hashes.</summary>
    JsonObject View(User viewer, User user)
    {
        var view = (JsonObject)user.Profile.DeepClone();
        var relation = RelationOf(viewer, user);
        view["username"] = user.Name; view["online"] = Online(user); view["currentGame"] = Online(user) ? user.Current : "";
        view["following"] = viewer.Following.Contains(user.Name); view["friendState"] = relation?.State ?? ""; view["requestFrom"] = relation?.From ?? "";
        view["followers"] = users.Values.Count(u => u.Following.Contains(user.Name));
        view["activity"] = JsonSerializer.SerializeToNode(user.Devices.Values.SelectMany(d => d).GroupBy(h => h.Game, StringComparer.OrdinalIgnoreCase)
            .Select(g => new GameHours { Game = g.Key, Seconds = g.Sum(h => h.Seconds), LastPlayed = g.Max(h => h.LastPlayed) }).OrderByDescending(h => h.LastPlayed), web);
        foreach (var kind in MediaKinds) view[kind] = user.Media.TryGetValue(kind, out var blob) ? new JsonObject { ["format"] = blob.Format, ["hash"] = blob.Hash } : null;
        return view;
    }

    IEnumerable<User> Related(User me, string state, Func<Relation, bool>? which = null) =>
        users.Values.Where(u => u != me && RelationOf(me, u) is { } r && r.State == state && (which?.Invoke(r) ?? true)).OrderBy(u => u.Name);

    public IResult Friends(User me)
    {
        lock (this)
            return Results.Json(new
            {
                friends = Related(me, "accepted").Select(u => View(me, u)),
                incoming = Related(me, "pending", r => !r.From.Equals(me.Name, StringComparison.OrdinalIgnoreCase)).Select(u => View(me, u)),
                outgoing = Related(me, "pending", r => r.From.Equals(me.Name, StringComparison.OrdinalIgnoreCase)).Select(u => View(me, u)),
                following = users.Values.Where(u => me.Following.Contains(u.Name)).OrderBy(u => u.Name).Select(u => View(me, u))
            });
    }

    public IResult Profile(User me, string name) { lock (this) return users.TryGetValue(name, out var user) ? Results.Json(View(me, user)) : Error(404, "No such account."); }

    public IResult Search(User me, string query, int offset)
    {
        query = query.Trim();
        lock (this)
        {
            var found = users.Values.Where(u => query.Length > 0 && (u.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || (u.Profile["displayName"]?.ToString() ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(u => !u.Name.Equals(query, StringComparison.OrdinalIgnoreCase)).ThenBy(u => u.Name).ToList();
            offset = Math.Max(0, offset);
            return Results.Json(new { users = found.Skip(offset).Take(20).Select(u => View(me, u)), nextOffset = offset + 20 < found.Count ? offset + 20 : (int?)null });
        }
    }

    public IResult PublicFriends(User me, string name)
    {
        lock (this)
        {
            if (!users.TryGetValue(name, out var user)) return Error(404, "No such account.");
            bool hidden = user != me && user.Profile["hideFriends"]?.GetValue<bool>() == true;
            return Results.Json(new { hidden, friends = hidden ? [] : Related(user, "accepted").Select(u => View(me, u)).ToList() });
        }
    }

    IEnumerable<Message> Thread(User me, User peer) => messages.Where(m => m.Sender.Equals(me.Name, StringComparison.OrdinalIgnoreCase) && m.To.Equals(peer.Name, StringComparison.OrdinalIgnoreCase) || m.Sender.Equals(peer.Name, StringComparison.OrdinalIgnoreCase) && m.To.Equals(me.Name, StringComparison.OrdinalIgnoreCase));
    static object Shape(Message m) => new { m.Id, m.Sender, m.Body, m.Attachment, m.Created, m.Kind };

    public IResult Notifications(User me)
    {
        lock (this)
        {
            var unread = messages.Where(m => m.To.Equals(me.Name, StringComparison.OrdinalIgnoreCase) && m.Id > me.Read.GetValueOrDefault(m.Sender)).ToList();
            return Results.Json(new
            {
                requests = Related(me, "pending", r => !r.From.Equals(me.Name, StringComparison.OrdinalIgnoreCase)).Count(),
                messages = unread.Count,
                conversations = unread.GroupBy(m => m.Sender, StringComparer.OrdinalIgnoreCase).Select(g => g.MaxBy(m => m.Id)!)
                    .Select(m => new { username = users[m.Sender].Name, body = m.Body, latestId = m.Id, attachment = m.Attachment, profile = View(me, users[m.Sender]) })
            });
        }
    }

    public async Task<IResult> Events(User me, long after, CancellationToken cancel)
    {
        await Wait(() => me.LatestEvent > after, cancel);
        lock (this) return Results.Json(new { latestId = me.LatestEvent });
    }

    /// <summary>Messages after the cursor, oldest first, 200 at most; latestMessageId is where the next read resumes.</summary>
    public async Task<IResult> Messages(User me, string name, long after, bool wait, CancellationToken cancel)
    {
        User peer;
        lock (this)
        {
            if (!users.TryGetValue(name, out peer!)) return Error(404, "No such account.");
            if (RelationOf(me, peer)?.State != "accepted") return Error(403, "This conversation requires an existing mutual friendship.");
        }
        if (wait) await Wait(() => Thread(me, peer).Any(m => m.Id > after), cancel);
        lock (this)
        {
            var page = Thread(me, peer).Where(m => m.Id > after).Take(200).ToList();
            long latest = page.Count == 200 ? page[^1].Id : Thread(me, peer).Select(m => m.Id).DefaultIfEmpty(0).Max();
            return Results.Json(new { messages = page.Select(Shape), latestMessageId = latest });
        }
    }

    public IResult Post(User me, string name, Post post)
    {
        string body = post.Body ?? "", clientId = post.ClientId ?? "";
        lock (this)
        {
            if (!users.TryGetValue(name, out var peer)) return Error(404, "No such account.");
            if (RelationOf(me, peer)?.State != "accepted") return Error(403, "This conversation requires an existing mutual friendship.");
            if (body.Length > 2000) return Error(400, "Messages hold at most 2000 characters.");
            SharedMedia? attachment = null;
            if (!string.IsNullOrEmpty(post.MediaId))
            {
                if (!shared.TryGetValue(post.MediaId, out var media) || media.Meta.Owner != me.Name) return Error(400, "Unknown attachment.");
                attachment = media.Meta;
            }
            if (body.Trim().Length == 0 && attachment is null) return Error(400, "Empty message.");
            // A resend with the same client id is the same message, so a retry never posts twice.
            var existing = clientId.Length > 0 ? messages.FirstOrDefault(m => m.Sender == me.Name && m.ClientId == clientId) : null;
            if (existing is not null) return Results.Json(Shape(existing));
            var message = new Message(++sequence, me.Name, peer.Name, body, attachment, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "text", clientId);
            messages.Add(message);
            Touch(peer, message.Id);
            return Results.Json(Shape(message));
        }
    }

    public IResult MarkRead(User me, ReadMark mark)
    {
        lock (this) { me.Read[mark.Peer ?? ""] = Math.Max(me.Read.GetValueOrDefault(mark.Peer ?? ""), mark.Last); }
        return Results.Json(new { });
    }

    /// <summary>Each device reports its whole ledger, so a repeated report replaces rather than adds.</summary>
    public IResult Activity(User me, Activity activity)
    {
        string device = activity.Device ?? "";
        if (device.Length is 0 or > 64) return Error(400, "Unknown device.");
        lock (this) { me.Devices[device] = (activity.Games ?? []).Where(g => g.Game.Length is > 0 and <= 80 && g.Seconds >= 0).Take(100).ToList(); me.Current = (activity.Current ?? "").Length <= 80 ? activity.Current ?? "" : ""; }
        return Results.Json(new { });
    }

    public IResult SaveProfile(User me, JsonObject profile)
    {
        lock (this)
            foreach (var field in ProfileFields)
                if (profile.FirstOrDefault(p => p.Key.Equals(field, StringComparison.OrdinalIgnoreCase)) is { Key: not null } pair) me.Profile[field] = pair.Value?.DeepClone();
        return Results.Json(new { });
    }

    public IResult Relate(User me, string action, string name)
    {
        lock (this)
        {
            if (!users.TryGetValue(name, out var user) || user == me) return Error(404, "No such account.");
            string pair = Pair(me.Name, user.Name);
            var relation = relations.GetValueOrDefault(pair);
            switch (action)
            {
                case "friend/request":
                    if (relation is null) relations[pair] = new("pending", me.Name);
                    // Asking someone who already asked you accepts their request.
                    else if (relation.State == "pending" && relation.From == user.Name) relations[pair] = relation with { State = "accepted" };
                    break;
                case "friend/accept":
                    // Accepting again, once the pair are friends, is answered as done.
                    if (relation is { State: "accepted" }) break;
                    if (relation is not { State: "pending" } || relation.From != user.Name) return Error(404, "No friend request from that account.");
                    relations[pair] = relation with { State = "accepted" }; break;
                case "friend/decline":
                    if (relation is not { State: "pending" } || relation.From != user.Name) return Error(404, "No friend request from that account.");
                    relations.Remove(pair); break;
                case "friend/remove": relations.Remove(pair); break;
                case "follow": me.Following.Add(user.Name); break;
                case "unfollow": me.Following.Remove(user.Name); break;
            }
            Touch(user, ++sequence);
            return Results.Json(new { });
        }
    }

    public IResult Media(string name, string kind)
    {
        lock (this)
            return users.TryGetValue(name, out var user) && user.Media.TryGetValue(kind, out var blob) ? Results.Bytes(blob.Bytes, "image/" + blob.Format) : Error(404, "No such image.");
    }

    public IResult PutMedia(User me, string name, string kind, string type, byte[]? bytes)
    {
        if (!name.Equals(me.Name, StringComparison.OrdinalIgnoreCase)) return Error(403, "Only your own profile images can change.");
        if (!MediaKinds.Contains(kind)) return Error(400, "Invalid media type.");
        if (bytes is null) return Error(413, "Profile image exceeds 20 MB.");
        if (bytes.Length == 0 || type is not ("image/gif" or "image/png")) return Error(400, "Profile images are GIF or PNG.");
        lock (this) me.Media[kind] = new(type[6..], Hex(SHA256.HashData(bytes)), bytes);
        return Results.Json(new { });
    }

    public IResult DeleteMedia(User me, string name, string kind)
    {
        if (!name.Equals(me.Name, StringComparison.OrdinalIgnoreCase)) return Error(403, "Only your own profile images can change.");
        lock (this) me.Media.Remove(kind);
        return Results.Json(new { });
    }

    static string Format(byte[] b) =>
        b.Length > 4 && b.AsSpan(0, 4).SequenceEqual("GIF8"u8) ? "gif" :
        b.Length > 8 && b.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? "png" :
        b.Length > 12 && b.AsSpan(4, 4).SequenceEqual("ftyp"u8) ? (b.AsSpan(8, 3).SequenceEqual("M4A"u8) ? "m4a" : "mp4") : "";

    /// <summary>Published icons are addressed by their SHA-256 under /game-icons/ on this service's own origin.</summary>
    public IResult PutGameIcon(byte[]? bytes, string origin)
    {
        if (bytes is null || Format(bytes) != "png") return Error(400, "Game icons are PNG images.");
        string hash = Hex(SHA256.HashData(bytes));
        lock (this) gameIcons[hash] = bytes;
        return Results.Json(new { url = origin + "/game-icons/" + hash + ".png" });
    }

    public IResult GameIcon(string file) { lock (this) return gameIcons.TryGetValue(Path.GetFileNameWithoutExtension(file), out var bytes) ? Results.Bytes(bytes, "image/png") : Error(404, "No such icon."); }

    public IResult PutShared(User me, string kind, string peer, byte[]? bytes)
    {
        if (bytes is null) return Error(413, "Shared media exceeds 25 MB.");
        string format = Format(bytes);
        bool fits = kind switch { "chat" => format is "gif" or "png", "clip" => format == "mp4", "clip-thumbnail" => format == "png", "music" => format == "m4a", _ => false };
        if (!fits) return Error(400, "This media type can't be shared here.");
        var media = new SharedMedia { Id = Guid.NewGuid().ToString("N"), Owner = me.Name, Kind = kind, Format = format, Hash = Hex(SHA256.HashData(bytes)), Bytes = bytes.Length };
        lock (this)
        {
            shared[media.Id] = (media, bytes);
            // A thumbnail names the clip it belongs to.
            if (kind == "clip-thumbnail" && shared.TryGetValue(peer, out var clip) && clip.Meta.Owner == me.Name) clip.Meta.ThumbnailId = media.Id;
        }
        return Results.Json(media);
    }

    public IResult Shared(string id, bool info)
    {
        lock (this)
            return !shared.TryGetValue(id, out var media) ? Error(404, "No such media.")
                : info ? Results.Json(media.Meta) : Results.Bytes(media.Bytes, media.Meta.Format is "mp4" or "m4a" ? (media.Meta.Format == "mp4" ? "video/mp4" : "audio/mp4") : "image/" + media.Meta.Format);
    }
}
