using NAudio.CoreAudioApi;

namespace Lanraro;

/// <summary>The microphone side of the audio probe (`--design-audio-probe`), beside PcAudioVerification (Lanraro.NotchAndDownload.cs):
/// the capture clock, and 20 seconds recorded from the fifine microphone through the capture path into one AAC file.</summary>
static class MicrophoneVerification
{
    /// <summary>Every capture places its samples by Stopwatch time, so the timeline needs the high-resolution counter.</summary>
    internal static object VerifyClock()
    {
        if (!Stopwatch.IsHighResolution) throw new IOException("Capture clock is not high resolution.");
        return new { highResolution = true, frequency = Stopwatch.Frequency };
    }

    internal static async Task<object> Run(string folder)
    {
        // `First` throws if no active capture endpoint has "fifine" in its friendly name.
        Directory.CreateDirectory(folder); using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).First(d => d.FriendlyName.Contains("fifine", StringComparison.OrdinalIgnoreCase));
        string id = device.ID, name = device.FriendlyName;
        using var capture = new AudioCapture(device, false, Path.Combine(folder, "segments"), Stopwatch.StartNew(), true);
        capture.Start(); await Task.Delay(20000); await capture.Stop();
        // One segment a second: fewer than 15 in 20 seconds is a capture gap.
        var segments = capture.Segments(); if (segments.Count < 15) throw new IOException("Microphone segments missing.");
        string concat = Media.Concat(segments.Select(s => s.File), Path.Combine(folder, "concat.txt")), encoded = Path.Combine(folder, "microphone.m4a");
        await Media.Run(new[] { "-y", "-v", "error", "-f", "concat", "-safe", "0", "-i", concat, "-c:a", "aac", "-b:a", "256k", "-ac", "2", encoded }, null, 180000);
        var seconds = await Media.Duration(encoded);
        if (capture.Failure != null || capture.Discontinuities > 0 || seconds < 19) throw new IOException($"Microphone discontinuity: {capture.Discontinuities} gaps, {seconds:0.00} s / {capture.Failure}");
        return new { device = name, endpointId = id, segments = segments.Count, seconds, underflowFrames = capture.UnderflowFrames, pipeline = "PCM segments then a single 256 kbps AAC encode" };
    }
}
