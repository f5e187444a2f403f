/*
 * Binds the player to a libmpv native library: Ensure places a copy of the DLL under the app
 * store, checks its SHA-256 against a fixed digest and loads it, and every DllImport here depends
 * on that load. Ensure must therefore run before any other member is called. The helpers then wrap
 * the raw calls by marshalling strings to UTF-8, building native argument arrays, freeing
 * mpv-allocated memory and turning negative status codes into exceptions or fallbacks.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
namespace Lanraro;
internal static class MpvNative
{
  private const string Dll = "libmpv-2.dll";
  /// <summary>
  /// Guards the one-time load so concurrent first calls cannot both extract the file or register a
  /// resolver.
  /// </summary>
  private static readonly object loadLock = new();
  /// <summary>
  /// Set only after a successful load, so a throw inside Ensure leaves a later call free to retry.
  /// </summary>
  private static bool loaded;
  /// <summary>libmpv's mpv_format and mpv_event_id values (client.h) that the player uses.</summary>
  internal static class Format{internal const int Double=5;}
  /// <summary>
  /// Event ids compared against what mpv_wait_event reports; CommandReply pairs with the id passed
  /// to Command.
  /// </summary>
  internal enum EventId{Shutdown=1,CommandReply=5,FileLoaded=8,PlaybackRestart=21,PropertyChange=22}
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern nint mpv_create();
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_initialize(nint h);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_set_option_string(nint h,[MarshalAs(UnmanagedType.LPUTF8Str)]string name,[MarshalAs(UnmanagedType.LPUTF8Str)]string value);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_set_property_string(nint h,[MarshalAs(UnmanagedType.LPUTF8Str)]string name,[MarshalAs(UnmanagedType.LPUTF8Str)]string value);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_set_option(nint h,[MarshalAs(UnmanagedType.LPUTF8Str)]string name,int format,nint data);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern nint mpv_get_property_string(nint h,[MarshalAs(UnmanagedType.LPUTF8Str)]string name);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern void mpv_free(nint data);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_observe_property(nint h,ulong id,[MarshalAs(UnmanagedType.LPUTF8Str)]string name,int format);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_get_property(nint h,[MarshalAs(UnmanagedType.LPUTF8Str)]string name,int format,out double value);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_command_async(nint h,ulong id,nint arguments);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern nint mpv_wait_event(nint h,double timeout);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern void mpv_terminate_destroy(nint h);
  internal static void Ensure()
  {
    lock(loadLock)
    {
      if(loaded)return;
      var root=Path.Combine(Store.Root,"runtime","mpv-20261011");
      Directory.CreateDirectory(root);
      var file=Path.Combine(root,Dll);
      var valid=false;
      // A copy already present is reused only when its digest matches; a missing or mismatching
      // file falls through to extraction.
      if(File.Exists(file))
      {
        using var stream=File.OpenRead(file);
        valid=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals("6f99a6e6c5dd0991ff23614173bbe1a36116e55bb0988e70357201a72e5ba16b",StringComparison.OrdinalIgnoreCase);
      }
      // Re-extracts from the archive next to the executable, overwriting the file, then hashes it
      // again so a bad archive entry throws instead of loading.
      if(!valid)
      {
        using var archive=System.IO.Compression.ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory,"tools","mpv-runtime.zip"));
        (archive.GetEntry(Dll)??throw new IOException("mpv runtime missing.")).ExtractToFile(file,true);
        using var stream=File.OpenRead(file);
        if(!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals("6f99a6e6c5dd0991ff23614173bbe1a36116e55bb0988e70357201a72e5ba16b",StringComparison.OrdinalIgnoreCase))throw new IOException("mpv runtime integrity mismatch.");
      }
      // Loads by full path, so the copy in the store directory is the one bound, not one found by
      // the default search.
      var handle=NativeLibrary.Load(file);
      // Routes every DllImport of this library name in App's assembly to the loaded handle;
      // returning zero for other names leaves them to default probing. A resolver can be set only
      // once per assembly, which the loaded flag ensures.
      NativeLibrary.SetDllImportResolver(typeof(App).Assembly,(name,_,_)=>name==Dll?handle:IntPtr.Zero);
      loaded=true;
    }
  }
  internal static string Text(nint h,string name)
  {
    nint p=mpv_get_property_string(h,name);
    // A null pointer from mpv (missing or unavailable property) becomes an empty string.
    if(p==IntPtr.Zero)return"";
    // The string is allocated by mpv, so it is released with mpv_free even if conversion throws.
    try{return Marshal.PtrToStringUTF8(p)??"";}finally{mpv_free(p);}
  }
  /// <summary>
  /// One key/data entry of a render-parameter array passed by value to the render-context calls.
  /// </summary>
  internal struct Param
  {
    public int Type;
    public nint Data;
    public Param(int type,nint data){Type=type;Data=data;}
  }
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate void UpdateCallback(nint data);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_render_context_create(out nint context,nint h,[In]params Param[] args);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern void mpv_render_context_set_update_callback(nint context,UpdateCallback callback,nint data);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern ulong mpv_render_context_update(nint context);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern int mpv_render_context_render(nint context,[In]params Param[] args);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern void mpv_render_context_report_swap(nint context);
  [DllImport(Dll,CallingConvention=CallingConvention.Cdecl)]internal static extern void mpv_render_context_free(nint context);
  internal static void AudioFiles(nint h,string[] files)
  {
    var values=files.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
    // Native buffers built by hand: 16 bytes per list entry, a 24-byte node and a 16-byte outer
    // argument.
    var list=Marshal.AllocHGlobal(16*files.Length);var node=Marshal.AllocHGlobal(24);var argument=Marshal.AllocHGlobal(16);
    try
    {
      // Each entry holds the UTF-8 string pointer at offset 0 and the tag 1 at offset 8.
      for(var i=0;i<files.Length;i++){Marshal.WriteIntPtr(list,16*i,values[i]);Marshal.WriteInt32(list,16*i+8,1);}
      // Node layout: entry count at offset 0, list pointer at 8, zero at 16.
      Marshal.WriteInt32(node,files.Length);Marshal.WriteIntPtr(node,8,list);Marshal.WriteIntPtr(node,16,0);
      Marshal.WriteIntPtr(argument,node);Marshal.WriteInt32(argument,8,7);
      // All buffers and strings are released in the finally block whether the option call succeeds
      // or throws.
      var status=mpv_set_option(h,"audio-files",6,argument);if(status<0)throw new IOException("Cannot configure external audio: "+status);
    }
    finally{Marshal.FreeHGlobal(list);Marshal.FreeHGlobal(node);Marshal.FreeHGlobal(argument);foreach(var value in values)Marshal.FreeCoTaskMem(value);}
  }
  internal static void Command(nint handle,ulong id,params string[] args)
  {
    var strings=args.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
    // One extra slot holds the null pointer that ends the argument array.
    var array=Marshal.AllocHGlobal((strings.Length+1)*IntPtr.Size);
    try
    {
      for(int i=0;i<strings.Length;i++)Marshal.WriteIntPtr(array,i*IntPtr.Size,strings[i]);
      Marshal.WriteIntPtr(array,strings.Length*IntPtr.Size,IntPtr.Zero);
      var status=mpv_command_async(handle,id,array);if(status<0)throw new IOException("mpv command failed: "+status);
    }
    finally{Marshal.FreeHGlobal(array);foreach(var value in strings)Marshal.FreeCoTaskMem(value);}
  }
  /// <summary>
  /// A negative status or a non-finite value returns fallback, so an unavailable property yields 0
  /// by default; 5 equals Format.Double.
  /// </summary>
  internal static double Number(nint h,string name,double fallback=0)=>mpv_get_property(h,name,5,out var value)<0||!double.IsFinite(value)?fallback:value;
}
