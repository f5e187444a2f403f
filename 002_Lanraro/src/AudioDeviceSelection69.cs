namespace Lanraro;

/// <summary>
/// The settings page's audio checkboxes and the preferences the engine reads. A device is captured
/// when CapturesAudio allows it and, for playback devices, when it is the default one or is listed
/// in ExtraSystemAudio or EnabledAudio (Engine.Start).
/// </summary>
static class AudioDeviceSelection69
{
    /// <summary>One checkbox: the endpoint, whether it is a playback device, whether it is the default one, and its state.</summary>
    internal sealed record Choice(string DeviceId, bool Output, bool Default, bool Enabled);

    /// <summary>Whether the engine would capture the device, so its checkbox starts checked.</summary>
    internal static bool Selected(Preferences preferences, string id, bool output, bool isDefault) =>
        preferences.CapturesAudio(id) && (!output || isDefault || preferences.ExtraSystemAudio.Contains(id) || (preferences.EnabledAudio?.Contains(id) ?? false));

    /// <summary>
    /// Writes the checked devices into next as an explicit selection. Devices not listed now (unplugged)
    /// keep what current says about them; with no devices listed at all, current's selection is kept
    /// whole, so an empty enumeration never saves "capture nothing".
    /// </summary>
    internal static void Apply(Preferences current, Preferences next, Choice[] choices)
    {
        if (choices.Length == 0)
        {
            next.EnabledAudio = current.EnabledAudio?.ToList(); next.DisabledAudio = current.DisabledAudio.ToList(); next.ExtraSystemAudio = current.ExtraSystemAudio.ToList();
            return;
        }
        var listed = choices.Select(c => c.DeviceId).ToHashSet();
        next.EnabledAudio = (current.EnabledAudio ?? []).Where(id => !listed.Contains(id)).Concat(choices.Where(c => c.Enabled).Select(c => c.DeviceId)).ToList();
        next.DisabledAudio = current.DisabledAudio.Where(id => !listed.Contains(id)).Concat(choices.Where(c => !c.Enabled).Select(c => c.DeviceId)).ToList();
        next.ExtraSystemAudio = current.ExtraSystemAudio.Where(id => !listed.Contains(id)).Concat(choices.Where(c => c.Enabled && c.Output && !c.Default).Select(c => c.DeviceId)).ToList();
    }

    /// <summary>An explicit selection naming no device at all, neither captured nor left out: what a save after an empty device enumeration wrote.</summary>
    internal static bool EmptyEnumerationSave(Preferences preferences) =>
        preferences.EnabledAudio is { Count: 0 } && preferences.DisabledAudio.Count == 0 && preferences.ExtraSystemAudio.Count == 0;

    /// <summary>Puts the audio selection of an earlier save back into current; false when there is none to take.</summary>
    internal static bool RecoverEmptyEnumerationSave(Preferences current, Preferences? saved)
    {
        if (!EmptyEnumerationSave(current) || saved == null || EmptyEnumerationSave(saved)) return false;
        current.EnabledAudio = saved.EnabledAudio?.ToList(); current.DisabledAudio = saved.DisabledAudio.ToList(); current.ExtraSystemAudio = saved.ExtraSystemAudio.ToList();
        return true;
    }
}
