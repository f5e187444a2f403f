/*
 * Runs a scripted performance and memory probe of the main window and writes what it measured as
 * JSON to editor-perf.json next to the executable. Flag files in the same folder pick what it
 * does, and they are checked in a fixed order. It first loads a test account, fixes the interface
 * scale at 1.2, maximizes the window and records the render tier and modes. The first matching
 * flag branch then drives pages, editor tabs or clips with fixed delays, samples timings, frame
 * rates, memory or GIF counters, writes its results and returns. With no flag, a default loop
 * walks ten scenes and rewrites the file after each one. An exception is caught and stored as a
 * failed entry before the final write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using XamlAnimatedGif;
using Shapes = System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Stretch = System.Windows.Media.Stretch;
using PngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only the first flag branch that matches runs. Every branch except the gpu71 one writes its
    /// own results and returns, so the write at the end of the method runs only after the default
    /// scene loop finishes or after an exception.
    /// </summary>
    private async Task RunEditorPerf70()
    {
        // Every input and output of the probe is a file in the application's base directory, so
        // the run is steered by dropping flag and text files there.
        var app = AppContext.BaseDirectory;
        // Anonymous objects gathered across the run. Store.Write serializes the whole list as
        // results, next to a time value.
        var results = new List<object>();
        var path = Path.Combine(app, "editor-perf.json");
        try
        {
            var acctPath = Path.Combine(app, "editor-perf-account.json");
            // Store.Read is given null as its fallback. When it yields null, the run stops here
            // with an exception, which the catch below stores as the failed entry.
            var src = (Account?)Store.Read<Account>(acctPath, null)
                ?? throw new Exception("Missing editor-perf-account.json.");
            var acct = src;
            // The loaded account replaces the live one. The username of the current account is
            // kept when there is one; otherwise the file's username stays.
            acct.Username = account?.Username ?? acct.Username;
            account = acct;
            // The scale is fixed before ApplyInterface, so every branch below lays out at 1.2
            // whatever the user's preference was.
            preferences.InterfaceScale = 1.2;
            ApplyInterface();
            WindowState = WindowState.Maximized; Activate();
            // Gives the maximize, activation and new scale 1.5 s to settle before anything is read
            // or timed.
            await Task.Delay(1500);
            var hwnd = (HwndSource)PresentationSource.FromVisual(this);
            // RenderCapability.Tier keeps the tier in its high word, so shifting it right by 16
            // gives 0, 1 or 2. The composition mode is null when no HwndSource was found, because
            // of the ?. chain.
            results.Add(new
            {
                kind = "render-tier",
                tier = RenderCapability.Tier >> 16,
                compositionMode = hwnd?.CompositionTarget?.RenderMode.ToString(),
                processMode = RenderOptions.ProcessRenderMode.ToString()
            });
            // This branch hands the rest of the run to RunEditorPerfProbe71 and returns, so no
            // write happens in this method for it.
            if (File.Exists(Path.Combine(app, "editor-perf-gpu71.flag"))) { await RunEditorPerfProbe71(path); return; }
            // Split timing branch. It times building and laying out the profile card piece by
            // piece, then building effect thumbnails, loading three account images, and opening
            // the editor hub and four tabs twice each.
            if (File.Exists(Path.Combine(app, "editor-perf-split.flag")))
            {
                ShowProfile(); await Task.Delay(800);
                var watch = Stopwatch.StartNew();
                var lines = new List<string>();
                // Three passes over the same card build. Each pass adds one line, so the first
                // pass can be compared with the later ones.
                for (var pass = 0; pass < 3; pass++)
                {
                    // build is only the time BuildProfileCard takes, before the card is in any
                    // tree or measured.
                    watch.Restart(); var card = BuildProfileCard(account, false, 600); var build = watch.Elapsed.TotalMilliseconds;
                    // The card is wrapped in a 700x500 Viewbox inside a Grid and placed in
                    // ModalHost, which is cleared first so earlier modals do not add to the layout
                    // cost.
                    var holder = new Viewbox { Child = card, Width = 700, Height = 500 };
                    var modal = new Grid();
                    modal.Children.Add(holder);
                    ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Visible; ModalHost.Children.Add(modal);
                    // host is the time of the first full layout of the freshly added modal,
                    // including the card.
                    watch.Restart(); ModalHost.UpdateLayout(); var host = watch.Elapsed.TotalMilliseconds;
                    var phases = new List<string>();
                    // Invalidating every child forces the card.UpdateLayout below to measure them
                    // again. The relayout figure is a second layout of a tree that already exists.
                    foreach (UIElement child in card.Children) child.InvalidateMeasure();
                    watch.Restart(); card.UpdateLayout();
                    phases.Add($"relayout {watch.Elapsed.TotalMilliseconds:0}");
                    // Each child is invalidated and laid out on its own. Its phase entry is the
                    // type name with the time to one decimal, for example "Border:3.2".
                    foreach (UIElement c in card.Children)
                    {
                        var w = Stopwatch.StartNew(); c.InvalidateMeasure(); c.UpdateLayout();
                        phases.Add($"{c.GetType().Name}:{w.Elapsed.TotalMilliseconds:0.0}");
                    }
                    // Example line: "card#0 build 42ms layout 120ms [relayout 18 Grid:2.1
                    // Border:0.4]".
                    lines.Add($"card#{pass} build {build:0}ms layout {host:0}ms [{string.Join(" ", phases)}]");
                }
                // The test modal is removed and hidden before the remaining timings, so they run
                // against the normal page.
                ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Collapsed;
                watch.Restart();
                // Constructs 31 ProfileArt controls for indexes 0 to 30 and discards them. None is
                // added to a tree, so the time covers construction only.
                for (var i = 0; i <= 30; i++) _ = new ProfileArt(i, this, false, null, false, "") { Height = 65 };
                lines.Add($"31 effect thumbs {watch.ElapsedMilliseconds}ms");
                // Each ProfileBitmap61.Load call is timed on its own for the banner, nameplate and
                // effect images, and its result is discarded.
                watch.Restart(); _ = ProfileBitmap61.Load(account.Banner); lines.Add($"banner first frame {watch.ElapsedMilliseconds}ms");
                watch.Restart(); _ = ProfileBitmap61.Load(account.NameplateImage); lines.Add($"nameplate first frame {watch.ElapsedMilliseconds}ms");
                watch.Restart(); _ = ProfileBitmap61.Load(account.EffectImage); lines.Add($"effect first frame {watch.ElapsedMilliseconds}ms");
                // The hub time covers only the synchronous part of OpenProfileEditorHome. The 500
                // ms wait after it is not counted.
                watch.Restart(); OpenProfileEditorHome(); lines.Add($"hub {watch.ElapsedMilliseconds}ms"); await Task.Delay(500);
                foreach (var tab in new[] { "Name", "Effects", "Small banner", "Avatar frame" })
                {
                    // Each tab is opened, left to settle for 600 ms, then opened again. The second
                    // line also reports the two OpenPhases70 entries, labelled options and layout.
                    watch.Restart(); OpenProfileEditor(tab); lines.Add($"open {tab} {watch.ElapsedMilliseconds}ms");
                    await Task.Delay(600);
                    watch.Restart(); OpenProfileEditor(tab); lines.Add($"reopen {tab} {watch.ElapsedMilliseconds}ms (options {OpenPhases70[0]:0} layout {OpenPhases70[1]:0})");
                    await Task.Delay(400);
                }
                // The split results are written with a UTC timestamp, and the method returns
                // before the default scenes.
                results.Add(new { kind = "split", lines });
                Store.Write(path, new { time = DateTime.UtcNow, results });
                return;
            }
            // GPU load branch. A black, topmost window the size of the primary screen shows
            // blurred moving circles and a changing digit. Rendering callbacks are counted for
            // about 22 s to give a frame rate under that load.
            if (File.Exists(Path.Combine(app, "editor-perf-gpuload.flag")))
            {
                var adornerWindow = new Window { WindowStyle = WindowStyle.None, Topmost = true, Background = Brushes.Black, Left = 0, Top = 0, Width = SystemParameters.PrimaryScreenWidth, Height = SystemParameters.PrimaryScreenHeight, ShowActivated = false };
                var canvas = new Canvas();
                adornerWindow.Content = canvas;
                // The fixed seed 7 gives the same colours, phases and speeds on every run, so runs
                // compare.
                var random = new Random(7);
                var shapes = new List<(Shapes.Ellipse shape, double phase, double speed)>();
                // The circle count comes from gpuload.txt when that file exists, otherwise 220.
                // Text that is not a whole number throws here and ends in the catch.
                var count = File.Exists(Path.Combine(app, "gpuload.txt")) ? int.Parse(File.ReadAllText(Path.Combine(app, "gpuload.txt")).Trim()) : 220;
                for (var i = 0; i < count; i++)
                {
                    // Each circle is 260 px at 0.6 opacity with a 30 px blur. random.Next(255)
                    // gives 0 to 254 for each colour channel.
                    var shape = new Shapes.Ellipse { Width = 260, Height = 260, Opacity = 0.6,
                        Fill = new SolidColorBrush(Color.FromRgb((byte)random.Next(255), (byte)random.Next(255), (byte)random.Next(255))),
                        Effect = new BlurEffect { Radius = 30 } };
                    canvas.Children.Add(shape);
                    // The phase covers about one full turn (0 to 6.28 rad), and the speed is 0.5
                    // to 2.5 rad per second.
                    shapes.Add((shape, random.NextDouble() * 6.28, random.NextDouble() * 2 + 0.5));
                }
                // A 200 pt digit that changes on every rendering callback, so each frame has new
                // content to draw.
                var counter = new TextBlock { FontSize = 200, Foreground = Brushes.White };
                canvas.Children.Add(counter);
                Canvas.SetLeft(counter, 80); Canvas.SetTop(counter, 80);
                var sw = Stopwatch.StartNew(); long n = 0;
                // Runs on each WPF rendering callback. Every circle moves on an ellipse around the
                // screen centre, with radii a third of the window width and height. Subtracting
                // 130, half of 260, centres the circle on that point. Example: on a 1920-wide
                // screen at angle 0, left is 960 + 640 - 130 = 1470.
                EventHandler tick = (_, _) =>
                {
                    var t = sw.Elapsed.TotalSeconds;
                    foreach (var (shape, phase, speed) in shapes)
                    {
                        var a = t * speed + phase;
                        Canvas.SetLeft(shape, adornerWindow.Width / 2 + Math.Cos(a) * (adornerWindow.Width / 3) - 130);
                        Canvas.SetTop(shape, adornerWindow.Height / 2 + Math.Sin(a) * (adornerWindow.Height / 3) - 130);
                    }
                    // n counts callbacks, and the digit shown is n mod 10.
                    counter.Text = (n++ % 10).ToString();
                };
                adornerWindow.Show();
                // The handler is attached only after the window is shown, and it is removed before
                // the window closes.
                CompositionTarget.Rendering += tick;
                await Task.Delay(22000);
                CompositionTarget.Rendering -= tick; adornerWindow.Close();
                // The rate divides the callback count by the seconds since sw started, which also
                // covers showing the window. Example: 1320 frames in 22.0 s gives 60.0 fps.
                results.Add(new { kind = "gpuload", lines = new[] { $"frames {n} in {sw.Elapsed.TotalSeconds:0.0}s = {n / sw.Elapsed.TotalSeconds:0.0} fps" } });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Clip memory branch. It samples process memory and the GC heap on the clips page,
            // then across six rounds of opening a recent clip, waiting for playback and going
            // back.
            if (File.Exists(Path.Combine(app, "editor-perf-clipmem.flag")))
            {
                var lines = new List<string>();
                var proc = Process.GetCurrentProcess();
                // Refresh makes the Process object read its counters again for each sample. Sizes
                // are whole MB (divided by 1048576), and the gen0 and gen2 counts show how many
                // collections have run so far.
                void Sample(string where) { proc.Refresh(); lines.Add($"{where}: NON-GC {proc.PrivateMemorySize64 / 1048576} MB, GC {GC.GetTotalMemory(false) / 1048576} MB (gen0 {GC.CollectionCount(0)} gen2 {GC.CollectionCount(2)})"); }
                ShowClips(); await Task.Delay(2500); Sample("clips");
                // Takes the last three entries of clipNavigation69, last one first. With fewer
                // entries the queue is shorter.
                var queue = Enumerable.Reverse(clipNavigation69).Take(3).ToArray();
                for (var round = 1; round <= 6; round++)
                {
                    // round % length picks indexes 1, 2, 0, 1, 2, 0 for three clips, so each clip
                    // opens twice. An empty queue makes the modulo throw, which the catch records.
                    var clip = queue[round % queue.Length];
                    OpenClip(clip);
                    // The loop below polls every 20 ms until the player reports Moving70 or 6 s
                    // pass, and continues either way.
                    var watch = Stopwatch.StartNew();
                    while (watch.Elapsed.TotalSeconds < 6 && player?.Moving70 != true) await Task.Delay(20);
                    // Another 2.5 s of playback before the sample, so the reading is taken during
                    // steady play.
                    await Task.Delay(2500);
                    Sample($"open #{round} playing ({clip.Videos.Count} videos)");
                    ShowClips(); await Task.Delay(2000); Sample($"back #{round}");
                }
                results.Add(new { kind = "clipmem", lines });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Bisect branch. It collapses one visual inside the profile page, found by an index
            // path in bisect.txt. It then reports how much private memory the profile page adds
            // over a clips-page baseline with that visual hidden.
            if (File.Exists(Path.Combine(app, "editor-perf-bisect.flag")))
            {
                // A path such as "3/0/5" becomes [3, 0, 5]. Empty segments are dropped, and a
                // segment that is not a number throws into the catch.
                var target = File.ReadAllText(Path.Combine(app, "bisect.txt")).Trim().Split('/', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                var proc = Process.GetCurrentProcess();
                ShowClips(); await Task.Delay(2500);
                // The baseline is taken on the clips page after 2.5 s, before the profile page is
                // shown.
                proc.Refresh(); var baseline = proc.PrivateMemorySize64;
                // The walk starts at Body. With an empty path the loop never runs and the label
                // stays "none".
                ShowProfile(); var root = (object)Body; var label = "none";
                var chain = VisualChildren(Body);
                // At each level the children of the current root are listed. The last index
                // collapses its element and describes it with its name, path and sibling count.
                // Earlier indexes step down into that child. An index out of range stops the walk
                // and records how many children there were.
                for (var level = 0; level < target.Length; level++)
                {
                    chain = VisualChildren(root);
                    if (target[level] < 0 || target[level] >= chain.Count) { label = $"bad index (have {chain.Count})"; break; }
                    if (level == target.Length - 1) { chain[target[level]].Visibility = Visibility.Collapsed; var node = chain[target[level]] as FrameworkElement; label = $"{chain[target[level]].GetType().Name} {node?.Name} [{string.Join("/", target)}] siblings {chain.Count}"; }
                    else root = chain[target[level]];
                }
                // Waits 4 s with the element collapsed before reading memory again.
                await Task.Delay(4000);
                proc.Refresh();
                // Optional tree dump. dump.flag itself holds a second index path from Body, and
                // the subtree found there is written to dump.txt, one indented line per visual. An
                // out-of-range index here throws.
                if (File.Exists(Path.Combine(app, "dump.flag")))
                {
                    var dump = new List<string>();
                    var node = (object)Body;
                    foreach (var step in File.ReadAllText(Path.Combine(app, "dump.flag")).Trim().Split('/', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)) node = VisualChildren(node)[step];
                    Dump((DependencyObject)node, 0, dump);
                    File.WriteAllLines(Path.Combine(app, "dump.txt"), dump);
                }
                // The difference from the clips baseline in whole MB. It can be negative when the
                // profile page ends up using less.
                var lines = new List<string> { $"hide {label}: profile adds {(proc.PrivateMemorySize64 - baseline) / 1048576} MB" };
                results.Add(new { kind = "bisect", lines }); Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Memory walk branch. It visits clips, profile, the editor hub and six tabs, then
            // forces a full GC, minimizes, hides with software rendering and shows the window
            // again, sampling memory after each step.
            if (File.Exists(Path.Combine(app, "editor-perf-memory.flag")))
            {
                var lines = new List<string>();
                // Optional switches turn off DeviceCache70 or GIF animation for the whole run.
                // Both are static settings and are not reset here.
                if (File.Exists(Path.Combine(app, "editor-perf-nodc.flag"))) DeviceCache70.Disabled = true;
                if (File.Exists(Path.Combine(app, "editor-perf-nogif.flag"))) AnimatedProfileImage.NoAnimation = true;
                // This sampler takes a fresh Process object on each call instead of refreshing one
                // held object.
                void Sample(string where) { var proc = Process.GetCurrentProcess(); lines.Add($"{where}: NON-GC {proc.PrivateMemorySize64 / 1048576} MB, GC {GC.GetTotalMemory(false) / 1048576} MB (gen0 {GC.CollectionCount(0)} gen2 {GC.CollectionCount(2)})"); }
                Sample("start");
                ShowClips(); await Task.Delay(4000); Sample("clips");
                ShowProfile(); await Task.Delay(4000); Sample("profile");
                OpenProfileEditorHome(); await Task.Delay(1500); Sample("editor hub");
                foreach (var tab in new[] { "Name", "Effects", "Small banner", "Avatar frame", "Profile frame", "Colors" })
                {
                    OpenProfileEditor(tab); await Task.Delay(1500); Sample("editor " + tab);
                }
                ShowClips(); await Task.Delay(2000);
                // A blocking, compacting gen-2 collection, then pending finalizers, then another
                // compacting collection. Objects released by finalizers are gone before the sample
                // that follows.
                GC.Collect(2, GCCollectionMode.Forced, true, true); GC.WaitForPendingFinalizers(); GC.Collect(2, GCCollectionMode.Forced, true, true);
                await Task.Delay(1500); Sample("clips after full GC");
                // Samples 4.5 s after minimizing, to see how private memory changes while the
                // window is minimized.
                WindowState = WindowState.Minimized; await Task.Delay(4500); Sample("minimized 4.5s (auto trim)");
                // Hides the window and switches its composition target to software-only rendering
                // for 6 s before a forced GC and the next sample.
                Hide();
                var compositionTarget = ((HwndSource)PresentationSource.FromVisual(this)).CompositionTarget;
                compositionTarget.RenderMode = RenderMode.SoftwareOnly;
                await Task.Delay(6000);
                GC.Collect(2, GCCollectionMode.Forced, true, true); GC.WaitForPendingFinalizers();
                await Task.Delay(1000);
                Sample("hidden (tray) + software 6s");
                // The default render mode is restored before the window is shown again.
                compositionTarget.RenderMode = RenderMode.Default;
                var watch = Stopwatch.StartNew();
                Show(); WindowState = WindowState.Normal;
                // Awaiting an empty Background-priority dispatch lets higher-priority work such as
                // layout and rendering run first. The show time therefore covers Show and the
                // window state change up to that point.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                lines.Add($"   show took {watch.ElapsedMilliseconds} ms");
                await Task.Delay(2500);
                Sample("shown again");
                ShowProfile();
                await Task.Delay(2500);
                Sample("profile again");
                // Optional rounds 2 to 4 repeat profile, hub, four tabs and clips. Each round ends
                // with a full GC and a sample, so growth from round to round stands out.
                if (File.Exists(Path.Combine(app, "editor-perf-repeat.flag")))
                    for (var round = 2; round <= 4; round++)
                    {
                        ShowProfile(); await Task.Delay(2500);
                        OpenProfileEditorHome(); await Task.Delay(600);
                        foreach (var tab in new[] { "Name", "Effects", "Small banner", "Avatar frame" })
                        {
                            OpenProfileEditor(tab); await Task.Delay(1200);
                        }
                        ShowClips(); await Task.Delay(1500);
                        GC.Collect(2, GCCollectionMode.Forced, true, true); GC.WaitForPendingFinalizers();
                        await Task.Delay(1000);
                        Sample($"round {round} back on clips");
                    }
                results.Add(new { kind = "memory", lines });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Idle page branch. It measures WPF rendering callbacks per second on the clips page
            // and then on the profile page, each over 8.5 s. Optional flags first change GIF,
            // cache, background, timer, effect and scaling settings, and each one adds a line
            // naming itself.
            if (File.Exists(Path.Combine(app, "editor-perf-idlepages.flag")))
            {
                var lines = new List<string>();
                var frames = 0;
                // Counts CompositionTarget.Rendering callbacks. It is reset to 0 just before each
                // measuring window.
                EventHandler handler = (_, _) => frames++;
                CompositionTarget.Rendering += handler;
                if (File.Exists(Path.Combine(app, "editor-perf-nogif.flag"))) { AnimatedProfileImage.NoAnimation = true; lines.Add("still gifs"); }
                if (File.Exists(Path.Combine(app, "editor-perf-nodc.flag"))) { DeviceCache70.Disabled = true; lines.Add("no card cache"); }
                if (File.Exists(Path.Combine(app, "editor-perf-nobg.flag")))
                {
                    Atmosphere.Visibility = Visibility.Hidden;
                    AtmosphereNext.Visibility = Visibility.Hidden;
                    lines.Add("background hidden");
                }
                if (File.Exists(Path.Combine(app, "editor-perf-bgcache.flag")))
                {
                    // Gives both backdrop elements a BitmapCache, so they are drawn from a cached
                    // bitmap.
                    foreach (var backdrop in new[] { Atmosphere, AtmosphereNext }) backdrop.CacheMode = new BitmapCache();
                    lines.Add("background cached");
                }
                if (File.Exists(Path.Combine(app, "editor-perf-tick30.flag")))
                {
                    // Sets the GIF present interval to 1000/30, about 33.3 ms.
                    XamlAnimatedGif.Animator.PresentInterval70 = TimeSpan.FromMilliseconds(1000.0 / 30);
                    lines.Add("gif present 30Hz");
                }
                if (File.Exists(Path.Combine(app, "editor-perf-reduced.flag")))
                {
                    // Turns on reduced motion, updates page motion, stops the atmosphere timer and
                    // stops parallax.
                    preferences.ReducedMotion = true;
                    UpdatePageMotion65();
                    atmosphereTimer.Stop();
                    StopParallax();
                    lines.Add("reduced motion");
                }
                if (File.Exists(Path.Combine(app, "editor-perf-noatmos.flag")))
                {
                    atmosphereTimer.Stop();
                    lines.Add("atmosphere timer stopped");
                }
                ShowClips();
                await Task.Delay(1500);
                // The atmosphere timer is stopped again after ShowClips when the noatmos flag is
                // set.
                if (File.Exists(Path.Combine(app, "editor-perf-noatmos.flag"))) atmosphereTimer.Stop();
                if (File.Exists(Path.Combine(app, "editor-perf-nofxall.flag")))
                {
                    var removed = 0;
                    // Walks the window's whole visual tree recursively and clears every Effect and
                    // OpacityMask. removed counts each property cleared, so an element with both
                    // counts twice. Nothing is restored afterwards.
                    void Strip(DependencyObject node)
                    {
                        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                        {
                            var child = VisualTreeHelper.GetChild(node, i);
                            if (child is UIElement element)
                            {
                                if (element.Effect != null) { element.Effect = null; removed++; }
                                if (element.OpacityMask != null) { element.OpacityMask = null; removed++; }
                            }
                            Strip(child);
                        }
                    }
                    Strip(this);
                    lines.Add($"effects removed: {removed}");
                }
                if (File.Exists(Path.Combine(app, "editor-perf-nearest.flag")))
                {
                    // Nearest-neighbour scaling on every GIF image Live70 finds in the window.
                    foreach (var gif in Live70(this)) RenderOptions.SetBitmapScalingMode(gif, BitmapScalingMode.NearestNeighbor);
                    lines.Add("gif nearest scaling");
                }
                frames = 0;
                var watch = Stopwatch.StartNew();
                await Task.Delay(8500);
                // Callbacks divided by elapsed seconds. Example: 510 callbacks over 8.5 s prints
                // 60.
                lines.Add($"clips: {frames / watch.Elapsed.TotalSeconds:0} WPF frames/s");
                // Lists the GIFs under the root of every open HwndSource, not only this window.
                // Each line gives the source file name, paused state, pixel size, shown size and
                // the owning window's title.
                foreach (var window in PresentationSource.CurrentSources.OfType<HwndSource>())
                    if (window.RootVisual is FrameworkElement root)
                        foreach (var gif in Live70(root)) lines.Add($"  gif {Path.GetFileName(AnimationBehavior.GetSourceUri(gif)?.LocalPath ?? "?")} paused={gif.Paused} pixels={(gif.Source as BitmapSource)?.PixelWidth}x{(gif.Source as BitmapSource)?.PixelHeight} shown={gif.ActualWidth:0}x{gif.ActualHeight:0} window={Window.GetWindow(gif)?.Title}");
                ShowProfile();
                await Task.Delay(1500);
                frames = 0;
                watch.Restart();
                await Task.Delay(8500);
                lines.Add($"profile: {frames / watch.Elapsed.TotalSeconds:0} WPF frames/s");
                // The frame handler is detached before the write, so it stops counting once the
                // branch ends.
                CompositionTarget.Rendering -= handler;
                results.Add(new { kind = "idlepages", lines });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // GIF speed branch. For the profile page and then the Small banner tab, it compares
            // how many frames each playing GIF's animator composes and presents per second over 6
            // s.
            if (File.Exists(Path.Combine(app, "editor-perf-gifspeed.flag")))
            {
                var lines = new List<string>();
                foreach (var where in new[] { "profile", "editor" })
                {
                    if (where == "profile") ShowProfile();
                    else { OpenProfileEditorHome(); await Task.Delay(600); OpenProfileEditor("Small banner"); }
                    await Task.Delay(3000);
                    // Each playing GIF is paired with its file name and animator, and GIFs with no
                    // animator are dropped.
                    var gifs = Live70(this).Where(g => !g.Paused).Select(g => (Path.GetFileName(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "?"), (object)AnimationBehavior.GetAnimator(g))).Where(p => p.Item2 != null).ToList();
                    // Starting counter values, read through ReadAnimatorTicks from the counters
                    // named ComposedFrames63 and PresentedFrames63.
                    var start = gifs.Select(p => (Composed: ReadAnimatorTicks(p.Item2, "ComposedFrames63"), Presented: ReadAnimatorTicks(p.Item2, "PresentedFrames63"))).ToList();
                    var timer = Stopwatch.StartNew();
                    var load = File.Exists(Path.Combine(app, "editor-perf-gifload.flag"));
                    // With gifload.flag, the UI thread busy-spins for 25 ms and then yields for 15
                    // ms, so it is blocked about five eighths of the time. Without the flag it
                    // only waits in 100 ms steps.
                    while (timer.Elapsed.TotalSeconds < 6) { if (load) { var spin = Stopwatch.StartNew(); while (spin.ElapsedMilliseconds < 25) { } } await Task.Delay(load ? 15 : 100); }
                    var secs = timer.Elapsed.TotalSeconds;
                    // Each rate is the counter's increase divided by the measured seconds.
                    // Example: 180 presented frames over 6.0 s gives 30.0 fps.
                    lines.AddRange(gifs.Select((p, i) => $"  {where} {p.Item1}: decoder {(ReadAnimatorTicks(p.Item2, "ComposedFrames63") - start[i].Composed) / secs:0.0} fps, presented {(ReadAnimatorTicks(p.Item2, "PresentedFrames63") - start[i].Presented) / secs:0.0} fps"));
                }
                results.Add(new { kind = "gif-speed", lines });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Playback rate branch. It builds a clip from the video files listed in play-fps.txt,
            // opens it, and once playback moves reports each screen's frame figures over 8 s.
            if (File.Exists(Path.Combine(app, "editor-perf-playfps.flag")))
            {
                var fps = new VideoRateReport();
                var lib = File.ReadAllLines(Path.Combine(app, "play-fps.txt"));
                // Only listed paths that exist are used. The folder and duration come from the
                // first of them, so a list with no existing file throws into the catch.
                var existing = lib.Where(File.Exists).ToArray();
                var folder = Path.GetDirectoryName(existing[0])!;
                var art = new Clip { Name = "FPS probe", Kind = "Replay", Category = "Rocket League", Folder = folder, Duration = await Media.Duration(existing[0]) };
                // Each file becomes a video track named "Monitor 1", "Monitor 2" and so on,
                // holding only the file name.
                foreach (var (file, index) in existing.Select((f, i) => (f, i))) art.Videos.Add(new Track("Monitor " + (index + 1), Path.GetFileName(file)));
                OpenClip(art);
                // The loop below polls every 20 ms until the player reports Moving70 or 8 s pass.
                // One more second follows before the baseline.
                var deadline = Stopwatch.StartNew();
                while (deadline.Elapsed.TotalSeconds < 8 && player?.Moving70 != true) await Task.Delay(20);
                await Task.Delay(1000);
                var decoders = player.Screens70;
                // fps.first holds each decoder's presented and native dropped counts at the start,
                // and fps.secs the length of the window. Describe reads both for each decoder to
                // build its line.
                fps.first = decoders.Select(v => (v.PresentedFrames, v.NativeDroppedFrames)).ToArray();
                var start = Stopwatch.StartNew();
                await Task.Delay(8000);
                fps.secs = start.Elapsed.TotalSeconds;
                var lines = decoders.Select(fps.Describe).ToList();
                results.Add(new { kind = "play-fps", lines });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Clip open branch. It opens the last four clips twice each and records the
            // synchronous open time, the time until playback moves, the time to return to clips,
            // and the SoftwareVideo timing marks.
            if (File.Exists(Path.Combine(app, "editor-perf-clipopen.flag")))
            {
                var lines = new List<string>();
                ShowClips(); await Task.Delay(1500);
                // The last four clips, last one first. Concat with itself visits each of them
                // twice.
                var cut = Enumerable.Reverse(clipNavigation69).Take(4).ToArray();
                foreach (var c in cut.Concat(cut))
                {
                    ShowClips(); await Task.Delay(1200);
                    // Drains marks left from the previous open, so each line lists only this
                    // open's marks.
                    while (SoftwareVideo.Marks70.TryDequeue(out _)) { }
                    // OpenClock70 is set just before OpenClip and cleared after the line is
                    // written, so marks are timed from this open.
                    SoftwareVideo.OpenClock70 = Stopwatch.StartNew();
                    var timer = Stopwatch.StartNew();
                    OpenClip(c);
                    // opened is the synchronous time of OpenClip.
                    var opened = timer.Elapsed.TotalMilliseconds;
                    while (timer.Elapsed.TotalSeconds < 5 && player?.Moving70 != true) await Task.Delay(5);
                    // motion is the time from the open until Moving70 was seen, polled every 5 ms,
                    // or about 5000 when playback never moved.
                    var motion = timer.Elapsed.TotalMilliseconds;
                    await Task.Delay(800);
                    timer.Restart(); ShowClips(); var back = timer.Elapsed.TotalMilliseconds;
                    // A 1 ms await yields once before the marks are read.
                    await Task.Delay(1);
                    // Each mark is shortened by removing a fixed title prefix and the .mp4
                    // extension before the marks are joined with " | ".
                    lines.Add($"{c.Name} [{c.Videos.Count}v/{c.Audio.Count}a]: page {opened:0}ms, motion {motion:0}ms, back {back:0}ms :: " + string.Join(" | ", SoftwareVideo.Marks70.ToArray().Select(m => m.Replace("Rocket League® ", "").Replace(".mp4", ""))));
                    SoftwareVideo.OpenClock70 = null;
                }
                results.Add(new { kind = "clip-open", lines });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Shared-tick branch. It adds eight animated profile images to the profile page, then
            // compares Sample70 readings with SharedPresentTick70 on and off, three passes of
            // each.
            if (File.Exists(Path.Combine(app, "editor-perf-friends.flag")))
            {
                ShowProfile(); await Task.Delay(1000);
                var panel = new WrapPanel();
                var avatars = new[] { account.NameplateImage, account.Banner, account.Avatar, account.EffectImage }
                    .Where(File.Exists).ToArray();
                // Cycles through the account images that exist. If none exists, i % 0 throws into
                // the catch.
                for (var i = 0; i < 8; i++)
                {
                    var img = new AnimatedProfileImage(avatars[i % avatars.Length], this) { Width = 300, Height = 80, Stretch = Stretch.UniformToFill, Margin = new Thickness(4) };
                    panel.Children.Add(img);
                }
                // Inserted at index 3, or at the end when Body has fewer children. The panel is
                // not removed afterwards.
                Body.Children.Insert(Math.Min(3, Body.Children.Count), panel);
                await Task.Delay(2500);
                for (var pass = 0; pass < 3; pass++)
                    foreach (var present in new[] { true, false })
                    {
                        // Alternates true then false. Each setting gets 1.5 s to settle and a 6 s
                        // sample, and the entry also counts the GIFs still animating.
                        XamlAnimatedGif.Animator.SharedPresentTick70 = present;
                        await Task.Delay(1500);
                        var sample = await Sample70(TimeSpan.FromSeconds(6));
                        results.Add(new { kind = $"friends/{(present ? "shared-tick" : "own-clocks")}#{pass}", sample, animating = Live70(this).Count(g => !g.Paused) });
                    }
                // Sets the shared tick back to true once the passes are done.
                XamlAnimatedGif.Animator.SharedPresentTick70 = true;
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Screenshot branch. It opens each of five editor tabs from a fresh profile page and
            // saves the window as shot-<tab with spaces turned to dashes>.png.
            if (File.Exists(Path.Combine(app, "editor-perf-shots.flag")))
            {
                var tabs = new[] { "Avatar frame", "Profile frame", "Name", "Effects", "Small banner" };
                foreach (var tab in tabs)
                {
                    ModalHost.Children.Clear();
                    ShowProfile(); await Task.Delay(500);
                    OpenProfileEditorHome(); await Task.Delay(700);
                    OpenProfileEditor(tab); await Task.Delay(1500);
                    UpdateLayout();
                    // A 96 DPI Pbgra32 bitmap the size of ActualWidth x ActualHeight, so the image
                    // is in device-independent units rather than screen pixels.
                    var shot = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    shot.Render(this);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(shot));
                    // using var disposes the stream at the end of each loop pass, so each PNG is
                    // closed before the next tab opens.
                    using var stream = File.Create(Path.Combine(app, $"shot-{tab.Replace(" ", "-")}.png"));
                    encoder.Save(stream);
                }
                results.Add(new { kind = "shots" });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Seam branch. It shows a four-column grid of identity buttons for eight names, each
            // with a nameplate file found by Find. It measures Seam70 on two of them with
            // DeviceCache70 off and then on, twice each.
            if (File.Exists(Path.Combine(app, "editor-perf-seams.flag")))
            {
                var media = "C:/Users/sample-user/AppData/Local/Programs/Lanraro/Data/SocialMedia";
                (string Name, string File)[] names =
                [
                    ("Nova", Find("nova", "nameplate", media)),
                    ("ORBIT", Find("orbit", "nameplate", media)),
                    ("CEDAR", Find("cedar", "nameplate", media)),
                    ("Delta", Find("delta", "nameplate", media)),
                    ("EMBER", Find("ember", "nameplate", media)),
                    ("Flint", Find("flint", "nameplate", media)),
                    ("Blue?", Find("glade", "nameplate", media)),
                    ("HARBOR", Find("harbor", "nameplate", media)),
                ];
                // false, true, false, true, and Disabled is set to the opposite. Plain and cached
                // rounds alternate.
                foreach (var cached in new[] { false, true, false, true })
                {
                    DeviceCache70.Disabled = !cached;
                    ShowProfile(); await Task.Delay(600);
                    var panel = new UniformGrid { Columns = 4, Margin = new Thickness(0, 10, 0, 0) };
                    foreach (var (name, file) in names)
                    {
                        // A probe account using the looked-up nameplate with a white tint, a black
                        // background and scale 1.
                        var probe = new Account { Username = name.ToLowerInvariant(), DisplayName = name,
                            NameplateImage = file, NameplateTint = "#FFFFFF", NameplateBackground = "#000000", NameplateScale = 1 };
                        panel.Children.Add(IdentityButton55(probe, 280, true, (_, _) => { }));
                    }
                    // Inserted at index 2, or at the end when Body is shorter. It is removed again
                    // at the end of each round.
                    Body.Children.Insert(Math.Min(2, Body.Children.Count), panel);
                    await Task.Delay(2500);
                    UpdateLayout();
                    // Children 6 and 2 are the seventh and third buttons in the names order. The
                    // results label them plain and anim.
                    var banner = (FrameworkElement)panel.Children[6];
                    var gif = (FrameworkElement)panel.Children[2];
                    results.Add(new { kind = "seams/" + (cached ? "cached" : "plain"), plain = Seam70(banner), anim = Seam70(gif) });
                    Body.Children.Remove(panel);
                }
                // Turns the device cache back on after the last round.
                DeviceCache70.Disabled = false;
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // GIF start branch. For each tab, it polls every 5 ms for 4 s and records how long
            // after the open call each GIF in the modal first presents at least two frames. Name
            // is visited first and last.
            if (File.Exists(Path.Combine(app, "editor-perf-gifstart.flag")))
            {
                var lines = new List<string>();
                foreach (var tab in new[] { "Name", "Effects", "Avatar frame", "Colors", "Name" })
                {
                    ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Collapsed; ShowProfile();
                    await Task.Delay(800);
                    OpenProfileEditorHome(); await Task.Delay(800);
                    var open = Stopwatch.StartNew();
                    OpenProfileEditor(tab);
                    var first = new Dictionary<string, double>();
                    while (open.Elapsed.TotalSeconds < 4)
                    {
                        foreach (var gif in Live70(ModalHost))
                        {
                            var name = Path.GetFileName(AnimationBehavior.GetSourceUri(gif)?.LocalPath ?? "?");
                            var animator = AnimationBehavior.GetAnimator(gif);
                            // Only the first time for each file name is kept, so several GIFs from
                            // the same file count once.
                            if (animator != null && ReadAnimatorTicks(animator, "PresentedFrames63") >= 2 && !first.ContainsKey(name))
                                first[name] = open.Elapsed.TotalMilliseconds;
                        }
                        await Task.Delay(5);
                    }
                    // Names are cut to 10 characters. Example: "banner_loop.gif" reached at 312 ms
                    // shows as "banner_loo 312ms".
                    lines.Add($"{tab}: " + string.Join(", ", first.Select(p => $"{p.Key[..Math.Min(10, p.Key.Length)]} {p.Value:0}ms")));
                }
                results.Add(new { kind = "gifstart", lines });
                Store.Write(path, new { time = DateTime.UtcNow, results }); return;
            }
            // Default run when no flag matched. Ten scenes, each starting from a fresh profile
            // page. profile-again repeats the profile page at the end.
            var scenes = new[] { "profile", "hub", "Name", "Colors", "Effects", "Avatar frame", "Small banner", "Profile frame", "Soundtrack", "profile-again" };
            foreach (var scene in scenes)
            {
                var rates = new FrameCountReport();
                ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Collapsed;
                // The draft, preview callback and modal reference are cleared, so each scene
                // starts without the previous scene's editor state.
                profileDraft = null; refreshProfilePreview = null; profileModal = null;
                ShowProfile();
                await Task.Delay(400);
                // For editor tabs and Soundtrack, records frame gaps around the open as a "/pop"
                // entry. The hub scene only opens the hub, and profile scenes open nothing.
                if (!scene.StartsWith("profile") && scene != "hub")
                {
                    var metrics = new RenderGapRecorder();
                    OpenProfileEditorHome();
                    await Task.Delay(900);
                    // Frames are recorded for 100 ms before the open as a lead-in. open
                    // stays null until then.
                    metrics.gaps = new(); metrics.last = TimeSpan.Zero; metrics.open = null;
                    // From here until the handler is removed, OnRendering records the gaps between
                    // frames.
                    CompositionTarget.Rendering += metrics.OnRendering;
                    await Task.Delay(100);
                    metrics.open = Stopwatch.StartNew();
                    if (scene == "Soundtrack") OpenMusicOptions56(); else OpenProfileEditor(scene);
                    // buildMs is the synchronous time of the open call.
                    metrics.buildMs = metrics.open.Elapsed.TotalMilliseconds;
                    await Task.Delay(500);
                    CompositionTarget.Rendering -= metrics.OnRendering;
                    // IsDuringBuild and IsAfterBuild split the recorded gaps. The first set gives
                    // lateMax and lates (gaps over 20 ms) and frames; the second gives lateMax10.
                    // DefaultIfEmpty(0) makes a max of 0 when a set is empty.
                    var lateGaps = metrics.gaps.Where(metrics.IsDuringBuild).Select(g => g.Item2).ToList();
                    var lateMax = metrics.gaps.Where(metrics.IsAfterBuild).Select(g => g.Item2).ToList();
                    results.Add(new { tab = scene + "/pop", build = Math.Round(metrics.buildMs), lateMax = Math.Round(lateGaps.DefaultIfEmpty(0).Max()),
                        lates = lateGaps.Count(g => g > 20), frames = lateGaps.Count, lateMax10 = Math.Round(lateMax.DefaultIfEmpty(0).Max()) });
                }
                else if (scene == "hub") OpenProfileEditorHome();
                // 2.5 s of settling before the GIF counters are read.
                await Task.Delay(2500);
                var inventory = GifInventory70(this);
                var counted = Live70(this).Where(g => !g.Paused).Select(g => (Path.GetFileName(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "?"), (object)AnimationBehavior.GetAnimator(g))).Where(p => p.Item2 != null).ToList();
                // Composed, presented and skipped counts for each playing GIF, taken just before
                // the 5 s Sample70. Describe is applied to each GIF after that sample.
                rates.startCounts = counted.Select(p => (Composed: ReadAnimatorTicks(p.Item2, "ComposedFrames63"), Presented: ReadAnimatorTicks(p.Item2, "PresentedFrames63"), Skipped: ReadAnimatorTicks(p.Item2, "SkippedPresentations63"))).ToList();
                var map = await Sample70(TimeSpan.FromSeconds(5));
                var labels = counted.Select(rates.Describe).ToArray();
                // The or-pattern binds to scene alone, so this is the flag and scene being Colors,
                // Profile frame or Name.
                var leftEnabled = File.Exists(Path.Combine(app, "editor-perf-leftpanel.flag"))
                    && scene is "Colors" or "Profile frame" or "Name";
                if (leftEnabled)
                {
                    // A depth-first walk with a stack from ModalHost collects every ScrollViewer.
                    // Children are pushed in order, so later children are visited first, and the
                    // first viewer found is treated as the left panel.
                    var viewers = new List<ScrollViewer>();
                    var queue = new Stack<DependencyObject>();
                    queue.Push(ModalHost);
                    while (queue.Count > 0)
                    {
                        var node = queue.Pop();
                        if (node is ScrollViewer sv) viewers.Add(sv);
                        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                            queue.Push(VisualTreeHelper.GetChild(node, i));
                    }
                    var left = viewers.FirstOrDefault();
                    if (left != null)
                    {
                        // The viewer is hidden for one sample and shown again for another, each
                        // after 1.2 s of settling.
                        left.Visibility = Visibility.Hidden;
                        await Task.Delay(1200);
                        results.Add(new { kind = scene + "/no-left-panel", map = await Sample70(TimeSpan.FromSeconds(5)) });
                        left.Visibility = Visibility.Visible;
                        await Task.Delay(1200);
                        results.Add(new { kind = scene + "/left-panel-back", map = await Sample70(TimeSpan.FromSeconds(5)) });
                    }
                }
                var grids = new List<UIElement>();
                var spots = new List<string>();
                // Takes the first playing GIF in the modal when it is visible, else in the whole
                // window. From that GIF up to the root, every element with an effect, mask, cache,
                // opacity below 1, clip or non-identity transform is listed with short tags, for
                // example "Border fx:DropShadowEffect op0.8 clip".
                var firstGif = Live70(ModalHost.IsVisible ? ModalHost : this).FirstOrDefault(g => !g.Paused);
                for (DependencyObject? node = firstGif; node != null; node = VisualTreeHelper.GetParent(node))
                    if (node is UIElement element && (element.Effect != null || element.OpacityMask != null || element.CacheMode != null || element.Opacity < 1 || element.Clip != null
                        || (element is FrameworkElement fe3 && fe3.LayoutTransform is { Value: var layoutTransform3 } && !layoutTransform3.IsIdentity)
                        || (element.RenderTransform is { Value: var transform } && !transform.IsIdentity)))
                        spots.Add(element.GetType().Name
                            + (element.Effect != null ? " fx:" + element.Effect.GetType().Name : "")
                            + (element.OpacityMask != null ? " mask" : "")
                            + (element.CacheMode != null ? " cache" : "")
                            + (element.Opacity < 1 ? $" op{element.Opacity:0.##}" : "")
                            + (element.Clip != null ? " clip" : "")
                            + (element.RenderTransform is { Value: var t2 } && !t2.IsIdentity ? " rt" : "")
                            + (element is FrameworkElement fe2 && fe2.LayoutTransform is { Value: var lt2 } && !lt2.IsIdentity ? " lt" : ""));
                results.Add(new { kind = scene + "/ancestors", spots });
                results.Add(new { kind = scene, map, inventory, gifs = labels, panels = grids.Count, cached = grids.Count(e => e.CacheMode is BitmapCache), scales = string.Join(",", grids.Select(e => e.CacheMode is BitmapCache c ? c.RenderAtScale.ToString("0.##") : "-")) });
                // On Colors, keeps playing only the GIFs whose source path contains avatar, then
                // banner, then effect. All others are paused for a 5 s sample, then every GIF from
                // the playing list is played again.
                if (scene == "Colors")
                {
                    foreach (var only in new[] { "avatar", "banner", "effect" })
                    {
                        var playing = Live70(this).Where(g => !g.Paused).ToList();
                        foreach (var gif in playing) { if ((AnimationBehavior.GetSourceUri(gif)?.LocalPath ?? "").Contains(only)) continue; AnimationBehavior.GetAnimator(gif)?.Pause(); }
                        await Task.Delay(1500);
                        results.Add(new { kind = scene + "/only-" + only, map = await Sample70(TimeSpan.FromSeconds(5)) });
                        foreach (var gif in playing) AnimationBehavior.GetAnimator(gif)?.Play();
                    }
                }

                // Cache flag, for editor tabs other than Soundtrack. It gives a 1.5-scale
                // BitmapCache to the card's ProfileFrame, AvatarFrame and ComicStatus children.
                if (File.Exists(Path.Combine(app, "editor-perf-cache.flag")) && !scene.StartsWith("profile") && scene != "hub" && scene != "Soundtrack")
                {
                    var drawer = FindViewboxCard70(ModalHost);
                    if (drawer != null)
                    {
                        foreach (UIElement child in drawer.Children)
                            if (child is ProfileFrame or AvatarFrame or ComicStatus)
                                child.CacheMode = new BitmapCache { RenderAtScale = 1.5, SnapsToDevicePixels = true };
                        // Also caches each image inside the card's third child, skipping a Border
                        // tagged with a MediaPlayer. This cast throws when that child is not a
                        // Border. The caches stay in place afterwards.
                        if (drawer.Children.Count > 2 && ((Border)drawer.Children[2]).Child is Panel images)
                            foreach (UIElement child in images.Children)
                                if (child is not Border { Tag: MediaPlayer }) child.CacheMode = new BitmapCache { RenderAtScale = 1.5, SnapsToDevicePixels = true };
                        await Task.Delay(1500);
                        results.Add(new { kind = scene + "/cached", map = await Sample70(TimeSpan.FromSeconds(5)) });
                    }
                }

                if (File.Exists(Path.Combine(app, "editor-perf-nofx.flag")) && scene == "Colors")
                {
                    var drawer = FindViewboxCard70(ModalHost);
                    if (drawer is not null)
                    {
                        // Every element under the card with an Effect or OpacityMask, together
                        // with its original values, so they can be put back at the end.
                        var fxs = new List<(UIElement node, Effect? e, Brush? m)>();
                        var h2 = new Stack<DependencyObject>();
                        h2.Push(drawer);
                        while (h2.Count > 0)
                        {
                            var node = h2.Pop();
                            if (node is UIElement element && (element.Effect != null || element.OpacityMask != null))
                                fxs.Add((element, element.Effect, element.OpacityMask));
                            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) h2.Push(VisualTreeHelper.GetChild(node, i));
                        }
                        // Step one caches each drop-shadow element at scale 2. Step two removes
                        // those caches and shadows. Step three removes every effect. Step four
                        // removes every mask. A sample follows each step.
                        foreach (var item in fxs) if (item.e is DropShadowEffect) item.node.CacheMode = new BitmapCache { RenderAtScale = 2, SnapsToDevicePixels = true };
                        await Task.Delay(1200);
                        results.Add(new { kind = scene + "/shadows-cached", map = await Sample70(TimeSpan.FromSeconds(4)) });
                        foreach (var item in fxs) if (item.e is DropShadowEffect) { item.node.CacheMode = null; item.node.Effect = null; }
                        await Task.Delay(1200);
                        results.Add(new { kind = scene + "/no-shadows", map = await Sample70(TimeSpan.FromSeconds(4)) });
                        foreach (var item in fxs) if (item.e != null) item.node.Effect = null;
                        await Task.Delay(1200);
                        results.Add(new { kind = scene + $"/no-effects ({fxs.Count(s => s.e is not null)})", map = await Sample70(TimeSpan.FromSeconds(4)) });
                        foreach (var item in fxs) if (item.m != null) item.node.OpacityMask = null;
                        await Task.Delay(1200);
                        results.Add(new { kind = scene + $"/no-effects-no-masks ({fxs.Count(s => s.m is not null)} masks)", map = await Sample70(TimeSpan.FromSeconds(4)) });
                        // Effects and masks go back to their original values. The caches removed
                        // in step two are not restored.
                        foreach (var item in fxs) { item.node.Effect = item.e; item.node.OpacityMask = item.m; }
                        results.Add(new { kind = scene + "/effect-list", spots = fxs.Select(s => s.node.GetType().Name + (s.e is not null ? ":" + s.e.GetType().Name : "") + (s.m is not null ? ":mask" : "")).ToArray() });
                    }
                }

                // Avatar-only branch on Colors. It pauses every playing GIF whose path lacks
                // avatar, takes a base sample, and hides each card child through HideEachChild.
                // When the modal holds an element, it then hides the page behind it for a sample.
                // The paused GIFs resume at the end.
                if (File.Exists(Path.Combine(app, "editor-perf-avatarhide.flag")) && scene == "Colors")
                {
                    var drawer = FindViewboxCard70(ModalHost);
                    if (drawer != null)
                    {
                        var paused = Live70(this).Where(g => !g.Paused && !(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "").Contains("avatar")).ToList();
                        foreach (var gif in paused) AnimationBehavior.GetAnimator(gif)?.Pause();
                        await Task.Delay(1200);
                        results.Add(new { kind = "avatar-only/base", map = await Sample70(TimeSpan.FromSeconds(4)) });
                        await HideEachChild(drawer, "card ", results);
                        if (ModalHost.Children.OfType<FrameworkElement>().FirstOrDefault() != null)
                        {
                            var before = Body.Visibility;
                            Body.Visibility = Visibility.Hidden;
                            await Task.Delay(1000);
                            results.Add(new { kind = "avatar-only/hide page behind modal", map = await Sample70(TimeSpan.FromSeconds(4)) });
                            Body.Visibility = before;
                        }
                        foreach (var gif in paused) AnimationBehavior.GetAnimator(gif)?.Play();
                    }
                }

                if (scene == "Colors" && ModalHost.Children.Count > 0)
                {
                    var drawer = FindViewboxCard70(ModalHost);
                    // Drilling needs the card's third child to be a Border holding a Panel. The
                    // cast throws when that child is another type.
                    if (File.Exists(Path.Combine(app, "editor-perf-drill.flag")) && drawer?.Children.Count > 2
                        && ((Border)drawer.Children[2]).Child is Panel lower)
                        await DrillChildren(lower, "lower > ", 2, results);
                    if (File.Exists(Path.Combine(app, "editor-perf-hide.flag")) && drawer != null)
                        for (var i = 0; i < drawer.Children.Count; i++)
                        {
                            // Hides each card child in turn for a 3 s sample, then restores its
                            // earlier visibility.
                            var node = drawer.Children[i];
                            var was = node.Visibility;
                            node.Visibility = Visibility.Hidden;
                            await Task.Delay(1200);
                            // The label joins type, tag, index, size, effect and mask. Example:
                            // "Border#avatar[1] 320x320 fx=DropShadowEffect".
                            var label = $"{node.GetType().Name}{(node is FrameworkElement fe && fe.Tag != null ? "#" + fe.Tag : "")}[{i}]{(node is FrameworkElement f5 ? $" {Math.Round(f5.ActualWidth)}x{Math.Round(f5.ActualHeight)}" : "")}{(node.Effect != null ? " fx=" + node.Effect.GetType().Name : "")}{(node.OpacityMask != null ? " mask" : "")}";
                            results.Add(new { kind = "Colors/hide " + label, map = await Sample70(TimeSpan.FromSeconds(3)) });
                            node.Visibility = was;
                        }
                }
                // Pauses every playing GIF for one 5 s sample, then plays them again.
                if (scene == "Colors")
                {
                    var playing = Live70(this).Where(g => !g.Paused).ToList();
                    foreach (var gif in playing) AnimationBehavior.GetAnimator(gif)?.Pause();
                    await Task.Delay(1500);
                    results.Add(new { kind = scene + "/no-gifs", map = await Sample70(TimeSpan.FromSeconds(5)) });
                    foreach (var gif in playing) AnimationBehavior.GetAnimator(gif)?.Play();
                }
                // Rewrites the file after each scene with a null time, so a run stopped early
                // still leaves the scenes done so far. The final write after the loop stamps the
                // time.
                Store.Write(path, new { time = (DateTime?)null, results });
            }
        }
        catch (Exception e) { results.Add(new { failed = e.ToString() }); }
        // Reached after the default loop or after an exception is caught. Flag branches return
        // before this line.
        Store.Write(path, new { time = DateTime.UtcNow, results });
    }
    /// <summary>The visual children of node, in order.</summary>
    static List<UIElement> VisualChildren(object node) => Enumerable.Range(0, VisualTreeHelper.GetChildrenCount((DependencyObject)node)).Select(i => VisualTreeHelper.GetChild((DependencyObject)node, i)).OfType<UIElement>().ToList();
    /// <summary>One line per visual under node: indent by depth, type, name and size.</summary>
    static void Dump(DependencyObject node, int depth, List<string> lines) { var element = node as FrameworkElement; lines.Add($"{new string(' ', depth * 2)}{node.GetType().Name} {element?.Name} {element?.ActualWidth:0}x{element?.ActualHeight:0}"); foreach (var child in VisualChildren(node)) Dump(child, depth + 1, lines); }
    /// <summary>The newest media file of user whose name starts with prefix, or "".</summary>
    static string Find(string user, string prefix, string media) { var scope = new MediaSearchScope { media = media }; return FindLatestMediaFile(user, prefix, ref scope); }
    /// <summary>
    /// Hands the target to a new MotionProbe bound to this window and returns whatever
    /// MeasureChange gives.
    /// </summary>
    object Seam70(FrameworkElement target) => new MotionProbe { window = this }.MeasureChange(target);
    /// <summary>
    /// The probe gets the shared results list, so its entries land in the same output as the
    /// caller's.
    /// </summary>
    Task HideEachChild(Panel panel, string prefix, List<object> results) => new MotionProbe { window = this, results = results }.HideOutsideAvatarsAsync(panel, prefix);
    /// <summary>
    /// Like HideEachChild but through HideEachAsync, which also takes a depth. Entries go into the
    /// same shared results list.
    /// </summary>
    Task DrillChildren(Panel panel, string prefix, int depth, List<object> results) => new MotionProbe { window = this, results = results }.HideEachAsync(panel, prefix, depth);
}
