using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>The visual pieces' rules that need no WPF at run time.</summary>
public class VisualsTests
{
    [Fact]
    public void SoundtrackColorKeepsOnlyFullHexColours()
    {
        Assert.Equal("#A1B2C3", SoundtrackColors62.Normalize("#a1b2c3"));
        foreach (var bad in new[] { null, "", "#abc", "A1B2C3", "#A1B2C3\n", "#A1B2C3FF", "#G1B2C3" })
            Assert.Equal("", SoundtrackColors62.Normalize(bad));
    }
}
