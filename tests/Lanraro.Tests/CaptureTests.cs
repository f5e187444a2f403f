using System.Diagnostics;
using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>VideoCapture's reading of ffmpeg's live segment list, and its capture size rule.</summary>
public class VideoCaptureTests
{
    [Fact]
    public void SegmentsComeFromTheLiveListInOrder()
    {
        string folder = Directory.CreateTempSubdirectory("lanraro-segments-").FullName;
        try
        {
            var capture = new VideoCapture("Monitor 1", folder, new Stopwatch());
            Assert.Empty(capture.Segments());
            foreach (var name in new[] { "v000000001.ts", "v000000002.ts", "v000000004.ts" }) File.WriteAllText(Path.Combine(folder, name), "");
            // A listed file that is not there and a line whose end is not after its start are skipped.
            File.WriteAllLines(Path.Combine(folder, "segments.csv"), ["v000000001.ts,10.0,11.0", "v000000002.ts,11.0,12.0", "v000000003.ts,12.0,13.0", "v000000005.ts,14,14"]);
            Assert.Equal([(Path.Combine(folder, "v000000001.ts"), 10d, 11d), (Path.Combine(folder, "v000000002.ts"), 11d, 12d)], capture.Segments().Select(s => (s.File, s.Start, s.End)));
            // ffmpeg rewrites the list keeping only its last lines; earlier segments stay while their files exist.
            File.WriteAllLines(Path.Combine(folder, "segments.csv"), ["v000000002.ts,11.0,12.0", "v000000004.ts,13.0,14.0"]);
            File.Delete(Path.Combine(folder, "v000000001.ts"));
            Assert.Equal([11d, 13d], capture.Segments().Select(s => s.Start));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void DimensionsFitTheChosenLinesWithoutUpscaling()
    {
        Assert.Equal((1920, 1080), VideoCapture.Dimensions(2560, 1440, 1080));
        Assert.Equal((2560, 1440), VideoCapture.Dimensions(2560, 1440, 0));
        Assert.Equal((1920, 1080), VideoCapture.Dimensions(1920, 1080, 1440));
        Assert.Equal((1280, 400), VideoCapture.Dimensions(3840, 1200, 720));
    }
}
