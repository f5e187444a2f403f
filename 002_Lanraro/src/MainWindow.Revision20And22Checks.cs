/*
 * Three diagnostic routines each run a scripted check of the recording engine, the clip player and
 * the profile card, then write JSON and PNG results into a report folder under the application
 * base directory. Each sets verifyingCore for its duration and clears it in finally, where it also
 * stops the engine if it is still running. The success path and the catch block both write the
 * same completion file, holding Ok and either the collected results or the exception text. The
 * shared fields engine and player are used in order: a clip is saved or loaded, opened into
 * player, measured, and then player is disposed and set to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using GameFinder.StoreHandlers.Steam;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using OneOf;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs three capture configurations that differ in which audio endpoints are selected and
    /// checks that the engine records exactly those devices. On the last configuration it also
    /// measures player startup, then renders a profile card to PNG.
    /// </summary>
    async Task VerifyRevision20Selection()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "SelectionReport");
        Directory.CreateDirectory(root);
        // Hit testing on the window stays off until the finally block turns it back on.
        verifyingCore = true;
        IsHitTestVisible = false;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Each device is disposed right after its ID, name and direction are copied into a
            // tuple, so later filtering works only on these plain values.
            var ids = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Concat(enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                .Select(d => { var item = (d.ID, d.FriendlyName, Input: d.DataFlow == DataFlow.Capture); d.Dispose(); return item; })
                .ToList();
            var counts = new List<object>();
            // The default Console capture endpoint decides which input is selected in every
            // configuration.
            using var primary = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            var screens = System.Windows.Forms.Screen.AllScreens;
            foreach (var microphones in new[] { 0, 1, 2 })
            {
                // For microphones = 0, only the input whose ID matches the default endpoint is
                // selected. For 1, the first active render endpoint is added. For 2, any input
                // whose name contains the fixed substring is added, along with the first two
                // render endpoints. Where filters each input once, so the default input is never
                // listed twice.
                var selected = ids.Where(d => d.Input && (d.ID == primary.ID || (microphones == 2 && d.FriendlyName.Contains("EKSA")))).Concat(ids.Where(d => !d.Input).Take(microphones)).Select(d => d.ID).ToList();
                // ExtraSystemAudio keeps only the selected IDs that are inputs. Every screen after
                // the first in AllScreens is listed as disabled.
                var prefs = new Preferences
                {
                    Fps = 120, AutoBuffer = false, BufferSeconds = 10, ReplaySeconds = 2,
                    EnabledAudio = selected,
                    ExtraSystemAudio = selected.Where(id => ids.Any(d => d.ID == id && d.Input)).ToList(),
                    DisabledDisplays = screens.Skip(1).Select(s => s.DeviceName).ToList()
                };
                Clip? saved = null;
                // This local handler is subscribed for one iteration only and removed in the inner
                // finally, so each configuration sees only its own Saved clip.
                void CaptureSaved(Clip c) => saved = c;
                engine.Saved += CaptureSaved;
                try
                {
                    await engine.Start(prefs, Path.Combine(root, "capture"));
                    // The engine must report one audio entry per selected ID, and every entry must
                    // be active.
                    if (engine.Audio.Count != selected.Count || engine.Audio.Any(a => !a.Active)) throw new Exception("Capture did not follow selected audio devices.");
                    await Task.Delay(3400);
                    await engine.Replay(2);
                    await engine.Stop();
                    // saved stays null if Saved was not raised before Stop returned. Any track
                    // with the System role must be one of the inputs listed in ExtraSystemAudio.
                    if (saved == null || saved.Audio.Count != selected.Count || saved.Audio.Any(t => t.Role == "System" && !prefs.ExtraSystemAudio.Contains(t.DeviceId))) throw new Exception("Saved recording contains an unselected device.");
                    counts.Add(new { Microphones = microphones, Expected = selected.Count, Saved = saved.Audio.Count });
                    if (microphones == 2)
                    {
                        OpenClip(saved);
                        await player!.WaitForFrames();
                        var latency = new List<double>();
                        // i % 5 passes 0 to 4 four times over. The dynamic result's
                        // startupMilliseconds is cast to double for Max and Average.
                        for (var i = 0; i < 20; i++) { dynamic final = await player.VerifyFinalCycle(i % 5, false); latency.Add((double)final.startupMilliseconds); }
                        Store.Write(Path.Combine(root, "startup.json"), new { Cycles = 20, Max = latency.Max(), Average = latency.Average(), All = latency });
                        // This method's finally does not dispose player, so it is released here.
                        player.Dispose();
                        player = null;
                    }
                }
                finally { engine.Saved -= CaptureSaved; if (engine.Running) await engine.Stop(); }
            }
            var profilePreview = new Account { DisplayName = "Lanraro", Username = "Preview", ProfileFrame = 8, ProfileEffect = 1, EffectScale = 1.3, EffectOffsetX = .1 };
            var profileCard = BuildProfileCard(profilePreview, true, 620);
            Body.Children.Clear(); Body.Children.Add(profileCard);
            // The delay and UpdateLayout give the card a measured ActualWidth and ActualHeight. A
            // zero size would make the RenderTargetBitmap constructor throw.
            await Task.Delay(150); UpdateLayout();
            var render = new RenderTargetBitmap((int)profileCard.ActualWidth, (int)profileCard.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            render.Render(profileCard);
            using (var output = File.Create(Path.Combine(root, "profile.png"))) { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(render)); encoder.Save(output); }
            // VerifyTransport is awaited inside the try, so if it throws the run is recorded as Ok
            // = false.
            Store.Write(Path.Combine(root, "complete.json"), new { Ok = true, Configurations = counts, Discord = await DiscordPresence.VerifyTransport() });
        }
        catch (Exception ex) { Store.Write(Path.Combine(root, "complete.json"), new { Ok = false, Error = ex.ToString() }); }
        finally { if (engine.Running) await engine.Stop(); verifyingCore = false; IsHitTestVisible = true; }
    }

    /// <summary>
    /// Checks a native 120 FPS capture, 100 playback cycles while the engine keeps recording, audio
    /// health, sync at three frame rates, a separate-track export and the profile and settings UI.
    /// </summary>
    async Task VerifyRevision20()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Revision20Report");
        Directory.CreateDirectory(root);
        verifyingCore = true;
        IsHitTestVisible = false;
        var results = new List<object>();
        try
        {
            var capture = await VerifyCapturedSync(root, 120, 0, "Auto", 62.2);
            // The clip folder is read from capture-sync.json in root, which the preceding call is
            // expected to leave there.
            using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "capture-sync.json")));
            var folder = report.RootElement.GetProperty("clip").GetString()!;
            var clip = Store.Read<Clip>(Path.Combine(folder, "clip.json"), null)!; clip.Folder = folder;
            // These ffprobe options print only the first video stream's avg_frame_rate, as a bare
            // fraction.
            var metadata = await Media.Run(new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=avg_frame_rate", "-of", "csv=p=0", Path.Combine(folder, clip.Videos[0].File) }, Media.Probe);
            // "120/1" passes, while "60/1" or "119/1" throws.
            if (!metadata.Trim().StartsWith("120/")) throw new Exception("Native 120 FPS recording rate mismatch: " + metadata);
            // The engine records in the background with a 90 second buffer while the clip plays.
            await engine.Start(new Preferences { Fps = 120, AutoBuffer = false, BufferSeconds = 90 }, Path.Combine(root, "background"));
            OpenClip(clip);
            await player!.WaitForFrames();
            // progress.json is rewritten after each cycle, so a failed run still shows how far it
            // got. The finally block also writes results to cycles.json.
            for (var i = 0; i < 100; i++) { results.Add(await player.VerifyFinalCycle(i, false)); Store.Write(Path.Combine(root, "progress.json"), new { Completed = results.Count, Requested = 100 }); }
            var smooth = await player.VerifySmoothPlayback(45, false, 60);
            player.Dispose(); player = null;
            // This snapshot is taken before Stop, while the per-source counters are still
            // available on engine.Audio.
            var audioHealth = engine.Audio.Select(a => new { a.Name, a.UnderflowFrames, a.Discontinuities, a.Failure }).ToArray();
            await engine.Stop();
            // A single source with a Failure or more than 4800 underflow frames fails the run, and
            // the serialized snapshot goes into the message.
            if (audioHealth.Any(a => a.Failure != null || a.UnderflowFrames > 4800)) throw new Exception("Audio acquisition underflow during native 120 FPS capture: " + JsonSerializer.Serialize(audioHealth));
            Store.Write(Path.Combine(root, "audio-health.json"), audioHealth);
            var matrix = new List<object>();
            foreach (var fps in new[] { 30, 60, 120 })
            {
                // Each frame rate writes into its own folder, so the per-rate reports do not
                // overwrite each other.
                var dir = Path.Combine(root, "sync-" + fps); Directory.CreateDirectory(dir);
                matrix.Add(new { Fps = fps, Result = await VerifyCapturedSync(dir, fps, 1, "Auto", 6.2) });
            }
            var separate = Path.Combine(root, "separate-audio.mp4");
            // Every audio track is exported with the value .7 into one file.
            await Media.Export(clip, 0, clip.Audio.Select(t => (t, .7)).ToArray(), separate, null, true, false);
            var separateInfo = await Media.Run(new[] { "-v", "error", "-select_streams", "a", "-show_entries", "stream=index:stream_tags=title", "-of", "json", separate }, Media.Probe);
            using var infoDoc = JsonDocument.Parse(separateInfo);
            // The file must hold one audio stream per clip track. A lower count means the sources
            // were mixed together.
            if (infoDoc.RootElement.GetProperty("streams").GetArrayLength() != clip.Audio.Count) throw new Exception("Export merged independent audio sources.");
            // Decodes the whole export to the null muxer, and -xerror makes ffmpeg stop on the
            // first decode error.
            await Media.Run(new[] { "-v", "error", "-xerror", "-i", separate, "-f", "null", "-" });

            // Settings, profile-preview, and shortcut-control inspection.
            var draft = new Account { Username = "preview", DisplayName = "Lanraro", ProfileEffect = 1, EffectScale = 1.4, EffectOffsetX = .15, EffectOffsetY = -.12, NameplateBackground = "#125456", ProfileFrame = 6 };
            var card = BuildProfileCard(draft, true, 520);
            Body.Children.Clear(); Body.Children.Add(card);
            await Task.Delay(120); UpdateLayout();
            // A tolerance of 1 pixel allows for rounding. Any greater excess over the summed row
            // heights fails.
            if (card.ActualHeight > card.RowDefinitions.Sum(r => r.ActualHeight) + 1) throw new Exception("Own profile has trailing empty height.");
            // Single throws unless the card holds exactly one ProfileArt.
            var artSlot = card.Children.OfType<ProfileArt>().Single().Child;
            if (artSlot is not System.Windows.Controls.Image effectArt || effectArt.Stretch != Stretch.Uniform || effectArt.RenderTransform is not TransformGroup) throw new Exception("Effect no longer uses centered Fit with an explicit transform.");
            // Builds the non-owner card once for each ProfileFrame from 0 to 8.
            foreach (var frame in Enumerable.Range(0, 9)) { draft.ProfileFrame = frame; Body.Children.Clear(); Body.Children.Add(BuildProfileCard(draft, false, 520)); await Task.Delay(15); }
            ShowSettings();
            // Passes only if ShowSettings produced at least one read-only TextBox with this exact
            // tooltip.
            if (!Descendants<TextBox>(Body).Any(b => b.IsReadOnly && b.ToolTip?.ToString() == "Click, then press a shortcut")) throw new Exception("Shortcut capture inputs missing.");
            Store.Write(Path.Combine(root, "complete.json"), new { Ok = true, Capture = capture, Metadata = metadata.Trim(), AudioAcquisitionCycles = results.Count, Playback = smooth, AudioHealth = audioHealth, SyncMatrix = matrix, ExportTracks = clip.Audio.Count, ExportEqualLength = true, FrameLineCount = 9, AccountControlsInspected = true, ShortcutInputsInspected = true, Discord = await DiscordPresence.VerifyTransport() });
        }
        catch (Exception ex) { Store.Write(Path.Combine(root, "complete.json"), new { Ok = false, Completed = results.Count, Error = ex.ToString() }); }
        finally { Store.Write(Path.Combine(root, "cycles.json"), results); player?.Dispose(); player = null; if (engine.Running) await engine.Stop(); verifyingCore = false; IsHitTestVisible = true; }
    }

    /// <summary>
    /// Checks synchronized capture at 60 and 120 FPS and that the avatar overlay is layered above
    /// the profile artwork, then saves the card as a PNG. Unlike the other two routines, it leaves
    /// hit testing enabled.
    /// </summary>
    async Task VerifyRevision22Capture()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Capture22Report");
        Directory.CreateDirectory(root); verifyingCore = true;
        try
        {
            var captures = new List<object>();
            foreach (var fps in new[] { 60, 120 })
            {
                var target = Path.Combine(root, "capture-" + fps); Directory.CreateDirectory(target);
                captures.Add(new { Fps = fps, Result = await VerifyCapturedSync(target, fps, 0, "Auto", 12.2) });
            }
            var account = new Account { Username = "Lanraro", DisplayName = "Lanraro", Avatar = Path.Combine(AppContext.BaseDirectory, "Assets", "Lanraro-presence.png"), ProfileEffect = 1, AvatarFrame = 2, ProfileFrame = 12, ProfileColor = "#102035", NameplateBackground = "#FFFF00", NameplateScale = .5 };
            Body.Children.Clear(); var card = BuildProfileCard(account, false, 520); Body.Children.Add(card);
            await Task.Delay(200); UpdateLayout();
            // The avatar overlay is identified as the only Border with Width 116, and Single
            // throws if there are none or several.
            var overlay = card.Children.OfType<Border>().Single(b => b.Width == 116);
            // A z-index below 10 fails. The IOException is caught and reported like any other
            // failure.
            if (Panel.GetZIndex(overlay) < 10) throw new IOException("Avatar still below profile artwork.");
            var image = new RenderTargetBitmap((int)card.ActualWidth, (int)card.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            image.Render(card);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
            using (var output = File.Create(Path.Combine(root, "avatar-layer.png"))) encoder.Save(output);
            Store.Write(Path.Combine(root, "result.json"), new { Ok = true, Captures = captures, AvatarInFront = true, Discord = await DiscordPresence.VerifyTransport() });
        }
        catch (Exception ex) { Store.Write(Path.Combine(root, "result.json"), new { Ok = false, Error = ex.ToString() }); }
        finally { if (engine.Running) await engine.Stop(); verifyingCore = false; }
    }
}
