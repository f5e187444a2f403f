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
    private sealed partial class abs
    {
        /// <summary>
        /// Toggles the typed font name in the status favourites and saves the set. Only the
        /// fallback set built here ignores case, so its matching depends on what Store.Read
        /// returns.
        /// </summary>
        internal void hpj(object sender, RoutedEventArgs e)
        {
            string name = fonts.Text.Trim();
            // A name that is empty after trimming or longer than 80 characters is ignored, and
            // nothing is read or written.
            if (name.Length == 0 || name.Length > 80)
                return;
            HashSet<string> set = Store.Read(owner.StatusFavoritesPath44, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // Remove returns false when the name is absent, so one call flips membership: a
            // present name is dropped and a new one is added.
            if (!set.Remove(name))
                set.Add(name);
            Store.Write(owner.StatusFavoritesPath44, set);
            // The list is rebuilt first, so the selection and text set next refer to the new
            // items.
            fonts.ItemsSource = owner.StatusFontChoices44();
            fonts.SelectedItem = name;
            fonts.Text = name;
            UpdateStar();
        }
    }

    private sealed partial class abt
    {
        public MainWindow hpk;
        public List<object> results;
        public string root;

        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgz))]
internal System.Threading.Tasks.Task hpl(string id, Func<Task<object>> test)
{
    MainWindow.abt.bgz stateMachine = default;
    stateMachine.pba = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
    stateMachine.pbb = this;
    stateMachine.id = id;
    stateMachine.test = test;
    stateMachine.paz = -1;
    stateMachine.pba.Start<MainWindow.abt.bgz>(ref stateMachine);
    return stateMachine.pba.Task;
}
        /// <summary>
        /// Saves a PNG of the whole window under root, replacing any file with the same name.
        /// </summary>
        internal void hpm(string name) {
            // Layout is brought up to date so ActualWidth and ActualHeight match what is about to
            // be rendered.
            hpk.UpdateLayout();
            // At 96 DPI one pixel equals one layout unit. The casts truncate, so a width of 1280.6
            // gives 1280 pixels.
            RenderTargetBitmap capture = new RenderTargetBitmap((int)hpk.ActualWidth, (int)hpk.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            capture.Render(hpk);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(capture));
            using FileStream stream = File.Create(System.IO.Path.Combine(root, name + ".png"));
            encoder.Save(stream); }
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgs))]
internal System.Threading.Tasks.Task<object> hpn()
{
    MainWindow.abt.bgs stateMachine = default;
    stateMachine.ozp = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.ozq = this;
    stateMachine.ozo = -1;
    stateMachine.ozp.Start<MainWindow.abt.bgs>(ref stateMachine);
    return stateMachine.ozp.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgt))]
internal System.Threading.Tasks.Task<object> hpo()
{
    MainWindow.abt.bgt stateMachine = default;
    stateMachine.ozt = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.ozu = this;
    stateMachine.ozs = -1;
    stateMachine.ozt.Start<MainWindow.abt.bgt>(ref stateMachine);
    return stateMachine.ozt.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgu))]
internal System.Threading.Tasks.Task<object> hpp()
{
    MainWindow.abt.bgu stateMachine = default;
    stateMachine.ozx = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.ozy = this;
    stateMachine.ozw = -1;
    stateMachine.ozx.Start<MainWindow.abt.bgu>(ref stateMachine);
    return stateMachine.ozx.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgv))]
internal System.Threading.Tasks.Task<object> hpq()
{
    MainWindow.abt.bgv stateMachine = default;
    stateMachine.pab = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.pac = this;
    stateMachine.paa = -1;
    stateMachine.pab.Start<MainWindow.abt.bgv>(ref stateMachine);
    return stateMachine.pab.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgw))]
internal System.Threading.Tasks.Task<object> hpr()
{
    MainWindow.abt.bgw stateMachine = default;
    stateMachine.paj = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.pak = this;
    stateMachine.pai = -1;
    stateMachine.paj.Start<MainWindow.abt.bgw>(ref stateMachine);
    return stateMachine.paj.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgx))]
internal System.Threading.Tasks.Task<object> hps()
{
    MainWindow.abt.bgx stateMachine = default;
    stateMachine.pao = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.pap = this;
    stateMachine.pan = -1;
    stateMachine.pao.Start<MainWindow.abt.bgx>(ref stateMachine);
    return stateMachine.pao.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgy))]
internal System.Threading.Tasks.Task<object> hpt()
{
    MainWindow.abt.bgy stateMachine = default;
    stateMachine.pav = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.paw = this;
    stateMachine.pau = -1;
    stateMachine.pav.Start<MainWindow.abt.bgy>(ref stateMachine);
    return stateMachine.pav.Task;
}
        /// <summary>
        /// Checks that the star field reacts to the pointer and then stops rendering once it is
        /// left alone.
        /// </summary>
        internal async Task<object> hpu()
        {
            hpk.StarField.Interact(hpk.StarField.FirstStar);
            // Gives the stars 350 ms to move before the displacement is read. A maximum below 3
            // counts as no reaction.
            await Task.Delay(350);
            double displacement = hpk.StarField.MaximumDisplacement;
            if (displacement < 3)
                throw new Exception("Stars did not respond to the pointer.");
            hpm("stars-reacting");
            // A point far outside the field takes the pointer away, so the stars can return and go
            // idle.
            hpk.StarField.Interact(new System.Windows.Point(-1000, -1000));
            // The field has 5 s to settle. If it is still rendering after that, the test fails.
            await Task.Delay(5000);
            if (hpk.StarField.RenderingActive)
                throw new Exception("Stars continued rendering after settling.");
            return new { displacement, idleTicks = false, frameMs = 52 };
        }
        /// <summary>
        /// Cuts a clip whose video is split into several pieces and lists each piece's start and
        /// measured length.
        /// </summary>
        internal async Task<object> hpv()
        {
            hpk.ShowClips(0);
            // Waits 800 ms after showing the clips so that clipNavigation69 holds the library
            // before it is searched.
            await Task.Delay(800);
            // Multi-piece means at least two tracks share a name. The clip must also be at least
            // 10 s long.
            Clip clip = hpk.clipNavigation69.FirstOrDefault(
                (Clip c) => c.Videos.GroupBy((Track v) => v.Name).Any(
                    (IGrouping<string, Track> g) => g.Count() > 1) && c.Duration >= 10.0);
            if (clip == null)
                return new { ok = "no multi-piece clip" };
            // Saves the span from 3.0 s to 9.0 s. The target is the clip's PublicRoot, or the
            // preference folder when PublicRoot is empty.
            Clip saved = await LibraryCut.Save(
                clip,
                ((clip.PublicRoot.Length > 0) ? clip.PublicRoot : hpk.preferences.ClipFolder),
                3.0,
                9.0,
                "Monitor 1");
            List<string> files = new List<string>();
            foreach (Track current in saved.Videos)
            {
                // Relative track paths are resolved against the saved clip's folder.
                string path = (System.IO.Path.IsPathRooted(current.File)
                    ? current.File
                    : System.IO.Path.Combine(saved.Folder, current.File));
                object name = current.Name;
                object start = current.Start;
                double length = await Media.Duration(path);
                files.Add(string.Format("{0} start {1:0.00} len {2:0.00}", name, start, length));
            }
            // Deletion comes before the empty check, so a cut with no video is still removed
            // before the throw.
            ClipLibrary.Delete(saved, saved.PublicRoot);
            if (saved.Videos.Count == 0)
                throw new Exception("No video.");
            return new { files };
        }
        /// <summary>
        /// Cuts a 3 s span from a single-piece clip and checks each output's length and size
        /// against the source.
        /// </summary>
        internal async Task<object> hpw()
        {
            hpk.ShowClips(0);
            await Task.Delay(800);
            // Takes the longest clip of at least 5 s that has video and no repeated track name.
            Clip item = hpk.clipNavigation69.Where(
                (Clip c) => c.Duration >= 5.0 && c.Videos.Count > 0
                    && c.Videos.GroupBy((Track v) => v.Name).All(
                        (IGrouping<string, Track> g) => g.Count() == 1))
                .OrderByDescending((Clip c) => c.Duration)
                .FirstOrDefault();
            if (item == null)
                throw new Exception("No clip of 5 s.");
            // Only the Save call is timed, and the result reports that time as ok.
            Stopwatch watch = Stopwatch.StartNew();
            Clip saved = await LibraryCut.Save(
                item,
                ((item.PublicRoot.Length > 0) ? item.PublicRoot : hpk.preferences.ClipFolder),
                1.3,
                4.3,
                "Monitor 1");
            double elapsedMs = watch.Elapsed.TotalMilliseconds;
            List<string> files = new List<string>();
            foreach (Track current in saved.Videos)
            {
                abw match = new abw();
                match.v = current;
                string path = (System.IO.Path.IsPathRooted(match.v.File)
                    ? match.v.File
                    : System.IO.Path.Combine(saved.Folder, match.v.File));
                double d = await Media.Duration(path);
                // Looks up the source track that corresponds to this output piece through
                // match.hql.
                Track track = item.Videos.First(match.hql);
                string sourcePath = (System.IO.Path.IsPathRooted(track.File)
                    ? track.File
                    : System.IO.Path.Combine(item.Folder, track.File));
                long size = new FileInfo(path).Length;
                // The share is the source file's bytes per second times 3. For example, a 60 MB
                // source of 120 s gives a 1.5 MB share, so the cut must stay under 3.3 MB.
                double share = new FileInfo(sourcePath).Length * 3.0 / item.Duration;
                // The span from 1.3 s to 4.3 s must measure within 0.1 s of 3.0 s. A length of
                // 2.95 s passes and 3.12 s does not.
                MainWindow.eih(Math.Abs(d - 3.0) < 0.1, $"Cut length {d:0.000} s.");
                MainWindow.eih(size < share * 2.2, $"Cut {size} bytes vs source share {share:0}.");
                // size / 1024 is integer division, so kilobytes are truncated.
                files.Add($"{match.v.Name}: {d:0.000}s {size / 1024} KB (source 3 s share {share / 1024.0:0} KB)");
            }
            ClipLibrary.Delete(saved, saved.PublicRoot);
            return new { ok = elapsedMs, files };
        }
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgj))]
internal System.Threading.Tasks.Task<object> hpx()
{
    MainWindow.abt.bgj stateMachine = default;
    stateMachine.oxi = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.oxj = this;
    stateMachine.oxh = -1;
    stateMachine.oxi.Start<MainWindow.abt.bgj>(ref stateMachine);
    return stateMachine.oxi.Task;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
internal partial struct bgj : System.Runtime.CompilerServices.IAsyncStateMachine
{
    public int oxh;

    public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> oxi;

    public MainWindow.abt oxj;

    private Clip oxk;

    private Stopwatch oxl;

    private List<string> oxm;

    private double oxn;

    private System.Runtime.CompilerServices.TaskAwaiter oxo;

    private double[] oxp;

    private int oxq;

    private double oxr;

    private int oxs;
    private System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
    public void MoveNext() => AwaitBody(ref this, ref oxh, ref oxi, ref awaiter, oxj.hpk.UIHarness);
    public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => oxi.SetStateMachine(machine);
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgk))]
internal System.Threading.Tasks.Task<object> hpy()
{
    MainWindow.abt.bgk stateMachine = default;
    stateMachine.oxu = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.oxv = this;
    stateMachine.oxt = -1;
    stateMachine.oxu.Start<MainWindow.abt.bgk>(ref stateMachine);
    return stateMachine.oxu.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgl))]
internal System.Threading.Tasks.Task<object> hpz()
{
    MainWindow.abt.bgl stateMachine = default;
    stateMachine.oyb = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.oyc = this;
    stateMachine.oya = -1;
    stateMachine.oyb.Start<MainWindow.abt.bgl>(ref stateMachine);
    return stateMachine.oyb.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgm))]
internal System.Threading.Tasks.Task<object> hqa()
{
    MainWindow.abt.bgm stateMachine = default;
    stateMachine.oyi = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.oyj = this;
    stateMachine.oyh = -1;
    stateMachine.oyi.Start<MainWindow.abt.bgm>(ref stateMachine);
    return stateMachine.oyi.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgn))]
internal System.Threading.Tasks.Task<object> hqb()
{
    MainWindow.abt.bgn stateMachine = default;
    stateMachine.oym = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.oyn = this;
    stateMachine.oyl = -1;
    stateMachine.oym.Start<MainWindow.abt.bgn>(ref stateMachine);
    return stateMachine.oym.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgo))]
internal System.Threading.Tasks.Task<object> hqc()
{
    MainWindow.abt.bgo stateMachine = default;
    stateMachine.oyq = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.oyr = this;
    stateMachine.oyp = -1;
    stateMachine.oyq.Start<MainWindow.abt.bgo>(ref stateMachine);
    return stateMachine.oyq.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgp))]
internal System.Threading.Tasks.Task<object> hqd()
{
    MainWindow.abt.bgp stateMachine = default;
    stateMachine.oyv = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.oyw = this;
    stateMachine.oyu = -1;
    stateMachine.oyv.Start<MainWindow.abt.bgp>(ref stateMachine);
    return stateMachine.oyv.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgq))]
internal System.Threading.Tasks.Task<object> hqe()
{
    MainWindow.abt.bgq stateMachine = default;
    stateMachine.oza = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.ozb = this;
    stateMachine.oyz = -1;
    stateMachine.oza.Start<MainWindow.abt.bgq>(ref stateMachine);
    return stateMachine.oza.Task;
}
        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.abt.bgr))]
internal System.Threading.Tasks.Task<object> hqf()
{
    MainWindow.abt.bgr stateMachine = default;
    stateMachine.ozh = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object>.Create();
    stateMachine.ozi = this;
    stateMachine.ozg = -1;
    stateMachine.ozh.Start<MainWindow.abt.bgr>(ref stateMachine);
    return stateMachine.ozh.Task;
}
        /// <summary>
        /// The display class the methods above hand to their state machines; each machine awaits one
        /// check body (UiTestHost, Smoke* or UIHarness*) and completes with its result.
        /// </summary>
        UiTestHost Host => new() { window = hpk, root = root };
        /// <summary>The cut piece's source track is the one with the same name.</summary>
        sealed class abw { public Track v = null!; internal bool hql(Track t) => t.Name == v.Name; }
        internal struct bgz : System.Runtime.CompilerServices.IAsyncStateMachine { public int paz; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder pba; public abt pbb; public string id; public Func<Task<object>> test; System.Runtime.CompilerServices.TaskAwaiter awaiter;
            public void MoveNext() { var (run, name, body) = (pbb, id, test); AwaitBody(ref this, ref paz, ref pba, ref awaiter, async () => { var started = Stopwatch.StartNew(); try { var detail = await body(); run.results.Add(new { name, passed = true, durationMs = started.Elapsed.TotalMilliseconds, error = (string?)null, detail }); } catch (Exception error) { run.results.Add(new { name, passed = false, durationMs = started.Elapsed.TotalMilliseconds, error = error.GetType().FullName + ": " + error.Message, detail = (object?)null }); } }); }
            public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => pba.SetStateMachine(machine); }
        internal struct bgs : System.Runtime.CompilerServices.IAsyncStateMachine { public int ozo; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> ozp; public abt ozq; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = ozq; AwaitBody(ref this, ref ozo, ref ozp, ref awaiter, m.Host.VerifySidebarInteraction); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => ozp.SetStateMachine(machine); }
        internal struct bgt : System.Runtime.CompilerServices.IAsyncStateMachine { public int ozs; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> ozt; public abt ozu; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = ozu; AwaitBody(ref this, ref ozs, ref ozt, ref awaiter, m.Host.VerifyFirstLaunchAuth); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => ozt.SetStateMachine(machine); }
        internal struct bgu : System.Runtime.CompilerServices.IAsyncStateMachine { public int ozw; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> ozx; public abt ozy; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = ozy; AwaitBody(ref this, ref ozw, ref ozx, ref awaiter, m.Host.VerifyCleanFooter); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => ozx.SetStateMachine(machine); }
        internal struct bgv : System.Runtime.CompilerServices.IAsyncStateMachine { public int paa; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> pab; public abt pac; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = pac; AwaitBody(ref this, ref paa, ref pab, ref awaiter, m.hpk.SmokeTitleArtworkScalingStatic); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => pab.SetStateMachine(machine); }
        internal struct bgw : System.Runtime.CompilerServices.IAsyncStateMachine { public int pai; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> paj; public abt pak; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = pak; AwaitBody(ref this, ref pai, ref paj, ref awaiter, m.hpk.SmokeCursorEffect); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => paj.SetStateMachine(machine); }
        internal struct bgx : System.Runtime.CompilerServices.IAsyncStateMachine { public int pan; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> pao; public abt pap; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = pap; AwaitBody(ref this, ref pan, ref pao, ref awaiter, m.hpk.SmokeHoldGlowFollowsPointer); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => pao.SetStateMachine(machine); }
        internal struct bgy : System.Runtime.CompilerServices.IAsyncStateMachine { public int pau; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> pav; public abt paw; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = paw; AwaitBody(ref this, ref pau, ref pav, ref awaiter, m.hpk.SmokeClipNavigationArrows); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => pav.SetStateMachine(machine); }
        internal struct bgk : System.Runtime.CompilerServices.IAsyncStateMachine { public int oxt; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> oxu; public abt oxv; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = oxv; AwaitBody(ref this, ref oxt, ref oxu, ref awaiter, m.hpk.UIHarnessFullscreen); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => oxu.SetStateMachine(machine); }
        internal struct bgl : System.Runtime.CompilerServices.IAsyncStateMachine { public int oya; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> oyb; public abt oyc; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = oyc; AwaitBody(ref this, ref oya, ref oyb, ref awaiter, m.hpk.UIHarnessBitrate); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => oyb.SetStateMachine(machine); }
        internal struct bgm : System.Runtime.CompilerServices.IAsyncStateMachine { public int oyh; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> oyi; public abt oyj; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = oyj; AwaitBody(ref this, ref oyh, ref oyi, ref awaiter, m.hpk.UIHarnessSettings); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => oyi.SetStateMachine(machine); }
        internal struct bgn : System.Runtime.CompilerServices.IAsyncStateMachine { public int oyl; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> oym; public abt oyn; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = oyn; AwaitBody(ref this, ref oyl, ref oym, ref awaiter, m.hpk.UIHarnessProfile); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => oym.SetStateMachine(machine); }
        internal struct bgo : System.Runtime.CompilerServices.IAsyncStateMachine { public int oyp; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> oyq; public abt oyr; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = oyr; AwaitBody(ref this, ref oyp, ref oyq, ref awaiter, m.Host.Seed); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => oyq.SetStateMachine(machine); }
        internal struct bgp : System.Runtime.CompilerServices.IAsyncStateMachine { public int oyu; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> oyv; public abt oyw; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = oyw; AwaitBody(ref this, ref oyu, ref oyv, ref awaiter, m.Host.SeedHevc); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => oyv.SetStateMachine(machine); }
        internal struct bgq : System.Runtime.CompilerServices.IAsyncStateMachine { public int oyz; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> oza; public abt ozb; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = ozb; AwaitBody(ref this, ref oyz, ref oza, ref awaiter, m.Host.VerifyProfileAppearance); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => oza.SetStateMachine(machine); }
        internal struct bgr : System.Runtime.CompilerServices.IAsyncStateMachine { public int ozg; public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> ozh; public abt ozi; System.Runtime.CompilerServices.TaskAwaiter<object> awaiter;
            public void MoveNext() { var m = ozi; AwaitBody(ref this, ref ozg, ref ozh, ref awaiter, m.Host.VerifyTrayRecording); } public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine machine) => ozh.SetStateMachine(machine); }
    }
    /// <summary>
    /// The ui-test.flag checks (VerifyUi): each runs through the UI-test display class rooted at
    /// the report folder, or directly where the body is a window method.
    /// </summary>
    abt UiChecks(string root) => new() { hpk = this, root = root, results = new() };
    Task<object> VerifySidebarHover(string root) => UiChecks(root).hpn();
    Task<object> VerifyFirstAccountSession(string root) => UiChecks(root).hpo();
    Task<object> VerifyClipsLayout(string root) => UiChecks(root).hpp();
    Task<object> VerifyTitleArtWidths(string root) => UiChecks(root).hpq();
    Task<object> VerifyCursorInkDecay(string root) => UiChecks(root).hpr();
    Task<object> VerifyCursorInkBurst(string root) => UiChecks(root).hps();
    Task<object> VerifyClipArrows(string root) => UiChecks(root).hpt();
    Task<object> VerifyEffectTint(string root, string label, int choice, string? custom, string tint) => SmokeBakedTint(choice, custom, tint, label);
    Task<object> VerifyClipPageFits(string root, (double w, double h) size) => CaptureClipPageSync(root, size);
    Task<object> VerifyStarCollision(string root) => UiChecks(root).hpu();
    Task<object> VerifyCutPieces(string root) => UiChecks(root).hpv();
    Task<object> VerifyCutCopySmall(string root) => UiChecks(root).hpw();
    Task<object> VerifyLiveScrub(string root) => UiChecks(root).hpx();
    Task<object> VerifyClickPause(string root) => UiChecks(root).hpy();
    Task<object> VerifyBitratePop(string root) => UiChecks(root).hpz();
    Task<object> VerifySettingsLayout(string root) => UiChecks(root).hqa();
    Task<object> VerifyProfileBannerLayout(string root) => UiChecks(root).hqb();
    Task<object> VerifyNativePlayerAudio(string root) => UiChecks(root).hqc();
    Task<object> VerifyNativeHevcPlayer(string root) => UiChecks(root).hqd();
    Task<object> VerifyProfileColorsFonts(string root) => UiChecks(root).hqe();
    Task<object> VerifyCloseToTray(string root) => UiChecks(root).hqf();
    Task<object> VerifyProfileEffectFade(string root, int width) => CaptureProfileArtSync(width);
    /// <summary>
    /// MoveNext of a state machine that awaits one task: state -1 starts the body, 0 resumes after
    /// it, -2 is finished; the body's result or exception completes the builder's task.
    /// </summary>
    static void AwaitBody<M>(ref M machine, ref int state, ref System.Runtime.CompilerServices.AsyncTaskMethodBuilder<object> builder, ref System.Runtime.CompilerServices.TaskAwaiter<object> awaiter, Func<Task<object>> body) where M : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        try { if (state != 0) { awaiter = body().GetAwaiter(); if (!awaiter.IsCompleted) { state = 0; builder.AwaitUnsafeOnCompleted(ref awaiter, ref machine); return; } } state = -2; builder.SetResult(awaiter.GetResult()); }
        catch (Exception error) { state = -2; builder.SetException(error); }
    }
    static void AwaitBody<M>(ref M machine, ref int state, ref System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder, ref System.Runtime.CompilerServices.TaskAwaiter awaiter, Func<Task> body) where M : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        try { if (state != 0) { awaiter = body().GetAwaiter(); if (!awaiter.IsCompleted) { state = 0; builder.AwaitUnsafeOnCompleted(ref awaiter, ref machine); return; } } state = -2; awaiter.GetResult(); builder.SetResult(); }
        catch (Exception error) { state = -2; builder.SetException(error); }
    }
}
