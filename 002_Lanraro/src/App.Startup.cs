using System.Diagnostics;
using System.IO;

namespace Lanraro;

public partial class App : System.Windows.Application
{
    private System.Threading.Mutex singleton;

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        ButtonArtwork.Install();
        // Background warm-up of frames 1 to 9. The task is not awaited, so startup never waits on
        // it and any exception it raises goes unobserved.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            for (int i = 1; i <= 9; i++)
                ReferenceFrames53.Image(i);
        });
        // This runs before any other switch is handled. It waits up to 50 seconds for the given
        // process to exit, so a copy that restarts itself never runs alongside the old one. A
        // timeout throws and aborts startup. A process id that no longer exists raises
        // ArgumentException, which is swallowed. A non-numeric id makes int.Parse throw
        // FormatException, which is not caught.
        if (e.Args.Length == 2 && e.Args[0] == "--reopen-after")
            try
            {
                using var previous = System.Diagnostics.Process.GetProcessById(int.Parse(e.Args[1]));
                if (!previous.WaitForExit(50000)) throw new System.IO.IOException("Lanraro is still finishing its recording.");
            }
            catch (ArgumentException)
            {
            }

        // With OnExplicitShutdown, the process stays alive through the await even with no window
        // open. Both the success and failure paths call Shutdown themselves. On failure, the
        // exception text goes to the output path passed as the second argument, and the exit code
        // is 1.
        if (e.Args.Length == 2 && e.Args[0] == "--gpu72-capture-probe")
        {
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            try
            {
                await GpuCapture72Probe.Run(e.Args[1]);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                System.IO.File.WriteAllText(e.Args[1], ex.ToString());
                Shutdown(1);
            }
            return;
        }

        // Every probe branch follows the same order. It sets Store.Root to a folder under the app
        // directory before any Store call, so the probe never reads or writes the real data root.
        // It then registers the test user, writes settings with auto-buffer and presence turned
        // off, and shows a MainWindow built with true. Each branch returns before the
        // single-instance mutex, so probes never take the desktop mutex name.
        if (e.Args.Length == 2 && e.Args[0] == "--revision66-probe")
        {
            MotionBudget61.ProbeActive = true;
            Store.Root = System.IO.Path.Combine(AppContext.BaseDirectory, "Revision66Data");
            Directory.CreateDirectory(Store.Root);
            // Register is expected to throw when the test user already exists from an earlier run
            // in the same folder. The throw is ignored so the folder can be reused.
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe66 = new(true);
            MainWindow = probe66;
            // Loaded can fire more than once, for example after the window is re-parented. This
            // flag makes the verification start only once. Since the handler runs only on the UI
            // thread, a plain bool is enough.
            bool running66 = false;
            probe66.Loaded += async (_, _) =>
            {
                if (running66) return;
                running66 = true;
                await probe66.VerifyRegression66(e.Args[1]);
            };
            probe66.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--revision65-probe")
        {
            MotionBudget61.ProbeActive = true;
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Revision65Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            bool running65 = false;
            probe.Loaded += async (_, _) =>
            {
                if (running65) return;
                running65 = true;
                await probe.VerifyRevision65(e.Args[1]);
            };
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--revision64-probe")
        {
            MotionBudget61.ProbeActive = true;
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Revision64TestData");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences
                {
                    AutoBuffer = false, DiscordPresence = false, StartWithWindows = false,
                    ClipFolder = Path.Combine(Store.UserRoot("LanraroTest"), "Clips")
                });
            MainWindow? probe = new(true);
            MainWindow = probe;
            bool verifying64 = false;
            probe.Loaded += async (_, _) =>
            {
                if (verifying64) return;
                verifying64 = true;
                await probe.VerifyRevision64(e.Args[1]);
            };
            // The Tag string is left for MainWindow code to read. Its meaning is not defined in
            // this file.
            probe.Tag = "Lanraro.AnimatedNotification";
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--revision63-probe")
        {
            MotionBudget61.ProbeActive = true;
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Revision63Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences
                {
                    AutoBuffer = false, DiscordPresence = false, StartWithWindows = false,
                    ClipFolder = Path.Combine(Store.UserRoot("LanraroTest"), "Clips")
                });
            MainWindow? probe = new(true);
            MainWindow = probe;
            bool verifying63 = false;
            probe.Loaded += async (_, _) =>
            {
                if (verifying63) return;
                verifying63 = true;
                await probe.VerifyRevision63(e.Args[1]);
            };
            probe.Tag = "Lanraro.AnimatedNotification";
            probe.Show();
            return;
        }

        // Both switches share one data folder and one setup. The only difference is the boolean
        // passed to the verifier.
        if (e.Args.Length == 2 && (e.Args[0] == "--revision62-probe" || e.Args[0] == "--playback62-probe"))
        {
            MotionBudget61.ProbeActive = true;
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Revision62Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences
                {
                    AutoBuffer = false, DiscordPresence = false, StartWithWindows = false,
                    ClipFolder = Path.Combine(Store.UserRoot("LanraroTest"), "Clips")
                });
            MainWindow? probe = new(true);
            MainWindow = probe;
            bool verifying62 = false;
            probe.Loaded += async (_, _) =>
            {
                if (verifying62) return;
                verifying62 = true;
                await probe.VerifyRevision62(e.Args[1], e.Args[0] == "--playback62-probe");
            };
            probe.Tag = "Lanraro.AnimatedNotification";
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--performance61-probe")
        {
            MotionBudget61.ProbeActive = true;
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Performance61Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            bool profiling61 = false;
            probe.Loaded += async (_, _) =>
            {
                if (profiling61) return;
                profiling61 = true;
                await probe.VerifyPerformance61(e.Args[1]);
            };
            probe.Tag = "Lanraro.AnimatedNotification";
            probe.Show();
            return;
        }

#if LEFT_OUT // VerifyFeatures61 exists nowhere in the program and no code says what it checks
        if (e.Args.Length == 2 && e.Args[0] == "--features61-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Features61Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyFeatures61(e.Args[1]);
            probe.Tag = "Lanraro.AnimatedNotification";
            // ShowActivated false keeps the probe window from taking focus when it opens.
            probe.ShowActivated = false;
            probe.Show();
            return;
        }
#endif

        if (e.Args.Length == 2 && e.Args[0] == "--runtime49-probe")
        {
            // Passes only when both the core library and WPF load from inside the app folder,
            // meaning the runtime ships with the app. The result goes to the output path, and the
            // exit code is 0 on pass, 1 otherwise.
            string? core = typeof(object).Assembly.Location;
            string? wpf = typeof(System.Windows.Window).Assembly.Location;
            string? root = Path.GetFullPath(AppContext.BaseDirectory);
            bool local = core.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                         wpf.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            Store.Write(e.Args[1], new { Pass = local, Core = core, Wpf = wpf, Runtime = System.Environment.Version.ToString(),
                CofferAssets = false, Platform = AppUpdates.CurrentDisplay });
            Shutdown(local ? 0 : 1);
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--notifications59-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Notifications59Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyNotifications59(e.Args[1]);
            probe.ShowActivated = false;
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--review58-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Review58Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyReview58(e.Args[1]);
            probe.ShowActivated = false;
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--profile59-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Profile59Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyProfile59(e.Args[1]);
            probe.ShowActivated = false;
            probe.Show();
            return;
        }

#if LEFT_OUT // VerifyCapture59 exists nowhere in the program and no code says what it checks
        if (e.Args.Length == 2 && e.Args[0] == "--capture59-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Capture59Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyCapture59(e.Args[1]);
            probe.ShowActivated = false;
            probe.Show();
            return;
        }
#endif

#if LEFT_OUT // VerifyCapture55 exists nowhere in the program and no code says what it checks
        if (e.Args.Length == 2 && e.Args[0] == "--capture55-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Capture55Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyCapture55(e.Args[1]);
            probe.ShowActivated = false;
            probe.Show();
            return;
        }
#endif

        // This probe only sets the root. It writes no settings and registers no user, so
        // MainWindow starts from whatever already exists in Linked55Data.
        if (e.Args.Length == 2 && e.Args[0] == "--linked55-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Linked55Data");
            Directory.CreateDirectory(Store.Root);
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyLinked55(e.Args[1]);
            probe.ShowActivated = false;
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--design53-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Design53Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, ClipFolder = Path.Combine(Store.Root, "clips") });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyDesign53(e.Args[1]);
            probe.ShowActivated = false;
            probe.Tag = "Lanraro.AnimatedNotification";
            // Protect needs the native window handle. The handle first exists at
            // SourceInitialized, which fires before the window is first shown.
            probe.SourceInitialized += (_, _) => NoticeProbe52.Protect(new System.Windows.Interop.WindowInteropHelper(probe).Handle);
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--social52-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Social52Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, ClipFolder = Path.Combine(Store.Root, "clips") });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifySocial52(e.Args[1]);
            probe.ShowActivated = false;
            probe.Tag = "Lanraro.AnimatedNotification";
            probe.SourceInitialized += (_, _) => NoticeProbe52.Protect(new System.Windows.Interop.WindowInteropHelper(probe).Handle);
            probe.Show();
            return;
        }

#if LEFT_OUT // VerifyGif51 exists nowhere in the program; GifChecks may be its left-over closure, its steps are gone
        if (e.Args.Length == 2 && e.Args[0] == "--gif51-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Gif51Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, ClipFolder = Path.Combine(Store.Root, "clips") });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyGif51(e.Args[1]);
            probe.Show();
            return;
        }
#endif

        if (e.Args.Length == 2 && e.Args[0] == "--screenshot50-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Screenshot50Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, ClipFolder = Path.Combine(Store.Root, "clips") });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyScreenshot50(e.Args[1]);
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--screenshot48-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Screenshot48Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, ClipFolder = Path.Combine(Store.Root, "clips") });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyScreenshot48(e.Args[1]);
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && (e.Args[0] == "--click47-baseline" || e.Args[0] == "--click47-probe"))
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Click47Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyClick47(e.Args[1], e.Args[0] == "--click47-probe");
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && (e.Args[0] == "--feedback36-probe" || e.Args[0] == "--feedback36-layout"))
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Feedback36Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyFeedback36(e.Args[1], e.Args[0] == "--feedback36-probe");
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && (e.Args[0] == "--feedback34-probe" || e.Args[0] == "--feedback34-layout-probe"))
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Feedback34Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyFeedback34(e.Args[1], e.Args[0] == "--feedback34-probe");
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--capture-cost32-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Cost32Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyCaptureCost32(e.Args[1]);
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--polish32-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Polish32Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyPolish32(e.Args[1]);
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--feedback31-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Feedback31Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyFeedback31(e.Args[1]);
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--website29-preview")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Website29Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false });
            MainWindow? preview = new(true);
            MainWindow = preview;
            preview.Loaded += async (_, _) => await preview.RenderWebsite29(e.Args[1]);
            preview.Show();
            return;
        }

#if LEFT_OUT // VerifyRelease29 exists nowhere in the program; SettingLookup/ReopenCheck may be its left-over closures, its steps are gone
        if (e.Args.Length == 2 && (e.Args[0] == "--settings29-probe" || e.Args[0] == "--settings29-reopen"))
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Settings29Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            // Only the first run writes settings. The reopen run keeps what the first run saved,
            // so the verifier can check that the hotkeys persisted across a restart.
            if (e.Args[0] == "--settings29-probe")
                Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                    new Preferences { AutoBuffer = false, DiscordPresence = false, StartWithWindows = false,
                        ReplayKeys = ["Ctrl+Alt+Shift+F14"], RecordKeys = ["Ctrl+Alt+Shift+F15"],
                        ScreenshotKeys = ["Ctrl+Alt+Shift+F16"] });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyRelease29(e.Args[1], e.Args[0] == "--settings29-reopen");
            probe.Show();
            return;
        }
#endif

        // Contains matches the switch at any position and with any argument count. This differs
        // from the probes above, which require exactly two arguments with the switch first.
        if (e.Args.Contains("--uninstall"))
        {
            UninstallMode.Run();
            Shutdown();
            return;
        }

        if (e.Args.Length == 2 && (e.Args[0] == "--revision25-probe" || e.Args[0] == "--entry-trace"))
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Ui25Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, ClipFolder = Path.Combine(Store.Root, "clips") });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await (e.Args[0] == "--entry-trace"
                ? probe.TraceEntry(e.Args[1]) : probe.VerifyRevision25(e.Args[1]));
            probe.Show();
            return;
        }

        if (e.Args.Contains("--design24-preview"))
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Design24Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, ClipFolder = Path.Combine(Store.Root, "clips") });
            MainWindow? preview = new(true);
            MainWindow = preview;
            preview.Loaded += async (_, _) => await preview.VerifyRevision24Design();
            preview.Show();
            return;
        }

        if (e.Args.Contains("--design-preview"))
        {
            Design21Preview.Run(this);
            return;
        }

        if (e.Args.Length == 2 && (e.Args[0] == "--design-audio-probe" || e.Args[0] == "--engine-audio-probe"))
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Ui24Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false, ClipFolder = Path.Combine(Store.Root, "clips") });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyRevision24Ui(e.Args[1], e.Args[0] == "--engine-audio-probe");
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--ui-probe")
        {
            Store.Root = Path.Combine(AppContext.BaseDirectory, "Ui23Data");
            Directory.CreateDirectory(Store.Root);
            try
            {
                Store.Register("LanraroTest", "Lanraro-integration-test-only");
            }
            catch
            {
            }

            Store.Write(Path.Combine(Store.UserRoot("LanraroTest"), "settings.json"),
                new Preferences { AutoBuffer = false, DiscordPresence = false });
            MainWindow? probe = new(true);
            MainWindow = probe;
            probe.Loaded += async (_, _) => await probe.VerifyRevision23Ui(e.Args[1]);
            probe.Show();
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--player-probe")
        {
            Revision22Probe.Run(this, e.Args[1]);
            return;
        }

        // Expects the switch plus three values, with the last one parsed as an integer. A bad
        // integer throws inside the try and is reported as a failed update with exit code 1.
        if (e.Args.Length == 4 && e.Args[0] == "--apply-update")
        {
            try
            {
                await AppUpdates.Apply(e.Args[1], e.Args[2], int.Parse(e.Args[3]));
                Shutdown();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Lanraro update failed: {ex.Message}", "Lanraro");
                Shutdown(1);
            }

            return;
        }

#if LEFT_OUT // SelfTests is a class the program has nowhere, and nothing tells which checks it runs
        if (e.Args.Contains("--self-test"))
        {
            // Environment.Exit ends the process right away with the self-test result as the exit
            // code, skipping normal WPF shutdown and OnExit. The return after it is never reached.
            Environment.Exit(SelfTests.Run());
            return;
        }
#endif

        // Smoke mode turns on in any of three ways: the --smoke switch, an executable named
        // Lanraro.Test, or a test-mode.flag file beside the app. In that mode, data lives in
        // TestData under the app folder and is never resolved through StoragePaths.
        bool smoke = e.Args.Contains("--smoke") ||
                     string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "Lanraro.Test",
                         StringComparison.OrdinalIgnoreCase) ||
                     File.Exists(Path.Combine(AppContext.BaseDirectory, "test-mode.flag"));
        Store.Root = smoke
            ? Path.Combine(AppContext.BaseDirectory, "TestData")
            : StoragePaths.DataRoot(Path.Combine(AppContext.BaseDirectory, "Data"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Lanraro", "Data"));
        // The mutex name decides which copies exclude each other. A normal run uses one
        // per-session name. A smoke run uses a separate name, so a test copy can run beside the
        // desktop copy. With second-test-instance.flag present, the name gets a suffix: the first
        // 16 hex characters of the SHA-256 of the upper-cased base directory. Two test copies in
        // different folders then get different names and can both run. Copies in the same folder
        // still block each other, and letter case in the path makes no difference.
        singleton = new(true,
            smoke
                ? @"Local\Lanraro.Verification" + (File.Exists(Path.Combine(AppContext.BaseDirectory,
                    "second-test-instance.flag"))
                    ? "." + Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(
                            System.Text.Encoding.UTF8.GetBytes(AppContext.BaseDirectory.ToUpperInvariant())))[..16]
                    : "")
                : @"Local\Lanraro.Desktop", out bool ownsSingleton);
        // The mutex is created with initial ownership requested. ownsSingleton is false when
        // another process already holds that name, so this copy shows a notice and quits before
        // creating any window or touching data.
        if (!ownsSingleton)
        {
            System.Windows.MessageBox.Show("Lanraro is already open.", "Lanraro");
            Shutdown();
            return;
        }

        // The data folder is created only after the mutex check, so a second copy never creates
        // folders before it exits.
        Directory.CreateDirectory(Store.Root);
        // From here on, exceptions on the UI thread are logged and shown to the user, then marked
        // handled so the app keeps running. Exceptions raised earlier in startup are not covered
        // by this handler.
        DispatcherUnhandledException += (_, a) =>
        {
            Store.Log(a.Exception.ToString());
            System.Windows.MessageBox.Show(a.Exception.Message, "Lanraro");
            a.Handled = true;
        };
        // The render mode is set before the first window is created.
        if (smoke && File.Exists(Path.Combine(AppContext.BaseDirectory, "software-render.flag")))
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;
        MainWindow window = new(smoke);
        MainWindow = window;
        if (smoke && File.Exists(Path.Combine(AppContext.BaseDirectory, "game-benchmark.flag")))
            window.ShowActivated = false;
        window.Show();
        // Only non-smoke runs do this. Uninstall registration happens only when
        // package-hashes.json sits beside the executable. Any failure in registration or in
        // creating the exit event is logged and does not stop startup.
        if (!smoke)
            try
            {
                if (File.Exists(Path.Combine(AppContext.BaseDirectory, "package-hashes.json")))
                    UninstallMode.Register(AppContext.BaseDirectory, AppUpdates.CurrentDisplay,
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lanraro");
                // A named auto-reset event lets another process ask this copy to exit. The waiting
                // thread blocks for the life of the process. When signalled, it marshals Exit onto
                // the UI thread, because window methods must run on the dispatcher. It handles one
                // signal only.
                EventWaitHandle signal = new(false, EventResetMode.AutoReset, @"Local\Lanraro.ExitRequested");
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    signal.WaitOne();
                    window.Dispatcher.BeginInvoke(async () => await window.Exit());
                });
            }
            catch (Exception ex)
            {
                Store.Log("Uninstall registration: " + ex.Message);
            }

        // The window is shown first and then hidden, so its handle and load-time setup still run
        // when starting minimized. Smoke runs always stay visible.
        if (!smoke && (e.Args.Contains("--minimized") || window.StartsMinimized)) window.Hide();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Disposing the mutex closes this process's handle to it, so a later start can take the
        // name again. singleton stays null on every path that returns before the single-instance
        // check, which is why the null-conditional is needed here.
        singleton?.Dispose();
        base.OnExit(e);
    }
}
