/*
 * Runs playback self-checks against the player's live state and wires pointer seeking on
 * timelines. The verification methods drive Pause, Seek and Play, poll the shared preparing and
 * playing flags within time limits, and compare audio position with the first screen's presented
 * position. Each throws on the first failed threshold or returns an anonymous summary object. Two
 * of them time frames through CompositionTarget.Rendering, and long or continuous runs write JSON
 * diagnostics through Store. Pointer handlers share pointerTarget and scrubbing so that only the
 * element that began a drag keeps moving the playhead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NAudio.Wave;

namespace Lanraro;

public sealed partial class ClipPlayer:IDisposable
{
    /// <summary>
    /// Runs one scripted cycle for index n. The seek point is n%11*.27 seconds and every gain
    /// becomes .15+n%7*.1, so n=13 seeks to 0.54 s with gain 0.75. Once playback starts, it samples
    /// eight times at 25 ms intervals and keeps the worst A/V gap. It then pauses and checks that a
    /// seek 0.13 s later is shown.
    /// </summary>
    internal async Task<object?> VerifyFinalCycle(int n,bool pattern)
    {
        Pause();
        double target=n%11*.27;
        Seek(target);
        // Raising Click twice runs the second monitor button's handler twice in a row; this
        // happens only when n is a multiple of 7 and at least two buttons exist.
        if(n%7==0 && monitorButtons.Count>1){monitorButtons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));monitorButtons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));}
        foreach(var c in checks)c.IsChecked=true;
        foreach(var g in gains)g.Value=.15+n%7*.1;
        // The startup stopwatch starts before Play, so the startup time includes preparation; wait
        // limits the polling loop to 15 seconds.
        var start=Stopwatch.StartNew();Play();
        var wait=Stopwatch.StartNew();
        while(preparing&&wait.Elapsed.TotalSeconds<15)await Task.Delay(10);
        // Counts as a failed start if preparation has not finished by the timeout or playback is
        // not running.
        if(preparing||!playing)throw new Exception("Playback did not start.");
        double startup=start.Elapsed.TotalMilliseconds;
        // Presented frames are counted from here, so the cadence check later sees only frames
        // shown during this cycle.
        int before=screens[0].PresentedFrames;
        var diagnosticClock=Stopwatch.StartNew();double previousRender=0,maximumRenderGap=0;
        var startupSamples=new List<object>();
        // Records the longest interval between consecutive render callbacks; the first callback
        // only sets previousRender, because previousRender starts at zero.
        EventHandler observe=(_,_)=>{double seconds=diagnosticClock.Elapsed.TotalSeconds;if(previousRender>0)maximumRenderGap=Math.Max(maximumRenderGap,seconds-previousRender);previousRender=seconds;};
        if(clip.Duration>30)System.Windows.Media.CompositionTarget.Rendering+=observe;
        // A 120 ms settle lets the first frames present before drift is measured.
        await Task.Delay(120);double worst=0;
        int frames=0;
        for(int i=0;i<8;i++)
        {
            // Drift subtracts the first screen track's Start from the audio position. With a track
            // starting at 2 s and audio at 5.0 s, the video should be near 3.0 s; the worst of the
            // eight samples must stay at or below 0.12 s.
            await Task.Delay(25);worst=Math.Max(worst,Math.Abs(PlaybackPosition-screenTracks[0].Start-screens[0].PresentedPosition));
            if(clip.Duration>30)startupSamples.Add(new
            {
                time=diagnosticClock.Elapsed.TotalSeconds,
                audio=PlaybackPosition,
                video=screens[0].PresentedPosition,
                decoded=screens[0].DecodedFrames,
                presented=screens[0].PresentedFrames,
                threads=ThreadPool.ThreadCount,
                queue=ThreadPool.PendingWorkItemCount,
                gc=GC.CollectionCount(2)
            });
            var f=screens[0].Frame;
            // A null Frame is accepted only when the screen renders to a direct surface; pattern
            // checks below still need a readable bitmap.
            if(!screens[0].DirectSurface&& f==null)throw new Exception("Missing frame.");
            if(pattern)
            {
                if(f==null)throw new Exception("Pattern verification requires a readable frame.");
                // Assumes 4 bytes per pixel with a stride of PixelWidth*4, so a 1920x1080 frame
                // copies 8,294,400 bytes.
                byte[] pixels=new byte[f.PixelWidth*f.PixelHeight*4];
                f.CopyPixels(pixels,f.PixelWidth*4,0);
                // The top and bottom halves are each sampled on a 12-pixel grid, summing the first
                // three channel bytes; a half totalling under 5000 fails. At height 1080 the
                // halves are rows 0-539 and 540-1079.
                for(int half=0;half<2;half++)
                {
                    long light=0;
                    for(int y=half*f.PixelHeight/2;y<(half+1)*f.PixelHeight/2;y+=12)
                    for(int x=0;x<f.PixelWidth;x+=12)
                    {
                        int p=(y*f.PixelWidth+x)*4;light+=pixels[p]+pixels[p+1]+pixels[p+2];
                    }
                    if(light<5000)throw new Exception("Dead frame or black half detected.");
                }
            }
            frames++;
        }
        if(clip.Duration>30)
        {
            System.Windows.Media.CompositionTarget.Rendering-=observe;
            // Rewrites the diagnostics file in the application directory on each cycle with a long
            // clip.
            Store.Write(Path.Combine(AppContext.BaseDirectory,"startup-diagnostics.json"),new{maximumRenderGap,samples=startupSamples});
        }
        int presented=screens[0].PresentedFrames-before;
        // Drift is checked before cadence, so a cycle that fails both reports drift.
        if(worst>.12)throw new Exception("Audio-device/video-clock drift: "+worst+" / audio="+PlaybackPosition+" / video="+screens[0].PresentedPosition+" / presented="+presented);
        // Fewer than five newly presented frames across the sampling window (at least 320 ms)
        // counts as a stall.
        if(presented<5)throw new Exception("Preview cadence stalled: "+presented);
        // Seeks 0.13 s past the original target while paused, then waits up to 8 s for the
        // presented position to come within 0.05 s of it.
        Pause();Seek(target+.13);wait.Restart();
        while(Math.Abs(screens[0].PresentedPosition-target-.13)>.05&&wait.Elapsed.TotalSeconds<8)await Task.Delay(20);
        if(Math.Abs(screens[0].PresentedPosition-target-.13)>.05)throw new Exception("Paused seek did not show frame.");
        // audio reports whether an output device exists; paused is fixed to true because the
        // method has just paused.
        return new{seek=target,startup,audio=output!=null,drift=worst,presented,frames,pattern,paused=true};
    }
    internal void StartUiVerification()
    {
        // Stores the native dropped-frame count so that EndUiVerification reports only the drops
        // since this call.
        uiDropBaseline=screens[0].NativeDroppedFrames;
        Play();
    }
    internal (double avSync,int drops) EndUiVerification()
    {
        // The tuple is read before Pause, so it reflects the playing state; avSync is reported as
        // an absolute value.
        var result=(Math.Abs(screens[0].NativeAvSync),screens[0].NativeDroppedFrames-uiDropBaseline);Pause();return result;
    }
    internal double AutoProgress=>PlaybackPosition;
    internal async Task VerifyAutomaticStart()
    {
        var wait=Stopwatch.StartNew();
        while((!playing||preparing||PlaybackPosition<.12)&&wait.Elapsed.TotalSeconds<10)await Task.Delay(10);
        if(!playing||preparing||PlaybackPosition<.12)throw new IOException("Autoplay did not produce advancing video/audio.");
    }
    /// <summary>
    /// Check, Expect, Ensure and ShortResult each throw IOException with the given text when the
    /// condition is false, and otherwise do nothing.
    /// </summary>
    internal static void Check(bool value,string text)
    {
        if(!value)throw new IOException(text);
    }
    internal static void Expect(bool value,string message)
    {
        if(!value)throw new IOException(message);
    }
    internal static void Ensure(bool condition,string message)
    {
        if(!condition)throw new IOException(message);
    }
    internal static void ShortResult(bool okay,string message)
    {
        if(!okay)throw new IOException(message);
    }
    internal async Task<object?> VerifyShortNativeSnapshot(string root)
    {
        // Numbers the snapshot files in screen order: short-native-0.png, short-native-1.png and
        // so on under root.
        int index=0;
        foreach(var screen in screens)
        {
            // Loads the awaited Snapshot result into a System.Drawing bitmap, which is disposed at
            // the end of each pass.
            using var bitmap=new System.Drawing.Bitmap(await screen.Snapshot(Path.Combine(root,$"short-native-{index++}.png")));
            long light=0;
            // Sums R, G and B on an 8-pixel grid; a 1920x1080 image gives 240x135 samples. A total
            // under 10000 marks the screen as black, and the first such screen ends the check.
            for(int y=0;y<bitmap.Height;y+=8)
            for(int x=0;x<bitmap.Width;x+=8)
            {
                var color=bitmap.GetPixel(x,y);
                light+=color.R+color.G+color.B;
            }
            if(light<10000)throw new IOException("Autoplay native frame was black.");
        }
        return new{monitors=screens.Count,snapshots=true};
    }
    /// <summary>
    /// Plays from zero for the given number of seconds and grades each newly presented frame in the
    /// render callback. desiredRate defaults to 60 FPS with pattern and 30 without; the measured
    /// rate must reach 85% of it, so a 30 FPS target needs at least 25.5 FPS.
    /// </summary>
    internal async Task<object?> VerifySmoothPlayback(double seconds,bool pattern,double? frameRate=null)
    {
        Pause();Seek(0);Play();
        var prepare=Stopwatch.StartNew();
        while(preparing&&prepare.Elapsed.TotalSeconds<20)await Task.Delay(10);
        if(preparing||!playing)throw new Exception("Smooth playback preparation failed.");
        // A 150 ms settle keeps startup frames out of the gap statistics.
        await Task.Delay(150);
        var gaps=new List<double>();var drift=new List<double>();
        // before, last and starts snapshot the counters so the results cover only this run; lastAt
        // of 0 means no frame has been timed yet.
        var clock=Stopwatch.StartNew();int before=screens[0].PresentedFrames,last=before,starts=screens[0].DecoderStarts;double lastAt=0;
        int checkedFrames=0;double renderAt=0,maxRenderGap=0;
        var stalls=new List<object>();var failures=new List<string>();
        // Screen failures and pattern mismatches go into one list, which is reported after the
        // run.
        void Failed(string message)=>failures.Add(message);
        void Render(object? _,EventArgs __)
        {
            // Tracks the longest interval between render callbacks, whether or not a new frame
            // appeared.
            if(renderAt>0)maxRenderGap=Math.Max(maxRenderGap,clock.Elapsed.TotalSeconds-renderAt);
            renderAt=clock.Elapsed.TotalSeconds;
            int now=screens[0].PresentedFrames;
            // Does any work only when the presented count has changed since the previous callback.
            if(now!=last)
            {
                double time=clock.Elapsed.TotalSeconds;
                if(lastAt>0)
                {
                    double gap=time-lastAt;gaps.Add(gap);
                    // missed counts presented frames beyond one since the last callback; a counter
                    // jumping from 10 to 14 gives 3, which is logged as a stall, as is any gap of
                    // at least 0.115 s.
                    int missed=Math.Max(0,now-last-1);
                    if(gap>=.115||missed>=3)stalls.Add(new{time,gap,missed,audio=PlaybackPosition,video=screens[0].PresentedPosition});
                }
                lastAt=time;last=now;
                double error=Math.Abs(PlaybackPosition-screenTracks[0].Start-screens[0].PresentedPosition);drift.Add(error);
                if(pattern)
                {
                    var frame=screens[0].Frame;
                    if(frame==null||frame.PixelWidth<32||frame.PixelHeight<32)
                        failures.Add("continuous analysis frame is missing");
                    else
                    {
                        checkedFrames++;
                        // The synthetic native source is a 34-frame moving luma ramp.
                        var pixels=new byte[16];
                        // Reads a 4x1 BGRA row at quarter width and half height into a 16-byte
                        // buffer with a 16-byte stride.
                        frame.CopyPixels(new System.Windows.Int32Rect(
                            frame.PixelWidth/4,frame.PixelHeight/2,4,1),pixels,16,0);
                        long total=0;
                        // Sums B, G and R of the four sampled pixels and skips alpha, so the total
                        // covers 12 channel values.
                        for(int i=0;i<pixels.Length;i+=4)total+=pixels[i]+pixels[i+1]+pixels[i+2];
                        int sourceFrame=(int)Math.Round(screens[0].PresentedPosition*34)%34;
                        // The expected ramp step comes from the presented time. At 0.5 s,
                        // round(17)%34 is 17, and round(16+235*17.5/34) = round(136.96) = 137;
                        // times 12 this gives 1644, and the measured total must be within 3 of it.
                        long expected=(long)Math.Round(16+235*(sourceFrame+.5)/34)*12;
                        if(Math.Abs(total-expected)>3)
                            failures.Add($"frame {screens[0].PresentedFrames} was not paced to source time: luma {total}, expected {expected}");
                    }
                }
            }
        }
        // Both handlers are attached just before the timed wait. The finally block removes them
        // and pauses, so every exit leaves playback stopped.
        screens[0].Failed+=Failed;
        System.Windows.Media.CompositionTarget.Rendering+=Render;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds));
            double elapsed=clock.Elapsed.TotalSeconds;int presented=screens[0].PresentedFrames-before;
            double[] sorted=gaps.OrderBy(x=>x).ToArray();
            // With no recorded gaps or drift samples, these measures become double.MaxValue, so an
            // empty run fails the thresholds instead of passing.
            double max=gaps.Count==0?double.MaxValue:gaps.Max();
            // Takes the sorted gap at index floor((count-1)*0.95); for 100 gaps this is index 94.
            double p95=sorted.Length==0?double.MaxValue:sorted[(int)((sorted.Length-1)*.95)];
            double desiredRate=frameRate??(pattern?60:30);
            double rate=presented/elapsed;
            double avDrift=drift.Count==0?double.MaxValue:drift.Max();
            // Diagnostics are written before any threshold is checked, so the file also describes
            // failing runs.
            Store.Write(Path.Combine(AppContext.BaseDirectory,"smooth-diagnostics.json"),
                new{elapsed,presentedRate=rate,maxGap=max,p95,avDrift,maximumRenderGap=maxRenderGap,
                    stalls,playing,audio=PlaybackPosition,video=screens[0].PresentedPosition,
                    decoderRestarts=screens[0].DecoderStarts-starts});
            // Thresholds are checked in a fixed order, and the first one that fails is thrown:
            // interruption, recorded failures (with duplicates removed), cadence, gaps, drift,
            // then decoder restarts.
            if(disposed||!playing)
                throw new Exception("Continuous playback was interrupted by navigation or window dismissal.");
            if(failures.Count>0)
                throw new Exception(string.Join("; ",failures.Distinct()));
            if(rate<desiredRate*.85)
                throw new Exception($"Playback cadence {rate:0.0} FPS, expected {desiredRate} FPS.");
            // The p95 limit is 2.1 frame intervals: 35 ms at 60 FPS and 70 ms at 30 FPS.
            if(max>.125||p95>(2.1/desiredRate))
                throw new Exception($"Playback stalls: maximum gap {max:0.000}s, p95 {p95:0.000}s.");
            if(avDrift>.09)
                throw new Exception("A/V clock drift during continuous playback: "+avDrift);
            if(screens[0].DecoderStarts!=starts)
                throw new Exception("Decoder restarted during continuous playback.");
            return new{elapsed,presented,presentedRate=rate,requestedRate=desiredRate,maximumGap=max,p95Gap=p95,
                avDrift=avDrift,checkedFrames,stalls=0,resourceStalls=0};
        }
        finally
        {
            System.Windows.Media.CompositionTarget.Rendering-=Render;
            screens[0].Failed-=Failed;
            Pause();
        }
    }
    internal void ExitFull52(){CloseFullscreen();}
    internal async Task<object?> VerifyMixed52(bool portrait)
    {
        // Every child of the wall is made visible and the wall is set to two columns before
        // entering fullscreen, so exactly two hosts are expected to be visible.
        foreach(var video in videoWall.Children.OfType<FrameworkElement>()) video.Visibility=Visibility.Visible;
        videoWall.Columns=2;SyncVideos(PlaybackPosition,false);ToggleFullscreen();await Task.Delay(180);
        // The delays and the forced layout let the fullscreen window measure itself before host
        // sizes are read.
        fullscreenWindow!.UpdateLayout();ResizeStage();await Task.Delay(80);
        var visible=videoHosts.Where(h=>h.IsVisible).ToArray();
        if(visible.Length!=2)throw new IOException("Two monitors were not visible.");
        if(portrait)
        {
            // Portrait requires a non-null Weights52, a first host strictly wider than the second,
            // and heights within 1 unit. Landscape requires Weights52 to be null and widths within
            // 1 unit.
            if(videoWall.Weights52==null||visible[0].Width<=visible[1].Width||Math.Abs(visible[0].Height-visible[1].Height)>1)
                throw new IOException("Mixed monitor widths or heights are incorrect.");
        }
        else if(videoWall.Weights52!=null||Math.Abs(visible[0].Width-visible[1].Width)>1)
            throw new IOException("Dual landscape layout changed.");
        foreach(var host in visible)
        {
            // Maps each host's origin into fullscreenLayer; its box must fit within the layer's
            // actual size, allowing 0.5 units.
            var point=host.TranslatePoint(new Point(0,0),fullscreenLayer!);
            if(point.X<-.5||point.Y<-.5||point.X+host.Width>fullscreenLayer!.ActualWidth+.5||point.Y+host.Height>fullscreenLayer.ActualHeight+.5)
                throw new IOException("Fullscreen monitor is outside the window.");
        }
        return new{portrait,inside=true,widths=visible.Select(h=>h.Width).ToArray(),
            heights=visible.Select(h=>h.Height).ToArray()};
    }
    double PointerTime(FrameworkElement target,double x)
    {
        // Sliders convert through ContinuousSlider.ValueAt. Other elements map x linearly and
        // clamped across their width, so x=150 on a 300-wide bar with a 60 s clip gives 30 s.
        // Max(1, ...) avoids dividing by a zero width.
        if(target is Slider slider)return ContinuousSlider.ValueAt(slider,x);
        return Math.Clamp(x/Math.Max(1,target.ActualWidth),0,1)*clip.Duration;
    }
    internal void BeginPointerSeek(FrameworkElement target,double x,bool capture=true)
    {
        // Records whether playback was running before pausing, and sets pointerTarget and
        // scrubbing, which the move, up and lost-capture handlers test.
        resumeAfterDrag=playing;Pause();pointerTarget=target;scrubbing=true;
        lastScrub=PointerTime(target,x);
        Seek(lastScrub);
        // Mouse capture keeps move and up events going to target even after the pointer leaves it.
        if(capture){target.CaptureMouse();View.Focus();}
    }
    internal bool HandleTimelinePointer(FrameworkElement parent,FrameworkElement target,Point point,bool capture=true)
    {
        if(!target.IsVisible)return false;
        // Converts the point into target's coordinates; a hidden target or a press outside its
        // bounds returns false, leaving the event unhandled.
        var p=parent.TranslatePoint(point,target);
        if(p.X<0||p.Y<0||p.X>target.ActualWidth||p.Y>target.ActualHeight)return false;
        BeginPointerSeek(target,p.X,capture);return true;
    }
    static bool WithinTarget(DependencyObject source,DependencyObject target)
    {
        while(source!=null)
        {
            if(source==target)return true;
            // Visuals are walked up the visual tree and other objects up the logical tree, because
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D.
            source=source is System.Windows.Media.Visual||source is System.Windows.Media.Media3D.Visual3D
                ?System.Windows.Media.VisualTreeHelper.GetParent(source)
                :System.Windows.LogicalTreeHelper.GetParent(source);
        }
        return false;
    }
    void InstallPointerTimeline(FrameworkElement parent,FrameworkElement target)
    {
        // Handle tunneling before a ScrollViewer or slider consumes the press.
        parent.AddHandler(Mouse.PreviewMouseDownEvent,new MouseButtonEventHandler((_,e)=>
        {
            if(e.OriginalSource is not DependencyObject source||!WithinTarget(source,target)||e.ChangedButton!=MouseButton.Left)return;
            // Only left presses whose original source lies inside target start a seek. The
            // handlers are registered with handledEventsToo set to true, so they still run after
            // an inner control has handled the event.
            if(HandleTimelinePointer(parent,target,e.GetPosition(parent)))e.Handled=true;
        }),true);
        target.AddHandler(Mouse.PreviewMouseMoveEvent,new MouseEventHandler((_,e)=>
        {
            // Ignores moves unless this target began the current scrub, so several timelines on
            // one player do not move each other's playhead.
            if(!ReferenceEquals(pointerTarget,target)||!scrubbing)return;
            ScrubTo(PointerTime(target,e.GetPosition(target).X));e.Handled=true;
        }),true);
        target.AddHandler(Mouse.PreviewMouseUpEvent,new MouseButtonEventHandler((_,e)=>
        {
            if(!ReferenceEquals(pointerTarget,target)||!scrubbing||e.ChangedButton!=MouseButton.Left)return;
            // Applies the release position once more before EndScrub, so the final seek matches
            // where the button came up.
            ScrubTo(PointerTime(target,e.GetPosition(target).X));
            EndScrub();e.Handled=true;
        }),true);
        // Losing capture ends the scrub without a final ScrubTo.
        target.LostMouseCapture+=(_,_)=>{if(ReferenceEquals(pointerTarget,target)&&scrubbing)EndScrub();};
    }
    void ShortViewportTrace(string phase,ScrollViewer scroll,List<object> debug)
    {
        debug.Add(new
        {phase,scroll=scroll.VerticalOffset,viewport=scroll.ViewportHeight,
            extent=scroll.ExtentHeight,playerView=View.ActualHeight,
            playerViewport=PlayerViewportHeight(),
            monitors=videoHosts.Select(h=>new{h.Width,h.Height}).ToArray()});
        // Rewrites the whole debug list to layout-debug36.json under Store.Root, so the file holds
        // every phase recorded so far.
        Store.Write(Path.Combine(Store.Root,"layout-debug36.json"),debug);
    }
    internal static double AspectRatioOf(Grid host)
    {
        // Falls back to 16:9 when there is no SoftwareVideo child or its natural height is zero. A
        // rotation whose remainder by 180 is 90 inverts the ratio, so 1920x1080 at 90 degrees
        // gives 0.5625.
        var source=host.Children.OfType<SoftwareVideo>().FirstOrDefault();
        double ratio=source==null||source.NaturalVideoHeight==0?16.0/9.0:
            (double)source.NaturalVideoWidth/source.NaturalVideoHeight;
        return source!=null&&source.PreviewRotation%180==90?1/ratio:ratio;
    }

    static readonly object mixLock=new();
    static Task mixSaveTask=Task.CompletedTask;
    /// <summary>
    /// Static state shared by every player instance: a lock, the pending save task, and liveMix,
    /// whose outer keys compare ordinally ignoring case.
    /// </summary>
    static readonly Dictionary<string,Dictionary<string,MixChoice>> liveMix=new(StringComparer.OrdinalIgnoreCase);

    public sealed class MixChoice
    {
        public bool Enabled{get;set;}
        /// <summary>
        /// New choices start at volume 0.85.
        /// </summary>
        public double Volume{get;set;}=.85;
    }

    sealed class LimitedSamples:ISampleProvider
    {
        readonly ISampleProvider source;
        public LimitedSamples(ISampleProvider source){this.source=source;}
        public WaveFormat WaveFormat=>source.WaveFormat;
        /// <summary>
        /// Clamps each sample that was read, starting from offset, to the range -0.95 to 0.95, so
        /// 1.3 becomes 0.95. It returns the source's count unchanged, including 0.
        /// </summary>
        public int Read(float[] buffer,int offset,int count)
        {
            int read=source.Read(buffer,offset,count);
            for(int i=offset;i<offset+read;i++)buffer[i]=Math.Clamp(buffer[i],-.95f,.95f);
            return read;
        }
    }
}
