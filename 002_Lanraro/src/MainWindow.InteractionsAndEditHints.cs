using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Xml.Linq;
using XamlAnimatedGif;

namespace Lanraro;

/// <summary>
/// The main window. Pages are built in code with one shared look and presented one at a time into the
/// content host beside the navigation arrows, so the arrows stay put while the screen changes.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// An automated pass over the browse screen's actions: accepting and declining a friend request,
    /// choosing, previewing and adding a favorite clip, including a multi-screen clip's screen picker, and
    /// saving an edited song. The account changes go through callback probes and the gallery upload goes
    /// through its probe rather than the network.
    /// </summary>
    /// <param name="root">The project folder, holding the fixture recording.</param>
    /// <param name="clip">A multi-screen library clip with a "Monitor 2" video.</param>
    async Task<object> VerifyInteractions55(string root, Clip clip)
    {
        List<string> actions = new();
        socialChangeProbe55 = (action, name) => { actions.Add(action + ":" + name); return Task.CompletedTask; };
        int refreshed = 0;
        Button Find(string label) => Descendants<Button>(ModalHost).First(b => Equals(b.ToolTip, label)
            || b.Content as string == label || Descendants<TextBlock>(b).Any(t => t.Text == label));
        // A card's own buttons go through their click handlers — its layout is the same on screen.
        FrameworkElement card = FriendRequestCard55(new SocialProfile { Username = "RequestTest",
            DisplayName = "Request Test" }, () => { refreshed++; return Task.CompletedTask; });
        Clear("Probe");
        Body.Children.Add(card);
        // Every button in the card is clicked in tree order, so the expected log below assumes
        // accept comes before decline, and each click refreshes once, which makes the count two.
        foreach (Button button in Descendants<Button>(card))
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Gives the asynchronous click handlers time to finish before the log is checked.
        await Task.Delay(150);
        Expect(actions.SequenceEqual(new[] { "friend/accept:RequestTest", "friend/decline:RequestTest" })
            && refreshed == 2, "Request actions don't work.");
        // Cleared so later social actions take their normal path.
        socialChangeProbe55 = null;

        List<(string kind, string path)> submitted = new();
#if LEFT_OUT // SharedMedia52 carries no Width, Height or Audio in this program
        // The probe stands in for the gallery. It records each upload and reports audio only for
        // music sent with the "hide" mode option.
#else
        // The probe stands in for the gallery and records each upload.
#endif
        sharedUploadProbe55 = (kind, path, options) => { submitted.Add((kind, path));
            return Task.FromResult(new SharedMedia52
            {
                Id = "verified-480p", Kind = kind, ThumbnailId = "verified-thumb",
#if LEFT_OUT // SharedMedia52 carries no Width, Height or Audio in this program
                Width = 480, Height = 270, Audio = kind == "music" && options.Contains("\"mode\":\"hide\"") }); };
#else
            }); };
#endif
        ChooseFavorite55();
        Stopwatch clock = Stopwatch.StartNew();
        // ChooseFavorite55 opens the picker without being awaited, so this polls for the first
        // preview button and gives up after eight seconds.
        while (!Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Preview clip")))
        {
            if (clock.Elapsed.TotalSeconds > 8) throw new IOException("Library clip picker did not open.");
            await Task.Delay(50);
        }
        Expect(Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Preview clip")), "No library clips in picker.");
        ChooseMonitor55(clip);
        Expect(Descendants<TextBlock>(ModalHost).Any(t => t.Text == "Choose the screen to preview"),
            "Multi-monitor chooser missing.");
        Find("Monitor 2").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); await Task.Delay(100);
        SoftwareVideo preview = Descendants<SoftwareVideo>(ModalHost).Single();
        clock.Restart();
        while (preview.Position.TotalSeconds < 0.15 && clock.Elapsed.TotalSeconds < 8) await Task.Delay(50);
        Expect(preview.Position.TotalSeconds > 0.1, "Clip preview did not play.");
        Find("Stop preview").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Paused means under 0.1 s of movement over 250 ms. Resumed, below, means more than 0.05 s
        // of movement over 200 ms.
        double paused = preview.Position.TotalSeconds; await Task.Delay(250);
        Expect(Math.Abs(preview.Position.TotalSeconds - paused) < 0.1, "Clip preview did not pause.");
        Find("Play preview").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); await Task.Delay(200);
        Expect(preview.Position.TotalSeconds > paused + 0.05, "Clip preview did not resume.");
        // Clearing first makes the baseline zero, so the wait below ends on the first favorite
        // saved. It also drops any favorites the account already had.
        account.Showcase.Clear(); int favorites = account.Showcase.Count;
        Find("Add to Favorite clips").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        clock.Restart();
        while (account.Showcase.Count == favorites)
        {
            if (clock.Elapsed.TotalSeconds > 10) throw new IOException("Favorite clip was not saved.");
            await Task.Delay(50);
        }
        var item = submitted.First(p => p.kind == "clip");
        string selected = Path.Combine(clip.Folder, clip.Videos.First(v => v.Name == "Monitor 2").File);
        // Byte equality with the "Monitor 2" file means the upload must carry the chosen screen's
        // recording unchanged, not another screen's or a re-encoded copy.
        Expect(File.ReadAllBytes(item.path).SequenceEqual(File.ReadAllBytes(selected)), "Wrong screen was added to favorites.");
        // A one-screen clip skips the chooser — the first screen's clip is the one selected.
        DismissModal();
        // The one-screen clip reuses the first screen's file from the same folder.
        ChooseMonitor55(new Clip { Folder = clip.Folder, Name = "Single screen", Videos = new List<Track> { clip.Videos[0] } });
        // Forces layout so the new sheet's templated parts are in the tree before they are
        // searched.
        UpdateLayout();
        await Task.Delay(100);
        Expect(Descendants<SoftwareVideo>(ModalHost).Count() == 1 && !Descendants<TextBlock>(ModalHost)
            .Any(t => t.Text == "Choose the screen to preview"), "Single-screen preview mismatch: "
            + Descendants<SoftwareVideo>(ModalHost).Count() + " videos; labels: "
            + string.Join(" / ", Descendants<TextBlock>(ModalHost).Select(t => t.Text)));
        DismissModal();
        // Song editing: Save uploads the chosen excerpt through the gallery probe and keeps the stored range.
        account.MusicSource = Path.Combine(root, "fixtures", "long.m4a"); account.MusicLink = "";
        account.MusicLength = 15; account.MusicStart = 12;
        await EditSong55(false, default);
        await Task.Delay(100);
        Find("Save song").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        clock.Restart();
        while (!submitted.Any(p => p.kind == "music"))
        {
            if (clock.Elapsed.TotalSeconds > 10) throw new IOException("Edited song did not save.");
            await Task.Delay(50);
        }
        // The uploaded excerpt must last 15 s, within 0.15 s.
        Expect(Math.Abs(await Media.Duration(submitted.Single(p => p.kind == "music").path) - 15) < 0.15,
            "Saved song length is wrong.");
        Expect(account.MusicStart == 12 && account.MusicLength == 15, "Saved song range changed.");
        DismissModal();
        sharedUploadProbe55 = null;
        return (true, true, true, true, true, true, true, true);
    }

    /// <summary>
    /// The cover artwork of a clip entry — its thumbnail filling a clipped frame, with the clips badge
    /// in the bottom-right corner brightening on hover.
    /// </summary>
    FrameworkElement ClipPoster(string path)
    {
        Grid cover = new() { Height = 177, Margin = new Thickness(0, 0, 0, 14), ClipToBounds = true };
        Image image = new() { Stretch = Stretch.UniformToFill };
        cover.Children.Add(image);
        LibraryCover poster = new() { path = path, cover = cover, image = image }; _ = poster.LoadPoster();
        // At 90 degrees the gradient runs top to bottom, from clear to a faint dark wash along the
        // lower edge.
        Border shade = new() { Background = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(25, 7, 4, 10), 90) };
        // The shade takes no hits, so the pointer reaches the thumbnail beneath it.
        shade.IsHitTestVisible = false;
        cover.Children.Add(shade);
        Border badge = new()
        {
            Width = 43, Height = 43, CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(235, 24, 15, 28)),
            BorderBrush = ProfileBrush("#765369", "#100C12"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(12), Child = new LanraroMenuIcon { Kind = "Clips", Margin = new Thickness(9) },
            Opacity = 0.7
        };
        cover.Children.Add(badge);
        poster.badge = badge;
        cover.MouseEnter += poster.OnMouseEnter;
        cover.MouseLeave += poster.OnMouseLeave;
        return cover;
    }

    /// <summary>The drawn menu icon in each nav item and each floating arrow, plus its name for screen readers.</summary>
    void InstallNavigationIcons()
    {
        foreach (var (rail, kind) in new[] { (RailClips, "Clips"), (RailFriends, "Friends"),
            (RailSettings, "Settings"), (RailProfile, "Profile") })
            rail.Content = new LanraroMenuIcon { Kind = kind, Width = 24, Height = 24 };
        foreach (var (nav, kind) in new[] { (ClipsNav, "Clips"), (FriendsNav, "Friends"),
            (SettingsNav, "Settings"), (ProfileNav, "Profile") })
        {
            StackPanel row = new() { Orientation = Orientation.Horizontal };
            row.Children.Add(new LanraroMenuIcon { Kind = kind, Width = 23, Height = 23,
                Margin = new Thickness(0, 0, 12, 0) });
            row.Children.Add(new TextBlock { Text = kind, VerticalAlignment = VerticalAlignment.Center });
            nav.Content = row;
            // The content is a panel, so the screen reader name is set explicitly from the label.
            AutomationProperties.SetName(nav, kind);
        }
    }

    /// <summary>
    /// A name's edit hint: the pencil fades in over the name's right edge and the whole thing —
    /// name and mark together — opens <paramref name="edit"/>. The hidden pencil reserves its own
    /// right gutter so a long name never slides under the mark. A <see cref="FixedProfileName"/>
    /// gets a smaller bottom margin.
    /// </summary>
    internal void AddNameEditHint(FrameworkElement name, Action edit)
    {
        // Only a name sitting directly in a Panel can be rewrapped; otherwise no hint is added.
        if (name.Parent is not Panel parent) return;
        // The wrapper goes back into the name's own slot, so the order of its siblings is kept.
        int at = parent.Children.IndexOf(name);
        parent.Children.Remove(name);
        // The 40-unit right margin is the gutter for the 28-wide pencil, leaving 12 between the
        // name's text and the mark.
        name.Margin = new Thickness(0, 0, 40, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid inner = new();
        inner.Children.Add(name);
        PencilMark pencil = new() { Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Opacity = 0 };
        inner.Children.Add(pencil);
        Border hit = new() { Child = inner, HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand, ToolTip = "Edit name",
            Margin = new Thickness(0, 0, 0, name is FixedProfileName ? 6 : 12) };
        ToolTipService.SetIsEnabled(hit, false);
        parent.Children.Insert(at, hit);
        hit.MouseEnter += (_, _) => pencil.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(110)));
        hit.MouseLeave += (_, _) => pencil.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));
        // Marking the release handled keeps it from reaching the name's containers as well.
        hit.MouseLeftButtonUp += (_, e) => { e.Handled = true; edit(); };
    }

    /// <summary>
    /// Gives a picture an edit hint: the picture keeps its own corners, a pencil fades in over its top-right
    /// corner on hover, and the surface shows the hand cursor and carries <paramref name="title"/>.
    /// </summary>
    internal void AddEditHint(Border surface, string title)
    {
        // Without a picture there is nothing to wrap, and the surface is left as it was.
        if (surface.Child == null) return;
        UIElement picture = surface.Child;
        surface.Child = null;
        Grid layer = new() { ClipToBounds = true };
        // Sizes the clipping layer to the surface's inner box. For example, 100 wide with 1 + 1
        // border gives 98. Max(0) keeps it non-negative while borders exceed the size, and padding
        // is not subtracted.
        surface.SizeChanged += (_, _) =>
        {
            layer.Width = Math.Max(0, surface.ActualWidth - surface.BorderThickness.Left - surface.BorderThickness.Right);
            layer.Height = Math.Max(0, surface.ActualHeight - surface.BorderThickness.Top - surface.BorderThickness.Bottom);
        };
        layer.Children.Add(picture);
        PencilMark badge = new() { Width = 34, Height = 34, Opacity = 0, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(18), IsHitTestVisible = false };
        layer.Children.Add(badge);
        surface.Child = layer; surface.Cursor = Cursors.Hand; surface.ToolTip = title;
        ToolTipService.SetIsEnabled(surface, false);
        surface.MouseEnter += (_, _) => badge.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(110)));
        surface.MouseLeave += (_, _) => badge.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));
    }

    /// <summary>
    /// The hover hint for a profile effect: a transparent pencil mark fades in over the card's
    /// top-right corner — the <see cref="AddEditHint"/> language without the image surface — and the mark
    /// opens the effect picker. The mark belongs to the card itself, so it shares the card's top-right
    /// inset and stays wherever the card sits.
    /// </summary>
    internal void AddEffectEditHint(Grid card, Action edit)
    {
        // The hit area covers the right 46% of the card, for example 184 of a 400-wide card. An
        // unset Width gives NaN here, which lays out as automatic until the size handler below
        // refits it.
        Border hit = new() { Background = Brushes.Transparent, Width = card.Width * 0.46,
            HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.Hand,
            ToolTip = "Change profile effect", Name = "EditProfileEffect" };
        PencilMark glyph = new() { Width = 34, Height = 34, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12), Opacity = 0 };
        ToolTipService.SetIsEnabled(hit, false);
        hit.Child = glyph;
        // The hint sits in the card's second row.
        Grid.SetRow(hit, 1);
        card.Children.Add(hit);
        hit.MouseEnter += (_, _) => glyph.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(110)));
        hit.MouseLeave += (_, _) => glyph.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)));
        hit.MouseLeftButtonUp += (_, e) => { e.Handled = true; edit(); };
        // The hit area follows the card's width: ActualWidth is unknown at build, so refit once laid out.
        card.SizeChanged += (_, _) => hit.Width = card.ActualWidth * 0.46;
    }

    /// <summary>
    /// Shows an inline modal sheet with a title, the given content, and Cancel and primary buttons; the
    /// task reports whether the primary button was pressed.
    /// </summary>
    internal Task<bool> PresentModal(string title, UIElement content, Action primary = null,
        string primaryLabel = "Done", double width = 560)
    {
        TaskCompletionSource<bool> completion = new();
        // As in ModalCompletion.Close, the sheet closes before its result is set.
        void Close(bool value) { ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Collapsed; nestedModalCancel = null; completion.TrySetResult(value); }
        // Only one sheet is shown at a time; opening one replaces whatever the host held.
        ModalHost.Children.Clear();
        ModalHost.Visibility = Visibility.Visible;
        Border panel = new()
        {
            Width = Math.Min(width, ActualWidth - 60), MaxHeight = ActualHeight - 70, Padding = new Thickness(24),
            Background = Theme.Yellow, BorderBrush = Theme.Pink, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        StackPanel stack = new();
        stack.Children.Add(Text(title, 25));
        stack.Children.Add(content);
        WrapPanel buttons = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0)
        };
        buttons.Children.Add(Action("Cancel", (_, _) => Close(false)));
        // The primary action runs before the task completes, so code awaiting the sheet already
        // sees its effects.
        buttons.Children.Add(Action(primaryLabel, (_, _) => { primary?.Invoke(); Close(true); }));
        stack.Children.Add(buttons);
        panel.Child = stack;
        ModalHost.Children.Add(panel);
        // Lets code outside the sheet resolve it as Cancel. TrySetResult means only the first
        // outcome of Cancel, primary or this counts.
        nestedModalCancel = () => Close(false);
        panel.Opacity = 0;
        panel.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
        TranslateTransform slide = new(0, 12);
        panel.RenderTransform = slide;
        slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        return completion.Task;
    }

    /// <summary>
    /// Applies the interface preferences — font, button shape, weight, motion and scale.
    /// Called at startup and after any interface change.
    /// </summary>
    void ApplyInterface()
    {
        try
        {
            // The folder URI needs its trailing separator so "./#Name" resolves the family inside
            // that folder rather than beside it.
            FontFamily face = File.Exists(preferences.InterfaceFontFile)
                ? new FontFamily(new Uri(Path.GetDirectoryName(preferences.InterfaceFontFile) + Path.DirectorySeparatorChar), "./#" + preferences.InterfaceFont)
                : ProfileFont(preferences.InterfaceFont);
            FontFamily = face;
        }
        catch (Exception exception) { Store.Log("Interface font: " + exception.Message); FontFamily = ProfileFont("Minecraft"); }
        ButtonArtwork.ApplyAppearance(preferences.ButtonShape == "Classic");
        // Bold text and reduced motion are forced off on every call, whatever the stored
        // preferences say.
        preferences.InterfaceBold = false; preferences.ReducedMotion = false; FontWeight = FontWeights.Normal;
        UpdatePageMotion65();
        // The scale is held to 0.9–1.2, so a stored 1.5 applies as 1.2.
        double scale = Math.Clamp(preferences.InterfaceScale, 0.9, 1.2);
        // The shell — the content and the floating arrows — scales as one, so the arrows keep their optical balance.
        Sidebar.LayoutTransform = ModalHost.LayoutTransform = Body.LayoutTransform = new ScaleTransform(scale, scale);
    }
}
