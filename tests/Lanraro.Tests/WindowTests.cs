using Lanraro;
using Xunit;

namespace Lanraro.Tests;

/// <summary>The settings page's audio devices: what the checkboxes show, what Apply saves and the start-up recovery of a save made after an empty device enumeration.</summary>
public class WindowTests
{
    static AudioDeviceSelection69.Choice Box(string id, bool output, bool isDefault, bool on) => new(id, output, isDefault, on);

    [Fact]
    public void AudioSelectionSavesWhatIsCheckedAndSurvivesAnEmptyEnumeration()
    {
        // Defaults: every microphone and the default playback device are captured, other playback devices not.
        var defaults = new Preferences();
        Assert.True(AudioDeviceSelection69.Selected(defaults, "mic", false, false));
        Assert.True(AudioDeviceSelection69.Selected(defaults, "speakers", true, true));
        Assert.False(AudioDeviceSelection69.Selected(defaults, "headset", true, false));

        // The user turns the microphone off and a second playback device on; an unplugged device keeps its saved state.
        var current = new Preferences { EnabledAudio = ["unplugged"] };
        var next = new Preferences();
        AudioDeviceSelection69.Apply(current, next, [Box("mic", false, false, false), Box("speakers", true, true, true), Box("headset", true, false, true)]);
        Assert.False(AudioDeviceSelection69.Selected(next, "mic", false, false));
        Assert.True(AudioDeviceSelection69.Selected(next, "speakers", true, true));
        Assert.True(AudioDeviceSelection69.Selected(next, "headset", true, false));
        Assert.True(next.CapturesAudio("unplugged") && !next.CapturesAudio("mic"));
        Assert.Equal(["headset"], next.ExtraSystemAudio);
        Assert.False(AudioDeviceSelection69.EmptyEnumerationSave(next));

        // Saving while no device could be listed keeps the selection instead of saving "capture nothing".
        var blind = new Preferences();
        AudioDeviceSelection69.Apply(next, blind, []);
        Assert.True(AudioDeviceSelection69.Selected(blind, "headset", true, false) && !AudioDeviceSelection69.Selected(blind, "mic", false, false));

        // An older save that named no device at all is repaired from the backup, never from another empty save.
        var broken = new Preferences { EnabledAudio = [] };
        Assert.True(AudioDeviceSelection69.EmptyEnumerationSave(broken));
        Assert.False(AudioDeviceSelection69.RecoverEmptyEnumerationSave(broken, new Preferences { EnabledAudio = [] }));
        Assert.True(AudioDeviceSelection69.RecoverEmptyEnumerationSave(broken, next));
        Assert.True(AudioDeviceSelection69.Selected(broken, "headset", true, false) && !AudioDeviceSelection69.Selected(broken, "mic", false, false));
        Assert.False(AudioDeviceSelection69.RecoverEmptyEnumerationSave(next, broken));
    }
}
