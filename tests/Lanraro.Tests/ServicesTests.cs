using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using AccountServiceStandIn;
using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>Accounts through AccountService: the service address rules, and sign-in through the stand-in service.</summary>
[Collection("Store")]
public class AccountServiceTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-services-").FullName;
    static string ConfigFile => Path.Combine(AppContext.BaseDirectory, "account-service.json");
    public AccountServiceTests() { Store.Root = root; File.Delete(ConfigFile); }
    public void Dispose() { File.Delete(ConfigFile); Directory.Delete(root, true); }

    [Fact]
    public void ServiceAddressesAreHttpsOrLoopbackHttp()
    {
        Assert.Equal("https://accounts.example.org/api", AccountService.NormalizeAddress("  https://accounts.example.org/api/ "));
        Assert.Equal("http://127.0.0.1:5080", AccountService.NormalizeAddress("http://127.0.0.1:5080/"));
        Assert.Equal("http://localhost:5080", AccountService.NormalizeAddress("http://localhost:5080"));
        Assert.Equal("", AccountService.NormalizeAddress("   "));
        foreach (var refused in new[] { "http://accounts.example.org", "ftp://127.0.0.1", "accounts.example.org", "https://user:pw@accounts.example.org", "https://accounts.example.org/?a=1", "https://accounts.example.org/#top" })
            Assert.Throws<ArgumentException>(() => AccountService.NormalizeAddress(refused));
        // Configure saves the normalized address beside the program; an empty one switches back to local accounts.
        AccountService.Configure("https://accounts.example.org/");
        Assert.True(AccountService.Online);
        Assert.Equal("https://accounts.example.org", AccountService.Endpoint);
        Assert.Throws<ArgumentException>(() => AccountService.Configure("http://accounts.example.org"));
        Assert.Equal("https://accounts.example.org", AccountService.Address);
        AccountService.Configure("");
        Assert.False(AccountService.Online);
        // A hand-edited file with a plain-http remote address is refused when used.
        File.WriteAllText(ConfigFile, "{\"Url\":\"http://accounts.example.org\"}");
        Assert.Throws<IOException>(() => AccountService.Endpoint);
    }

    [Fact]
    public async Task SignsInThroughTheService()
    {
        await using var service = StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await service.StartAsync();
        AccountService.Configure(service.Urls.Single());
        // The service's answer names the account folder; the token is then sealed with DPAPI, which only Windows has.
        var register = AccountService.Register("Service_Player", "correct horse");
        if (OperatingSystem.IsWindows()) await register; else await Assert.ThrowsAsync<PlatformNotSupportedException>(() => register);
        Assert.Equal("Service_Player", Store.Read(Path.Combine(root, "users", "service_player", "account.json"), new Account()).Username);
        // Refusals carry the service's own words, read from the body before the status.
        Assert.Equal("Username or password is incorrect.", (await Assert.ThrowsAsync<ArgumentException>(() => AccountService.Login("service_player", "wrong horse"))).Message);
        Assert.Equal("That username is taken.", (await Assert.ThrowsAsync<ArgumentException>(() => AccountService.Register("SERVICE_PLAYER", "correct horse"))).Message);
        await Assert.ThrowsAsync<ArgumentException>(() => AccountService.Recover("Service_Player", "not the code", "new password"));
    }

    [Fact]
    public async Task SocialFailuresCarryTheServiceErrorOrTheGenericMessage()
    {
        // Every social call checks its reply here; its requests need DPAPI, which only Windows has.
        var check = typeof(SocialService).GetMethod("Check", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        Task Check(string body) => (Task)check.Invoke(null, [new HttpResponseMessage(System.Net.HttpStatusCode.BadGateway) { Content = new StringContent(body) }])!;
        Assert.Equal("Friend not found.", (await Assert.ThrowsAsync<IOException>(() => Check("{\"error\":\"Friend not found.\"}"))).Message);
        foreach (var body in new[] { "", "<html>Bad gateway</html>", "{\"error\":5}" })
            Assert.Equal("Account service unavailable.", (await Assert.ThrowsAsync<IOException>(() => Check(body))).Message);
    }
}

/// <summary>Discord presence over the discord-ipc pipe protocol, against a pipe the test serves in Discord's place.</summary>
public class DiscordPresenceTests
{
    static async Task<(int Op, JsonElement Json)> Frame(Stream pipe, CancellationToken token)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header, token);
        var data = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(data, token);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonDocument.Parse(data).RootElement.Clone());
    }
    static async Task Send(Stream pipe, int op, object value, CancellationToken token)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(value), header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, op); BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), data.Length);
        await pipe.WriteAsync(header, token); await pipe.WriteAsync(data, token); await pipe.FlushAsync(token);
    }

    [Fact]
    public async Task SetsAndClearsTheActivityOverThePipe()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var token = timeout.Token;
        string prefix = "lanraro-presence-" + Guid.NewGuid().ToString("N") + "-";
        var config = new DiscordPresence.Configuration { ApplicationId = "123456789012345678" };
        bool enabled = true;
        await using var pipe = new NamedPipeServerStream(prefix + "0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var presence = new DiscordPresence(() => "", () => config, prefix, TimeSpan.FromMilliseconds(40), () => enabled);
        await pipe.WaitForConnectionAsync(token);
        var handshake = await Frame(pipe, token);
        Assert.Equal(0, handshake.Op);
        Assert.Equal(1, handshake.Json.GetProperty("v").GetInt32());
        Assert.Equal(config.ApplicationId, handshake.Json.GetProperty("client_id").GetString());
        await Send(pipe, 1, new { cmd = "DISPATCH", evt = "READY", data = new { v = 1 } }, token);
        // Without a game the activity reads "Lanraro" with a ready state line.
        var update = await Frame(pipe, token);
        Assert.Equal(1, update.Op);
        Assert.Equal("SET_ACTIVITY", update.Json.GetProperty("cmd").GetString());
        var activity = update.Json.GetProperty("args").GetProperty("activity");
        Assert.Equal("Lanraro", activity.GetProperty("details").GetString());
        Assert.Equal("Ready to capture", activity.GetProperty("state").GetString());
        Assert.Equal(config.Image, activity.GetProperty("assets").GetProperty("small_image").GetString());
        Assert.Equal(Environment.ProcessId, update.Json.GetProperty("args").GetProperty("pid").GetInt32());
        // A ping while the client waits for its reply is answered with a pong echoing it.
        await Send(pipe, 3, new { ping = 7 }, token);
        var pong = await Frame(pipe, token);
        Assert.Equal(4, pong.Op);
        Assert.Equal(7, pong.Json.GetProperty("ping").GetInt32());
        await Send(pipe, 1, new { cmd = "SET_ACTIVITY", nonce = update.Json.GetProperty("nonce").GetString(), evt = (string?)null }, token);
        // Turning presence off sends a null activity (periodic refreshes may come first).
        enabled = false;
        while (true)
        {
            update = await Frame(pipe, token);
            await Send(pipe, 1, new { cmd = "SET_ACTIVITY", nonce = update.Json.GetProperty("nonce").GetString(), evt = (string?)null }, token);
            if (update.Json.GetProperty("args").GetProperty("activity").ValueKind == JsonValueKind.Null) break;
        }
        // An ERROR reply ends the connection; the client comes back with a fresh handshake.
        enabled = true;
        update = await Frame(pipe, token);
        await Send(pipe, 1, new { cmd = "SET_ACTIVITY", nonce = update.Json.GetProperty("nonce").GetString(), evt = "ERROR", data = new { message = "refused" } }, token);
        try { while (true) await Frame(pipe, token); } catch (IOException) { }
        pipe.Disconnect();
        await pipe.WaitForConnectionAsync(token);
        Assert.Equal(0, (await Frame(pipe, token)).Op);
    }
}

/// <summary>Installed games: the stored list, matching executables to install folders, and a scan on this machine.</summary>
[Collection("Store")]
public class InstalledGamesTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-games-").FullName;
    public InstalledGamesTests() => Store.Root = root;
    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task FindsTheDeepestInstallAndRescansEveryStore()
    {
        string games = Directory.CreateDirectory(Path.Combine(root, "Games")).FullName, foo = Path.Combine(games, "Foo"), nested = Path.Combine(foo, "Editor");
        Store.Write(Path.Combine(root, "installed-games.json"), new[] { new InstalledGames.Entry("Foo", foo, "Steam", "10"), new InstalledGames.Entry("Foo Editor", nested, "Epic", "abc") });
        // The list the last scan kept is loaded when the class is first used.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(InstalledGames).TypeHandle);
        Assert.Equal(2, InstalledGames.All.Count);
        Assert.Equal("Foo", InstalledGames.FindPath(Path.Combine(foo, "bin", "foo.exe"))?.Name);
        Assert.Equal("Foo Editor", InstalledGames.FindPath(Path.Combine(nested, "editor.exe"))?.Name);
        // A sibling folder sharing the prefix is not inside the install.
        Assert.Null(InstalledGames.FindPath(Path.Combine(games, "Foobar", "foobar.exe")));
        // Here no store has games (Steam finds none, the others fail): each failure is reported and the scan still
        // replaces the stored list.
        await InstalledGames.Refresh();
        Assert.Empty(InstalledGames.All);
        Assert.Equal("[]", File.ReadAllText(Path.Combine(root, "installed-games.json")));
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "gamefinder-report.json")));
        var errors = report.RootElement.GetProperty("errors").EnumerateArray().Select(e => e.GetString()!.Split(':')[0]).ToHashSet();
        foreach (var store in new[] { "Epic", "GOG", "Origin", "EA", "Xbox", "Game registry" }) Assert.Contains(store, errors);
        Assert.Same(Task.CompletedTask, InstalledGames.Refresh());
    }
}

/// <summary>The rules behind playtime and soundtrack links, which load without WPF.</summary>
public class ActivityAndLinkTests
{
    [Fact]
    public void PlaytimeCountsOnlyActiveGameSeconds()
    {
        Assert.True(ActivityTracker.Countable("Rocket League", 1, false));
        Assert.False(ActivityTracker.Countable("Rocket League", 1, true));
        Assert.False(ActivityTracker.Countable("Desktop", 1, false));
        Assert.False(ActivityTracker.Countable(" ", 1, false));
        Assert.False(ActivityTracker.Countable(new string('x', 81), 1, false));
        // A stalled or suspended tick (over 2.5 s), a clock step back and NaN never count.
        Assert.False(ActivityTracker.Countable("Rocket League", 2.6, false));
        Assert.False(ActivityTracker.Countable("Rocket League", -1, false));
        Assert.False(ActivityTracker.Countable("Rocket League", double.NaN, false));
    }

    [Fact]
    public void SoundtrackLinksAreYouTubeOnly()
    {
        var video = MusicLink53.Parse(" https://youtu.be/M7lc1UVf-VE ");
        Assert.Equal(("https://www.youtube.com/watch?v=M7lc1UVf-VE", "YouTube", "https://i.ytimg.com/vi/M7lc1UVf-VE/hqdefault.jpg"), (video.Url, video.Provider, video.Artwork));
        // A valid video id wins over the playlist beside it; a playlist alone gives a playlist link without artwork.
        Assert.Equal(video.Url, MusicLink53.Parse("https://music.youtube.com/watch?v=M7lc1UVf-VE&list=PL1234567890").Url);
        var list = MusicLink53.Parse("https://www.youtube.com/watch?list=PL1234567890");
        Assert.Equal(("https://www.youtube.com/playlist?list=PL1234567890", ""), (list.Url, list.Artwork));
        Assert.Equal("Spotify has been removed. Use YouTube or an audio file.", Assert.Throws<IOException>(() => MusicLink53.Parse("https://open.spotify.com/track/abc")).Message);
        foreach (var refused in new[] { "http://youtu.be/M7lc1UVf-VE", "https://example.org/watch?v=M7lc1UVf-VE", "https://www.youtube.com/watch?v=short", "not a link" })
            Assert.Throws<IOException>(() => MusicLink53.Parse(refused));
    }
}
