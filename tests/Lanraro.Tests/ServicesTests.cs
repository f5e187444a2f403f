using AccountServiceStandIn;
using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>Accounts through AccountService: local mode, the service address rules, and sign-in through the stand-in service.</summary>
[Collection("Store")]
public class AccountServiceTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-services-").FullName;
    static string ConfigFile => Path.Combine(AppContext.BaseDirectory, "account-service.json");
    public AccountServiceTests() { Store.Root = root; File.Delete(ConfigFile); }
    public void Dispose() { File.Delete(ConfigFile); Directory.Delete(root, true); }

    [Fact]
    public async Task WithoutAnAddressAccountsStayLocal()
    {
        Assert.False(AccountService.Online);
        var account = await AccountService.Register("Local_Player", "correct horse");
        Assert.True(File.Exists(Path.Combine(root, "users", "local_player", "account.json")));
        Assert.Equal("Local_Player", (await AccountService.Login("local_player", "correct horse")).Username);
        await AccountService.Recover("Local_Player", account.RecoveryCode, "new password");
        Assert.Equal("Local_Player", (await AccountService.Login("Local_Player", "new password")).Username);
        await Assert.ThrowsAsync<ArgumentException>(() => AccountService.Login("Local_Player", "correct horse"));
    }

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
}
