/*
 * Turns system notifications into one callback. Audio endpoint events from the Core Audio
 * enumerator and display-setting changes report false, and only a power resume reports true. The
 * constructor subscribes to all three sources, and Dispose removes them in turn.
 */
using NAudio.CoreAudioApi;
using Microsoft.Win32;

namespace Lanraro;

public sealed class DeviceObserver : NAudio.CoreAudioApi.Interfaces.IMMNotificationClient, IDisposable
{
    private readonly Action<bool> changed;
    private readonly MMDeviceEnumerator enumerator = new();

    public DeviceObserver(Action<bool> changed)
    {
        this.changed = changed;
        enumerator.RegisterEndpointNotificationCallback(this);
        SystemEvents.DisplaySettingsChanged += Displays;
        SystemEvents.PowerModeChanged += Power;
    }

    private void Displays(object? s, EventArgs e) => changed(false);
    private void Power(object? s, PowerModeChangedEventArgs e) { if (e.Mode == PowerModes.Resume) changed(true); }
    public void OnDeviceStateChanged(string id, DeviceState state) => changed(false);
    public void OnDeviceAdded(string id) => changed(false);
    public void OnDeviceRemoved(string id) => changed(false);
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string id) => changed(false);
    /// <summary>
    /// Property changes on an endpoint are ignored and do not trigger the callback.
    /// </summary>
    public void OnPropertyValueChanged(string id, PropertyKey key) { }

    public void Dispose()
    {
        SystemEvents.DisplaySettingsChanged -= Displays;
        SystemEvents.PowerModeChanged -= Power;
        enumerator.UnregisterEndpointNotificationCallback(this);
        enumerator.Dispose();
    }
}
