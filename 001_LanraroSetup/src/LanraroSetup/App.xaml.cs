/*
 * Starts a setup program that unpacks an embedded zip payload into a folder and checks every
 * listed file against SHA-256 hashes. With exactly two arguments, --install-to or
 * --verify-install, it installs without a window, writes a result file and exits with code 0 or 1;
 * otherwise it shows the setup window. Install runs in phases: a registry data-location lookup, a
 * running-process check, extraction that skips files whose hashes already match, required-file
 * checks, full hash verification, and finally registration and a shortcut. Progress runs from 0 to
 * 0.86 during extraction and from 0.86 to 1 during verification.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace LanraroSetup;
public partial class App:Application
{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll",PreserveSig=true)]private static extern int DwmSetWindowAttribute(nint h,int a,ref int v,int size);
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Both flags take a destination folder; only --install-to also records the data location,
        // registers the install and creates a shortcut.
        if(e.Args.Length==2&&e.Args[0]is "--verify-install"or "--install-to")
        {
            // On success a marker file is written into the destination; on failure the exception
            // text is written next to the setup executable instead.
            try{await Install(e.Args[1],e.Args[0]=="--install-to");File.WriteAllText(Path.Combine(e.Args[1],"installation-check.txt"),"Installation extraction and SHA-256 file integrity checks passed.");Shutdown(0);}
            catch(Exception ex){File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"installation-error.txt"),ex.ToString());Shutdown(1);}
            return;
        }
        var window=new SetupWindow();MainWindow=window;
        // With --preview-setup, verification of the given argument begins once the window has
        // loaded.
        if(e.Args.Length==2&&e.Args[0]=="--preview-setup")
            window.Loaded+=async(_,_)=>await window.Verify(e.Args[1]);
        window.Show();
    }
    internal static async Task Install(string destination,bool shortcut,IProgress<double>? progress=null)
    {
        // Turning the destination into a full path makes the prefix checks below compare like with
        // like.
        destination=Path.GetFullPath(destination);Directory.CreateDirectory(destination);
        // Records an existing data folder only when none is stored yet. It tries the earlier
        // install's Data folder, then the destination's, then one under local app data, and the
        // first that contains a users folder wins. Any error here is swallowed so it cannot stop
        // the install.
        if(shortcut)try
        {
            using var current=Registry.CurrentUser.CreateSubKey(@"Software\Lanraro");
            if(current.GetValue("DataLocation") is not string)
            {
                using var prior=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lanraro");
                string? install=prior?.GetValue("InstallLocation") as string;
                foreach(var candidate in new[]{install==null?"":Path.Combine(install,"Data"),Path.Combine(destination,"Data"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Lanraro","Data")})
                    if(candidate.Length>0&&Directory.Exists(Path.Combine(candidate,"users"))){current.SetValue("DataLocation",candidate);break;}
            }
        }catch{}
        // Refuses to go on while a process of that name runs from this destination's exe;
        // processes whose path cannot be read count as not matching.
        if(System.Diagnostics.Process.GetProcessesByName("Lanraro").Any(p=>{try{return string.Equals(p.MainModule?.FileName,Path.Combine(destination,"Lanraro.exe"),StringComparison.OrdinalIgnoreCase);}catch{return false;}}))
            throw new IOException("Exit Lanraro from its tray menu before updating.");
        // Extraction and hashing run on a thread-pool thread, so the awaiting caller's thread
        // stays free.
        await Task.Run(()=>
        {
            using var payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanraro.Setup.payload.zip")??throw new IOException("Installation payload is missing.");
            using var archive=new ZipArchive(payload,ZipArchiveMode.Read);
            using var manifestStream=(archive.GetEntry("package-hashes.json")??throw new IOException("Package integrity manifest is missing.")).Open();
            var expected=JsonSerializer.Deserialize<Dictionary<string,string>>(manifestStream)??throw new IOException("Invalid package integrity manifest.");
            // total is the uncompressed size of all entries, the manifest included; copied counts
            // bytes either written or skipped as already matching.
            long total=archive.Entries.Sum(e=>e.Length),copied=0;var timer=System.Diagnostics.Stopwatch.StartNew();
            foreach(var entry in archive.Entries)
            {
                // Any entry under Data/ aborts the install, so the package can never write into
                // the user data folder.
                if(entry.FullName.Replace('\\','/').StartsWith("Data/",StringComparison.OrdinalIgnoreCase))throw new IOException("Installation package must not contain personal data.");
                // Each entry path is resolved and must lie under the destination plus a separator,
                // so a name like ../x or a rooted path is rejected.
                string balanced=Path.GetFullPath(Path.Combine(destination,entry.FullName));
                if(!balanced.StartsWith(destination+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid package path.");
                // An entry with an empty Name is a directory entry.
                if(string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(balanced);
                    continue;
                }
                // A file that already exists and matches its manifest hash is not rewritten, and
                // its whole length counts toward progress at once.
                if(expected.TryGetValue(entry.FullName.Replace('\\','/'),out var expectedHash)&&File.Exists(balanced))
                {
                    using var existing=File.OpenRead(balanced);
                    if(Convert.ToHexString(SHA256.HashData(existing)).Equals(expectedHash,StringComparison.OrdinalIgnoreCase))
                    {
                        copied+=entry.Length;
                        // Extraction progress is scaled into 0..0.86; Math.Max prevents division
                        // by zero for an archive whose entries total zero bytes.
                        progress?.Report(.86*copied/Math.Max(1,total));
                        continue;
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(balanced)!);
                // The data goes to a sibling temporary file that then replaces the target, so a
                // copy that throws partway leaves the earlier file in place.
                string temporary=balanced+".installing";
                using(var source=entry.Open())using(var target=File.Create(temporary))
                {
                    var buffer=new byte[65536];int read;
                    while((read=source.Read(buffer))>0)
                    {
                        target.Write(buffer,0,read);copied+=read;
                        // Progress is reported at most once every 60 ms while copying.
                        if(timer.ElapsedMilliseconds>=60){progress?.Report(.86*copied/Math.Max(1,total));timer.Restart();}
                    }
                }
                File.Move(temporary,balanced,true);
            }
            if(!File.Exists(Path.Combine(destination,"Lanraro.exe"))||!File.Exists(Path.Combine(destination,"tools","ffmpeg.exe")))throw new IOException("Package integrity check failed.");
            if(!File.Exists(Path.Combine(destination,"discord-presence.json"))||!File.Exists(Path.Combine(destination,"Assets","Lanraro-presence.png")))throw new IOException("Discord integration files are missing from the installation package.");
            // The manifest is read back from disk after extraction, so every file it lists is
            // hashed as actually installed, skipped files included.
            var hashes=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(destination,"package-hashes.json")))??throw new IOException("Integrity manifest missing.");
            int verified=0;
            foreach(var hash in hashes)
            {
                var relative=Path.GetFullPath(Path.Combine(destination,hash.Key));
                if(!relative.StartsWith(destination+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid integrity path.");
                using var stream=File.OpenRead(relative);
                if(!Convert.ToHexString(SHA256.HashData(stream)).Equals(hash.Value,StringComparison.OrdinalIgnoreCase))throw new IOException("Integrity mismatch: "+hash.Key);
                // Reports after every tenth file: with 200 hashes, the 100th reports 0.86 + 0.14 ×
                // 0.5 = 0.93.
                if(++verified%10==0)progress?.Report(.86+.14*verified/hashes.Count);
            }
        });
        // A final 1 covers any files left over after the last multiple of ten.
        progress?.Report(1);
        if(shortcut)
        {
            // The uninstall entry is written under the current user, and its uninstall command
            // runs the installed exe with --uninstall.
            using var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lanraro")!;
            key.SetValue("DisplayName","Lanraro");key.SetValue("DisplayVersion",Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)??"1.1.4");key.SetValue("Publisher","Ixnovik");
            key.SetValue("InstallLocation",destination);key.SetValue("DisplayIcon",Path.Combine(destination,"Lanraro.exe"));key.SetValue("UninstallString","\""+Path.Combine(destination,"Lanraro.exe")+"\" --uninstall");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
            // The shortcut is made through the WScript.Shell COM object via dynamic; if that
            // ProgID is not registered, no shortcut is made and no error is raised.
            var shellType=Type.GetTypeFromProgID("WScript.Shell");
            if(shellType!=null)
            {
                dynamic? shell=Activator.CreateInstance(shellType);
                string start=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Lanraro");Directory.CreateDirectory(start);
                dynamic link=shell!.CreateShortcut(Path.Combine(start,"Lanraro.lnk"));link.TargetPath=Path.Combine(destination,"Lanraro.exe");link.WorkingDirectory=destination;link.IconLocation=Path.Combine(destination,"Lanraro.exe");link.Save();
                // Releases both COM objects right away rather than waiting for finalization.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
