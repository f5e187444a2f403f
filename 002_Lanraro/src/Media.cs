/*
 * Runs ffmpeg and ffprobe from a tools folder beside the program and builds their argument lists.
 * Start launches a tool with every stream redirected and registers it with ProcessJob. Run waits
 * for exit under a timeout and turns a nonzero exit code into an IOException. Encoder probes
 * candidate encoders by encoding a short synthetic clip with the arguments from Encoding.
 * EncodeMix and Export assemble mixes and final files from a clip's tracks, and Export replaces
 * its destination only after ffmpeg succeeds.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
namespace Lanraro;
public static class Media
{
    public static string Ffmpeg=>Path.Combine(AppContext.BaseDirectory,"tools","ffmpeg.exe");
    public static string Probe=>Path.Combine(AppContext.BaseDirectory,"tools","ffprobe.exe");
    /// <summary>
    /// Invariant culture, up to six decimals, no trailing zeros: 2.0 gives "2" and 0.1234567 gives
    /// "0.123457".
    /// </summary>
    public static string Num(double v)=>v.ToString("0.######",CultureInfo.InvariantCulture);
    /// <summary>
    /// Sharing ReadWrite and Delete lets a list still being written by another process be read;
    /// TrimEntries also removes the \r of CRLF lines, and blank lines are dropped.
    /// </summary>
    public static string[] ReadLiveList(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);using var reader=new StreamReader(stream);return reader.ReadToEnd().Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);}
    public static Segment? ParseSegmentLine(string line,string folder,double offset)
    {
        // The distorted filename may contain commas. Timing is therefore parsed from the right.
        int fin=line.LastIndexOf(',');if(fin<=0)return null;
        // Example: "a,b.ts",1.5,3.25 with offset 10 yields a,b.ts from 11.5 to 13.25; a line with
        // fewer than two commas, or with nothing before the first one, returns null.
        int inicio=line.LastIndexOf(',',fin-1);if(inicio<=0)return null;
        if(!double.TryParse(line[(inicio+1)..fin],NumberStyles.Float,CultureInfo.InvariantCulture,out double start)||
           !double.TryParse(line[(fin+1)..],NumberStyles.Float,CultureInfo.InvariantCulture,out double end)||
           !double.IsFinite(start)||!double.IsFinite(end)||end<=start)return null;
        // Outer quotes are stripped and doubled quotes unescaped; GetFileName drops any directory,
        // so the segment always resolves inside folder.
        string file=Path.GetFileName(line[..inicio].Trim('"').Replace("\"\"","\""));
        return new Segment(Path.Combine(folder,file),offset+start,offset+end);
    }
    public static Process Start(IEnumerable<string> args,string? exe=null)
    {
        // All three streams are redirected, so callers must close stdin and drain the outputs, as
        // Run does.
        var info=new ProcessStartInfo(exe??Ffmpeg){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardError=true,RedirectStandardOutput=true};
        foreach(var a in args)info.ArgumentList.Add(a);
        var process=Process.Start(info)??throw new IOException("Could not start the media engine.");
        ProcessJob.Add(process);return process;
    }
    public static async Task<string> Run(IEnumerable<string> args,string? exe=null,int timeout=180000,CancellationToken cancellationToken=default)
    {
        using var p=Start(args,exe);
        // Closing stdin means ffmpeg never waits for console input.
        p.StandardInput.Close();
        // Both pipes are read before waiting, so a full output buffer cannot stall the exit.
        var error=p.StandardError.ReadToEndAsync();var output=p.StandardOutput.ReadToEndAsync();
        using var cts=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);cts.CancelAfter(timeout);
        // Both the timeout (three minutes by default) and caller cancellation kill the whole
        // process tree and report a timeout.
        try{await p.WaitForExitAsync(cts.Token);}catch{try{p.Kill(true);}catch{}throw new IOException("The media operation timed out.");}
        string e=await error;string o=await output;
        // The full stderr is logged; the exception carries only its last non-empty line.
        if(p.ExitCode!=0){Store.Log(e);throw new IOException("Media operation failed: "+e.Split('\n',StringSplitOptions.RemoveEmptyEntries).LastOrDefault());}
        return o;
    }
    /// <summary>
    /// ffprobe prints the bare duration in seconds; any non-numeric output makes double.Parse
    /// throw.
    /// </summary>
    public static async Task<double> Duration(string file)=>double.Parse((await Run(["-v","error","-show_entries","format=duration","-of","default=noprint_wrappers=1:nokey=1",file],Probe,timeout:15000)).Trim(),CultureInfo.InvariantCulture);
    /// <summary>
    /// Example: 1280x720 at 30 fps with q 20 gives 8,000,000 × 0.444 × 0.5 × 1.75 ≈ 3,111,111; the
    /// floor is 500,000.
    /// </summary>
    public static int AutoRate(int width,int height,int fps,int q)=>Math.Max(500000,(int)(8_000_000.0*width*height/(1920.0*1080.0)*fps/60.0*(q<=20?1.75:q>=26?0.6:1.0)));
    /// <summary>A deliberately high downstream ceiling for adaptive recordings.</summary>
    public static int NvencAutoCeiling(int width,int height,int fps,int q,bool hevc=false)
    {
        // Scales with the square root of the pixel area: 3840x2160 gives 2, so at 60 fps and q 23
        // the result is 44,000,000, or 35,200,000 for HEVC.
        double area=Math.Sqrt(Math.Max(1.0*width*height,1)/(1920.0*1080.0));
        double speed=Math.Clamp(fps,1,240)/60.0;
        double quality=q<=20?1.75:q>=26?0.6:1;
        return(int)Math.Min(int.MaxValue,Math.Max(1_000_000,22_000_000.0*area*speed*quality*(hevc?.8:1)));
    }
    public static IEnumerable<string> Encoding(string encoder,int q,int fps,int bitrateMbps=0,int width=1920,int height=1080,bool desktop=false)
    {
        int autoBase=AutoRate(width,height,fps,q);
        int bitrate=bitrateMbps==0?autoBase:bitrateMbps*1_000_000;
        // The value passed to -cq or -crf; desktop capture in automatic mode raises it by 9,
        // capped at 40, so q 23 becomes 32.
        int autoCeiling=desktop&&bitrateMbps==0?Math.Min(q+9,40):q;
        if(encoder.EndsWith("_nvenc"))
        {
            // In automatic mode NVENC gets -b:v 0 and the high ceiling only as maxrate, so -cq
            // governs quality; an explicit rate sets both values.
            if(bitrateMbps==0)bitrate=NvencAutoCeiling(width,height,fps,q,encoder.StartsWith("hevc"));
            // GOP equals fps, one keyframe per second, with no B-frames; bufsize uses a long
            // multiply so doubling a rate near int.MaxValue cannot overflow.
            return["-c:v",encoder,"-preset","p4","-tune","hq","-rc","vbr","-cq",autoCeiling.ToString(),"-b:v",bitrateMbps==0?"0":bitrate.ToString(),"-maxrate",bitrate.ToString(),"-bufsize",(bitrate*2L).ToString(),"-g",fps.ToString(),"-bf","0"];
        }
        // QSV and AMF are rate-controlled only and ignore q; the AMF branch sets no bufsize.
        if(encoder.EndsWith("_qsv"))return["-c:v",encoder,"-preset","veryfast","-b:v",bitrate.ToString(),"-maxrate",bitrate.ToString(),"-bufsize",(bitrate*2L).ToString(),"-g",fps.ToString(),"-bf","0"];
        if(encoder.EndsWith("_amf"))return["-c:v",encoder,"-quality","balanced","-rc","vbr_peak","-b:v",bitrate.ToString(),"-maxrate",bitrate.ToString(),"-g",fps.ToString(),"-bf","0"];
        if(encoder=="libx265")return["-c:v",encoder,"-preset","veryfast","-crf",autoCeiling.ToString(),"-maxrate",bitrate.ToString(),"-bufsize",(bitrate*2L).ToString(),"-g",fps.ToString(),"-bf","0","-x265-params","pools=2:frame-threads=2"];
        // Any unrecognized encoder name falls back to libx264.
        return["-c:v","libx264","-preset","veryfast","-crf",autoCeiling.ToString(),"-maxrate",bitrate.ToString(),"-bufsize",(bitrate*2L).ToString(),"-g",fps.ToString(),"-bf","0","-threads","2"];
    }
    public static async Task<string> Encoder(string choice,string codec="H.264")
    {
        // Any codec other than HEVC or AV1 is treated as H.264.
        string family=codec switch{"HEVC"=>"hevc","AV1"=>"av1",_=>"h264"},software=codec=="HEVC"?"libx265":"libx264";
        // The default order tries NVIDIA, Intel, AMD, then software; AV1 has no software entry, so
        // "Software" with AV1 leaves nothing to try and throws.
        string[] order=choice switch{
            "NVIDIA"=>[family+"_nvenc"],"Intel"=>[family+"_qsv"],"AMD"=>[family+"_amf"],
            "Software"=>codec=="AV1"?[]:[software],_=>codec=="AV1"?[family+"_nvenc",family+"_qsv",family+"_amf"]:[family+"_nvenc",family+"_qsv",family+"_amf",software]};
        foreach(var encoder in order)
        {
            // Encodes 0.1 s of a synthetic 1080p30 source at q 23 to a null output with a 15 s
            // limit; the first success wins, and failures are logged before the next candidate is
            // tried.
            try{await Run(["-hide_banner","-loglevel","error","-f","lavfi","-i","color=size=1920x1080:rate=30","-t","0.1",.. Encoding(encoder,23,30),"-f","null","-"],timeout:15000);return encoder;}
            catch(Exception ex){Store.Log(encoder+": "+ex.Message);}
        }
        throw new IOException("The selected encoder is unavailable.");
    }
    /// <summary>
    /// Writes a concat-demuxer list: forward slashes, each apostrophe closed, escaped and reopened,
    /// UTF-8 without BOM; the path is returned for chaining.
    /// </summary>
    public static string Concat(IEnumerable<string> files,string path){File.WriteAllLines(path,files.Select(f=>"file '"+f.Replace('\\','/').Replace("'","'\\''")+"'"),new System.Text.UTF8Encoding(false));return path;}
    public static async Task EncodeMix(Clip clip,IReadOnlyList<(Track track,double gain)> tracks,string destination)
    {
        var arguments=new List<string>{"-y","-v","error"};
        foreach(var item in tracks)
        {
            var t=item.track;arguments.AddRange(["-i",Path.Combine(clip.Folder,t.File)]);
        }
        var filters=tracks.Select((t,i)=>$"[{i}:a]volume={Num(t.gain)}[a{i}]").ToList();
        // normalize=0 keeps each gain as given, so the sum can exceed full scale; alimiter then
        // caps peaks at 0.95, and -t trims the longest input to the clip duration.
        filters.Add(string.Concat(Enumerable.Range(0,tracks.Count).Select(i=>$"[a{i}]"))+
            $"amix=inputs={tracks.Count}:normalize=0:duration=longest,alimiter=limit=0.95:level=false:latency=true[mix]");
        arguments.AddRange(["-filter_complex",string.Join(';',filters),"-map","[mix]",
            "-c:a","aac","-ac","2","-b:a","192k","-threads","1","-t",Num(clip.Duration),destination]);
        await Run(arguments);
    }

    public static async Task Export(Clip clip,int video,IReadOnlyList<(Track track,double gain)> tracks,string destination,string? encodedMix=null,bool separateAudio=false,bool preserveSeparateAudio=false,double? sourceDuration=null)
    {
        string resolved=Path.GetFullPath(destination);
        // Full paths are compared case-insensitively against every source file, so an export can
        // never overwrite its own input.
        if(clip.Videos.Concat(clip.Audio).Any(t=>string.Equals(resolved,Path.GetFullPath(Path.Combine(clip.Folder,t.File)),StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Choose a different filename to preserve the original recording.");
        double remaining=clip.Duration-clip.Videos[video].Start;
        // Example: a clip of 60 s, a video starting at 5 s and a 58 s file give min(55, 58) = 55.
        double actual=Math.Min(remaining,sourceDuration??await Duration(Path.Combine(clip.Folder,clip.Videos[video].File)));
        // ffmpeg writes beside the destination, and the destination is replaced only after
        // success.
        string temp=destination+".partial.mp4";
        var arguments=new List<string>{"-y","-hide_banner","-loglevel","error","-i",Path.Combine(clip.Folder,clip.Videos[video].File)};
        if(encodedMix!=null)
            arguments.AddRange(["-ss",Num(clip.Videos[video].Start),"-i",encodedMix]);
        else foreach(var item in tracks){var t=item.track;arguments.AddRange(["-ss",Num(clip.Videos[video].Start),"-i",Path.Combine(clip.Folder,t.File)]);}
        // Video is stream-copied; setts caps each packet duration at actual/TB − PTS, at least 1,
        // so the last frame cannot run past actual; the commas are escaped for the filter parser.
        arguments.AddRange(["-map","0:v:0","-c:v","copy","-bsf:v","setts=duration=min(DURATION\\,max(1\\,"+Num(actual)+"/TB-PTS))"]);
        // A premix from EncodeMix is copied without re-encoding.
        if(encodedMix!=null)arguments.AddRange(["-map","1:a:0","-c:a","copy"]);
        else if(separateAudio&&tracks.Count>0)
        {
            for(int i=0;i<tracks.Count;i++)
            {
                // Each track becomes its own named stream, the first marked default; with
                // preserveSeparateAudio the gains are ignored and the streams copied.
                arguments.AddRange(["-map",$"{i+1}:a:0","-metadata:s:a:"+i,"title="+tracks[i].track.Name,"-metadata:s:a:"+i,"handler_name="+tracks[i].track.Name,"-disposition:a:"+i,i==0?"default":"0"]);
                if(!preserveSeparateAudio)arguments.AddRange(["-filter:a:"+i,"volume="+Num(tracks[i].gain)]);
            }
            arguments.AddRange(preserveSeparateAudio?["-c:a","copy"]:["-c:a","aac","-ac","2","-b:a","192k"]);
        }
        else if(tracks.Count>0)
        {
            // Indexes start at 1 because input 0 is the video.
            var filters=tracks.Select((t,i)=>$"[{i+1}:a]volume={Num(t.gain)}[a{i}]").ToList();
            filters.Add(string.Concat(Enumerable.Range(0,tracks.Count).Select(i=>$"[a{i}]"))+
                $"amix=inputs={tracks.Count}:normalize=0:duration=longest,alimiter=limit=0.95:level=false:latency=true[mix]");
            arguments.AddRange(["-filter_complex",string.Join(';',filters),"-map","[mix]","-c:a","aac","-ac","2","-b:a","192k"]);
        }
        else arguments.Add("-an");
        arguments.AddRange(["-t",Num(actual),"-movflags","+faststart",temp]);
        // On any failure the partial file is deleted and the exception rethrown, leaving the
        // destination untouched.
        try{await Run(arguments);File.Move(temp,destination,true);}
        catch{if(File.Exists(temp))File.Delete(temp);throw;}
    }
}
/// <summary>Every process Media starts ends with the program: on Windows a job object kills them when
/// its handle closes, even when the program itself is killed; Close also kills the ones still running.</summary>
public static class ProcessJob
{
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern nint CreateJobObject(nint attributes,string? name);
    [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(nint job,int kind,byte[] info,int length);
    [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(nint job,nint process);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    /// <summary>
    /// Guarded by a lock because Add and Close can run on different threads.
    /// </summary>
    static readonly List<Process> running=new();
    /// <summary>
    /// 0 on other platforms and after Close; Add and Close skip the job then.
    /// </summary>
    static nint job=OperatingSystem.IsWindows()?Create():0;
    static nint Create()
    {
        // JOBOBJECT_EXTENDED_LIMIT_INFORMATION (kind 9) with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
        // (0x2000) in LimitFlags, which follows the two 8-byte time limits.
        nint handle=CreateJobObject(0,null);var info=new byte[IntPtr.Size==8?144:112];BitConverter.TryWriteBytes(info.AsSpan(16),0x2000);
        SetInformationJobObject(handle,9,info,info.Length);return handle;
    }
    public static void Add(Process process)
    {
        // Exited processes are pruned on each Add so the list doesn't grow; a HasExited that
        // throws counts as exited.
        lock(running){running.RemoveAll(p=>{try{return p.HasExited;}catch{return true;}});running.Add(process);}
        if(job!=0)AssignProcessToJobObject(job,process.Handle);
    }
    public static void Close()
    {
        // Kills the remaining trees and clears the list, then closes the job handle; after this,
        // Add still tracks processes but assigns them to no job.
        lock(running){foreach(var p in running)try{if(!p.HasExited)p.Kill(true);}catch{}running.Clear();}
        if(job!=0){CloseHandle(job);job=0;}
    }
}
