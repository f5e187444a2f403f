namespace Lanraro.Tests;

/// <summary>Gives the program the tools/ffmpeg.exe and tools/ffprobe.exe it calls: links to Debian's ffmpeg and ffprobe.</summary>
static class Ffmpeg
{
    static readonly object gate = new();
    public static void Install()
    {
        lock (gate)
        {
            string tools = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "tools")).FullName;
            foreach (string name in new[] { "ffmpeg", "ffprobe" })
                if (!File.Exists(Path.Combine(tools, name + ".exe"))) File.CreateSymbolicLink(Path.Combine(tools, name + ".exe"), "/usr/bin/" + name);
        }
    }
    /// <summary>Runs Debian's ffmpeg to make a test input and fails when it does.</summary>
    public static void Make(string arguments)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/ffmpeg", "-hide_banner -loglevel error -y " + arguments) { RedirectStandardError = true })!;
        string error = process.StandardError.ReadToEnd(); process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg: " + error);
    }
}
