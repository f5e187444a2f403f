/*
 * Each test points the static Store.Root at its own temporary folder, deletes it afterwards, and
 * drives Register, Login and Recover. Names keep their casing but are stored and matched without
 * regard to case. A recovery code works once and is then replaced. Bad names, short passwords and
 * taken names are refused.
 */
using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>Store's local accounts, in a data root of the test's own.</summary>
[Collection("Store")]
public class AccountTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-accounts-").FullName;
    /// <summary>
    /// xUnit builds a new instance for every test, so each fact gets a fresh root. The Store
    /// collection keeps classes that reassign this static from running in parallel.
    /// </summary>
    public AccountTests() => Store.Root = root;
    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void RegisterThenLogInAndRecoverOnce()
    {
        var account = Store.Register("Player_One", "correct horse");
        // The account folder uses the lowercased name.
        Assert.True(File.Exists(Path.Combine(root, "users", "player_one", "account.json")));
        Assert.Equal("Player_One", Store.Login("player_one", "correct horse").Username);
        // The code is passed in lowercase, so recovery accepts it whatever its case.
        var recovered = Store.Recover("Player_One", account.RecoveryCode.ToLowerInvariant(), "new password");
        Assert.NotEqual(account.RecoveryCode, recovered.RecoveryCode);
        Assert.Equal("Player_One", Store.Login("Player_One", "new password").Username);
        // Recovery replaced the password and spent the code, so both the old password and the old
        // code now fail.
        Assert.Throws<ArgumentException>(() => Store.Login("Player_One", "correct horse"));
        Assert.Throws<ArgumentException>(() => Store.Recover("Player_One", account.RecoveryCode, "another password"));
    }

    [Fact]
    public void RefusesBadNamesShortPasswordsAndTakenNames()
    {
        Assert.Throws<ArgumentException>(() => Store.Register("no", "long enough"));
        Assert.Throws<ArgumentException>(() => Store.Register("../escape", "long enough"));
        Assert.Throws<ArgumentException>(() => Store.Register("Player_Two", "short"));
        Store.Register("Player_Two", "long enough");
        // A taken name, even in another case, throws IOException rather than ArgumentException.
        Assert.Throws<IOException>(() => Store.Register("player_two", "long enough"));
        Assert.Throws<ArgumentException>(() => Store.Login("Nobody_Here", "long enough"));
    }
}
