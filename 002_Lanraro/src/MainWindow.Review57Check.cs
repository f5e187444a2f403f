using GameFinder.RegistryUtils;
using Microsoft.Win32;
using NAudio.Wave;
using OneOf;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace Lanraro;

public partial class MainWindow : Window
{
    async Task<object?> VerifyReview57(string root)
    {
        // Screenshots saved under root; the editor closes without its unsaved-changes prompt.
        var scope = new ClosedEditorScope { root = root }; void Shot(string name) => SaveClosedEditorSnapshot(name, ref scope); void CloseTransientModal() => CloseEditorWithoutPrompt(ref scope);
        Account actual = CloneProfile(account);
        actual.Username = "Preview57"; actual.DisplayName = "Nadira";
        actual.Banner = Path.Combine(root, "fixtures", "own-banner.gif");
        actual.Avatar = Path.Combine(root, "fixtures", "own-avatar.gif");
        actual.EffectImage = Path.Combine(root, "fixtures", "own-effect.gif");
        actual.NameplateImage = Path.Combine(root, "fixtures", "own-small.png");
        actual.StatusText = "انس الهم يسكر اي فم"; actual.StatusFont = "Amiri";
#if LEFT_OUT // StatusStyle: a status-style type this program has nowhere (its StatusStyle is an int)
        actual.StatusStyle = StatusStyle.Marquee;
#endif
        actual.MusicId = "music"; actual.MusicTitle = "Two words";
        object? cursor = null; int tested = 0;
        foreach (string section in new[] { "Avatar frame", "Profile frame" })
        {
            OpenProfileEditor(section, CloneProfile(actual)); await Task.Delay(600); UpdateLayout();
            var preview = Descendants<Viewbox>(ModalHost).First(v => v.Child is Grid g && g.Children.OfType<Border>().Any(b => Equals(b.Tag, "ProfileBanner52")));
            // The banner host and its Image are captured before any click, so the checks below can
            // tell a rebuilt banner from the same one kept in place.
            var grid = (Grid)preview.Child; var bannerContainer = grid.Children.OfType<Border>().Single(b => Equals(b.Tag, "ProfileBanner52")).Child; var banner = Descendants<Image>(bannerContainer).First();
            var choices = Descendants<Button>(ModalHost).Where(b => b.Content is StackPanel c && (c.Children.OfType<AvatarFrame>().Any() || c.Children.OfType<ProfileFrame>().Any())).ToArray();
            foreach (var choice in choices)
            {
                choice.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); await Task.Delay(25);
                // The preview's Child is looked up again after every click, so the check fails if
                // the Grid is replaced, not only if its banner is.
                Assert(((Grid)preview.Child).Children.OfType<Border>().Single(x => Equals(x.Tag, "ProfileBanner52")).Child == bannerContainer && banner.Source != null, "Banner reloaded or disappeared when selecting " + section);
                tested++;
            }
            // Only the first avatar frame choice feeds the cursor check; if there are no choices,
            // indexing throws.
            if (section == "Avatar frame") cursor = await VerifyCursor57(choices[0]);
            Shot("stable-" + section.Replace(' ', '-')); CloseTransientModal();
        }
        OpenProfileEditor("Small banner", CloneProfile(actual)); await Task.Delay(150); UpdateLayout();
        // If the small banner has no animated avatar, face stays null and the avatar check below
        // always passes.
        var small = Descendants<Viewbox>(ModalHost).First(v => v.Child is Border); var face = Descendants<AnimatedProfileImage>(small).FirstOrDefault();
        var smallChoices = Descendants<Button>(ModalHost).Where(b => b.Content is Grid c && (c.Children.OfType<SmallBannerFrame55>().Any() || c.Children.OfType<LanraroMenuIcon>().Any())).ToArray();
        foreach (var choice in smallChoices)
        {
            choice.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); await Task.Delay(40);
            // Checks that the Viewbox object itself is the same, not just one that looks alike.
            Assert(ReferenceEquals(small, Descendants<Viewbox>(ModalHost).First(v => v.Child is Border)), "Small banner was reconstructed.");
            Assert(face is null || Descendants<AnimatedProfileImage>(small).Contains(face), "Small banner avatar reloaded.");
        }
        Shot("stable-small-banner"); CloseTransientModal();
        OpenMusicOptions56(); await Task.Delay(80); UpdateLayout();
        // Single() needs exactly one sheet in ModalHost, so a leftover modal makes this throw.
        var sheet = ModalHost.Children.OfType<Border>().Single(); Assert(sheet.Height < 400 && Descendants<Button>(sheet).Any(b => Equals(b.ToolTip, "Back")), "Soundtrack options oversized or Back missing."); Shot("compact-soundtrack");
        await SetMusicLink53(); await Task.Delay(80); Assert(ModalHost.Children.OfType<Border>().Single().Height < 390 && Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Back")), "Link dialog oversized or Back missing."); Shot("compact-link");
        Descendants<TextBox>(ModalHost).Single().Text = "https://www.youtube.com/watch?v=M7lc1UVf-VE";
        // The longer wait gives a deferred reopen of the link dialog time to show up before the
        // check.
        Descendants<Button>(ModalHost).Single(b => Equals(b.ToolTip, "Back")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); await Task.Delay(700);
        // The casts expect a Border, then a Grid, then a DockPanel header at index 0; any other
        // layout throws instead of failing the assert.
        Assert(((DockPanel)((Grid)ModalHost.Children.OfType<Border>().Single().Child).Children[0]).Children.OfType<TextBlock>().Any(t => t.Text == "Soundtrack"), "Deferred link reopening after Back.");
        CloseTransientModal();
        var monitors = new Clip { Folder = Path.Combine(root, "fixtures"), Name = "Two screens", Videos = new List<Track> { new("Monitor 1", "landscape.mp4", 0), new("Monitor 2", "portrait.mp4", 0) } };
        ChooseMonitor55(monitors); await Task.Delay(80); Assert(ModalHost.Children.OfType<Border>().Single().Height < 280, "Monitor picker oversized."); Shot("compact-monitor"); CloseTransientModal();
        actual.MusicId = ""; actual.MusicLink = ""; Clear("Profile", null); Body.Children.Add(BuildProfileCard(actual, false, 600)); await Task.Delay(200); UpdateLayout();
        Assert(Descendants<ComicStatus>(Body).Single().ActualWidth < 225d, "Short status too wide."); Shot("tight-status");
        // Leaving with the saved account while the draft name differs should bring up the unsaved
        // prompt.
        OpenProfileEditorHome(null); profileDraft!.DisplayName = "Unsaved"; LeaveProfileSection(CloneProfile(account)); UpdateLayout();
        var unsaved = ModalHost.Children.OfType<Grid>().Single(g => Equals(g.Tag, "ProfileUnsavedPrompt"));
        Assert(Descendants<Button>(unsaved).Count() == 2 && !Descendants<Button>(unsaved).Any(b => Equals(b.ToolTip, "Discard")), "Duplicate discard/cancel choices.");
        Descendants<Button>(unsaved).Single(b => Equals(b.ToolTip, "Cancel")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); CloseTransientModal();
        Clear("Profile", null); var favoritePreview = FavoritePreview53(actual, true); Body.Children.Add(favoritePreview); UpdateLayout();
        Assert(Descendants<TextBlock>(favoritePreview).Any(t => t.Text == "▶  Favorite clips"), "Favorite clips play glyph corrupted.");
        Shot("favorite-glyph");
        // These flags are fixed values and are not worked out from the checks above.
        return new { cursor, tested, stable = true, smallStable = true, glyph = true, compact = true, monitor = true, tightStatus = true, prompt = true };
    }
}
