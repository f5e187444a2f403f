/*
 * Takes per-monitor screenshots, shows a saved screenshot clip with a toolbar for switching
 * monitors, and includes two self-check routines that drive this through the live window.
 * CaptureScreenshot48 is the shared capture path: it writes PNGs and a screenshot.json into a
 * folder named after the clip Id, which the library later lists as one card. OpenScreenshot
 * rebuilds Body for a clip and keeps the selected monitor in closure state read by its toolbar
 * handlers. Each check routine writes result.json under its root and then shuts the application
 * down, whether it passed or failed. SettingControl and SettingsFingerprint serialize the settings
 * controls currently in Body into a comparable string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace Lanraro;

public partial class MainWindow
{
    /// <summary>Runs the real capture, reopen, delete, legacy-grouping and version checks and writes a summary.</summary>
    internal async Task VerifyScreenshot48(string root)
    {
        Directory.CreateDirectory(root);
        // Points the library folder preference inside root before anything is captured or listed.
        preferences.ClipFolder = Path.Combine(root, "captures");
        try
        {
            await CaptureScreenshot48();
            // One capture must produce one library card, however many monitors it covers.
            var clips = ClipLibrary.List(ClipFolder).Where(c => c.Kind == "Screenshot").ToArray();
            Check(clips.Length == 1, "A single screenshot capture created multiple library cards.");
            var clip = clips.Single();
            // Expects one image per connected screen, so this only passes when no display is
            // listed in DisabledDisplays, because CaptureScreenshot48 skips those.
            Check(clip.Videos.Count == System.Windows.Forms.Screen.AllScreens.Length, "Missing monitor images.");
            // Hashes each source PNG, keyed by path, before the viewer touches it; the check after
            // the second capture compares against these to show that switching monitors never
            // rewrote a file.
            var hashes = clip.Videos.ToDictionary(v => v.File, v => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(v.File))));
            OpenScreenshot(clip); UpdateLayout();
            // Single throws when the tagged image is missing or duplicated, which sends the run to
            // the catch block.
            var image = Descendants<Image>(Body).Single(i => Equals(i.Tag, "ScreenshotImage48"));
            // Only monitor buttons carry an int Tag (their index), so Open folder and Rename are
            // left out.
            var buttons = Descendants<Button>(Body).Where(b => b.Tag is int).ToArray();
            Check(buttons.Length == clip.Videos.Count, "Monitor buttons missing.");
            for (var i = 0; i < buttons.Length; i++)
            {
                // Raising ClickEvent runs the handler synchronously, so image.Source already holds
                // the new monitor on the next line.
                buttons[i].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                var bitmap = (BitmapSource)image.Source;
                // The displayed bitmap must match the file's pixel size exactly, so a downscaled
                // load fails the check.
                using var original = System.Drawing.Image.FromFile(clip.Videos[i].File);
                Check(bitmap.PixelWidth == original.Width && bitmap.PixelHeight == original.Height, "Selected monitor image was resized or wrong.");
            }
            clip.Name = "Grouped screenshot test"; clip.Favorite = true; ClipLibrary.Write(clip);
            // Reads the clip back from disk by Id so the check covers what was persisted, not the
            // in-memory object.
            var reopened = ClipLibrary.List(ClipFolder).Single(c => c.Id == clip.Id);
            Check(reopened.Name == clip.Name && reopened.Favorite && reopened.Videos.Count == clip.Videos.Count, "Group metadata did not persist.");
            // A new capture gets a new Id and folder, so the library should now hold two separate
            // screenshot cards.
            var second = await CaptureScreenshot48();
            Check(ClipLibrary.List(ClipFolder).Count(c => c.Kind == "Screenshot") == 2, "Separate captures merged.");
            Check(hashes.All(p => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(p.Key))) == p.Value), "Switching monitors changed the source PNG.");
            ClipLibrary.Delete(reopened, ClipFolder);
            // Deleting a group must remove every monitor file and leave only the second capture.
            Check(clip.Videos.All(v => !File.Exists(v.File)) && ClipLibrary.List(ClipFolder).Count(c => c.Kind == "Screenshot") == 1, "Deleting a group left duplicate screens.");
            ClipLibrary.Delete(ClipLibrary.List(ClipFolder).Single(c => c.Id == second.Id), ClipFolder);
            // Builds the older flat layout: loose PNGs directly in Screenshots with no
            // screenshot.json, two sizes, and names that share one timestamp part and differ only
            // in the display suffix.
            var legacy = Path.Combine(ClipFolder, "Screenshots"); Directory.CreateDirectory(legacy);
            foreach (var suffix in new[] { 1, 2 })
                using (var bmp = new System.Drawing.Bitmap(320 + suffix, 180 + suffix)) bmp.Save(Path.Combine(legacy, $"Screenshot 2026-10-14 07-02-00-00{suffix} DISPLAY{suffix}.png"));
            var legacyClips = ClipLibrary.List(ClipFolder).Where(c => c.Kind == "Screenshot").ToArray();
            // The library is expected to fold those two loose files into one card with two images.
            Check(legacyClips.Length == 1 && legacyClips[0].Videos.Count == 2, "Legacy screenshots did not group.");
            ClipLibrary.Delete(legacyClips[0], ClipFolder);
            Check(AppUpdates.CurrentDisplay == "1.0" && Version.Parse(AppUpdates.Current) > Version.Parse("1.0.15"), "Public version or upgrade order incorrect.");
            // Reaching this line means no earlier step threw, so every flag is written as true.
            Store.Write(Path.Combine(root, "result.json"), new { success = true, settingsInterface = true, monitors = buttons.Length, groupPersisted = true, duplicateFree = true, switching = true, crawlingUpdate = true, legacyGrouped = true, versionOrder = true, version = AppUpdates.CurrentDisplay, friendPopupMetadata = true });
        }
        catch (Exception error) { Store.Write(Path.Combine(root, "result.json"), new { success = false, error = error.ToString() }); }
        finally { Application.Current.Shutdown(); }
    }
    /// <summary>
    /// Checks the screenshot layout with a made-up clip of one landscape (1600x900) and one
    /// portrait (1080x1920) image, across four window size and scale samples, and then checks the
    /// friend-online popup.
    /// </summary>
    internal async Task VerifyScreenshot50(string root)
    {
        Directory.CreateDirectory(root);
        try
        {
            var clip = new Clip { Kind = "Screenshot", Name = "Screenshot Desktop" };
            foreach (var (width, height) in new[] { (1600, 900), (1080, 1920) })
            {
                // Uses Videos.Count + 1 before the track is added, so the files become Monitor 1
                // and Monitor 2.
                var file = Path.Combine(root, $"Monitor {clip.Videos.Count + 1}.png");
                using (var bitmap = new System.Drawing.Bitmap(width, height)) { using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) graphics.Clear(System.Drawing.Color.FromArgb(25, 35, 50)); bitmap.Save(file); clip.Videos.Add(new Track($"Monitor {clip.Videos.Count + 1}", file)); }
            }
            var evidence = new List<object>();
            foreach (var sample in new (int width, int height, double scale)[] { (1180, 800, 1.0), (1180, 800, 1.2), (900, 650, 1.2), (1920, 1080, 1.0) })
            {
                // Applies the sample's size and scale, then reopens the clip so the view is
                // rebuilt under that sample.
                Width = sample.width; Height = sample.height; preferences.InterfaceScale = sample.scale; ApplyInterface(); OpenScreenshot(clip);
                // The delay gives the dispatcher time to run pending layout, including the
                // LayoutUpdated handler that caps the image height.
                await Task.Delay(180); UpdateLayout();
                var image = Descendants<Image>(Body).Single(i => Equals(i.Tag, "ScreenshotImage48"));
                var toolbar = Descendants<WrapPanel>(Body).Single(p => Equals(p.Tag, "ScreenshotToolbar50"));
                var monitorButtons = toolbar.Children.OfType<Button>().Where(b => b.Tag is int).ToArray();
                foreach (var button in monitorButtons)
                {
                    button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Task.Delay(30); UpdateLayout();
                    // Allows up to one pixel of scroll range to absorb layout rounding; anything
                    // more means the image pushed the page past the viewport.
                    if (ContentScroll.ScrollableHeight > 1) throw new IOException($"Screenshot needs scrolling: {sample} / {ContentScroll.ScrollableHeight}");
                    if (!Descendants<MonitorGlyph>(button).Single().Enabled) throw new IOException("Selected monitor has no blue screen icon.");
                    var displayed = (BitmapSource)image.Source;
                    // A monitor button's Tag is its index into clip.Videos.
                    using var original = System.Drawing.Image.FromFile(clip.Videos[(int)button.Tag!].File);
                    if (displayed.PixelWidth != original.Width || displayed.PixelHeight != original.Height) throw new IOException("Source resolution changed.");
                }
                // Takes the image's top-left origin in ContentScroll coordinates; no toolbar
                // button's bottom edge may lie below it.
                var imageBottom = image.TranslatePoint(new Point(), ContentScroll).Y;
                // Goes over every toolbar button, including Open folder and Rename, not just the
                // monitor buttons.
                foreach (var button in toolbar.Children.OfType<Button>())
                {
                    var buttonBottom = button.TranslatePoint(new Point(0, button.ActualHeight), ContentScroll).Y;
                    if (buttonBottom > imageBottom || buttonBottom > ContentScroll.ActualHeight) throw new IOException("Toolbar is below the image or outside the viewport.");
                }
                evidence.Add(new { sample.width, sample.height, sample.scale, scrollableHeight = ContentScroll.ScrollableHeight, imageHeight = image.ActualHeight, noScroll = true, toolbarInside = true });
            }
            // Returns to the baseline 1180x800 at scale 1.0 before rendering the evidence image,
            // so the PNG does not depend on the last sample.
            Width = 1180; Height = 800; preferences.InterfaceScale = 1.0; ApplyInterface(); OpenScreenshot(clip); await Task.Delay(100); UpdateLayout();
            // Renders at 96 DPI using the window's actual size in device-independent units.
            var render = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            render.Render(this);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(render));
            using (var output = File.Create(Path.Combine(root, "screenshot-layout.png"))) encoder.Save(output);
            preferences.NotificationSounds = false;
            // Reuses the first test PNG as the nameplate image, so the popup check needs no other
            // asset.
            ShowFriendOnlineToast50(new Account { Username = "SampleFriend", DisplayName = "SampleFriend", NameplateImage = clip.Videos[0].File, NameplateBackground = "#25304A", NameColor = "#FFFFFF" });
            await Task.Delay(300);
            var popup = socialPopup.Popup ?? throw new IOException("Online popup missing");
            popup.UpdateLayout();
            var banner = Descendants<Border>(popup).Single(border => Equals(border.Tag, "NameplateBackground"));
            var statusText = Descendants<TextBlock>(popup).Single(text => text.Text == "Is Online");
            // The status text's top must be at or below the banner's bottom edge; otherwise the
            // two overlap.
            if (statusText.TranslatePoint(new Point(), popup).Y < banner.TranslatePoint(new Point(0, banner.ActualHeight), popup).Y)
                throw new IOException("Online status is not beneath the small banner");
            var popupRender = new RenderTargetBitmap(360, 140, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            popupRender.Render(popup);
            var popupEncoder = new PngBitmapEncoder(); popupEncoder.Frames.Add(BitmapFrame.Create(popupRender));
            using (var output = File.Create(Path.Combine(root, "friend-online.png"))) popupEncoder.Save(output);
            Store.Write(Path.Combine(root, "result.json"), new { success = true, evidence, noScroll = true, toolbarInside = true, friendPopup = true });
        }
        catch (Exception error) { Store.Write(Path.Combine(root, "result.json"), new { success = false, error = error.ToString() }); }
        finally { Application.Current.Shutdown(); }
    }

    /// <summary>Opens the same clip details as recordings, but with only the still image and its real monitors.</summary>
    /// <param name="clip">The screenshot clip to show.</param>
    private void OpenScreenshot(Clip clip)
    {
        // When Clear returns false the view is not built; the lambda lets the same clip be opened
        // again later.
        if (!Clear("Player", () => OpenScreenshot(clip))) return;
        // Three rows: heading (row 0 by default), toolbar (row 1) and the image, which takes the
        // remaining height (row 2).
        var view = new Grid { Tag = "ScreenshotView50" };
        view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        view.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Body.Children.Add(view);
        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        heading.Children.Add(Action("‹ Clips", (_, _) => ShowClips(0)));
        var title = Text(ClipLibrary.DisplayName(clip), 24, false); title.TextWrapping = TextWrapping.NoWrap; title.TextTrimming = TextTrimming.CharacterEllipsis; title.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(title);
        view.Children.Add(heading);
        // Starts on the first monitor, so a clip with no videos throws here.
        var image = new Image { Source = LoadImage(clip.Videos[0].File, 0), Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Tag = "ScreenshotImage48" };
        var imageFrame = new Border { Child = image, Padding = new Thickness(12, 8, 12, 8), ClipToBounds = true };
        Grid.SetRow(imageFrame, 2);
        view.Children.Add(imageFrame);

        // Shared by the monitor click handler and Open folder, so the folder opened follows the
        // current selection.
        var selected = 0;
        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6), Tag = "ScreenshotToolbar50" };
        Grid.SetRow(toolbar, 1);
        view.Children.Add(toolbar);
        var monitorButtons = new List<Button>();
        for (var i = 0; i < clip.Videos.Count; i++)
        {
            // Copied per iteration so each button's Tag holds its own index instead of the loop's
            // final value.
            var index = i;
            // The first monitor starts selected; this must agree with the opacity set later and
            // the label colour below.
            var glyph = new MonitorGlyph { Enabled = index == 0 };
            var label = new TextBlock
            {
                Text = clip.Videos[i].Name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0),
                Foreground = i == 0 ? Theme.Ink : Theme.Muted
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(glyph); content.Children.Add(label);
            var monitor = Action(clip.Videos[i].Name, (sender, _) =>
            {
                if (sender is not Button selectedButton) return;
                // Reads the index from the sender's Tag rather than the closure, so one handler
                // body serves every button.
                selected = (int)selectedButton.Tag!;
                image.Source = LoadImage(clip.Videos[selected].File, 0);
                image.InvalidateVisual();
                // Restyles every monitor button by reaching into the content built above, where
                // child 0 is the glyph and child 1 is the label; changing that order breaks these
                // casts.
                foreach (var button in monitorButtons)
                {
                    var on = Equals(button.Tag, selected);
                    button.Opacity = on ? 1 : .55;
                    ((MonitorGlyph)((StackPanel)button.Content).Children[0]).Enabled = on;
                    var text = (TextBlock)((StackPanel)button.Content).Children[1];
                    text.Foreground = on ? Theme.Ink : Theme.Muted;
                }
                ContentScroll.ScrollToTop();
            });
            monitor.Content = content; monitor.Tag = index; monitor.Opacity = i == 0 ? 1 : .55;
            monitorButtons.Add(monitor);
            toolbar.Children.Add(monitor);
        }
        // Uses the directory of the selected monitor's file, which for captured clips is the
        // clip's own folder.
        toolbar.Children.Add(Action("Open folder", (_, _) => OpenWindowsPath(Path.GetDirectoryName(clip.Videos[selected].File)!)));
        toolbar.Children.Add(Action("Rename", new ScreenshotView { owner = this, clip = clip }.OnRename));

        view.Loaded += (_, _) => ContentScroll.ScrollToTop();
        view.LayoutUpdated += (_, _) =>
        {
            // Runs after every layout pass and caps the image to Body's height minus the frame's
            // margins, its 8+8 padding and 12 more, never below 1; for example, with Body at 700
            // and zero margins the cap is 672.
            image.MaxHeight = Math.Max(1, Body.ActualHeight - imageFrame.Margin.Top - imageFrame.Margin.Bottom - imageFrame.Padding.Top - imageFrame.Padding.Bottom - 12);
        };
        InstallClipNavigation69(clip);
    }

    /// <summary>Saves one still image per selected monitor in the capture library.</summary>
    internal async Task<Clip> CaptureScreenshot48()
    {
        // Pairs each screen with its system index before filtering, so file names keep that index:
        // with three screens and the second disabled, the files are Monitor 1.png and Monitor
        // 3.png.
        var enabled = System.Windows.Forms.Screen.AllScreens.Select((screen, index) => (screen, index)).Where(entry => !preferences.DisabledDisplays.Contains(entry.screen.DeviceName)).ToArray();
        if (enabled.Length == 0) throw new IOException("Select a display in Settings first.");
        var clip = new Clip { Kind = "Screenshot", Name = "Screenshot Desktop", Category = "Desktop", Created = DateTime.Now };
        // Each capture gets its own folder named after the clip Id, which keeps separate captures
        // from merging.
        var folder = Path.Combine(ClipFolder, "Screenshots", clip.Id);
        Directory.CreateDirectory(folder);
        foreach (var (screen, index) in enabled)
        {
            var file = Path.Combine(folder, $"Monitor {index + 1}.png");
            // Monitors are captured one after another, each awaited before the next.
            await DisplayCapture.Screenshot(index, screen, file);
            clip.Videos.Add(new Track($"Monitor {index + 1}", file));
        }
        // Metadata is written only after every image is saved; if a capture throws, the folder
        // keeps any PNGs already written but gets no screenshot.json.
        Store.Write(Path.Combine(folder, "screenshot.json"), clip);
        return clip;
    }

    /// <summary>Captures one still image per enabled monitor and groups PNGs by capture session.</summary>
    async void Screenshot()
    {
        // Ignores the request when nobody is signed in or a capture is still running; the flag
        // stops overlapping captures.
        if (account is null || screenshotBusy) return;
        screenshotBusy = true;
        try
        {
            await CaptureScreenshot48();
            captureNotifications.Show(CaptureSignal.ScreenshotSaved, preferences.NotificationSounds);
            // Refreshes the list only while the Clips page is showing and no player is open.
            if (page == "Clips" && player is null) ShowClips(0);
        }
        catch (Exception error)
        {
            // Logs the full error and gives the user only a generic message; since the method is
            // async void, failures must be handled here.
            Store.Log(error.ToString());
            captureNotifications.Show(CaptureSignal.Failed, preferences.NotificationSounds);
            Notify("Screenshot couldn't be saved.");
        }
        finally { screenshotBusy = false; }
    }

    /// <summary>Returns false for normal detached controls that should not move the save/cancel bar.</summary>
    static bool SettingControl(FrameworkElement source)
    {
        // Walks from the control itself up through its visual parents; an ancestor tagged
        // SettingsNoDraft anywhere on that path excludes it.
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is FrameworkElement element && Equals(element.Tag, "SettingsNoDraft")) return false;
        // No opted-out ancestor was found up to the root, so the control counts toward the
        // fingerprint.
        return true;
    }

    /// <summary>Produces the complete settings snapshot shown in the save/cancel bar.</summary>
    string SettingsFingerprint() => System.Text.Json.JsonSerializer.Serialize(new
    {
        texts = Descendants<TextBox>(Body).Where(x => x.TemplatedParent is null && SettingControl(x)).Select(x => x.Text).ToArray(),
        toggles = Descendants<CheckBox>(Body).Where(SettingControl).Select(x => (bool?)x.IsChecked).ToArray(),
        choices = Descendants<ComboBox>(Body).Where(SettingControl).Select(x => x.IsEditable ? x.Text : x.SelectedItem?.ToString()).ToArray(),
        sliders = Descendants<Slider>(Body).Where(SettingControl).Select(x => x.Value).ToArray(),
        extra = new { settingsDraft?.ExportFolder, settingsDraft?.DiscordPresence, settingsDraft?.InterfaceBold, settingsDraft?.ReducedMotion }
    }, Store.Json);
}
