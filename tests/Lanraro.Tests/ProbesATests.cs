using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>The recording audio selection the settings page saves and startup recovers (AudioDeviceSelection69).</summary>
public class ProbesATests
{
    [Fact]
    public void AudioSelectionSurvivesAnEmptyDeviceListAndRecoversFromTheBackup()
    {
        // A save with devices listed names exactly the checked ones; the unchecked output is no longer captured.
        var current = new Preferences();
        Assert.True(AudioDeviceSelection69.Selected(current, "mic", false, false) && AudioDeviceSelection69.Selected(current, "speakers", true, true));
        Assert.False(AudioDeviceSelection69.Selected(current, "headset", true, false));
        var next = new Preferences();
        AudioDeviceSelection69.Apply(current, next, [new("mic", true, false, true), new("speakers", false, false, false), new("headset", false, false, true)]);
        Assert.Equal(["mic", "headset"], next.EnabledAudio);
        Assert.Equal(["headset"], next.ExtraSystemAudio);
        Assert.False(next.CapturesAudio("speakers"));
        Assert.False(AudioDeviceSelection69.EmptyEnumerationSave(new Preferences { EnabledAudio = [], DisabledAudio = ["mic"] }));

        // With no device listed the saved selection stays as it was.
        var later = new Preferences();
        AudioDeviceSelection69.Apply(next, later, []);
        Assert.Equal(["mic", "headset"], later.EnabledAudio);

        // Settings saved after an empty listing take their selection back from the backup, but not from an equally empty one.
        var broken = new Preferences { EnabledAudio = [] };
        Assert.False(AudioDeviceSelection69.RecoverEmptyEnumerationSave(broken, new Preferences { EnabledAudio = [] }));
        Assert.True(AudioDeviceSelection69.RecoverEmptyEnumerationSave(broken, next));
        Assert.True(broken.CapturesAudio("mic") && !broken.CapturesAudio("speakers"));
        Assert.False(AudioDeviceSelection69.RecoverEmptyEnumerationSave(broken, later));
    }
}
