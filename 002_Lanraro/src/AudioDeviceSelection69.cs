namespace Lanraro;

/// <summary>The recording audio selection kept in Preferences, as the settings page shows and saves it and the engine
/// reads it (Preferences.CapturesAudio; outputs other than the default one only when listed).</summary>
public static class AudioDeviceSelection69
{
    /// <summary>One device row of the settings page: its endpoint, whether it is an input, whether it is a SteelSeries
    /// Sonar endpoint, and whether its box is checked.</summary>
    public record Choice(string DeviceId, bool Input, bool Sonar, bool Enabled);

    /// <summary>Whether the settings page checks a device: the listed ones when a list is kept, otherwise what the
    /// engine captures by default (every input and the default output, less the disabled ones, plus the extra outputs).</summary>
    public static bool Selected(Preferences p, string id, bool output, bool isDefault) =>
        p.EnabledAudio is not null ? p.EnabledAudio.Contains(id) : !p.DisabledAudio.Contains(id) && (!output || isDefault || p.ExtraSystemAudio.Contains(id));

    /// <summary>Writes the checked devices into next. With no devices listed (an empty enumeration) the current
    /// selection is kept, so a save then cannot switch every device off.</summary>
    public static void Apply(Preferences current, Preferences next, Choice[] choices)
    {
        if (choices.Length == 0) { next.EnabledAudio = current.EnabledAudio?.ToList(); next.DisabledAudio = current.DisabledAudio.ToList(); next.ExtraSystemAudio = current.ExtraSystemAudio.ToList(); return; }
        next.EnabledAudio = choices.Where(c => c.Enabled).Select(c => c.DeviceId).ToList();
        next.DisabledAudio = choices.Where(c => !c.Enabled).Select(c => c.DeviceId).ToList();
        next.ExtraSystemAudio = choices.Where(c => c.Enabled && !c.Input).Select(c => c.DeviceId).ToList();
    }

    /// <summary>Settings saved while no device was listed: an empty selection that switches nothing off by name.</summary>
    public static bool EmptyEnumerationSave(Preferences p) => p.EnabledAudio is { Count: 0 } && p.DisabledAudio.Count == 0;

    /// <summary>Takes the audio selection back from saved settings when the current ones are an empty-enumeration save
    /// and the saved ones are not; returns whether anything changed.</summary>
    public static bool RecoverEmptyEnumerationSave(Preferences current, Preferences? saved)
    {
        if (saved is null || !EmptyEnumerationSave(current) || EmptyEnumerationSave(saved)) return false;
        current.EnabledAudio = saved.EnabledAudio?.ToList(); current.DisabledAudio = saved.DisabledAudio.ToList(); current.ExtraSystemAudio = saved.ExtraSystemAudio.ToList();
        return true;
    }
}
