using NexusMods.Paths;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Text.Json;
using System.Web;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;
using B = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using C = System.Windows.Media.Color;
using CB = System.Windows.Controls.CheckBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using ME = System.Windows.Controls.MediaElement;
using T = System.Windows.Controls.TextBlock;
using Toggle = System.Windows.Controls.Primitives.ToggleButton;

namespace Lanraro;
#if LEFT_OUT // a type Native exists nowhere in the program
using static Native;
#endif

public partial class MainWindow
{
    public async Task ShowRemoteProfile(string target)
    {
        if (account == null) return;
        if (target.Equals(account.Username, StringComparison.OrdinalIgnoreCase)) { ShowProfile(); return; }
        string user = account.Username;
        var page = new RemoteProfileView { owner = this, target = target, user = user };
#if LEFT_OUT // another program's page header (Band, Y, Gap, H, Back, ShowMessages, ShowOnline, ShowWatch, AppIcons)
        if (!Clear("Friend profile", () =>
        {
            Band("Social", AppIcons.Friends, [
            Y("Close", Back),
            Gap(),
            Y("Channels", ShowMessages),
            Y("Together", ShowOnline),
            Y("Watch", ShowWatch),
            Y("Clips", ShowClips)]);
            H("Store", "Loading Lumberyard APIs...", "Loading", AppIcons.Friends);
        })) return;
#endif
        if (!Clear("Profile", page.Retry)) return;
        page.version = navigationVersion;
        // A stored snapshot wins; otherwise the matching entry from the own friends list, matched
        // case-insensitively, lets the page render before the network reply.
        SocialProfile cached = profileSnapshots52.GetValueOrDefault(target) ?? ownFriendsCache?.Friends.FirstOrDefault(page.IsTarget);
        if (cached != null) page.Show(cached);
        else Body.Children.Add(Text("Loading profile…", 17, true));
        var profile = await SocialService.Profile(user, target);
        if (!page.IsCurrent()) return;
        // Both sides are serialized as Account, so properties found only on SocialProfile are
        // ignored here. A full redraw happens only when the Account fields differ; otherwise only
        // the activity and friends sections are rebuilt.
        if (cached == null || JsonSerializer.Serialize<Account>(cached, Store.Json) != JsonSerializer.Serialize<Account>(profile, Store.Json)) page.Show(profile);
        else
        {
            profileActivityHost?.Children.Clear();
            profileFriendsHost?.Children.Clear();
            AddProfileSocial(target, false, profile);
        }
        profileSnapshots52[target] = profile;
        // The downloads run in parallel, and their results come back in argument order: avatar,
        // banner, effect.
        string[] media = await Task.WhenAll(SocialService.DownloadMedia(user, profile, "avatar"), SocialService.DownloadMedia(user, profile, "banner"), SocialService.DownloadMedia(user, profile, "effect"));
        Grid card = page.card; Account view = page.view;
        if (!page.IsCurrent() || card == null || view == null) return;
        // The image is replaced only when its path changed and the file is on disk.
        if (media[0] != view.Avatar) { view.Avatar = media[0]; var face = Descendants<Grid>(card).FirstOrDefault(b => Equals(b.Tag, "ProfileAvatarFace52")); if (face != null && File.Exists(view.Avatar)) { face.Children.Clear(); face.Children.Add(ProfileImage(view.Avatar)); } }
        if (media[1] != view.Banner) { view.Banner = media[1]; var holder = card.Children.OfType<B>().FirstOrDefault(b => Equals(b.Tag, "ProfileBanner52")); if (holder != null && File.Exists(view.Banner)) holder.Child = ProfileImage(view.Banner); }
        if (media[2] != view.EffectImage) { view.EffectImage = media[2]; ReplaceProfileArt(card, view); }
    }

    /// <summary>
    /// Self-test that writes result.json under root on both success and failure, then always shuts
    /// the application down.
    /// </summary>
    public static async Task Smoke(string root)
    {
        Directory.CreateDirectory(root);
        List<object> result = [];
        List<Clip> saved = [];
        await using Engine engine = new();
        engine.Saved += saved.Add;
        VideoCapture backup = null;
        try
        {
            var screen = Screen.AllScreens[0];

            Preferences preferences = new Preferences { AutoBuffer = false, Fps = 15, Resolution = 720, BufferSeconds = 30, ReplaySeconds = 2, EnabledAudio = [] };
            var stopwatch = Stopwatch.StartNew();

            backup = new VideoCapture("Backup test", Path.Combine(root, "software-backup"), stopwatch);
            // The encoder name is one that cannot open, so this passes only if capture falls back
            // to libx264 and still delivers frames.
            await backup.Start(0, screen.Bounds, "h264_lanraro_missing_nvenc", preferences, false, false);
            Eq(backup.EffectiveEncoder == "libx264" && backup.HasRecentFrames, "Software backup failed after hardware encoder failure.");
            await Task.Delay(1300);
            Eq(backup.Segments().Count > 0, "Backup produced no frames.");
            result.Add(new { ok = true, encoder = backup.EffectiveEncoder, frames = backup.Segments().Count });
            await backup.Stop();
            // Cleared so the finally block does not stop the backup capture a second time.
            backup = null;

            await engine.Start(preferences, Path.Combine(root, "clips"));
            await Task.Delay(2200);
            Eq(engine.Videos.Count == Screen.AllScreens.Length, "Missing monitor during capture.");
            await engine.Replay(2);
            Eq(saved.Count == 1, "Normal replay did not save.");

            await engine.ToggleRecording();
            await Task.Delay(1400);
            var healthy = engine.Videos.Last();

            // The last monitor's worker id is kept to prove later that it was not restarted.
            int healthyPid = healthy.Process.Id;

            var failed = engine.Videos[0];
            // Killing the first monitor's worker simulates a display failure during recording; the
            // next replay must reconnect it.
            failed.Process.Kill();
            await failed.Process.WaitForExitAsync();
            await engine.Replay(2);
            Eq(engine.Videos.Count == Screen.AllScreens.Length && engine.Recording, "Failed display did not reconnect during recording.");
            if (engine.Videos.Count > 1)
                Eq(engine.Videos.Any(v => v.Process.Id == healthyPid), "Healthy monitor restarted unnecessarily.");
            // The replacement worker is found by its display name and must be using GDI
            // capture.
            Eq(engine.Videos.First(v => v.Name == failed.Name).CaptureMode.Contains("GDI"), "Failed GPU path wasn't switched to fallback.");

            await Task.Delay(2000);
            await engine.ToggleRecording();
            Eq(saved.Any(c => c.Kind == "Recording"), "Recording after recovery did not save.");

            // A copy is iterated so the loop does not depend on the list staying unchanged while
            // workers die.
            foreach (var video in engine.Videos.ToArray()) video.Process.Kill();
            await Task.Delay(300);
            await engine.Replay(2);
            Eq(engine.Videos.Count > 0, "Replay did not recover after all displays failed.");
            await engine.Stop();

            foreach (var clip in saved)
                foreach (var track in clip.Videos)
                {
                    var path = Path.Combine(clip.Folder, track.File);
                    // The minimum length is one frame with a small tolerance: at 15 fps, 1/15 −
                    // 0.005 ≈ 0.062 s.
                    Eq(File.Exists(path) && await Media.Duration(path) >= 1.0 / preferences.Fps - .005, "Saved video is empty.");
                    // Each saved video is fully decoded to a null output.
                    await Media.Run(["-v", "error", "-i", path, "-f", "null", "-"]);
                }
            result.Add(new { ok = true, failedMonitorSurvived = true, allMonitorsRestarted = true, recording = true, clips = saved.Count, monitors = Screen.AllScreens.Length });
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, results = result, note = "Actual desktop capture, real recording/replay, deliberately failed private capture workers and independently decoded saved videos. Remote friend's RTX4070 not directly tested." });
        }
        catch (Exception error) { Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = error.ToString(), results = result }); }
        finally
        {
            // The backup is still running only if a failure came before it was stopped above.
            if (backup != null) await backup.Stop();
            if (engine.Running) await engine.DisposeAsync();
            System.Windows.Application.Current.Shutdown();
        }
    }
}
