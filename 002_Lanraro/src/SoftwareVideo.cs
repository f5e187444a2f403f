/*
 * Wraps one libmpv player in a WPF Grid that shows video in one of two ways: mpv draws into a
 * native child window (direct surface), or mpv renders in software and each frame is copied into a
 * WriteableBitmap shown by an Image. The constructor posts Open to the dispatcher. OpenCore then
 * creates and configures mpv on a pool thread, and a long-running EventLoop reads mpv events,
 * updates positions and frame counters, and posts file-loaded and playback-restart work back to
 * the UI thread. Render is attached to CompositionTarget.Rendering only while NeedsRender62 holds;
 * it steers mpv's pause and speed toward an optional MasterClock, and in software mode it starts
 * RenderFrame47 to pull a frame. Dispose cancels work and frees native memory only after the
 * opening, event and frame tasks have finished.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Lanraro;

// Playback remains one libmpv instance in this WPF process. Direct surface mode exposes a
// child HWND to mpv so it can own its D3D11 swapchain, deinterlacing, scaling, VRR, and
// present pacing; WPF content above that HWND is composited by DWM.
public sealed class SoftwareVideo : Grid,IDisposable
{
    /// <summary>
    /// Entries have the form "milliseconds label"; Mark70 adds them only while OpenClock70 is set
    /// and under ten seconds old.
    /// </summary>
    internal static readonly ConcurrentQueue<string>Marks70=new();
    /// <summary>
    /// While this is null, Mark70 records nothing.
    /// </summary>
    internal static Stopwatch OpenClock70;
    /// <summary>
    /// Dispose increments this and its background task decrements it in a finally block, so a
    /// nonzero value means an mpv instance is still being torn down.
    /// </summary>
    internal static int PendingCleanup;
    /// <summary>
    /// Read once when the type initializes; null when no-shader-cache.flag sits beside the
    /// executable, and used only in direct surface mode.
    /// </summary>
    internal static string ShaderCache70 = File.Exists(Path.Combine(AppContext.BaseDirectory, "no-shader-cache.flag")) ? null : Path.Combine(Store.Root, "runtime", "mpv-shader-cache");
    /// <summary>
    /// The trimmed contents of mpv-hwdec.txt, or auto-safe when that file is absent; applied only
    /// in direct mode, because software mode sets hwdec to no.
    /// </summary>
    internal static string MpvHwdec70 = File.Exists(Path.Combine(AppContext.BaseDirectory, "mpv-hwdec.txt")) ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mpv-hwdec.txt")).Trim() : "auto-safe";
    /// <summary>
    /// The clock is copied to a local first, so a concurrent change to OpenClock70 cannot slip in
    /// between the null check and the read; for example, 1234.6 ms formats as "1235 hwnd name".
    /// </summary>
    internal static void Mark70(string what){var c=OpenClock70;if(c!=null&&c.Elapsed.TotalSeconds<10)Marks70.Enqueue($"{c.Elapsed.TotalMilliseconds:0} {what}");}
    /// <summary>
    /// At most two OpenCore calls create and initialize mpv at once; waiting honours the stop
    /// token, so disposal releases a queued open.
    /// </summary>
    private static readonly SemaphoreSlim initializeSlots=new(2);
    /// <summary>
    /// Used only by LeftClick53, which sends a message synchronously to the native surface window.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="SendMessageW")]
    static extern IntPtr ClickNative53(IntPtr handle,int message,IntPtr w,IntPtr l);
    /// <summary>
    /// framePending47 stays true while a software render or bitmap upload is in flight, which
    /// blocks a second one; frameAvailable62 is set when mpv's update callback reports new work.
    /// </summary>
    bool framePending47,frameAvailable62;
    /// <summary>
    /// Holds 0 or 1 and collapses bursts of mpv update callbacks into a single dispatcher post.
    /// </summary>
    int frameWake62;
    readonly bool directSurface;
    readonly MpvSurface surface;
    IntPtr nativeWindow;
    /// <summary>
    /// Kept in a field so the delegate handed to mpv stays referenced while native code can still
    /// call it.
    /// </summary>
    readonly MpvNative.UpdateCallback updateCallback;
    readonly string[] audioFiles;
    /// <summary>
    /// One gain per external audio file, 0.85 by default; SetAudioMix replaces the whole array.
    /// </summary>
    double[] audioVolumes;
    readonly string file;
    internal IntPtr NativeWindow70=>surface?.Handle??IntPtr.Zero;
    internal bool RenderingActive62=>hooked;
    internal int RenderCallbacks62{get;private set;}
    internal int RegionEvaluations62=>surface?.RegionEvaluations62??0;
    internal bool NativeContainsPoint62(System.Windows.Point point)=>surface?.ContainsScreenPoint(point)??false;
    readonly Image image=new();
    /// <summary>
    /// handle is the mpv core and context the software render context; pixels is the
    /// 64-byte-aligned start inside pixelAllocation, and the remaining pointers are small parameter
    /// blocks; Dispose's background task frees them all.
    /// </summary>
    IntPtr handle,context,pixelAllocation,pixels,sizePointer,stridePointer,formatPointer;
    /// <summary>
    /// Completion sources keyed by command id; EventLoop completes them on the matching command
    /// reply, and only Snapshot registers one.
    /// </summary>
    readonly ConcurrentDictionary<ulong,TaskCompletionSource>commandReplies=new();
    /// <summary>
    /// The ids of the external audio tracks in track-list order, rebuilt on each FileLoaded event.
    /// </summary>
    int[] audioIds=Array.Empty<int>();
    Task events,opening;
    readonly CancellationTokenSource stop=new();
    TaskCompletionSource prepared=new(TaskCreationOptions.RunContinuationsAsynchronously);
    Task frameWork47=Task.CompletedTask;
    /// <summary>
    /// A 0 to 1 gain, sent to mpv as a 0 to 100 volume.
    /// </summary>
    double masterVolume66=1;
    /// <summary>
    /// running means the caller wants playback; nativePlaying means mpv has been unpaused;
    /// awaitingSeek lasts from a seek until the next PlaybackRestart; opened is set on the UI
    /// thread after FileLoaded.
    /// </summary>
    bool disposed,running,opened,hooked,nativePlaying,awaitingSeek;
    /// <summary>
    /// position is the requested or last paused time in seconds; lastSync is the master clock value
    /// at the last drift correction.
    /// </summary>
    double position,lastSync;
    /// <summary>
    /// Written by the event thread from time-pos and read on the UI thread.
    /// </summary>
    volatile float observedPosition;
    /// <summary>
    /// A 4-byte zero passed to mpv as a render parameter.
    /// </summary>
    IntPtr noWait;
    int width,height,stride;
    /// <summary>
    /// Incremented for every command, so each reply id is distinct.
    /// </summary>
    ulong commandId;
    public Stretch Stretch
    {
        get => image.Stretch;
        set => image.Stretch = value;
    }
    public ImageSource Source
    {
        get => image.Source;
        private set => image.Source = value;
    }
    internal bool DirectSurface=>directSurface;
    public float NativeAvSync{get;private set;}
    public int NativeDroppedFrames{get;private set;}
    public int NativeDecoderDrops{get;private set;}
    public Func<double>MasterClock{get;set;}
    public Task Prepared=>prepared.Task;
    public Duration NaturalDuration{get;private set;}
    public int NaturalVideoWidth=>width;
    public int NaturalVideoHeight=>height;
    public int PreviewRotation{get;private set;}
    internal int NativeRotation=>(int)MpvNative.Number(handle,"video-rotate",-1);
    public void SetPreviewRotation(int value)
    {
        // Normalizes any integer into 0 to 359: -90 becomes (-90+360)%360 = 270, and 450 becomes
        // (90+360)%360 = 90.
        PreviewRotation=(value%360+360)%360;
        // Software mode rotates the WPF Image and sends mpv a rotation of 0, so the picture is not
        // rotated twice; direct mode lets mpv rotate.
        if(!directSurface)image.LayoutTransform=new RotateTransform(PreviewRotation);
        if(handle!=IntPtr.Zero)MpvNative.Command(handle,++commandId,"set","video-rotate",(directSurface?PreviewRotation:0).ToString(CultureInfo.InvariantCulture));
    }
    public int DecodedFrames{get;private set;}
    public int PresentedFrames{get;private set;}
    public double PresentedPosition{get;private set;}
    /// <summary>
    /// 1 once an mpv handle exists, otherwise 0.
    /// </summary>
    public int DecoderStarts=>handle!=IntPtr.Zero?1:0;
    internal event Action<System.Windows.Point>MouseMoved62;
    internal event Action FirstFrameReady66;
    internal bool HasFirstFrame66{get;private set;}
    public event EventHandler MediaOpened;
    public event Action<string>Failed;
    /// <summary>
    /// Always null in direct mode, because no WPF bitmap exists there.
    /// </summary>
    internal WriteableBitmap Frame=>directSurface?null:Source as WriteableBitmap;
    internal void LeftClick53()
    {
        // WM_LBUTTONDOWN with MK_LBUTTON at (16,16) of the native surface.
        if(directSurface)ClickNative53(nativeWindow,0x0201,new IntPtr(1),new IntPtr(0x100010));
    }
    /// <summary>
    /// Treats a missing handle as paused; otherwise it reads mpv's pause property.
    /// </summary>
    internal bool Paused47=>handle==IntPtr.Zero||MpvNative.Text(handle,"pause")=="yes";
    public bool PlaysAudio=>audioFiles.Length!=0;
    public SoftwareVideo(string file, string[] audioFiles = null, bool directSurface = false)
    {
        this.directSurface=directSurface;
        this.file=file;
        // mpv calls this from its own thread, so it only wakes the dispatcher.
        updateCallback=_=>WakeFrame62();
        this.audioFiles=audioFiles??Array.Empty<string>();
        audioVolumes=this.audioFiles.Select(_=>.85).ToArray();
        Stretch=Stretch.Uniform;
        Loaded+=(_,_)=>Hook();
        Unloaded+=(_,_)=>Unhook();
        IsVisibleChanged+=(_,_)=>{
            // A hidden control that plays audio keeps its rendering hook so playback control
            // continues; a silent one unhooks.
            if(IsVisible||PlaysAudio)Hook();else Unhook();
        };
        if(directSurface)
        {
            // The first callback stores the child HWND before Open is posted, because OpenCore
            // passes that handle to mpv as wid; the second resets video-zoom to 0, but only when
            // the file is open and mpv is not playing.
            surface=new(h=>{nativeWindow=h;Dispatcher.BeginInvoke(Open);},()=>{if(!disposed&&opened&&handle!=IntPtr.Zero&&!nativePlaying)MpvNative.mpv_set_property_string(handle,"video-zoom","0");});
            surface.MouseMoved62+=point=>MouseMoved62?.Invoke(point);
            // Native clicks are raised as WPF MouseLeftButtonDown on this element, so handlers on
            // the control also see clicks over the HWND.
            surface.LeftClicked53+=()=>RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left){RoutedEvent=MouseLeftButtonDownEvent});
            Children.Add(surface);
        }
        else
        {
            Children.Add(image);
            // Software mode opens at once; direct mode waits for the surface to report its window.
            Dispatcher.BeginInvoke(Open);
        }
    }

    public TimeSpan Position
    {
        // Before a handle exists, or while not running, this returns the requested position;
        // otherwise it returns mpv's observed time.
        get=>TimeSpan.FromSeconds(handle==IntPtr.Zero||!running?position:observedPosition);
        set
        {
            position=Math.Max(0,value.TotalSeconds);
            // If the file is open, no seek is pending, and mpv already sits within 1 ms of the
            // target (observed 5.0004 against requested 5.0), no seek is sent, and Prepared
            // completes if a frame has been shown.
            if(opened&&!awaitingSeek&&Math.Abs(observedPosition-position)<.001)
            {
                if(PresentedFrames>0)prepared.TrySetResult();
                return;
            }
            // A fresh task makes Prepared wait for a frame at the new time; before open, the
            // FileLoaded handler performs this seek later.
            prepared=new(TaskCreationOptions.RunContinuationsAsynchronously);
            if(!opened)return;
            // Stays set until PlaybackRestart; because NeedsRender62 includes it, Hook lets
            // software mode render the frame that follows the seek.
            awaitingSeek=true;
            MpvNative.Command(handle,++commandId,"seek",Media.Num(position),"absolute+exact");
            Hook();
        }
    }

    void Open()
    {
        if(disposed)return;
        Mark70("hwnd "+Path.GetFileName(file));
        // Runs off the UI thread because OpenCore blocks on the semaphore and on mpv
        // initialization.
        opening=Task.Run(OpenCore);
    }

    void OpenCore()
    {
        // Set only after Wait succeeds, so the finally block releases a slot only when one was
        // taken; a cancelled Wait throws before this point.
        var hardwareSlot=false;
        try
        {
            initializeSlots.Wait(stop.Token);
            hardwareSlot=true;
            // Dispose may have run while this call waited for a slot.
            if(disposed)return;
            MpvNative.Ensure();
            handle=MpvNative.mpv_create();
            if(handle==IntPtr.Zero)throw new IOException("Cannot create mpv decoder.");
            // These options must be set before mpv_initialize. Playback starts paused and is
            // unpaused by Render or ResumeNative. With aid set to no, external audio reaches
            // output only through the lavfi-complex graph that ApplyAudioMix installs after
            // FileLoaded.
            foreach(var o in new Dictionary<string,string>
            {
                ["volume"]=Media.Num(masterVolume66*100),
                ["vo"]=directSurface?"gpu":"libmpv",
                ["ao"]=PlaysAudio?"wasapi":"null",
                ["aid"]="no",
                ["pause"]="yes",
                ["keep-open"]="yes",["terminal"]="no",["config"]="no",["keepaspect"]="yes",
                ["panscan"]="0",["input-default-bindings"]="no",["input-vo-keyboard"]="no",["osc"]="no",["cursor-autohide"]="no",
                ["hwdec"]=directSurface?MpvHwdec70:"no",
                ["video-timing-offset"]="0",
                ["sws-scaler"]="bicubic",
                ["sws-allow-zimg"]="no",
                ["vd-lavc-threads"]="4",
                ["cache"]="yes",
                ["demuxer-max-bytes"]="32MiB",
                ["demuxer-max-back-bytes"]="16MiB",
                ["hr-seek"]="yes",
                ["video-sync"]="audio"})
            {
                var result=MpvNative.mpv_set_option_string(handle,o.Key,o.Value);
                // A rejected option is logged and the remaining options are still applied.
                if(result<0)Store.Log("mpv option "+o.Key+": "+result);
            }
            if(directSurface&&ShaderCache70!=null)
            {
                Directory.CreateDirectory(ShaderCache70);
                MpvNative.mpv_set_option_string(handle,"gpu-shader-cache","yes");
                MpvNative.mpv_set_option_string(handle,"gpu-shader-cache-dir",ShaderCache70);
            }
            // The HWND goes to mpv as a decimal string, so mpv draws into the child window.
            if(directSurface)MpvNative.mpv_set_option_string(handle,"wid",nativeWindow.ToInt64().ToString(CultureInfo.InvariantCulture));
            if(PlaysAudio)MpvNative.AudioFiles(handle,audioFiles);
            Mark70("init-start "+Path.GetFileName(file));
            if(MpvNative.mpv_initialize(handle)<0)throw new IOException("mpv initialization failed.");
            Mark70("init-done "+Path.GetFileName(file));
            // If disposal began during initialization, this returns without starting the event
            // loop; Dispose's cleanup still destroys the handle.
            if(stop.IsCancellationRequested)return;
            if(!directSurface)
            {
                // The "sw" string selects the software render API and lives in unmanaged UTF-8
                // memory only for the duration of the create call.
                var api=Marshal.StringToCoTaskMemUTF8("sw");
                try
                {
                    var error=MpvNative.mpv_render_context_create(out context,handle,new MpvNative.Param(1,api),new MpvNative.Param(0,IntPtr.Zero));
                    if(error<0)throw new IOException("mpv software renderer failed: "+error);
                }
                finally{Marshal.FreeCoTaskMem(api);}
                // Registered only after the render context exists; each callback reaches
                // WakeFrame62.
                MpvNative.mpv_render_context_set_update_callback(context,updateCallback,IntPtr.Zero);
            }
            // LongRunning gives the loop a dedicated thread, because it blocks inside
            // mpv_wait_event.
            events=Task.Factory.StartNew(EventLoop,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
            // The file is loaded only after the event loop has started, so FileLoaded is not
            // missed.
            MpvNative.Command(handle,++commandId,"loadfile",file);
            // Posted to the dispatcher because this method runs on a pool thread.
            Dispatcher.BeginInvoke(()=>{if(!disposed)Hook();});
        }
        catch(Exception e)
        {
            // Faults the current Prepared task and raises Failed on the UI thread.
            prepared.TrySetException(e);
            Dispatcher.BeginInvoke(()=>{if(!disposed)Failed?.Invoke(e.Message);});
            // Widget teardown may cancel initialization before a disconnected live
            // window is shown; that expected race must not create false diagnostics.
            if(!stop.IsCancellationRequested)Store.Log("mpv playback: "+e);
        }
        finally{
            if(hardwareSlot)initializeSlots.Release();
        }
    }

    void EventLoop()
    {
        try
        {
            // time-pos is always observed; the frame and sync counters are observed only in direct
            // mode.
            MpvNative.mpv_observe_property(handle,1,"time-pos",MpvNative.Format.Double);
            if(directSurface)
            {
                MpvNative.mpv_observe_property(handle,2,"estimated-frame-number",MpvNative.Format.Double);
                MpvNative.mpv_observe_property(handle,3,"avsync",MpvNative.Format.Double);
                MpvNative.mpv_observe_property(handle,4,"frame-drop-count",MpvNative.Format.Double);
                MpvNative.mpv_observe_property(handle,5,"decoder-frame-drop-count",MpvNative.Format.Double);
            }
            while(!stop.IsCancellationRequested)
            {
                // The 0.1 s timeout means the stop token is checked at least every tenth of a
                // second, even when mpv is idle.
                var eventValue=MpvNative.mpv_wait_event(handle,.1);
                var id=Marshal.ReadInt32(eventValue);
                // The command's reply id is read at offset 8 and its error code at offset 4; only
                // ids that Snapshot registered complete a task.
                if(id==(int)MpvNative.EventId.CommandReply&&commandReplies.TryRemove((ulong)Marshal.ReadInt64(eventValue,8),out var reply))
                {
                    var error=Marshal.ReadInt32(eventValue,4);
                    if(error<0)reply.TrySetException(new IOException("mpv command failed: "+error));
                    else reply.TrySetResult();
                }
                if(id==(int)MpvNative.EventId.PropertyChange)
                {
                    var value=Marshal.ReadIntPtr(eventValue,16);
                    // Reads a value only when the property format is double and its data pointer
                    // is non-null.
                    if(value!=IntPtr.Zero&&Marshal.ReadInt32(value,8)==MpvNative.Format.Double)
                    {
                        var number=Marshal.ReadIntPtr(value,16);
                        if(number!=IntPtr.Zero)
                        {
                            var observed=Marshal.PtrToStructure<double>(number);
                            var name=Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(value))??"";
                            if(name=="estimated-frame-number")
                            {
                                // Each estimated-frame-number change counts as one shown frame,
                                // stamped with the latest time-pos.
                                PresentedPosition=observedPosition;
                                PresentedFrames++;
                                DecodedFrames++;
                            }
                            else if(name=="avsync")NativeAvSync=(float)observed;
                            else if(name=="frame-drop-count")NativeDroppedFrames=(int)observed;
                            else if(name=="decoder-frame-drop-count")NativeDecoderDrops=(int)observed;
                            else
                            {
                                // The only property left is time-pos, which in direct mode also
                                // counts as a shown frame.
                                observedPosition=(float)observed;
                                if(directSurface){PresentedPosition=observed;PresentedFrames++;DecodedFrames++;}
                            }
                        }
                    }
                }
                if(id==(int)MpvNative.EventId.FileLoaded)
                {
                    Store.Log("mpv event 8 / "+Path.GetFileName(file));
                    Mark70("event8 "+Path.GetFileName(file));
                }
                if(id==(int)MpvNative.EventId.PlaybackRestart)
                {
                    Store.Log("mpv event 21 / "+Path.GetFileName(file));
                    Mark70("event21 "+Path.GetFileName(file));
                }
                // mpv's track number is not guaranteed to equal its id. Use
                // the actual external-audio ids for this session.
                if(id==(int)MpvNative.EventId.FileLoaded)
                {
                    // The list is scanned rather than numbered, because ids come from mpv's own id
                    // field: two external audio entries at list positions 2 and 3 contribute
                    // whatever id values mpv gave them.
                    var ids=new List<int>();
                    var tracks=(int)MpvNative.Number(handle,"track-list/count");
                    for(var i=0;i<tracks;i++)
                        if(MpvNative.Text(handle,$"track-list/{i}/type")=="audio"&&MpvNative.Text(handle,$"track-list/{i}/external")=="yes")
                            ids.Add((int)MpvNative.Number(handle,$"track-list/{i}/id"));
                    audioIds=ids.ToArray();
                    if(PlaysAudio)
                    {
                        // The exception leaves the loop through its outer catch, which raises
                        // Failed and ends event handling.
                        if(audioIds.Length!=audioFiles.Length)throw new IOException("External audio track count mismatch.");
                        ApplyAudioMix();
                    }
                    // 1280x720 are passed as the fallback size; these values are read on the event
                    // thread and applied on the UI thread.
                    var naturalWidth=MpvNative.Number(handle,"width",1280);
                    var naturalHeight=MpvNative.Number(handle,"height",720);
                    var duration=MpvNative.Number(handle,"duration");
                    Dispatcher.BeginInvoke(()=>{
                        if(disposed)return;
                        const double decodeScale=1;
                        // A decodeScale of 1 keeps the native size, and Math.Max guarantees at
                        // least 2 pixels per side.
                        width=Math.Max(2,(int)(naturalWidth*decodeScale));
                        height=Math.Max(2,(int)(naturalHeight*decodeScale));
                        if(!directSurface)
                        {
                            // mpv's SSE2 resizer can fault on the second of two adjacent WPF
                            // scanlines. A 64-byte row stride guarantees the next aligned access.
                            const int rowMultiple=64;
                            // Rounds the row up to a multiple of 64 bytes: width 1366 gives 5464
                            // bytes, and (5464+63)/64*64 = 5504.
                            stride=(width*4+rowMultiple-1)/rowMultiple*rowMultiple;
                            // The 63 spare bytes guarantee that an aligned start still leaves
                            // stride*height bytes.
                            pixelAllocation=Marshal.AllocHGlobal(stride*height+rowMultiple-1);
                            // Addition binds tighter than &, so this computes (address+63)&~63:
                            // 0x1008 becomes 0x1040.
                            pixels=new IntPtr(pixelAllocation.ToInt64()+rowMultiple-1&~(rowMultiple-1));
                            sizePointer=Marshal.AllocHGlobal(8);
                            Marshal.WriteInt32(sizePointer,width);
                            Marshal.WriteInt32(sizePointer,4,height);
                            noWait=Marshal.AllocHGlobal(4);
                            Marshal.WriteInt32(noWait,0);
                            // The stride is written as a 64-bit value.
                            stridePointer=Marshal.AllocHGlobal(IntPtr.Size);
                            Marshal.WriteInt64(stridePointer,stride);
                            // bgr0 matches the 4-byte Bgr32 layout of the WriteableBitmap below.
                            formatPointer=Marshal.StringToCoTaskMemUTF8("bgr0");
                            // Stays hidden until RenderFrame47 writes the first frame.
                            image.Visibility=Visibility.Hidden;
                            Source=new WriteableBitmap(width,height,96,96,PixelFormats.Bgr32,null);
                        }
                        NaturalDuration=new(TimeSpan.FromSeconds(duration));
                        opened=true;
                        // Applies a position that was set before the file opened.
                        if(position>0){awaitingSeek=true;MpvNative.Command(handle,++commandId,"seek",Media.Num(position),"absolute+exact");}
                        surface?.Present();
                        Store.Log("mpv opened "+width+"x"+height);
                        MediaOpened?.Invoke(this,EventArgs.Empty);
                        // FileLoaded proves only that libmpv opened the file. The component
                        // must return suspended on its master clock until there is a video frame to show.
                    });
                }
                if(id==(int)MpvNative.EventId.PlaybackRestart&&directSurface)
                {
                    // In direct mode, a restart after a load or seek counts as one shown frame.
                    PresentedPosition=observedPosition;PresentedFrames++;DecodedFrames++;
                }
                if(id==(int)MpvNative.EventId.PlaybackRestart)
                    Dispatcher.BeginInvoke(()=>
                    {
                        if(disposed)return;
                        // The seek has finished, so CompletePrepared62 can now accept the shown
                        // frame and Hook can resume ticks.
                        awaitingSeek=false;
                        surface?.Present();
                        HasFirstFrame66=true;
                        FirstFrameReady66?.Invoke();
                        CompletePrepared62();
                        Hook();
                    });
                if(id==(int)MpvNative.EventId.Shutdown)break;
            }
        }
        catch(Exception e)
        {
            // After disposal, loop errors are dropped silently.
            if(!disposed)Dispatcher.BeginInvoke(()=>{prepared.TrySetException(e);Failed?.Invoke(e.Message);});
        }
    }

    /// <summary>
    /// A snapshot of flags and counters, built afresh on each read.
    /// </summary>
    internal object DiagnosticState62=>new{running,opened,hooked,awaitingSeek,framePending47,frameAvailable62,
        PresentedFrames,PresentedPosition,observedPosition,position,
        IsLoaded,IsVisible,Prepared=prepared.Task.Status.ToString()};

    void CompletePrepared62()
    {
        // Direct mode completes on any call; software mode needs a shown frame within 40 ms of the
        // target, with no seek pending: 12.03 against 12.0 completes, 12.05 does not.
        if(directSurface||PresentedFrames>0&&!awaitingSeek&&Math.Abs(PresentedPosition-position)<.04)
            prepared.TrySetResult();
    }
    /// <summary>
    /// Software mode needs ticks while playing, when a frame is waiting, before the first frame, or
    /// during a seek; direct mode needs them only to unpause and sync silent playback, since Render
    /// never unpauses audio players.
    /// </summary>
    bool NeedsRender62=>!directSurface
        ? running||frameAvailable62||PresentedFrames==0||awaitingSeek
        : running&&!PlaysAudio;
    void WakeFrame62()
    {
        // Exchange returns the previous value, so when a wake is already queued this call adds
        // nothing.
        if(disposed||Dispatcher.HasShutdownStarted||Interlocked.Exchange(ref frameWake62,1)!=0)return;
        Dispatcher.BeginInvoke(DispatcherPriority.Render,()=>
        {
            // Cleared first so a callback that arrives during this handler can post again.
            Interlocked.Exchange(ref frameWake62,0);
            if(disposed)return;
            frameAvailable62=true;
            Hook();
        });
    }
    void Hook()
    {
        if(!hooked&&!disposed&&NeedsRender62&&IsLoaded)
        {
            if(!IsVisible&&!PlaysAudio)return;
            // Rendering fires once per WPF frame on the UI thread.
            CompositionTarget.Rendering+=Render;
            hooked=true;
        }
    }
    void Unhook(){if(!hooked)return;CompositionTarget.Rendering-=Render;hooked=false;}

    void Render(object sender,EventArgs e)
    {
        // Counts every tick, including ticks that return early.
        RenderCallbacks62++;
        if(disposed||!opened)return;
        // Unhooks itself when idle; Play, Position, seeks and frame wakes hook it again.
        if(!NeedsRender62){Unhook();return;}
        try
        {
            // Without a master clock, the requested position serves as the clock.
            var master=MasterClock?.Invoke()??position;
            if(running&&!nativePlaying&&!PlaysAudio)
            {
                // Silent playback unpauses once the master is more than 2 ms past the start: at
                // position 3.0, a master of 3.001 waits and 3.003 unpauses.
                if(MasterClock==null||master>position+.002)
                {
                    MpvNative.Command(handle,++commandId,"set","pause","no");
                    nativePlaying=true;
                }
            }
            var local=observedPosition;
            // Corrects at most once per 50 ms of master time and never while a seek is pending.
            if(nativePlaying&&!PlaysAudio&&MasterClock!=null&&master-lastSync>.05&&!awaitingSeek)
            {
                lastSync=master;
                var error=master-local;
                // Drift above 250 ms seeks; otherwise speed becomes 1+3*error, clamped to
                // 0.85..1.2, so master 10.10 against local 10.00 gives 1.3, clamped to 1.2, and an
                // error of -0.02 gives 0.94.
                if(Math.Abs(error)>.25){MpvNative.Command(handle,++commandId,"seek",Media.Num(master),"absolute+exact");awaitingSeek=true;}
                else MpvNative.Command(handle,++commandId,"set","speed",Media.Num(Math.Clamp(1+error*3,.85,1.2)));
            }

            // Direct mode has no WPF bitmap to upload.
            // The native surface owns the displayed video.
            if(directSurface||framePending47)return;
            // Cleared before rendering, so a callback that arrives during the render sets it again
            // and triggers one more frame.
            frameAvailable62=false;
            framePending47=true;
            // Kept so Dispose can await it before it frees the context and pixel buffers.
            frameWork47=RenderFrame47(local);
        }
        catch(Exception exception)
        {
            // A failure stops ticks and faults Prepared.
            Unhook();
            prepared.TrySetException(exception);
            Failed?.Invoke(exception.Message);
        }
    }

    async Task RenderFrame47(double local)
    {
        // Once the upload is posted, that post clears framePending47; otherwise the finally block
        // below clears it.
        var queued=false;
        try
        {
            await Task.Run(()=>{
                if(disposed)return;
                var flags=MpvNative.mpv_render_context_update(context);
                // When the low bit of the returned flags is clear, nothing is rendered and
                // framePending47 is cleared in the finally block.
                if((flags&1)==0)return;
                // Renders into the aligned pixels buffer, using the size, format and stride blocks
                // filled on FileLoaded.
                var result=MpvNative.mpv_render_context_render(context,
                    new MpvNative.Param(12,noWait),
                    new MpvNative.Param(17,sizePointer),
                    new MpvNative.Param(18,formatPointer),
                    new MpvNative.Param(19,stridePointer),
                    new MpvNative.Param(20,pixels),
                    new MpvNative.Param(0,IntPtr.Zero));
                if(result<0)throw new IOException("mpv render failed: "+result);
                MpvNative.mpv_render_context_report_swap(context);
                // While paused, time-pos is read directly with the observed value as fallback;
                // while playing, the observed value is used.
                var framePosition=running?observedPosition:MpvNative.Number(handle,"time-pos",observedPosition);
                if(disposed||Dispatcher.HasShutdownStarted)return;
                queued=true;
                // The upload runs at Background priority on the UI thread and reads pixels after
                // this worker has returned.
                Dispatcher.BeginInvoke(DispatcherPriority.Background,()=>{
                    try
                    {
                        if(disposed)return;
                        (Source as WriteableBitmap).WritePixels(new(0,0,width,height),pixels,stride*height,stride);
                        // The first successful write makes the Image visible.
                        image.Visibility=Visibility.Visible;
                        DecodedFrames++;PresentedFrames++;
                        if(PresentedFrames==1)Store.Log("mpv first frame "+framePosition);
                        PresentedPosition=framePosition;CompletePrepared62();
                    }
                    catch(Exception exception)
                    {
                        Unhook();prepared.TrySetException(exception);Failed?.Invoke(exception.Message);
                    }
                    finally
                    {
                        // Cleared here because this post owns the pending flag whenever queued is
                        // true.
                        framePending47=false;
                        if(!NeedsRender62)Unhook();
                    }
                });
            });
        }
        catch(Exception exception)
        {
            // Errors raised after disposal are ignored.
            if(!disposed){Unhook();prepared.TrySetException(exception);Failed?.Invoke(exception.Message);}
        }
        finally
        {
            if(!queued)
            {
                framePending47=false;
                if(!NeedsRender62)Unhook();
            }
        }
    }

    internal async Task<string>Snapshot(string file)
    {
        // Registered before the command is sent, so a fast reply always finds its completion
        // source.
        var id=++commandId;var reply=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);commandReplies[id]=reply;
        MpvNative.Command(handle,id,"screenshot-to-file",file,"window");
        // A failed command faults the reply, and a missing reply throws TimeoutException after 5
        // s.
        await reply.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // A successful reply is not enough; the file must actually exist.
        if(!File.Exists(file))throw new IOException("mpv window screenshot failed.");
        return file;
    }
    /// <summary>The first shown frame as PNG bytes, for the poster cache: a snapshot once the video is prepared.</summary>
    internal async Task<byte[]>CaptureFirstFrame66()
    {
        // Awaits the Prepared task current at call time.
        await Prepared;
        var file=Path.Combine(Path.GetTempPath(),"lanraro-first-"+Guid.NewGuid().ToString("N")+".png");
        // The temporary file is deleted whether or not reading succeeds.
        try{return await File.ReadAllBytesAsync(await Snapshot(file));}finally{File.Delete(file);}
    }

    /// <summary>
    /// Out-of-range values are clamped: 1.4 becomes 1, which is sent as 100.
    /// </summary>
    public void SetMasterVolume37(double value){masterVolume66=Math.Clamp(value,0,1);if(handle!=IntPtr.Zero)MpvNative.mpv_set_property_string(handle,"volume",Media.Num(Math.Clamp(value,0,1)*100));}
    /// <summary>
    /// Returns 0 when no handle exists; otherwise it parses mpv's volume text and divides by 100.
    /// </summary>
    internal double MasterVolume37()=>handle!=IntPtr.Zero?double.Parse(MpvNative.Text(handle,"volume"),CultureInfo.InvariantCulture)/100:0;
    /// <summary>
    /// Before FileLoaded, ApplyAudioMix returns early and the stored gains are applied later.
    /// </summary>
    public void SetAudioMix(double[] volumes){audioVolumes=volumes;ApplyAudioMix();}
    void ApplyAudioMix()
    {
        if(handle==IntPtr.Zero||audioIds.Length==0)return;
        // One volume filter per external track, for example [aidN]volume=gain[mix0]; a track with
        // no matching gain gets 0 and is muted.
        var graph=audioIds.Select((id,i)=>$"[aid{id}]volume={Media.Num(i<audioVolumes.Length?audioVolumes[i]:0)}[mix{i}]").ToList();
        // amix with normalize=0 keeps the per-track gains as given, and alimiter caps the sum at
        // 0.95 before the [ao] output.
        graph.Add(string.Concat(Enumerable.Range(0,audioIds.Length).Select(i=>$"[mix{i}]"))+
                  $"amix=inputs={audioIds.Length}:normalize=0:duration=longest,alimiter=limit=0.95:level=false:latency=true[ao]");
        MpvNative.Command(handle,++commandId,"set","lavfi-complex",string.Join(';',graph));
    }

    /// <summary>
    /// Unpauses regardless of the master clock; audio players rely on this, because Render never
    /// unpauses them.
    /// </summary>
    public void ResumeNative()
    {
        if(disposed||!opened)return;
        MpvNative.Command(handle,++commandId,"set","pause","no");
        nativePlaying=true;
    }
    public void Play()
    {
        if(disposed)return;
        // Only marks playback as wanted; Render performs the actual unpause.
        running=true;
        // Resetting lastSync delays the first drift correction until the master is 50 ms past
        // position.
        lastSync=position;
        Hook();
    }

    public void Pause()
    {
        if(disposed)return;
        if(opened&&handle!=IntPtr.Zero)
        {
            // Captures where mpv stopped, because the Position getter returns position once
            // running is false.
            if(running)position=observedPosition;
            MpvNative.Command(handle,++commandId,"set","pause","yes");
        }
        running=nativePlaying=false;
        // Software mode may still need ticks for a pending frame or seek.
        if(NeedsRender62)Hook();else Unhook();
    }
    /// <summary>
    /// Reads each named property as text and joins them into one name=value line.
    /// </summary>
    internal string Stats70()=>handle==IntPtr.Zero?"":string.Join(" ",new[]{"estimated-vf-fps","container-fps","display-fps","frame-drop-count",
        "decoder-frame-drop-count","vo-delayed-frame-count","mistimed-frame-count","avsync","hwdec-current","video-sync","width","height","speed"}.Select(n=>n+"="+MpvNative.Text(handle,n)));
    public void Stop() => Pause();
    public void Close() => Dispose();

    public void Dispose()
    {
        if(disposed)return;
        // Pause runs first because it returns early once disposed is set.
        Pause();
        disposed=true;
        Unhook();
        surface?.HideForCleanup();
        // Handlers are cleared so no callback reaches callers after disposal.
        Source=null;MasterClock=null;MediaOpened=null;Failed=null;MouseMoved62=null;FirstFrameReady66=null;
        // Cancelling stop releases an OpenCore waiting on the semaphore and ends EventLoop within
        // one 0.1 s wait.
        stop.Cancel();
        prepared.TrySetCanceled();
        foreach(var reply in commandReplies.Values)reply.TrySetCanceled();
        commandReplies.Clear();
        Interlocked.Increment(ref PendingCleanup);
        _=Task.Run(async()=>{
            try
            {
                // Waits for opening, then events, then frame work, so no thread still uses the
                // handle, context or buffers when they are freed.
                if(opening!=null)await opening;
                if(events!=null)await events;
                await frameWork47;
                // The render context is freed before the mpv core it belongs to.
                if(context!=IntPtr.Zero)MpvNative.mpv_render_context_free(context);
                if(handle!=IntPtr.Zero)MpvNative.mpv_terminate_destroy(handle);
                context=handle=IntPtr.Zero;
                foreach(var p in new[]{pixelAllocation,sizePointer,stridePointer,noWait})if(p!=IntPtr.Zero)Marshal.FreeHGlobal(p);
                if(formatPointer!=IntPtr.Zero)Marshal.FreeCoTaskMem(formatPointer);
                stop.Dispose();
                // The surface is released on the UI thread, and this step is skipped once
                // dispatcher shutdown has started.
                if(!Dispatcher.HasShutdownStarted)
                    await Dispatcher.InvokeAsync(()=>{surface?.Release();Children.Clear();});
            }
            catch(Exception error){Store.Log("mpv cleanup: "+error.Message);}
            finally{Interlocked.Decrement(ref PendingCleanup);}
        });
    }
}
