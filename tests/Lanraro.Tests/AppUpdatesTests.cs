using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>Installing a downloaded update (--apply-update) into an application folder of the test's own.</summary>
public class AppUpdatesTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lanraro-updates-").FullName;
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>An update zip as the feed serves it: the files plus update-hashes.json; wrong names a file whose listed hash is wrong.</summary>
    string Package(string name, (string File, string Text)[] files, string? wrong = null)
    {
        string zip = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Data", "updates")).FullName, name + ".zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (file, text) in files) using (var writer = new StreamWriter(archive.CreateEntry(file).Open())) writer.Write(text);
        var hashes = files.ToDictionary(f => f.File, f => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.File == wrong ? "tampered" : f.Text))));
        using (var writer = new StreamWriter(archive.CreateEntry("update-hashes.json").Open())) writer.Write(JsonSerializer.Serialize(hashes));
        return zip;
    }

    [Fact]
    public async Task AppliesAVerifiedUpdateAndRollsBackAFailedOne()
    {
        string app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName, dll = Path.Combine(app, "Lanraro.dll"), restarted = Path.Combine(app, "restarted");
        File.WriteAllText(dll, "2.3.0"); File.WriteAllText(Path.Combine(app, "same.dll"), "same");
        File.WriteAllText(Path.Combine(app, "Lanraro.exe"), "#!/bin/sh\ntouch restarted\n"); File.SetUnixFileMode(Path.Combine(app, "Lanraro.exe"), (UnixFileMode)0b111_101_101);
        int pid; using (var exited = System.Diagnostics.Process.Start("true")) { exited.WaitForExit(); pid = exited.Id; }

        await AppUpdates.Apply(Package("2.4.0", [("Lanraro.dll", "2.4.0"), ("same.dll", "same"), ("runtimes/native.dll", "added")]), app, pid);
        Assert.Equal(("2.4.0", "added"), (File.ReadAllText(dll), File.ReadAllText(Path.Combine(app, "runtimes", "native.dll"))));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(app, "Data", "updates"), "rollback-*"));
        Assert.Equal(["Lanraro.dll"], Directory.GetFiles(backup).Select(Path.GetFileName));
        Assert.Equal("2.3.0", File.ReadAllText(Path.Combine(backup, "Lanraro.dll")));
        for (int i = 0; i < 50 && !File.Exists(restarted); i++) await Task.Delay(100);
        Assert.True(File.Exists(restarted));

        // A file that does not match its listed hash stops the update before any file changes.
        await Assert.ThrowsAsync<IOException>(() => AppUpdates.Apply(Package("2.5.0", [("Lanraro.dll", "2.5.0"), ("other.dll", "other")], wrong: "other.dll"), app, pid));
        Assert.Equal("2.4.0", File.ReadAllText(dll)); Assert.False(File.Exists(Path.Combine(app, "other.dll")));
        // A replacement failing midway (here a folder stands where a file goes) restores the files already replaced.
        Directory.CreateDirectory(Path.Combine(app, "blocked.dat"));
        await Assert.ThrowsAsync<IOException>(() => AppUpdates.Apply(Package("2.6.0", [("Lanraro.dll", "2.6.0"), ("blocked.dat", "data")]), app, pid));
        Assert.Equal("2.4.0", File.ReadAllText(dll));
        Assert.Contains("Update failed while replacing installed file", File.ReadAllText(Path.Combine(root, "Data", "updates", "update-install.log")));
        Assert.DoesNotContain(Directory.GetDirectories(Path.Combine(app, "Data", "updates")), d => File.Exists(Path.Combine(d, "recovery-required.json")));
        // Manifests may not reach into the user's data.
        await Assert.ThrowsAsync<IOException>(() => AppUpdates.Apply(Package("2.7.0", [("Lanraro.dll", "2.7.0"), ("Data/users/me/account.json", "{}")]), app, pid));
        Assert.Equal("2.4.0", File.ReadAllText(dll));
    }
}
