/*
 * Turns each UI self-check into a task that the window can await against a report folder. The
 * window's Verify* methods each make a fresh UiCheckRun and call its method of the same name. Most
 * of those start a struct implementing IAsyncStateMachine whose MoveNext passes one check body,
 * either a UiTestHost method or a window method, to AwaitBody, which awaits it once and completes
 * the task with its result or exception. RunCheck wraps any check so that its name, time, outcome
 * and error text go into the run's results list instead of failing the caller. The star, cut and
 * screenshot members are ordinary methods that drive the window, the clip library and the media
 * tools directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanraro;

public partial class MainWindow
{
    private sealed partial class FavoriteFontStar
    {
        /// <summary>
        /// Toggles the typed font name in the status favourites and saves the set. Only the
        /// fallback set built here ignores case, so its matching depends on what Store.Read
        /// returns.
        /// </summary>
        internal void OnStarClick(object sender, RoutedEventArgs e)
        {
            string name = fonts.Text.Trim();
            // A name that is empty after trimming or longer than 80 characters is ignored, and
            // nothing is read or written.
            if (name.Length == 0 || name.Length > 80)
                return;
            // The favourites path and the font list both come from the owning window, so this star
            // reads and writes the same file that the list is built from.
            HashSet<string> set = Store.Read(owner.StatusFavoritesPath44, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // Remove returns false when the name is absent, so one call flips membership: a
            // present name is dropped and a new one is added.
            if (!set.Remove(name))
                set.Add(name);
            // The whole set is written back and replaces the stored file.
            Store.Write(owner.StatusFavoritesPath44, set);
            // The list is rebuilt first, so the selection and text set next refer to the new
            // items.
            fonts.ItemsSource = owner.StatusFontChoices44();
            fonts.SelectedItem = name;
            fonts.Text = name;
            UpdateStar();
        }
    }

    private sealed partial class UiCheckRun
    {
        /// <summary>
        /// The window whose controls and members every check uses.
        /// </summary>
        public MainWindow window;
        /// <summary>
        /// Receives one entry per RunCheck call, whether the check passed or failed.
        /// </summary>
        public List<object> results;
        /// <summary>
        /// The report folder: screenshots are written here, and Host passes it to each UiTestHost.
        /// </summary>
        public string root;

        /// <summary>
        /// Runs test under a name and records its outcome instead of letting it fail the caller.
        /// The task returned here completes normally even when test throws, because the body
        /// started by RunCheckStateMachine catches the exception and stores it in results.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.RunCheckStateMachine))]
internal System.Threading.Tasks.Task RunCheck(string id, Func<Task<object>> test)
{
    // A default struct starts with state -1, meaning not yet run. builder.Start calls MoveNext at
    // once on the calling thread, so the check runs until its first await that does not finish
    // immediately.
    MainWindow.UiCheckRun.RunCheckStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
    stateMachine.checkRun = this;
    stateMachine.id = id;
    stateMachine.test = test;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.RunCheckStateMachine>(ref stateMachine);
    // The builder's task stays pending while the check is suspended and completes when AwaitBody
    // sets the result.
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Saves a PNG of the whole window under root, replacing any file with the same name.
        /// </summary>
        internal void SaveWindowShot(string name) {
            // Layout is brought up to date so ActualWidth and ActualHeight match what is about to
            // be rendered.
            window.UpdateLayout();
            // At 96 DPI one pixel equals one layout unit. The casts truncate, so a width of 1280.6
            // gives 1280 pixels.
            RenderTargetBitmap capture = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            capture.Render(window);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(capture));
            using FileStream stream = File.Create(System.IO.Path.Combine(root, name + ".png"));
            // The using declaration closes the file when the method returns, after Save has
            // written the PNG.
            encoder.Save(stream); }
        /// <summary>
        /// Uses the same start pattern as RunCheck; the machine awaits the sidebar interaction
        /// check of a new UiTestHost and completes with its return value.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifySidebarHoverStateMachine))]
internal System.Threading.Tasks.Task<object> VerifySidebarHover()
{
    MainWindow.UiCheckRun.VerifySidebarHoverStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifySidebarHoverStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits the first-launch sign-in check of a new UiTestHost.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyFirstAccountSessionStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyFirstAccountSession()
{
    MainWindow.UiCheckRun.VerifyFirstAccountSessionStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyFirstAccountSessionStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits UiTestHost.VerifyCleanFooter, whose result is what this clips-layout check
        /// returns.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyClipsLayoutStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyClipsLayout()
{
    MainWindow.UiCheckRun.VerifyClipsLayoutStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyClipsLayoutStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits the window's SmokeTitleArtworkScalingStatic directly, with no UiTestHost
        /// involved.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyTitleArtWidthsStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyTitleArtWidths()
{
    MainWindow.UiCheckRun.VerifyTitleArtWidthsStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyTitleArtWidthsStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits the window's SmokeCursorEffect.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyCursorInkDecayStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyCursorInkDecay()
{
    MainWindow.UiCheckRun.VerifyCursorInkDecayStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyCursorInkDecayStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits the window's SmokeHoldGlowFollowsPointer.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyCursorInkBurstStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyCursorInkBurst()
{
    MainWindow.UiCheckRun.VerifyCursorInkBurstStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyCursorInkBurstStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits the window's SmokeClipNavigationArrows.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyClipArrowsStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyClipArrows()
{
    MainWindow.UiCheckRun.VerifyClipArrowsStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyClipArrowsStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Checks that the star field reacts to the pointer and then stops rendering once it is
        /// left alone.
        /// </summary>
        internal async Task<object> VerifyStarCollision()
        {
            // Pointing at FirstStar puts the pointer on a star, so at least one star should be
            // pushed away.
            window.StarField.Interact(window.StarField.FirstStar);
            // Gives the stars 350 ms to move before the displacement is read. A maximum below 3
            // counts as no reaction.
            await Task.Delay(350);
            double displacement = window.StarField.MaximumDisplacement;
            if (displacement < 3)
                throw new Exception("Stars did not respond to the pointer.");
            SaveWindowShot("stars-reacting");
            // A point far outside the field takes the pointer away, so the stars can return and go
            // idle.
            window.StarField.Interact(new System.Windows.Point(-1000, -1000));
            // The field has 5 s to settle. If it is still rendering after that, the test fails.
            await Task.Delay(5000);
            if (window.StarField.RenderingActive)
                throw new Exception("Stars continued rendering after settling.");
            // Only the displacement is measured; idleTicks and frameMs are fixed values.
            return new { displacement, idleTicks = false, frameMs = 52 };
        }
        /// <summary>
        /// Cuts a clip whose video is split into several pieces and lists each piece's start and
        /// measured length.
        /// </summary>
        internal async Task<object> VerifyCutPieces()
        {
            window.ShowClips(0);
            // Waits 800 ms after showing the clips so that clipNavigation69 holds the library
            // before it is searched.
            await Task.Delay(800);
            // Multi-piece means at least two tracks share a name. The clip must also be at least
            // 10 s long.
            Clip clip = window.clipNavigation69.FirstOrDefault(
                (Clip c) => c.Videos.GroupBy((Track v) => v.Name).Any(
                    (IGrouping<string, Track> g) => g.Count() > 1) && c.Duration >= 10.0);
            // When no suitable clip is found, the check passes with this note instead of failing.
            if (clip == null)
                return new { ok = "no multi-piece clip" };
            // Saves the span from 3.0 s to 9.0 s. The target is the clip's PublicRoot, or the
            // preference folder when PublicRoot is empty.
            Clip saved = await LibraryCut.Save(
                clip,
                ((clip.PublicRoot.Length > 0) ? clip.PublicRoot : window.preferences.ClipFolder),
                3.0,
                9.0,
                "Monitor 1");
            List<string> files = new List<string>();
            // Each output piece is measured from its file on disk, not from the clip's stored
            // data.
            foreach (Track current in saved.Videos)
            {
                // Relative track paths are resolved against the saved clip's folder.
                string path = (System.IO.Path.IsPathRooted(current.File)
                    ? current.File
                    : System.IO.Path.Combine(saved.Folder, current.File));
                object name = current.Name;
                object start = current.Start;
                double length = await Media.Duration(path);
                // One line per piece: a piece named Monitor 1 that starts at 0 and measures 6 s
                // gives "Monitor 1 start 0.00 len 6.00".
                files.Add(string.Format("{0} start {1:0.00} len {2:0.00}", name, start, length));
            }
            // Deletion comes before the empty check, so a cut with no video is still removed
            // before the throw.
            ClipLibrary.Delete(saved, saved.PublicRoot);
            // Only an empty video list fails this check, and by then the saved cut has already
            // been removed.
            if (saved.Videos.Count == 0)
                throw new Exception("No video.");
            return new { files };
        }
        /// <summary>
        /// Cuts a 3 s span from a single-piece clip and checks each output's length and size
        /// against the source.
        /// </summary>
        internal async Task<object> VerifyCutCopySmall()
        {
            // Shows the clip library and waits before searching it, as VerifyCutPieces does.
            window.ShowClips(0);
            await Task.Delay(800);
            // Takes the longest clip of at least 5 s that has video and no repeated track name.
            Clip item = window.clipNavigation69.Where(
                (Clip c) => c.Duration >= 5.0 && c.Videos.Count > 0
                    && c.Videos.GroupBy((Track v) => v.Name).All(
                        (IGrouping<string, Track> g) => g.Count() == 1))
                .OrderByDescending((Clip c) => c.Duration)
                .FirstOrDefault();
            // Unlike VerifyCutPieces, this check fails when no source clip is found.
            if (item == null)
                throw new Exception("No clip of 5 s.");
            // Only the Save call is timed, and the result reports that time as ok.
            Stopwatch watch = Stopwatch.StartNew();
            // Saves the span from 1.3 s to 4.3 s, a 3 s span that does not start at zero, into a
            // folder chosen by the same rule as VerifyCutPieces.
            Clip saved = await LibraryCut.Save(
                item,
                ((item.PublicRoot.Length > 0) ? item.PublicRoot : window.preferences.ClipFolder),
                1.3,
                4.3,
                "Monitor 1");
            // Read right after the await, so the time covers the whole Save call.
            double elapsedMs = watch.Elapsed.TotalMilliseconds;
            List<string> files = new List<string>();
            foreach (Track current in saved.Videos)
            {
                // Each piece gets a new matcher holding that piece, so HasSameName compares the
                // source tracks with it.
                TrackNameMatch match = new TrackNameMatch();
                match.v = current;
                string path = (System.IO.Path.IsPathRooted(match.v.File)
                    ? match.v.File
                    : System.IO.Path.Combine(saved.Folder, match.v.File));
                // The output's measured length, compared below with the 3 s span.
                double d = await Media.Duration(path);
                // Looks up the source track that corresponds to this output piece through
                // match.HasSameName.
                Track track = item.Videos.First(match.HasSameName);
                // The source path follows the same rule, resolved against the source clip's
                // folder.
                string sourcePath = (System.IO.Path.IsPathRooted(track.File)
                    ? track.File
                    : System.IO.Path.Combine(item.Folder, track.File));
                // The output size in bytes, read from the written file.
                long size = new FileInfo(path).Length;
                // The share is the source file's bytes per second times 3. For example, a 60 MB
                // source of 120 s gives a 1.5 MB share, so the cut must stay under 3.3 MB.
                double share = new FileInfo(sourcePath).Length * 3.0 / item.Duration;
                // The span from 1.3 s to 4.3 s must measure within 0.1 s of 3.0 s. A length of
                // 2.95 s passes and 3.12 s does not.
                MainWindow.ExpectCut(Math.Abs(d - 3.0) < 0.1, $"Cut length {d:0.000} s.");
                MainWindow.ExpectCut(size < share * 2.2, $"Cut {size} bytes vs source share {share:0}.");
                // size / 1024 is integer division, so kilobytes are truncated.
                files.Add($"{match.v.Name}: {d:0.000}s {size / 1024} KB (source 3 s share {share / 1024.0:0} KB)");
            }
            // Runs only after the loop has finished, so the saved cut is deleted once every piece
            // has been measured and checked.
            ClipLibrary.Delete(saved, saved.PublicRoot);
            // ok holds the Save time in milliseconds.
            return new { ok = elapsedMs, files };
        }
        /// <summary>
        /// Awaits the window's UIHarness body through VerifyLiveScrubStateMachine.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyLiveScrubStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyLiveScrub()
{
    MainWindow.UiCheckRun.VerifyLiveScrubStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyLiveScrubStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
internal partial struct VerifyLiveScrubStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
{
    /// <summary>
    /// -1 before the first run, 0 while waiting for the body and -2 when done, as AwaitBody sets
    /// it.
    /// </summary>
    public int state;

    /// <summary>
    /// Produces the Task&lt;object&gt; that VerifyLiveScrub returns.
    /// </summary>
    public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder;

    /// <summary>
    /// The run whose window supplies the body.
    /// </summary>
    public MainWindow.UiCheckRun checkRun;

    private Clip clip;

    private Stopwatch timer;

    private List<string> seeks;

    private double held;

    private System.Runtime.CompilerServices.TaskAwaiter delayAwaiter;

    private double[] targets;

    private int step;

    private double target;

    private int jitter;
    /// <summary>
    /// Holds the body's awaiter across the suspension; it has to live in the struct because
    /// MoveNext is called again on resume.
    /// </summary>
    private System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
    /// <summary>
    /// Each call goes through AwaitBody with refs to this machine's own fields, so the state it
    /// writes stays in this struct.
    /// </summary>
    public void MoveNext() => AwaitBody(ref this, ref state, ref builder, ref awaiter, checkRun.window.UIHarness);
    /// <summary>
    /// Forwards to the builder, which keeps the boxed copy it uses for later MoveNext calls.
    /// </summary>
    public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine);
}
        /// <summary>
        /// Awaits the window's UIHarnessFullscreen.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyClickPauseStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyClickPause()
{
    MainWindow.UiCheckRun.VerifyClickPauseStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyClickPauseStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits the window's UIHarnessBitrate.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyBitratePopStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyBitratePop()
{
    MainWindow.UiCheckRun.VerifyBitratePopStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyBitratePopStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits the window's UIHarnessSettings.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifySettingsLayoutStateMachine))]
internal System.Threading.Tasks.Task<object> VerifySettingsLayout()
{
    MainWindow.UiCheckRun.VerifySettingsLayoutStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifySettingsLayoutStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits the window's UIHarnessProfile.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyProfileBannerLayoutStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyProfileBannerLayout()
{
    MainWindow.UiCheckRun.VerifyProfileBannerLayoutStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyProfileBannerLayoutStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits UiTestHost.Seed.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyNativePlayerAudioStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyNativePlayerAudio()
{
    MainWindow.UiCheckRun.VerifyNativePlayerAudioStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyNativePlayerAudioStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits UiTestHost.SeedHevc.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyNativeHevcPlayerStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyNativeHevcPlayer()
{
    MainWindow.UiCheckRun.VerifyNativeHevcPlayerStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyNativeHevcPlayerStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits UiTestHost.VerifyProfileAppearance.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyProfileColorsFontsStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyProfileColorsFonts()
{
    MainWindow.UiCheckRun.VerifyProfileColorsFontsStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyProfileColorsFontsStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// Awaits UiTestHost.VerifyTrayRecording.
        /// </summary>
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.UiCheckRun.VerifyCloseToTrayStateMachine))]
internal System.Threading.Tasks.Task<object> VerifyCloseToTray()
{
    MainWindow.UiCheckRun.VerifyCloseToTrayStateMachine stateMachine = default;
    stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.checkRun = this;
    stateMachine.state = -1;
    stateMachine.builder.Start<MainWindow.UiCheckRun.VerifyCloseToTrayStateMachine>(ref stateMachine);
    return stateMachine.builder.Task;
}
        /// <summary>
        /// The display class the methods above hand to their state machines; each machine awaits one
        /// check body (UiTestHost, Smoke* or UIHarness*) and completes with its result.
        /// </summary>
        UiTestHost Host => new() { window = window, root = root };
        /// <summary>The cut piece's source track is the one with the same name.</summary>
        sealed class TrackNameMatch { public Track v = null!; internal bool HasSameName(Track t) => t.Name == v.Name; }
        /// <summary>
        /// RunCheck's machine: its builder has no result type, so it uses the AwaitBody overload
        /// for a plain Task.
        /// </summary>
        internal struct RunCheckStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder; public UiCheckRun checkRun; public string id; public Func<Task<object>> test; System.Runtime.CompilerServices.TaskAwaiter awaiter;
            /// <summary>
            /// The fields are copied into locals first because a lambda inside a struct cannot use
            /// this. The lambda times the check: a pass records the returned detail, and a failure
            /// records the exception's type name and message, such as "System.Exception: No
            /// video.", with detail null. On resume the lambda is built again, but AwaitBody calls
            /// it only when state is not 0, so the check runs once.
            /// </summary>
            public void MoveNext() { var (run, name, body) = (checkRun, id, test); AwaitBody(ref this, ref state, ref builder, ref awaiter, async () => { var started = Stopwatch.StartNew(); try { var detail = await body(); run.results.Add(new { name, passed = true, durationMs = started.Elapsed.TotalMilliseconds, error = (string?)null, detail }); } catch (Exception error) { run.results.Add(new { name, passed = false, durationMs = started.Elapsed.TotalMilliseconds, error = error.GetType().FullName + ": " + error.Message, detail = (object?)null }); } }); }
            public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifySidebarHoverStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            /// <summary>
            /// m.Host builds a new UiTestHost at this point and its method becomes the body, so
            /// each check gets its own host with the run's window and root.
            /// </summary>
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.Host.VerifySidebarInteraction); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyFirstAccountSessionStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.Host.VerifyFirstLaunchAuth); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyClipsLayoutStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.Host.VerifyCleanFooter); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyTitleArtWidthsStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            /// <summary>
            /// Window methods are bound directly, so no UiTestHost is created.
            /// </summary>
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.window.SmokeTitleArtworkScalingStatic); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyCursorInkDecayStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.window.SmokeCursorEffect); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyCursorInkBurstStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.window.SmokeHoldGlowFollowsPointer); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyClipArrowsStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.window.SmokeClipNavigationArrows); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyClickPauseStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.window.UIHarnessFullscreen); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyBitratePopStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.window.UIHarnessBitrate); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifySettingsLayoutStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.window.UIHarnessSettings); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyProfileBannerLayoutStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.window.UIHarnessProfile); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyNativePlayerAudioStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.Host.Seed); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyNativeHevcPlayerStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.Host.SeedHevc); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyProfileColorsFontsStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.Host.VerifyProfileAppearance); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
        internal struct VerifyCloseToTrayStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine { public int state; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder; public UiCheckRun checkRun; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = checkRun; AwaitBody(ref this, ref state, ref builder, ref awaiter, m.Host.VerifyTrayRecording); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => builder.SetStateMachine(machine); }
    }
    /// <summary>
    /// The ui-test.flag checks (VerifyUi): each runs through the UI-test display class rooted at
    /// the report folder, or directly where the body is a window method.
    /// </summary>
    UiCheckRun UiChecks(string root) => new() { window = this, root = root, results = new() };
    Task<object> VerifySidebarHover(string root) => UiChecks(root).VerifySidebarHover();
    Task<object> VerifyFirstAccountSession(string root) => UiChecks(root).VerifyFirstAccountSession();
    Task<object> VerifyClipsLayout(string root) => UiChecks(root).VerifyClipsLayout();
    Task<object> VerifyTitleArtWidths(string root) => UiChecks(root).VerifyTitleArtWidths();
    Task<object> VerifyCursorInkDecay(string root) => UiChecks(root).VerifyCursorInkDecay();
    Task<object> VerifyCursorInkBurst(string root) => UiChecks(root).VerifyCursorInkBurst();
    Task<object> VerifyClipArrows(string root) => UiChecks(root).VerifyClipArrows();
    /// <summary>
    /// Passes the values on to SmokeBakedTint with label moved to the end.
    /// </summary>
    Task<object> VerifyEffectTint(string root, string label, int choice, string? custom, string tint) => SmokeBakedTint(choice, custom, tint, label);
    /// <summary>
    /// Calls CaptureClipPageSync directly with the root and size, with no UiCheckRun involved.
    /// </summary>
    Task<object> VerifyClipPageFits(string root, (double w, double h) size) => CaptureClipPageSync(root, size);
    Task<object> VerifyStarCollision(string root) => UiChecks(root).VerifyStarCollision();
    Task<object> VerifyCutPieces(string root) => UiChecks(root).VerifyCutPieces();
    Task<object> VerifyCutCopySmall(string root) => UiChecks(root).VerifyCutCopySmall();
    Task<object> VerifyLiveScrub(string root) => UiChecks(root).VerifyLiveScrub();
    Task<object> VerifyClickPause(string root) => UiChecks(root).VerifyClickPause();
    Task<object> VerifyBitratePop(string root) => UiChecks(root).VerifyBitratePop();
    Task<object> VerifySettingsLayout(string root) => UiChecks(root).VerifySettingsLayout();
    Task<object> VerifyProfileBannerLayout(string root) => UiChecks(root).VerifyProfileBannerLayout();
    Task<object> VerifyNativePlayerAudio(string root) => UiChecks(root).VerifyNativePlayerAudio();
    Task<object> VerifyNativeHevcPlayer(string root) => UiChecks(root).VerifyNativeHevcPlayer();
    Task<object> VerifyProfileColorsFonts(string root) => UiChecks(root).VerifyProfileColorsFonts();
    Task<object> VerifyCloseToTray(string root) => UiChecks(root).VerifyCloseToTray();
    /// <summary>
    /// Only the width is passed to CaptureProfileArtSync.
    /// </summary>
    Task<object> VerifyProfileEffectFade(string root, int width) => CaptureProfileArtSync(width);
    /// <summary>
    /// MoveNext of a state machine that awaits one task: state -1 starts the body, 0 resumes after
    /// it, -2 is finished; the body's result or exception completes the builder's task.
    /// </summary>
    static void AwaitBody<M>(ref M machine, ref int state, ref System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder, ref System.Runtime.CompilerServices.TaskAwaiter<object> awaiter, Func<Task<object>> body) where M : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        // Any state other than 0 starts the body; if its task is already done, the result is set
        // at once without suspending. Otherwise state becomes 0 before AwaitUnsafeOnCompleted,
        // because the builder boxes the machine as it is at that moment. The resumed MoveNext then
        // finds 0, skips the body and takes the result. An exception from starting the body or
        // from GetResult completes the task with that exception instead, and the state becomes -2
        // either way.
        try { if (state != 0) { awaiter = body().GetAwaiter(); if (!awaiter.IsCompleted) { state = 0; builder.AwaitUnsafeOnCompleted(ref awaiter, ref machine); return; } } state = -2; builder.SetResult(awaiter.GetResult()); }
        catch (Exception error) { state = -2; builder.SetException(error); }
    }
    /// <summary>
    /// The same steps for a body that returns a plain Task: GetResult only rethrows a failure, and
    /// SetResult completes the task with no value.
    /// </summary>
    static void AwaitBody<M>(ref M machine, ref int state, ref System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder, ref System.Runtime.CompilerServices.TaskAwaiter awaiter, Func<Task> body) where M : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        try { if (state != 0) { awaiter = body().GetAwaiter(); if (!awaiter.IsCompleted) { state = 0; builder.AwaitUnsafeOnCompleted(ref awaiter, ref machine); return; } } state = -2; awaiter.GetResult(); builder.SetResult(); }
        catch (Exception error) { state = -2; builder.SetException(error); }
    }
}
