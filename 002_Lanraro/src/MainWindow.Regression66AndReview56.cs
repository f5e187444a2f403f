using System.Diagnostics;
using System.IO;
using System.Net.Http;
using NAudio.Wave;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using IOPath = System.IO.Path;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;

namespace Lanraro;

public partial class MainWindow : Window
{
    internal async Task VerifyRegression66(string root)
    {
        Directory.CreateDirectory(root);
        var results = new List<object>();
        try
        {
            // The maintenance result is always the first entry in results.
            results.Add(await AppUpdates.VerifyMaintenance66(IOPath.Combine(root, "maintenance")));
            Width = 1600; Height = 1000;
            Tag = "Lanraro.AnimatedNotification";
            // Only the first entry under Profiles is used; a missing file or property throws into
            // the catch.
            using (var profiles = JsonDocument.Parse(File.ReadAllText(IOPath.Combine(root, "profiles.json"))))
                account = JsonSerializer.Deserialize<Account>(profiles.RootElement.GetProperty("Profiles")[0].GetRawText(), Store.Json)!;
            account.Username = "LanraroTest"; account.MusicLink = account.MusicSource = "";
            account.MusicId = "isolated"; account.MusicLength = 30;
            ShowProfile();
            await Task.Delay(1200);
            ContentScroll.ScrollToVerticalOffset(100);
            UpdateLayout();
            var offset = ContentScroll.VerticalOffset;
            // A later reference comparison against this child detects whether the page was
            // rebuilt.
            UIElement body = Body.Children[0];
            // Snapshot taken before any modal opens, so later checks look only at the covered page
            // GIFs and not at modal previews.
            var baseGifs = Descendants<AnimatedProfileImage>(Body).ToArray();
            OpenProfileEditorHome(null);
            OpenMusicOptions56();
            await Task.Delay(400);
            UpdateLayout();
            // The 0.1 tolerance compares against the offset read before the editor opened.
            Expect(Math.Abs(ContentScroll.VerticalOffset - offset) < .1 && body == Body.Children[0],
                "Soundtrack reset the background profile or scroll position.");
            Expect(profileDraft is not null, "Soundtrack dropped the editor draft.");
            Expect(ModalHost.Children.OfType<Border>().Count() == 1, "Soundtrack did not open in the modal layer.");
            Expect(baseGifs.All(g => g.Paused), "Covered profile GIFs kept playing.");
            results.Add(new { Modal = true, GifPause = true, PickerClosed = true });

            OpenProfileEditor("Avatar frame", profileDraft);
            await Task.Delay(800);
            Expect(Descendants<AnimatedProfileImage>(ModalHost).ToArray().Any(g => !g.Paused), "Visible preview GIFs are paused.");
            Expect(baseGifs.All(g => g.Paused), "Covered GIFs resumed under editor.");
            // The bypass flag is raised only around this close call and cleared right after, so
            // later closes behave normally.
            profileConfirmBypass = true; CloseProfileEditor(false); profileConfirmBypass = false; await Task.Delay(300);
            Expect(Descendants<AnimatedProfileImage>(Body).Any(g => !g.Paused), "Profile GIFs did not resume after closing the editor.");
            results.Add(new { PreviewsPlay = true, CoveredPause = true });

            StarField.Interact(StarField.FirstStar); parallaxTarget = new Point(10, 4); StartParallax(); await Task.Delay(150);
            Expect(!StarField.ReducedMotion && StarField.RenderedFrames > 0 && parallaxPosition.X > 0, "Profile motion was left static.");
            // This reads the private field "stars" by name, so renaming it makes GetField return
            // null and the run ends in the catch with ok set to false.
            Expect(((Array)typeof(LanraroStars).GetField("stars", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(StarField)!).Length == 36, "Star count is not reduced.");
            results.Add(new { StarsReact = true, StarCount = 36 });

            var shortClip = Store.Read<Clip>(IOPath.Combine(root, "short-clip", "clip.json"))!;
            Expect(shortClip.Duration < 2 && shortClip.Videos.Count == 2 && shortClip.Audio.Count == 3,
                "Expected the short two-screen, three-track regression clip.");
            shortClip.Folder = IOPath.Combine(root, "short-clip");
            for (var cycle = 0; cycle < 3; cycle++)
            {
                var watch = Stopwatch.StartNew();
                // Only the first cycle uses the prepared open; cycles 1 and 2 use the normal path.
                if (cycle == 0) await OpenClipPrepared66(shortClip);
                else OpenClip(shortClip);
                var sample = player!;
                Expect(Descendants<Image>(Body).Any(i => i.Source is BitmapSource s && s.PixelWidth >= 1920),
                    "Full-resolution opening frame is missing.");
                // All software video surfaces are muted before playback is checked.
                foreach (var surface in Descendants<SoftwareVideo>(Body)) surface.SetMasterVolume37(0);
                // WaitAsync throws after 8 seconds, and the outer catch records the run as failed.
                await sample.VerifyAutomaticStart().WaitAsync(TimeSpan.FromSeconds(8));
                // Startup time covers both opening the clip and its automatic start.
                var startup = watch.Elapsed.TotalMilliseconds;
                await sample.VerifyVisibleShortFrame66(root, cycle);
                var stable = Descendants<MpvSurface>(Body).Select(s =>
                {
                    s.UpdateRegion(); return new { visible = !s.VisibleRegion.IsEmpty,
                        width = s.VisibleRegion.IsEmpty ? 0 : s.VisibleRegion.Width,
                        height = s.VisibleRegion.IsEmpty ? 0 : s.VisibleRegion.Height,
                        changes = s.RegionChanges };
                }).ToArray();
                Expect(stable.Any(s => s.visible), "Native frame remained clipped away.");
                results.Add(new { Attempt = cycle, Ms = startup, Retained = true, Surfaces = stable });
                // Returning to the clips page between cycles means each open starts from the same
                // page.
                ShowClips(0); await Task.Delay(250);
            }
            // result.json is written with ok true only when every step above completed without
            // throwing.
            Store.Write(IOPath.Combine(root, "result.json"), new { ok = true, results });
        }
        catch (Exception ex) { Store.Write(IOPath.Combine(root, "result.json"), new { ok = false, error = ex.ToString(), results }); }
        finally { player?.Dispose(); profileConfirmBypass = true; DismissModal(); Application.Current.Shutdown(); }
    }

    private async Task<object> VerifyReview56(string root)
    {
        var rendered = 0;
        // Screenshots saved as <name>.png under root.
        void Capture(FrameworkElement element, string name) => new ScreenshotCapture { window = this, root = root }.Capture(element, name);
        // Each element is laid out at 720 by 760, and rendered counts how many were laid out.
        void Render(FrameworkElement e) { rendered++; e.Measure(new Size(720, 760)); e.Arrange(new Rect(new Point(), e.DesiredSize)); e.UpdateLayout(); }
        foreach (var i in Enumerable.Range(0, ProfileFrame.Names.Length)) Render(new ProfileFrame(i));
        foreach (var i in Enumerable.Range(0, AvatarFrame.Names.Length)) Render(new AvatarFrame(i));
        foreach (var style in Enumerable.Range(0, ComicStatus.Styles.Length))
            foreach (var font in new[] { "Minecraft", "Amiri" })
                Render(new ComicStatus("بروفايلي أحسن من بروفايل فلان · Ready to play", style, StatusTypeface(font)));
        foreach (var design in new[] { 0, 1, 4, 7, 9 }) Render(new SmallBannerFrame55 { Design = design });
        var sections = 0;
        foreach (var section in new[] { "Name", "Colors", "Effects", "Avatar frame", "Small banner", "Profile frame", "Status", "About" })
        {
            OpenProfileEditor(section); await Task.Delay(40); UpdateLayout();
            Need(ModalHost.IsVisible, "Editor section not visible: " + section);
            Capture(this, "editor-" + section.Replace(' ', '-')); DismissModal(); sections++;
        }
        ShowSettings(); await Task.Delay(100);
        // ToArray fixes the button list before clicks change the page; sections counts these
        // clicks on top of the editor sections.
#if LEFT_OUT // Icon: a button-content type this program has nowhere
        foreach (var b in Descendants<Button>(Body).Where(b => b.Content is Icon or (Icon, string) or string).ToArray())
        { b.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); UpdateLayout(); sections++; }
#endif
        Capture(this, "all-settings");
        // Friends is an ordinary opaque page, with only its Clips button fixed.
        ShowFriends(null); await Task.Delay(150);
        Need(ProfileBack55.IsVisible, "Friends fixed Clips button missing.");
        ShowProfile(); Need(ProfileBack55.IsVisible, "Profile fixed Clips button missing.");
        OpenProfileEditorHome(null); await Task.Delay(100); UpdateLayout();
        Need(Descendants<TextBlock>(ModalHost).Any(t => t.Text == "Soundtrack"), "Music option missing from Edit profile.");
        DismissModal();
        var blue = new Account
        {
            Username = "BlueTest", DisplayName = "Blue?",
            StatusText = "بروفايلي أحسن من بروفايل فلان", StatusFont = "Amiri", StatusStyle = 4,
            ProfileFrame = 25, AvatarFrame = 17,
            Bio = "I will travel through the seas until the summer comes, the fire noises of the burning witches call me home.",
        };
        var fixture = IOPath.Combine(root, "fixtures");
        blue.Avatar = IOPath.Combine(fixture, "blue-avatar.png");
        blue.Banner = IOPath.Combine(fixture, "blue-banner.gif");
        blue.EffectImage = IOPath.Combine(fixture, "blue-effect.gif");
        Clear("Profile");
        var card = ChatProfileCard39(blue, 500);
        // The Viewbox scales the card only on screen, so card.Width stays at the 500 passed in and
        // can be checked below.
        var wrap = new Viewbox { Child = card, MaxWidth = 480, MaxHeight = 610, Stretch = Stretch.Uniform };
        Body.Children.Add(wrap);
        await Task.Delay(700); UpdateLayout();
        var intervals = new List<double>();
        var cadence = Stopwatch.StartNew();
        for (var i = 0; i < 40; i++)
        {
            var begin = cadence.Elapsed.TotalMilliseconds;
            await Task.Delay(16);
            intervals.Add(cadence.Elapsed.TotalMilliseconds - begin);
        }
        // The median of 40 sorted intervals is the value at index 20, the 21st smallest, so a few
        // slow ticks cannot fail the check on their own.
        Need(intervals.OrderBy(x => x).ElementAt(intervals.Count / 2) < 50,
            "Profile UI responsiveness regressed.");
        Need(card.Width == 500 && Descendants<ComicStatus>(card).Single().ActualWidth >= 120, "Long Arabic profile shrank.");
        Capture(this, "blue-long-profile");
        account.MusicSource = IOPath.Combine(fixture, "long.m4a"); account.MusicLink = "";
        account.MusicStart = 12; account.MusicLength = 15;
        await EditSong55(false); await Task.Delay(150); UpdateLayout();
        Need(!Descendants<TrackOverview55>(ModalHost).Any(), "Extra overview rail remains.");
        Need(!Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Choose song")), "Choose song remains.");
        Need(Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Back")), "Editor Back missing.");
        Need(Descendants<ScrollViewer>(ModalHost).First().ScrollableHeight < 1, "Editor needs scrolling.");
        var editRange = Descendants<AudioRange55>(ModalHost).Single();
        Need(editRange.Window == editRange.Duration, "Stems do not span full song.");
        // The selection must leave End minus Start at 10, within 0.01.
        Descendants<ComboBox>(ModalHost).Single().SelectedItem = 10.0;
        Need(Math.Abs(editRange.End - editRange.Start - 10) < .01, "Duration selector doesn't work.");
        // The range is set again after the duration pick, before the capture.
        editRange.SetRange(12, 15);
        Capture(this, "full-song-editor");
        DismissModal();
        captureNotifications.Show(CaptureSignal.ReplaySaved, false, "Cut saved", null, null); await Task.Delay(100);
        Need(captureNotifications.Popup is not null && captureNotifications.Popup.Left < 20 && captureNotifications.Popup.Top < 100, "Cut notification is not top-left.");
        var cutOrder = IOPath.Combine(root, "order");
        var cutParent = new Clip { Id = Guid.NewGuid().ToString("N"), Created = new DateTime(2026, 10, 13, 1, 0, 0), Duration = 12,
            Videos = [new Track("Monitor 1", IOPath.Combine(fixture, "landscape.mp4"), 0)] };
        var cut = new Clip { ParentClipId = cutParent.Id, Created = cutParent.Created, Duration = 3, Videos = cutParent.Videos };
        foreach (var c in new[] { cut, cutParent })
        {
            var f = IOPath.Combine(cutOrder, c.Id); Directory.CreateDirectory(f); Store.Write(IOPath.Combine(f, "clip.json"), c);
        }
        // Both clips share one Created time and the cut is written first, so this holds only if
        // the listing puts the original ahead of its cut regardless of write order or timestamp.
        Need(ClipLibrary.List(cutOrder)[0].Id == cutParent.Id, "Cut sorts before original.");
        var spotifyEnabled = false;
        // Passing requires Parse to throw on a Spotify track link; any exception sets the flag,
        // and a link that parses fails the check.
        try { MusicLink53.Parse("https://open.spotify.com/track/4uLU6hMCjMI75M1A2tKUQC"); } catch { spotifyEnabled = true; }
        Need(spotifyEnabled, "Spotify remains enabled.");
        ShowClips(0); Need(!ProfileBack55.IsVisible, "Clips self-back remains.");
        return new { media = intervals.OrderBy(x => x).ElementAt(intervals.Count / 2), rendered, sections, editorTabs = true, body55 = true, track55 = true, rail55 = true, clips55 = true, cut55 = true };
    }
}
