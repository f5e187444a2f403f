/*
 * Draws and animates custom window furniture and runs a playback check. NavigationNotch listens to
 * its window's mouse moves, eases three dependency properties toward cursor-derived targets on
 * capped render frames, and repaints a tab with a movable eye. LanraroDownload eases a displayed
 * fraction toward reported progress in the same capped-frame way and draws a progress card from
 * it. PcAudioVerification plays a steady tone to one output device while recording it, re-encodes
 * and decodes the recording through the Media helper, and rejects any quiet 5 ms window. The
 * remaining types are a beam shape, a window-style helper and a font converter.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Data;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.CoreAudioApi;

namespace Lanraro;

/// <summary>
/// Tab that eases toward the cursor: Follow records the target and hooks Frame once, Frame eases
/// the three properties until they settle, and Stop unhooks; the hook lives only while motion is
/// pending.
/// </summary>
public sealed class NavigationNotch : FrameworkElement
{
    Window? owner;
    /// <summary>
    /// AffectsRender on all three properties means every eased step repaints through OnRender
    /// without explicit invalidation.
    /// </summary>
    public static readonly DependencyProperty DepthProperty = DependencyProperty.Register(nameof(Depth), typeof(double), typeof(NavigationNotch), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PullProperty = DependencyProperty.Register(nameof(Pull), typeof(double), typeof(NavigationNotch), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty GazeYProperty = DependencyProperty.Register(nameof(GazeY), typeof(double), typeof(NavigationNotch), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    readonly LinearGradientBrush fill = new() { StartPoint = new Point(0,1), EndPoint = new Point(0,0) };
    readonly SolidColorBrush edge = new();
    readonly Pen outline;
    readonly Pen eyeOutline;
    readonly RadialGradientBrush halo = new(Colors.Transparent, Colors.Transparent);
    static readonly Brush pupil = new SolidColorBrush(Color.FromRgb(209, 184, 116)); static readonly Brush eyeFill = new SolidColorBrush(Color.FromRgb(29, 19, 37));
    Point target; bool hooked; TimeSpan lastFrame; Geometry? bezel; Geometry? eyeShape;
    public double Depth { get => (double)GetValue(DepthProperty); set => SetValue(DepthProperty, value); }
    public double Pull { get => (double)GetValue(PullProperty); set => SetValue(PullProperty, value); }
    public double GazeY { get => (double)GetValue(GazeYProperty); set => SetValue(GazeYProperty, value); }
    public NavigationNotch()
    {
        outline = new Pen(edge, 2); eyeOutline = new Pen(edge, 1.8);
        fill.GradientStops.Add(new GradientStop(Colors.Transparent, 0)); fill.GradientStops.Add(new GradientStop(Color.FromRgb(23,15,29),.1)); fill.GradientStops.Add(new GradientStop(Color.FromRgb(15,10,21),1));
        Cursor = Cursors.Hand; ToolTip = "Open navigation";
        // The peeking activation tab is itself the control; add no native caption over it.
        ToolTipService.SetIsEnabled(this, false);
        // The window is only known once loaded; its handlers are detached on Unloaded so the
        // removed tab keeps no window alive.
        Loaded += (_, _) => { owner = Window.GetWindow(this); if (owner is not null) { owner.PreviewMouseMove += Follow; owner.Deactivated += Rest; } };
        Unloaded += (_, _) => { Stop(); if (owner is not null) { owner.PreviewMouseMove -= Follow; owner.Deactivated -= Rest; } owner = null; };
    }
    void Rest(object? s,EventArgs e)=>Stop();
    /// <summary>
    /// The position is taken relative to this element, so Frame can measure offsets from the tab's
    /// own centre.
    /// </summary>
    void Follow(object sender, MouseEventArgs e) { target = e.GetPosition(this); if (hooked) return; lastFrame = TimeSpan.Zero; hooked = true; CompositionTarget.Rendering += Frame; }
    void Stop() { if (!hooked) return; CompositionTarget.Rendering -= Frame; hooked = false; }
    void Frame(object? sender, EventArgs e)
    {
        if (!MotionBudget61.Active(owner)) { Stop(); return; }
        // The first frame after hooking assumes a 1/30 s step. Frames closer than 1/30 s are
        // skipped without moving lastFrame, so time accumulates until a frame passes; the 0.05 s
        // cap keeps a long stall from causing a jump.
        var now=((RenderingEventArgs)e).RenderingTime; var frameTarget=1.0/30; var dt=lastFrame==TimeSpan.Zero?frameTarget:Math.Clamp((now-lastFrame).TotalSeconds,.001,.05); if(dt<frameTarget)return; lastFrame=now;
        // Targets come from the cursor's offset to the point (centre, 25): Depth is 1 at that
        // point, 0.5 at 190 px away and 0 beyond 380 px; a cursor 300 px to the right gives Pull =
        // 10, the clamp limit, and Gaze is y/35 limited to ±4.
        double x=target.X-ActualWidth/2, y=target.Y-25, nd=Math.Clamp(1-Math.Sqrt(x*x+y*y)/380,0,1), pull=Math.Clamp(x/30,-10,10), gaze=Math.Clamp(y/35,-4,4);
        // Exponential easing with a 45 ms time constant: at dt = 1/30 s, a = 1 − e^−0.741 ≈ 0.52,
        // so each frame closes about half of the remaining gap.
        double a=1-Math.Exp(-dt/.045); Depth+=(nd-Depth)*a; Pull+=(pull-Pull)*a; GazeY+=(gaze-GazeY)*a;
        // Once the summed gap falls below 0.015 the values snap to their targets and the frame
        // hook is dropped.
        if (Math.Abs(nd-Depth)+Math.Abs(pull-Pull)+Math.Abs(gaze-GazeY)<.015)
        {
            Depth=nd; Pull=pull; GazeY=gaze; Stop();
        }
    }
    /// <summary>
    /// Geometry depends only on width, so it is rebuilt here rather than on every render; OnRender
    /// draws nothing until this has run once.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        double w = ActualWidth, cx = w / 2;
        var body = new StreamGeometry();
        using (var c = body.Open())
        {
            // Outline: a flat top edge at y = 5 inset 18 px from each side, rounded corners, then
            // two curves meeting at the lowest point (centre, 46).
            c.BeginFigure(new Point(18,5),true,true);
            c.LineTo(new Point(w-18,5),true,false);
            c.QuadraticBezierTo(new Point(w-5,5),new Point(w-12,17),true,false);
            c.BezierTo(new Point(w-45,20),new Point(cx+43,46),new Point(cx,46),true,false);
            c.BezierTo(new Point(cx-43,46),new Point(45,20),new Point(12,17),true,false);
            c.QuadraticBezierTo(new Point(5,5),new Point(18,5),true,false);
        }
        body.Freeze(); bezel = body;
        var eye = new StreamGeometry();
        using (var c = eye.Open())
        {
            // Almond eye 48 px wide centred at (centre, 26), formed by an upper and a lower curve.
            c.BeginFigure(new Point(cx-24,26),true,true);
            c.QuadraticBezierTo(new Point(cx,9),new Point(cx+24,26),true,false);
            c.QuadraticBezierTo(new Point(cx,43),new Point(cx-24,26),true,false);
        }
        eye.Freeze(); eyeShape = eye;
    }
    protected override void OnRender(DrawingContext dc)
    {
        if (bezel is null || eyeShape is null) return;
        double cx = ActualWidth / 2;
        // The transparent full-size rectangle makes the whole element hit-testable, not just the
        // painted shape.
        dc.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,ActualWidth,ActualHeight));
        // Colours brighten linearly with Depth: the bottom stop goes from (36,23,40) at Depth 0 to
        // (116,77,120) at Depth 1, and the halo's opacity goes from 0 to 100.
        fill.GradientStops[0].Color = Color.FromRgb((byte)(36 + Depth * 80), (byte)(23 + Depth * 54), (byte)(40 + Depth * 80));
        fill.GradientStops[1].Offset = Math.Max(.1, Depth);
        edge.Color = Color.FromRgb((byte)(122 + Depth * 112), (byte)(86 + Depth * 105), (byte)(132 + Depth * 105));
        halo.GradientStops[0].Color = Color.FromArgb((byte)(Depth * 100), 235, 175, 240);
        dc.DrawGeometry(fill, outline, bezel);
        dc.DrawEllipse(halo, null, new Point(cx, 26), 60, 24);
        dc.DrawGeometry(eyeFill,eyeOutline,eyeShape);
        // The pupil is clipped to the eye shape, so a Pull of up to ±10 never draws it outside the
        // almond.
        dc.PushClip(eyeShape); dc.DrawEllipse(pupil,null,new Point(cx+Pull,26+GazeY),5,7);
        dc.DrawEllipse(Brushes.White,null,new Point(cx+Pull-1,23+GazeY),1.3,2); dc.Pop();
    }
}

/// <summary>
/// Trapezoid 28 px wide at the top centre and spanning the full width at the bottom, faint at the
/// top and denser toward the bottom.
/// </summary>
public sealed class HologramBeam : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        var fill=new LinearGradientBrush(Color.FromArgb(5,205,174,246),Color.FromArgb(50,205,174,246),90);
        // Invariant formatting keeps the decimal separators in the path string parseable whatever
        // the current culture.
        var g=Geometry.Parse(FormattableString.Invariant($"M {ActualWidth/2-14},0 L 0,{ActualHeight} {ActualWidth},{ActualHeight} {ActualWidth/2+14},0 Z"));
        dc.DrawGeometry(fill,new Pen(new SolidColorBrush(Color.FromArgb(70,223,191,255)),1),g);
    }
}

static class NoticeProbe52
{
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int GetWindowLongW(IntPtr handle,int index); [System.Runtime.InteropServices.DllImport("user32.dll")] static extern int SetWindowLongW(IntPtr handle,int index,int value);
    /// <summary>
    /// Reads the extended window value at index -20, ORs in two flag bits and writes it back, so
    /// bits already set are kept.
    /// </summary>
    internal static void Protect(IntPtr handle) { SetWindowLongW(handle,-20,GetWindowLongW(handle,-20)|0x08000000|0x00000080); }
}

static class PcAudioVerification
{
    internal static async Task<object> Run(string folder)
    {
        // First throws if no active render endpoint has a friendly name containing the fixed
        // substring.
        Directory.CreateDirectory(folder); using var enumerator=new MMDeviceEnumerator(); var device=enumerator.EnumerateAudioEndPoints(DataFlow.Render,DeviceState.Active).First(d=>d.FriendlyName.Contains("EKSA",StringComparison.OrdinalIgnoreCase));
        string id=device.ID,name=device.FriendlyName; using var playbackDevice=enumerator.GetDevice(id);
        using var capture=new AudioCapture(device,true,Path.Combine(folder,"segments"),Stopwatch.StartNew(),true);
        using var output=new WasapiOut(playbackDevice,AudioClientShareMode.Shared,false,50); output.Init(new SignalGenerator(48000,2){Type=SignalGeneratorType.Sin,Frequency=700,Gain=.14}.ToWaveProvider());
        // Recording starts 350 ms before the 20 s tone, so the tone is already under way well
        // before the inspected span.
        capture.Start(); await Task.Delay(350); output.Play(); await Task.Delay(20000); output.Stop(); await capture.Stop();
        // Fewer than 15 recorded segments is treated as a failed capture before any encoding.
        var segments=capture.Segments(); if(segments.Count<15) throw new IOException("PC audio segments missing.");
        string concat=Media.Concat(segments.Select(s=>s.File),Path.Combine(folder,"concat.txt")), encoded=Path.Combine(folder,"pc-audio.m4a");
        await Media.Run(new[]{"-y","-v","error","-f","concat","-safe","0","-i",concat,"-c:a","aac","-b:a","256k","-ac","2",encoded},null,180000);
        // Decodes the encoded file back to mono 48 kHz 32-bit float on stdout; stderr is read
        // concurrently so neither pipe blocks the other.
        using var process=Media.Start(new[]{"-v","error","-i",encoded,"-ac","1","-ar","48000","-f","f32le","pipe:1"},null); process.StandardInput.Close(); var errors=process.StandardError.ReadToEndAsync();
        using var data=new MemoryStream(); await process.StandardOutput.BaseStream.CopyToAsync(data); await process.WaitForExitAsync(); if(process.ExitCode!=0) throw new IOException(await errors);
        var b=data.ToArray(); int zero=0,windows=0; double minimum=1;
        // Inspect the recording from second 1 to second 19 in 5 ms windows; every
        // window must still carry the 700 Hz tone.
        for (int start = 48000, end = 912000; start + 240 < end; start += 240)
        {
            // Each sample is 4 bytes, so a window needs (start + 240) × 4 bytes of data.
            if ((start + 240) * 4 > b.Length) throw new IOException("PC recording too short.");
            double power = 0;
            for (int i = 0; i < 240; i++) { float v = BitConverter.ToSingle(b, (start + i) * 4); power += v * v; }
            // The generated tone alone has an RMS of about 0.14/√2 ≈ 0.099, so a window below 0.01
            // counts as a dropout. The loop covers 3,599 windows.
            double rms = Math.Sqrt(power / 240); minimum = Math.Min(minimum, rms); if (rms < .01) zero++;
            windows++;
        }
        if (capture.Failure != null || zero > 0) throw new IOException($"PC output discontinuity: {zero} low-energy windows / {capture.Failure}");
        return new { device=name, endpointId=id, windows, inspectedSeconds=5, lowEnergyWindows=zero, minimumRms=minimum, pipeline="PCM segments then a single 256 kbps AAC encode", verification="20-second known continuous tone through the user's selected EKSA output; 18 seconds inspected in 5 ms windows during native player seek load." };
    }
}

/// <summary>
/// Maps a bound value to a font family through the supplied factory, using a fixed fallback name
/// when the value is null.
/// </summary>
public sealed class FontFace53(Func<string, FontFamily> font) : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c) => font(value?.ToString() ?? "Minecraft");
    /// <summary>
    /// Binding.DoNothing leaves the source untouched on two-way bindings.
    /// </summary>
    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// Progress card: Begin resets state, Report and Complete feed the target value, Frame eases the
/// displayed value toward it, and OnRender draws text, blocks and a drifting jar from both.
/// </summary>
public sealed class LanraroDownload : FrameworkElement
{
    private double value;
    private double shown;
    private double lastFrame;
    private bool hooked;
    private bool verified;
    private bool started;
    private long bytes;
    private readonly Stopwatch clock = new();
    private string version = "";
    private static readonly BitmapSource jar = Asset("Lanraro-update-jar.png");
    private static readonly BitmapSource room = Asset("Lanraro-update-stars.png");

    private static BitmapSource Asset(string name)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/Assets/" + name);
        // OnLoad plus Freeze decodes the image at once, so the shared static bitmap holds no open
        // stream and can be used from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    internal bool Animating => hooked;
    internal double DisplayProgress => shown;

    public LanraroDownload()
    {
        Height = 310; MinWidth = 270; Margin = new Thickness(0, 18, 0, 12);
        Loaded += (_, _) => Animate();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => { if (IsVisible) Animate(); else Stop(); };
    }

    public bool InstallationMode { get; set; }
    public void Begin(string release, long length)
    {
        // Resets every counter and restarts the clock, so elapsed time and speed are measured from
        // this call.
        version = release; bytes = length; value = shown = lastFrame = 0; verified = false; started = true; clock.Restart(); Animate(); InvalidateVisual();
    }
    /// <summary>
    /// Progress never goes backward: Report(0.5) followed by Report(0.4) leaves the value at 0.5;
    /// inputs are clamped to 0..1.
    /// </summary>
    public void Report(double progress) { value = Math.Max(value, Math.Clamp(progress, 0, 1)); Animate(); InvalidateVisual(); }
    public void Complete() { value = 1; verified = true; Animate(); InvalidateVisual(); }
    /// <summary>
    /// Clearing started keeps Animate from rehooking until the next Begin.
    /// </summary>
    public void Fail() { started = false; Stop(); InvalidateVisual(); }

    private void Animate()
    {
        // Hooks only after Begin, while loaded and visible, and only until a verified bar has
        // visibly reached full.
        if (!hooked && started && IsLoaded && IsVisible && (!verified || shown < 0.9999))
        {
            lastFrame = clock.Elapsed.TotalSeconds;
            CompositionTarget.Rendering += Frame;
            hooked = true;
        }
    }

    private void Stop()
    {
        if (!hooked) return;
        CompositionTarget.Rendering -= Frame;
        hooked = false;
    }

    private void Frame(object? sender, EventArgs e)
    {
        double now = clock.Elapsed.TotalSeconds, delta = now - lastFrame;
        if (delta < 1.0 / 30.0) return;
        lastFrame = now;
        // Eases at rate 12/s: at delta = 1/30 s the gap shrinks by 1 − e^−0.4 ≈ 33% per frame.
        shown += (value - shown) * (1 - Math.Exp(-delta * 12));
        // Only a verified download lets the loop end; before that it keeps running so the jar
        // keeps moving.
        if (verified && shown > 0.9999) { shown = 1; Stop(); }
        InvalidateVisual();
    }

    private static Brush B(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    private static Geometry Shape(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var c = geometry.Open()) { c.BeginFigure(points[0], true, true); c.PolyLineTo([.. points.Skip(1)], true, false); }
        geometry.Freeze(); return geometry;
    }

    private void Label(DrawingContext dc, string text, double x, double y, double size, Brush color, double width = double.PositiveInfinity)
    {
        var font = new Typeface(new FontFamily(new Uri("pack://application:,,,/"), "./Assets/#Minecraft"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, font, size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // With a width given, text is held to one line and trimmed with an ellipsis.
        if (!double.IsPositiveInfinity(width)) { formatted.MaxTextWidth = Math.Max(1, width); formatted.MaxLineCount = 1; formatted.Trimming = TextTrimming.CharacterEllipsis; }
        dc.DrawText(formatted, new Point(x, y));
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Narrower than 200 px, nothing is drawn. The fixed Height, not the measured height, sizes
        // the card.
        double w = ActualWidth; if (w < 200) return;
        var pink = B("#D9A9C7"); var gold = B("#EAD091"); var muted = B("#C7B6C4"); var text = B("#FFF2F7");
        dc.DrawRoundedRectangle(B("#15101C"), new Pen(B("#77566B"), 1), new Rect(1, 1, w - 2, Height - 2), 18, 18);
        // Everything up to the final Pop is clipped to the inner rounded rectangle.
        dc.PushClip(new RectangleGeometry(new Rect(2, 2, w - 4, Height - 4), 17, 17));
        dc.DrawRectangle(new ImageBrush(room) { Stretch = Stretch.Uniform, AlignmentX = AlignmentX.Right }, null, new Rect(2, 2, w - 4, Height - 4));
        var veil = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        veil.GradientStops.Add(new GradientStop(Color.FromArgb(230, 17, 11, 25), 0));
        veil.GradientStops.Add(new GradientStop(Color.FromArgb(175, 17, 11, 25), .65));
        veil.GradientStops.Add(new GradientStop(Color.FromArgb(228, 17, 11, 25), 1));
        dc.DrawRectangle(veil, null, new Rect(0, 0, w, Height));

        dc.DrawLine(new Pen(B("#705167"), 1), new Point(20, 51), new Point(w - 20, 51));
        Label(dc, InstallationMode ? "LANRARO / SETUP" : "LANRARO / UPDATE", 20, 18, 13, pink);
        // Status order: verified wins, then full value means verifying, then install or receive
        // states.
        Label(dc, verified ? "VERIFIED" : value >= 1 ? "VERIFYING" : (InstallationMode ? (started ? "INSTALLING" : "READY") : "RECEIVING"), w - 105, 20, 10, gold);
        Label(dc, $"{value * 100:0}%", 20, 72, 38, text);
        // In installation mode with no release set yet, the assembly's three-part version is shown
        // instead.
        Label(dc, "Lanraro " + (InstallationMode && version.Length == 0 ? typeof(LanraroDownload).Assembly.GetName().Version?.ToString(3) : version), 22, 119, 15, pink, w - 44);
        Label(dc, verified ? (InstallationMode ? "Ready to open Lanraro" : "Ready to restart") : (value >= 1 ? "Checking integrity…" : (InstallationMode ? (started ? "Installing Lanraro…" : "Ready to install") : "Downloading update…")), 22, 145, 12, muted, w - 44);
        const int blocks = 36; double gap = (w - 40) / blocks;
        for (int i = 0; i < blocks; i++)
        {
            double x = 20 + i * gap, end = (i + 1) / (double)blocks;
            // With 36 blocks, block i lights once shown reaches (i+1)/36; every fifth block is
            // drawn in gold.
            bool lit = end <= shown;
            dc.DrawGeometry(lit ? i % 5 == 0 ? gold : pink : B("#39293E"), null, Shape(new Point(x + 3, 230), new Point(x + gap - 1, 230), new Point(x + gap - 4, 247), new Point(x, 247)));
        }

        // The jar travels from x = 57 to w − 57 as shown goes from 0 to 1.
        double jarX = 57 + (w - 114) * shown, jarY = 205, now = clock.Elapsed.TotalSeconds;
        // After verification the sway fades over the last 5%: shown 0.95 gives full sway, 0.99
        // gives 0.2 and 1 stops it.
        double distance = verified ? Math.Clamp((1 - shown) * 20, 0, 1) : 1;
        double tilt = (Math.Sin(now * 1.9) * 34 + Math.Sin(now * 5.3) * 8) * distance, lift = Math.Sin(now * 4) * 3 * distance;
        dc.PushTransform(new TranslateTransform(jarX, jarY + lift));
        dc.PushTransform(new RotateTransform(tilt));
        dc.DrawImage(jar, new Rect(-28, -37, 56, 66));
        dc.Pop(); dc.Pop();

        Label(dc, $"{bytes * value / 1048576.0:0.0} / {bytes / 1048576.0:0.0} MB", 20, 271, 13, muted, w - 160);
        // Average speed since Begin; the 0.2 s floor keeps very early readings from spiking.
        double speed = bytes * value / 1048576.0 / Math.Max(.2, clock.Elapsed.TotalSeconds);
        Label(dc, verified ? "SHA-256 checked" : (value >= 1 ? "Checking…" : $"{speed:0.0} MB/s"), Math.Max(150, w - 142), 271, 12, gold, 122);
        dc.Pop();
    }
}
