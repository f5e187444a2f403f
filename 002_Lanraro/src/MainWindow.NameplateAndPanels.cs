/*
 * Builds the nameplate part of the profile editor and runs the modal panel host that editors and
 * other panels open in. Nameplate controls write straight into a draft Account and call a preview
 * callback. Uploaded images are cropped in the app and written as new files in the user folder,
 * and are applied only if the same draft is still open once the async work ends. OpenPanel52
 * replaces whatever ModalHost shows, sizes the panel to the host and runs the shared panelClosed52
 * callback once; DismissModal and ClosePanel52 clear that field before invoking it. Back
 * navigation records pages in pageHistory and replays them with returningPage set so the replay is
 * not recorded again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Lanraro;

public partial class MainWindow
{
    /// <summary>
    /// Every handler mutates draft in place. The frame, upload, None and preset handlers then call
    /// preview to re-render. The colour picker and size slider instead restyle the preview elements
    /// already shown, found by Tag inside ModalHost, so no rebuild happens while dragging.
    /// </summary>
    void AddNameplateOptions(StackPanel options, Account draft, Action preview)
    {
        options.Children.Add(Text("Frame", 17, true));
        var frames = new UniformGrid { Columns = 3 };
        // Design 0 means no frame and is shown with a decline icon. The other numbers are drawn as
        // SmallBannerFrame55 samples.
        foreach (var design in new[] { 0, 1, 4, 7, 9 })
        {
            var choice = design;
            var sample = new Grid { Width = 70, Height = 26 };
            if (design > 0) sample.Children.Add(new SmallBannerFrame55 { Design = design });
            else sample.Children.Add(new LanraroMenuIcon { Kind = "Decline", Width = 20, Height = 20 });
            var button = PlainButton53(sample, "", (_, _) =>
            {
                draft.NameplateFrame = choice;
                preview();
            });
            button.Margin = new Thickness(3);
            button.Padding = new Thickness(4);
            frames.Children.Add(button);
        }
        options.Children.Add(frames);
        options.Children.Add(Text("Small banner", 22, false));
        options.Children.Add(Text("Shown beside your avatar", 14, true));
        // Upload flow: pick a file and refuse anything over 20971520 bytes (20 × 1024 × 1024). A
        // WebP is turned into a one-frame PNG first so ImageCrop can open it. After the in-app
        // crop, CropProfileMedia writes the selected area.
        options.Children.Add(Action("Upload small banner", async (_, _) =>
        {
            var picker = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif" };
            if (picker.ShowDialog(this) != true) return;
            try
            {
                if (new FileInfo(picker.FileName).Length > 20971520) throw new IOException("Choose an image smaller than 20 MB.");
                var input = picker.FileName;
                if (Path.GetExtension(input).Equals(".webp", StringComparison.OrdinalIgnoreCase))
                {
                    // The converted WebP always goes to this one name, and "-y" lets Media.Run
                    // overwrite the previous one.
                    input = Path.Combine(UserFolder, "nameplate-source.png");
                    await Media.Run(new[] { "-y", "-v", "error", "-i", picker.FileName, "-frames:v", "1", input });
                }
                var crop = new ImageCrop(input, true, this, 4, true);
                if (!await CropInApp(crop)) return;
                // A fresh GUID keeps earlier nameplate files from being overwritten. The extension
                // follows the picked file, not the converted one: a .gif stays .gif, and
                // everything else, .webp included, becomes .png.
                var path = Path.Combine(UserFolder,
                    "nameplate-" + Guid.NewGuid().ToString("N") +
                    (Path.GetExtension(picker.FileName).Equals(".gif", StringComparison.OrdinalIgnoreCase) ? ".gif" : ".png"));
                // The original picked file is passed here, not the converted PNG, so for WebP the
                // selection made on the PNG is applied to the source file.
                await CropProfileMedia(picker.FileName, path, crop.Selection, true, 4);
                // If the editor was closed or reopened during the awaits, profileDraft no longer
                // refers to this draft (DismissModal sets it to null). The result is then dropped
                // instead of changing a stale account, and the written file stays on disk.
                if (profileDraft != draft) return;
                draft.NameplateImage = path;
                // A custom image resets the preset effect and the size, so neither carries over
                // onto the new picture.
                draft.NameplateEffect = 0;
                draft.NameplateScale = 1;
                preview();
            }
            catch (Exception error)
            {
                // Size-limit, conversion and crop errors end up here and are shown as a
                // notification instead of leaving the click handler.
                Notify(error.Message);
            }
        }));
        options.Children.Add(Text("Background color", 16, true));
        var background = new VisualColorPicker(draft.NameplateBackground);
        background.ColorChanged += hex =>
        {
            draft.NameplateBackground = hex;
            foreach (var border in Descendants<Border>(ModalHost).Where(b => Equals(b.Tag, "NameplateBackground")))
                border.Background = ProfileBrush(hex, "#100C12");
        };
        options.Children.Add(background);
        options.Children.Add(Text("Decoration size", 16, true));
        // Scale runs from 0.5 to 2. A value of 1.5 gives every "NameplateArt" grid a
        // ScaleTransform(1.5, 1.5) right away.
        var scale = new Slider { Minimum = .5, Maximum = 2, Value = draft.NameplateScale, IsMoveToPointEnabled = true };
        ContinuousSlider.Attach(scale);
        scale.ValueChanged += (_, _) =>
        {
            draft.NameplateScale = scale.Value;
            foreach (var art in Descendants<Grid>(ModalHost).Where(g => Equals(g.Tag, "NameplateArt")))
                art.RenderTransform = new ScaleTransform(scale.Value, scale.Value);
        };
        options.Children.Add(scale);
        options.Children.Add(Action("None", (_, _) =>
        {
            draft.NameplateImage = "";
            draft.NameplateEffect = 0;
            draft.NameplateScale = 1;
            preview();
        }));
        var files = !Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "Nameplates"))
            ? Array.Empty<string>()
            : Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "Assets", "Nameplates"), "*.png");
        foreach (var path in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).Take(0))
        {
            var button = Action("", async (_, _) => await ChooseNameplate(path, draft, preview));
            button.Content = new Image { Source = ThumbCache70.Load(path, 500), Width = 250, Height = 62, Stretch = Stretch.Uniform };
            options.Children.Add(button);
        }
        var presets = new UniformGrid { Columns = 1 };
        options.Children.Add(presets);
        // Each preset stores its number as NameplateEffect and clears the image, the reverse of
        // the upload path, so these handlers never leave both set.
        for (var i = 1; i <= 1; i++)
        {
            var choice = i;
            var stack = new StackPanel();
            stack.Children.Add(ProfileArt.ThumbnailView70(i, 48));
            stack.Children.Add(Text(ProfileArt.Names[i], 11, false));
            var button = Action("", (_, _) =>
            {
                draft.NameplateImage = "";
                draft.NameplateEffect = choice;
                preview();
            });
            button.Content = stack;
            button.Padding = new Thickness(5);
            presets.Children.Add(button);
        }
    }
    /// <summary>
    /// Same crop, write and stale-draft check as the upload handler, for a file already on disk.
    /// The output here is always PNG.
    /// </summary>
    async Task ChooseNameplate(string input, Account draft, Action preview)
    {
        try
        {
            var crop = new ImageCrop(input, true, this, 4, true);
            if (!await CropInApp(crop)) return;
            var path = Path.Combine(UserFolder, "nameplate-" + Guid.NewGuid().ToString("N") + ".png");
            await CropProfileMedia(input, path, crop.Selection, true, 4);
            if (profileDraft != draft) return;
            draft.NameplateImage = path;
            draft.NameplateEffect = 0;
            draft.NameplateScale = 1;
            preview();
        }
        catch (Exception error)
        {
            Notify(error.Message);
        }
    }
    /// <summary>
    /// Applies a frame style to a rendered nameplate whose height is width / 4. Style 0 clips the
    /// border to a rounded rectangle, while framed styles drop the clip, inset the interior by 8
    /// and shrink the avatar column. Example: width 400 gives an avatar of 100 unframed, or 400 / 4
    /// − 16 = 84 framed.
    /// </summary>
    void UpdateNameplateFrame57(FrameworkElement view, int style)
    {
        if (view is Border shape)
            shape.Clip = style > 0 ? null : new RectangleGeometry(new Rect(0, 0, view.Width, view.Width / 4), 14, 14);
        foreach (var frame in Descendants<SmallBannerFrame55>(view))
        {
            frame.Design = style;
            frame.InvalidateVisual();
        }
        var interior = Descendants<Grid>(view).FirstOrDefault(g => Equals(g.Tag, "NameplateInterior57"));
        var row = Descendants<Grid>(view).FirstOrDefault(g => Equals(g.Tag, "NameplateRow57"));
        // Views without the tagged interior and row get only the clip and the frame redraw.
        if (interior == null || row == null) return;
        interior.Margin = new Thickness(style > 0 ? 8 : 0);
        var size = view.Width / 4 - (style > 0 ? 16 : 0);
        row.ColumnDefinitions[0].Width = new GridLength(size);
        // The avatar must be the row's first child. It is kept square and clipped to the new size
        // so the picture cannot spill past the column.
        if (row.Children[0] is Border avatar)
        {
            avatar.Width = avatar.Height = size;
            avatar.Clip = new RectangleGeometry(new Rect(0, 0, size, size));
        }
    }
    /// <summary>
    /// Self-check: shows an online toast, then a friend request, and waits 350 ms after each. It
    /// checks the popup sits 18 px (±0.5) from the left and bottom of the work area, is at least
    /// 100 tall and took no focus, then saves a PNG of it. Any failure writes ok = false with the
    /// exception text, and finally shuts the application down.
    /// </summary>
    internal async Task VerifyNotifications59(string root)
    {
        Directory.CreateDirectory(root);
        try
        {
            preferences.NotificationSounds = false;
            // Read before any toast appears, so the check can prove showing one did not change the
            // foreground window.
            var foreground = GetForegroundWindow();
            var person = new Account { Username = "FriendPreview", DisplayName = "Friend preview" };
            var measured = new List<object>();
            foreach (var request in new[] { false, true })
            {
                if (request) ShowFriendRequest55(person);
                else ShowFriendOnlineToast50(person);
                await Task.Delay(350);
                var popup = socialPopup.Popup;
                popup.UpdateLayout();
                var work = SystemParameters.WorkArea;
                // Example: a work area bottom of 1040 and a popup 120 tall require a Top of 902,
                // since 1040 − 902 − 120 = 18.
                if (!double.IsFinite(popup.Top) || Math.Abs(popup.Left - work.Left - 18) > .5 ||
                    Math.Abs(work.Bottom - popup.Top - popup.ActualHeight - 18) > .5)
                    throw new IOException("Social notification is not anchored bottom-left.");
                if (popup.ActualHeight < 100 || GetForegroundWindow() != foreground || popup.IsActive)
                    throw new IOException("Social notification height or focus is incorrect.");
                measured.Add(new { request, popup.Left, popup.Top, popup.ActualWidth, popup.ActualHeight, bottom = work.Bottom - popup.Top - popup.ActualHeight, background = true });
                // Captured at 96 DPI with the popup's actual size, cut down to whole pixels by the
                // int casts.
                var picture = new RenderTargetBitmap((int)popup.ActualWidth, (int)popup.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                picture.Render(popup);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(picture));
                using var save = File.Create(Path.Combine(root, request ? "friend-request.png" : "is-online.png"));
                encoder.Save(save);
            }
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, measured });
        }
        catch (Exception error)
        {
            Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = error.ToString() });
        }
        finally { Application.Current.Shutdown(); }
    }
    /// <summary>
    /// Pushes the page being left. Nothing is pushed while replaying a back step, when logged out,
    /// when staying on the same page, or when leaving Login, Recovery or Friend profile, so those
    /// are never returned to.
    /// </summary>
    void RememberNavigation(string next)
    {
        if (returningPage || account == null || next == page || page is "Login" or "Recovery" or "Friend profile") return;
        pageHistory.Push(page);
    }
    /// <summary>
    /// Empty history falls back to Clips, and any popped name other than Settings, Friends or
    /// Profile opens Clips too. When DeferSettingsNavigation returns true, GoBack stops here; it
    /// receives GoBack itself as its callback.
    /// </summary>
    void GoBack()
    {
        if (account == null) return;
        if (DeferSettingsNavigation(GoBack)) return;
        SetSidebarOpen(false);
        var previous = pageHistory.Count == 0 ? "Clips" : pageHistory.Pop();
        // Keeps RememberNavigation from pushing the page being left during the replay. The finally
        // resets it even if a Show method throws.
        returningPage = true;
        try
        {
            switch (previous)
            {
                case "Settings": ShowSettings(); break;
                case "Friends": ShowFriends(null); break;
                case "Profile": ShowProfile(); break;
                default: ShowClips(); break;
            }
        }
        finally { returningPage = false; }
    }
    Border OpenPanel52(FrameworkElement content, string title, double width = 1050,
        double? height = null, Action? back = null, bool showClose = true)
    {
        // In music-editor navigation, the previous panel's callback runs and the host is cleared
        // directly. This skips DismissModal's profile confirmation and state reset.
        if (musicEditorNavigation66)
        {
            var previous = panelClosed52;
            // The field is cleared before invoking, so the Unloaded handler of the panel being
            // removed finds null and the callback does not run twice.
            panelClosed52 = null;
            previous?.Invoke();
            ModalHost.Children.Clear();
        }
        else DismissModal();
        ModalHost.Visibility = Visibility.Visible;
        // Makes ModalHost.ActualWidth valid for the first FitModal, since the host may have just
        // become visible.
        UpdateLayout();
        var stack = new Grid();
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition());
        var heading = new DockPanel();
        var close = Action("×", (_, _) => DismissModal());
        close.Padding = new Thickness(8);
        close.Margin = new Thickness(8, 0, 0, 8);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(close, Dock.Right);
        if (showClose) heading.Children.Add(close);
        if (back != null)
        {
            var backButton = Action("Back", (_, _) => back());
            backButton.Padding = new Thickness(10, 5, 10, 5);
            backButton.Margin = new Thickness(0, 0, 12, 8);
            DockPanel.SetDock(backButton, Dock.Left);
            heading.Children.Add(backButton);
        }
        heading.Children.Add(Text(title, 25, false));
        stack.Children.Add(heading);
        var body = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(body, 1);
        stack.Children.Add(body);
        var modal = new Border
        {
            Background = LanraroSurface55(),
            BorderBrush = Theme.Pink,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = stack
        };
        // Setting the size raises SizeChanged on content and heading, which call FitModal again;
        // the flag stops that re-entry.
        bool fitting = false;
        void FitModal()
        {
            if (fitting) return;
            fitting = true;
            try
            {
                // Width is min(width, host width − 12) but never below 360. A host 800 wide with
                // width 1050 gives 788, while a host 300 wide gives 360. A null height leaves NaN
                // so the panel sizes to its content; otherwise it is capped at the host height.
                var available = Math.Max(360, ModalHost.ActualWidth - 12);
                modal.Width = Math.Min(available, width);
                modal.Height = height == null ? double.NaN : Math.Min(height.Value, ModalHost.ActualHeight);
            }
            finally { fitting = false; }
        }
        FitModal();
        ModalHost.Children.Add(modal);
        AnimatePopup(modal);
        var resize = new SizeChangedEventHandler((_, _) => FitModal());
        ModalHost.SizeChanged += resize;
        content.SizeChanged += resize;
        heading.SizeChanged += resize;
        // Detaching the three handlers stops a closed panel from resizing on later host size
        // changes. The close callback runs here only if no closer already cleared it.
        modal.Unloaded += (_, _) =>
        {
            ModalHost.SizeChanged -= resize;
            content.SizeChanged -= resize;
            heading.SizeChanged -= resize;
            if (panelClosed52 == null) return;
            var closed = panelClosed52;
            panelClosed52 = null;
            closed();
        };
        return modal;
    }

    /// <summary>
    /// Closes whatever ModalHost shows. A profile editor with unsaved changes asks first (unless
    /// profileConfirmBypass); a pending sheet or picker is cancelled, and a panel's close callback
    /// runs once. The editor's draft goes with the modal.
    /// </summary>
    internal void DismissModal()
    {
        // A true result from ConfirmProfileDismiss stops the close. The callback is captured first
        // and invoked last, after all editor state is reset, so it sees the host already closed.
        if (ConfirmProfileDismiss()) return;
        var closed = panelClosed52;
        panelClosed52 = null;
        nestedModalCancel?.Invoke();
        ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Collapsed;
        nestedModalCancel = null; settingsPromptVisible = false; musicEditorNavigation66 = false;
        profileDraft = null; profileEditorOriginal = null; refreshProfilePreview = null; profileModal = null;
        closed?.Invoke();
    }

    /// <summary>Closes the open panel but not the profile editing behind it: its close callback runs once.</summary>
    void ClosePanel52()
    {
        // Unlike DismissModal, this keeps profileDraft, the editor state and nestedModalCancel, so
        // the profile editing behind the panel survives.
        var closed = panelClosed52;
        panelClosed52 = null;
        ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Collapsed;
        closed?.Invoke();
    }

    /// <summary>The entrance of the player's popups (ClipPlayer.AnimatePopup36): a fade while it drops 8 px into place from 97 %.</summary>
    void AnimatePopup(FrameworkElement element)
    {
        // Gives the element the window's font, so popups hosted outside the normal tree still use
        // it.
        TextElement.SetFontFamily(element, FontFamily);
        element.RenderTransformOrigin = new Point(.5, 0);
        var scale = new ScaleTransform(.97, .97);
        var drop = new TranslateTransform(0, -8);
        element.RenderTransform = new TransformGroup { Children = { scale, drop } };
        var time = TimeSpan.FromMilliseconds(210);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, time));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, time) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, time) { EasingFunction = ease });
        drop.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, time) { EasingFunction = ease });
    }
    /// <summary>
    /// Self-check: starts capture at 60 fps and 1080 with no audio, hides the window and waits 8 s.
    /// It sums processor time of the video worker processes and divides by elapsed time and core
    /// count. Example: 4000 ms CPU over 8000 ms on 8 cores gives 6.25. Exit is awaited whether the
    /// check passed or failed.
    /// </summary>
    internal async Task VerifyCaptureCost32(string root)
    {
        Directory.CreateDirectory(root);
        try
        {
            var settings = new Preferences { Fps = 60, Resolution = 1080, EnabledAudio = new(), AutoBuffer = false };
            await engine.Start(settings, Path.Combine(root, "Clips"));
            // The worker processes are taken once, and the starting CPU total is read after Start,
            // so startup work is not counted.
            var workers = engine.Videos.Select(v => v.Process).ToArray();
            var start = workers.Sum(p => p.TotalProcessorTime.TotalMilliseconds);
            var clock = Stopwatch.StartNew();
            Hide();
            await Task.Delay(8000);
            var cpu = workers.Sum(p => p.TotalProcessorTime.TotalMilliseconds) - start;
            var results = engine.Videos.Select(v => new
            {
                v.Name,
                mode = v.CaptureMode,
                v.Width,
                v.Height,
                priority = v.Process.PriorityClass.ToString(),
                segments = v.Segments().Count
            }).ToArray();
            // Any video with fewer than 4 segments after the wait counts as a failed capture.
            if (results.Any(v => v.segments < 4)) throw new IOException("Capture failed to produce steady segments.");
            Store.Write(Path.Combine(root, "result.json"), new
            {
                ok = true,
                encoder = engine.Encoder,
                fps = settings.Fps,
                macPercent = cpu / clock.Elapsed.TotalMilliseconds / Environment.ProcessorCount * 100,
                cores = Environment.ProcessorCount,
                seconds = clock.Elapsed.TotalSeconds,
                videos = results,
                hidden = false
            });
        }
        catch (Exception error)
        {
            Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = error.ToString() });
        }
        await Exit();
    }
}
