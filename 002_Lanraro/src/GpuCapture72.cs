/*
 * Decides when the external capture tool applies, and runs a probe that exercises the capture path
 * end to end. Available requires one of the two NVENC encoder names and the tool being present
 * under the application folder. The probe runs three configurations in turn (HEVC at 60 and 120
 * fps, H.264 at 60). Each captures the first listed screen for a few seconds. It then checks a
 * finished segment's dimensions, frame rate and frame count with the media tool, and decodes that
 * segment fully.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace Lanraro;

// Post-capture smoke test of the 7.2 capture path for several encoders and frame rates.
internal static class GpuCapture72 {
    internal static string Exe => Path.Combine(AppContext.BaseDirectory, "tools", "lanraro-capture.exe");
    internal static bool Available(string encoder) => (encoder == "hevc_nvenc" || encoder == "h264_nvenc") && File.Exists(Exe);
}

internal static class GpuCapture72Probe {
    internal static async Task Run(string report) {
        var root = Path.GetDirectoryName(Path.GetFullPath(report))!;
        Directory.CreateDirectory(root);
        // Points the store at a folder beside the report, so everything the probe writes through
        // the store lands next to it.
        Store.Root = Path.Combine(root, "ProbeData");
        var results = new List<object>();
        foreach (var (name, encoder, fps) in new[] { ("hevc60", "hevc_nvenc", 60), ("h26460", "h264_nvenc", 60), ("hevc120", "hevc_nvenc", 120) }) {
            var captureClock = Stopwatch.StartNew();
            var bounds = DisplayCapture.Bounds(System.Windows.Forms.Screen.AllScreens[0]);
            using var capture = new VideoCapture("Probe " + name, Path.Combine(root, name), captureClock);
            List<Segment> segments = [];
            try {
                var preferences = new Preferences { Fps = fps, BitrateMbps = 30, Quality = 23, Codec = encoder.StartsWith("hevc") ? "HEVC" : "H.264", Resolution = 0 };
                var expectedFallback = File.Exists(Path.Combine(AppContext.BaseDirectory, "gpu72-expected-fallback.flag"));
                await capture.Start(0, bounds, encoder, preferences, false);
                // The flag file inverts the expectation: without it the capture must use the video
                // processor, and with it the capture must not.
                if (capture.UsesVideoProcessor == expectedFallback) throw new Exception("Unexpected capture conversion path: " + capture.Error);
                await Task.Delay(3500);
                segments = capture.Segments();
                if (segments.Count < 3) throw new Exception("Not enough complete segments.");
                // Decode the second-to-last segment: the last one may still be written.
                var video = segments[^2];
                var probe = await Media.Run(["-v", "error", "-count_frames", "-select_streams", "v:0", "-show_entries", "stream=width,height,r_frame_rate,nb_read_frames,color_range,color_space", "-of", "json", video.File], Media.Probe);
                using var json = System.Text.Json.JsonDocument.Parse(probe);
                var stream = json.RootElement.GetProperty("streams")[0];
                if (stream.GetProperty("width").GetInt32() != bounds.Width || stream.GetProperty("height").GetInt32() != bounds.Height) throw new Exception("Native dimensions changed.");
                if (stream.GetProperty("r_frame_rate").GetString() != fps + "/1") throw new Exception("Output FPS changed.");
                // The check assumes a complete segment holds exactly fps frames, for example 120
                // frames in the hevc120 case.
                if (int.Parse(stream.GetProperty("nb_read_frames").GetString()!) != fps) throw new Exception("A complete segment lost frames.");
                await Media.Run(["-v", "error", "-i", video.File, "-f", "null", "-"]);
                results.Add(new { name, ok = true, gpu = capture.UsesVideoProcessor, width = capture.EncodedWidth, height = capture.EncodedHeight, segments = segments.Count, stream = System.Text.Json.JsonSerializer.Deserialize<object>(stream.GetRawText())! });
            } catch (Exception ex) {
                 results.Add(new { name, ok = false, error = ex.ToString() });
            } finally {
                // Stopping and rewriting the whole report after every configuration keeps earlier
                // results on disk even if a later configuration fails.
                await capture.Stop();
                Store.Write(report, new { time = DateTime.UtcNow, results });
            }
        }
    }
}
