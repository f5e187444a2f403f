using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Lanraro;

public partial class MainWindow
{
    /// <summary>
    /// Runs as async void, so callers cannot await it and any exception not handled inside reaches
    /// the dispatcher instead of the caller. Smoke mode skips the update cleanup and the profile
    /// refresh, and is the only mode that reads the flag files.
    /// </summary>
    async void RunStartupTasks(bool smoke)
    {
        var launch = new LaunchContext { window = this, smoke = smoke };
        if (!smoke) _ = Task.Run(AppUpdates.CleanupAfterStartup66);
        _ = Task.Run(() =>
        {
            try
            {
                // JIT-compiles the ClipPlayer constructor on a pool thread, so opening the first
                // clip does not pay that cost on the UI thread. A failure here is only logged and
                // never stops startup.
                RuntimeHelpers.PrepareMethod(typeof(ClipPlayer)
                    .GetConstructor(new[] { typeof(Clip), typeof(string), typeof(bool) })!.MethodHandle);
                MpvNative.Ensure();
            }
            catch (Exception ex) { Store.Log("Player warmup: " + ex.Message); }
        });
        CreateTray();
        CheckUpdateNotification();
        await WarmAudioOptions();
        if (!smoke) RefreshOwnProfile();
        if (account != null)
        {
            // Restoring needs an account. The pending and manual restores run one after the other,
            // and their counts are added together for the report.
            var pending = await Recovery.RestorePending(ClipFolder);
            var manual = await Recovery.RestoreManual(Notify);
            var recovered = pending + manual;
            var probe = Path.Combine(AppContext.BaseDirectory, "recovery-test.flag");
            if (smoke && File.Exists(probe))
            {
                Store.Write(Path.Combine(AppContext.BaseDirectory, "RecoveryReport", "recovery-results.json"), new
                {
                    recoveryReportRecords = recovered
                });
            }
        }

        var crashProbe = Path.Combine(AppContext.BaseDirectory, "crash-test.flag");
        if (smoke && File.Exists(crashProbe))
        {
            // Starts a 30 second buffer, records for 8 seconds, then ends the process with code 88
            // without a normal shutdown, which leaves the recording unfinished. No later check
            // runs after this one.
            await engine.Start(new Preferences { BufferSeconds = 30 }, ClipFolder);
            await engine.ToggleRecording();
            await Task.Delay(TimeSpan.FromSeconds(8));
            Environment.Exit(88);
        }

        if (smoke)
        {
            var editorPerfProbe = Path.Combine(AppContext.BaseDirectory, "editor-perf.flag");
            if (File.Exists(editorPerfProbe))
                await RunEditorPerf70();
            var uiProbe = Path.Combine(AppContext.BaseDirectory, "ui-test.flag");
            if (File.Exists(uiProbe))
                await VerifyUi();
#if LEFT_OUT // VerifySocialUi (MainWindow.SoundtrackCard.cs) is another program's test
            var socialProbe = Path.Combine(AppContext.BaseDirectory, "social-test.flag");
            if (File.Exists(socialProbe))
                await VerifySocialUi();
#endif
            var deviceProbe = Path.Combine(AppContext.BaseDirectory, "device-test.flag");
            if (File.Exists(deviceProbe))
                await Guard(async () => { await launch.NativeDeviceProof(); Close(); });
            var profileProbe = Path.Combine(AppContext.BaseDirectory, "profile-test.flag");
            if (File.Exists(profileProbe))
                await Guard(async () =>
                {
                    // The key-downs are raised on the window itself: four Tabs and then an Enter.
                    for (var i = 0; i < 4; i++) RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                        PresentationSource.FromVisual(this), 0, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent });
                    RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                        PresentationSource.FromVisual(this), 0, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
                    Close();
                });
        }
        var hardware = Path.Combine(AppContext.BaseDirectory, "hardware-run.flag");
        // In smoke mode, the hardware flag takes the place of the automatic buffer start. Without
        // that flag, the buffer still starts in smoke mode if an account exists and AutoBuffer is
        // set.
        if (smoke && File.Exists(hardware))
        {
            await Guard(async () => { await RunHardwareTests(); Close(); });
        }
        else if (account != null && preferences.AutoBuffer)
            await Guard(StartBuffer);
        // Each check is awaited before the next file is tested, so several flags can be combined
        // and always run in this order.
        if (smoke)
        {
            var probe33 = Path.Combine(AppContext.BaseDirectory, "round3-test.flag");
            if (File.Exists(probe33))
                await VerifyReviewVideo();
            var player = Path.Combine(AppContext.BaseDirectory, "player-test.flag");
            if (File.Exists(player))
                await VerifyFinalPlayer();
#if LEFT_OUT // the checks these flags start exist nowhere in the program
            var game = Path.Combine(AppContext.BaseDirectory, "game-benchmark.flag");
            if (File.Exists(game)) await RunGameBenchmark();
#endif
            var r11 = Path.Combine(AppContext.BaseDirectory, "revision11-test.flag");
            if (File.Exists(r11)) await VerifyRevision11();
            var r12 = Path.Combine(AppContext.BaseDirectory, "revision12-test.flag");
            if (File.Exists(r12)) await VerifyRevision12();
#if LEFT_OUT // VerifyRevision13/14 exist nowhere in the program; which unwired suite each was is unknown
            var r13 = Path.Combine(AppContext.BaseDirectory, "revision13-test.flag");
            if (File.Exists(r13)) await VerifyRevision13();
            var r14 = Path.Combine(AppContext.BaseDirectory, "revision14-test.flag");
            if (File.Exists(r14)) await VerifyRevision14();
#endif
            var capture = Path.Combine(AppContext.BaseDirectory, "capture-sync-test.flag");
            if (File.Exists(capture)) await Guard(launch.VerifySyncReport);
            var selection20 = Path.Combine(AppContext.BaseDirectory, "selection20-test.flag");
            if (File.Exists(selection20)) await VerifyRevision20Selection();
            var revision22Capture = Path.Combine(AppContext.BaseDirectory, "revision22-capture.flag");
            if (File.Exists(revision22Capture)) await VerifyRevision22Capture();
            var r20 = Path.Combine(AppContext.BaseDirectory, "revision20-test.flag");
            if (File.Exists(r20)) await VerifyRevision20();
            var core = Path.Combine(AppContext.BaseDirectory, "core-release-test.flag");
            if (File.Exists(core)) await VerifyCoreRelease();
            var longSync = Path.Combine(AppContext.BaseDirectory, "long-sync-test.flag");
            if (File.Exists(longSync)) await VerifyLongSync();
            var shadow = Path.Combine(AppContext.BaseDirectory, "playback-probe.flag");
            if (File.Exists(shadow)) await VerifyPlaybackProbe();
            var r19 = Path.Combine(AppContext.BaseDirectory, "revision19-test.flag");
            if (File.Exists(r19)) await VerifyRevision19();
#if LEFT_OUT // the checks these flags start exist nowhere in the program
            var r18 = Path.Combine(AppContext.BaseDirectory, "revision18-test.flag");
            if (File.Exists(r18)) await VerifyRevision18();
            var r17 = Path.Combine(AppContext.BaseDirectory, "revision17-test.flag");
            if (File.Exists(r17)) await VerifyRevision17();
            var r16 = Path.Combine(AppContext.BaseDirectory, "revision16-test.flag");
            if (File.Exists(r16)) await VerifyRevision16();
            var delta = Path.Combine(AppContext.BaseDirectory, "delta-test.flag");
            if (File.Exists(delta)) await VerifyFinalDelta();
            var sp = Path.Combine(AppContext.BaseDirectory, "speed-test.flag");
            if (File.Exists(sp)) await Guard(VerifySpeedUi);
#endif
        }
    }
}
