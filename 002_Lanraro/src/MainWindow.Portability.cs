/*
 * Nested helper classes give MainWindow's callbacks their own state. They cover filtering clips by
 * device id, saving rendered elements as PNG files, timing gaps between ticks, the screenshot page
 * with its per-monitor buttons, and one open chat. Callers fill each helper's public fields
 * (owner, root, clip and so on) before calling its methods, because no constructor sets them. In
 * the chat, IsOpen is checked after each await before touching the UI. Close cancels the token
 * source, and PollMessages disposes it when its loop ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Lanraro;

public partial class MainWindow
{
    /// <summary>
    /// Holds a remembered clip and the device ids to keep; selected must be set before either
    /// predicate runs.
    /// </summary>
    private sealed class ClipFilter
    {
        public Clip saved;
        public List<string> selected;

        internal void Remember(Clip c)
        {
            saved = c;
        }

        internal bool IsCaptureDropped(AudioCapture a)
        {
            // A capture is kept only when its device is selected and it is the default mix. For
            // example, with selected = {A}, a capture on A whose DefaultMix is false is still
            // dropped.
            return !selected.Contains(a.DeviceId) || !a.DefaultMix;
        }

        internal bool IsTrackDropped(Track a)
        {
            // Tracks only need a selected device; there is no default-mix test here.
            return !selected.Contains(a.DeviceId);
        }
    }

    /// <summary>
    /// Renders an element to a PNG named after the caller's name inside root.
    /// </summary>
    private sealed class ScreenCapture
    {
        public MainWindow owner;
        public string root;

        internal void Save(string name, FrameworkElement target)
        {
            // Refreshes layout so ActualWidth and ActualHeight reflect the element's current size
            // before the bitmap is sized from them.
            owner.UpdateLayout();
            // At 96 DPI one pixel equals one layout unit; the int casts truncate, so a width of
            // 120.7 gives a 120-pixel image.
            var bitmap = new RenderTargetBitmap((int)target.ActualWidth, (int)target.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(target);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create replaces any existing file with the same name.
            using (var file = File.Create(Path.Combine(root, name + ".png")))
            {
                encoder.Save(file);
            }
        }

        internal bool IsTile(Button b)
        {
            // Reference comparison: true only when the button uses the exact LanraroTile resource
            // instance.
            return b.Style == (Style)owner.FindResource("LanraroTile");
        }
    }

    /// <summary>
    /// Saves the same PNG as ScreenCapture; IsTile and IsTileButton perform the identical style
    /// test.
    /// </summary>
    private sealed class TileCapture
    {
        public MainWindow owner;
        public string root;

        internal void Save(string name, FrameworkElement target)
        {
            owner.UpdateLayout();
            var image = new RenderTargetBitmap((int)target.ActualWidth, (int)target.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            image.Render(target);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(image));
            using (var stream = File.Create(Path.Combine(root, name + ".png")))
            {
                png.Save(stream);
            }
        }

        internal bool IsTile(Button b)
        {
            return b.Style == (Style)owner.FindResource("LanraroTile");
        }

        internal bool IsTileButton(Button b)
        {
            return b.Style == (Style)owner.FindResource("LanraroTile");
        }
    }

    /// <summary>
    /// Stores only the last clip handed to Remember.
    /// </summary>
    private sealed class ClipHolder
    {
        public Clip saved;

        internal void Remember(Clip c)
        {
            saved = c;
        }
    }

    /// <summary>
    /// Combines an offset-free snapshot with a tick timer that records gaps longer than 80 ms,
    /// tagged with the current phase text.
    /// </summary>
    private sealed class CaptureProbe
    {
        public MainWindow owner;
        public string root;
        public Stopwatch beat;
        public double maxBeat;
        public double lastBeat;
        public List<object> stalls;
        public string phase;

        internal BitmapSource Snapshot(string name, FrameworkElement target)
        {
            owner.UpdateLayout();
            // The bitmap uses truncated sizes while the drawn rectangle uses exact sizes, so a
            // fractional edge is clipped.
            var bitmap = new RenderTargetBitmap((int)target.ActualWidth, (int)target.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // The absolute Viewbox matches the drawn rectangle, so the brush maps the element
                // 1:1 at the origin rather than wherever it sits in its parent.
                var brush = new VisualBrush(target)
                {
                    Stretch = Stretch.Fill,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, target.ActualWidth, target.ActualHeight)
                };
                context.DrawRectangle(brush, null, new Rect(0, 0, target.ActualWidth, target.ActualHeight));
            }
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(Path.Combine(root, name + ".png")))
            {
                encoder.Save(file);
                // The PNG is written first; the file stream closes as the method returns the
                // in-memory bitmap.
                return bitmap;
            }
        }

        /// <summary>
        /// Measures time since the previous tick and keeps the largest gap in maxBeat.
        /// </summary>
        internal void OnTick(object sender, EventArgs e)
        {
            double elapsed = beat.Elapsed.TotalMilliseconds;
            maxBeat = Math.Max(maxBeat, elapsed - lastBeat);
            // Example: lastBeat 100 and elapsed 250 give a 150 ms gap, which is recorded as a
            // stall with the current phase.
            if (elapsed - lastBeat > 80)
            {
                stalls.Add(new { phase, gap = elapsed - lastBeat });
            }
            // Updated last so the next tick measures from this one.
            lastBeat = elapsed;
        }
    }

    /// <summary>
    /// State for an open screenshot: selected indexes clip.Videos, and the controls are kept so Fit
    /// and the monitor buttons can resize or restyle them.
    /// </summary>
    private sealed class ScreenshotView
    {
        public MainWindow owner;
        public Clip clip;
        public int selected;
        public Image image;
        public List<Button> monitorButtons;
        public Grid view;
        public DockPanel heading;
        public WrapPanel toolbar;

        internal void Reopen()
        {
            owner.OpenScreenshot(clip);
        }

        internal void OnBack(object sender, RoutedEventArgs e)
        {
            owner.ShowClips(0);
        }

        internal void OnReveal(object sender, RoutedEventArgs e)
        {
            // The path is quoted so folders with spaces still open in Explorer with the file
            // highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + clip.Videos[selected].File + "\"") { UseShellExecute = true });
        }

        internal async void OnRename(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace answer leaves the name unchanged; otherwise the trimmed name
            // is saved and the page is rebuilt to show it.
            var name = await owner.Prompt("Rename screenshot", clip.Name);
            if (!string.IsNullOrWhiteSpace(name))
            {
                clip.Name = name.Trim();
                ClipLibrary.Write(clip);
                owner.OpenScreenshot(clip);
            }
        }

        internal void Fit()
        {
            // Layout events can still fire after navigating away, so sizing runs only while this
            // view is Body's direct child.
            if (view.Parent != owner.Body)
            {
                return;
            }
            // Body's scale converts the scroll viewer's height into Body units. Example: 900 / 1.5
            // = 600, minus margins 20 + 20 and 4, gives 556; the result never drops below 180.
            double scale = owner.Body.LayoutTransform is ScaleTransform transform ? transform.ScaleY : 1;
            double height = Math.Max(180, owner.ContentScroll.ActualHeight / Math.Max(0.1, scale) - owner.Body.Margin.Top - owner.Body.Margin.Bottom - 4);
            // Assigns only on a real change or when the height is still NaN (Auto). Fit runs on
            // layout changes, so rewriting an equal height would trigger needless extra passes.
            if (Math.Abs(view.Height - height) > 0.5 || double.IsNaN(view.Height))
            {
                view.Height = height;
            }
            // Image room is what remains after the heading, the toolbar and 30 units, with at
            // least 40. Example: 556 − 50 − 40 − 30 = 436, so MaxHeight becomes 418.56.
            double room = Math.Max(40, height - heading.ActualHeight - toolbar.ActualHeight - 30);
            image.MaxHeight = room * 0.96;
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            Fit();
        }

        internal void OnLayoutChanged(object sender, EventArgs e)
        {
            Fit();
        }
    }

    private sealed class MonitorChoice
    {
        public int index;
        public ScreenshotView view;

        /// <summary>
        /// Each button's content must be a StackPanel holding a MonitorGlyph then a TextBlock, or
        /// these casts throw.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            view.selected = index;
            view.image.Source = LoadImage(view.clip.Videos[index].File, 0);
            for (int i = 0; i < view.monitorButtons.Count; i++)
            {
                var panel = (StackPanel)view.monitorButtons[i].Content;
                ((MonitorGlyph)panel.Children[0]).Enabled = i == index;
                ((TextBlock)panel.Children[1]).Foreground = i == index ? Theme.Ink : Theme.Muted;
                // The chosen monitor is fully opaque and uses Ink; the others fade to 0.55 and use
                // Muted.
                view.monitorButtons[i].Opacity = i == index ? 1 : 0.55;
            }
        }
    }

    private sealed class VisualExporter
    {
        public string root;
        public MainWindow owner;

        /// <summary>
        /// Unlike the other capture helpers, this rounds sizes up, so 120.2 becomes 121, and it
        /// fails instead of rendering a zero-sized image.
        /// </summary>
        internal void Export(FrameworkElement visual, string name)
        {
            visual.UpdateLayout();
            int width = (int)Math.Ceiling(visual.ActualWidth);
            int height = (int)Math.Ceiling(visual.ActualHeight);
            if (width < 1 || height < 1)
            {
                throw new IOException("Empty visual: " + name);
            }
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(Path.Combine(root, name + ".png")))
            {
                encoder.Save(file);
            }
        }

        internal bool IsTile(Button b)
        {
            // Style is compared with an object here, so this is a reference check against the
            // resource instance.
            return b.Style == owner.FindResource("LanraroTile");
        }
    }

    private sealed partial class ChatSession
    {
        public Grid layout;
        public Border modal;
        public MainWindow owner;
        public string user;
        public Border profileSlot;
        public SocialProfile person;
        public StackPanel attachmentRow;
        public string chosenImage;
        public SharedMedia52 uploadedImage;
        public string pendingId;
        public long draftVersion;
        public Button attach;
        public bool busy;
        public long last;
        public CancellationTokenSource liveCancel53;
        public HashSet<long> shown;
        public StackPanel messages;
        public ScrollViewer scroll;
        public long lastRead;
        public bool sending;
        public TextBlock status;
        public Button send;
        public string peer;
        public TextBox input;
        public Func<Task> refresh;

        /// <summary>
        /// Keeps the chat area 105 units shorter than the modal, with a floor of 220.
        /// </summary>
        internal void OnModalSizeChanged(object sender, SizeChangedEventArgs e)
        {
            layout.Height = Math.Max(220, modal.ActualHeight - 105);
        }

        /// <summary>
        /// Counts as open only while the modal is shown and the signed-in user is still the one
        /// this chat was opened for, so signing out or switching accounts ends it.
        /// </summary>
        internal bool IsOpen()
        {
            if (owner.ModalHost.Children.Contains(modal))
            {
                return owner.account?.Username == user;
            }
            return false;
        }

        internal async Task LoadProfile()
        {
            // IsOpen is passed as a callback so profile loading can check liveness itself after
            // its own awaits.
            await owner.LoadChatProfile(profileSlot, person, user, IsOpen);
        }

        internal async void OnProfileClick(object sender, RoutedEventArgs e)
        {
            // The modal is dismissed before the profile opens in the main view.
            owner.DismissModal();
            await owner.Guard(OpenProfile);
        }

        internal Task OpenProfile()
        {
            return owner.ShowRemoteProfile(person.Username);
        }

        internal Task BackToFriends()
        {
            owner.DismissModal();
            owner.ShowFriends(null);
            return Task.CompletedTask;
        }

        internal void ClearActiveChat()
        {
            owner.activeChat52 = null;
        }

        internal void ShowAttachment()
        {
            // Rebuilds the preview row from scratch and hides it when no image is chosen.
            attachmentRow.Children.Clear();
            attachmentRow.Visibility = chosenImage == null ? Visibility.Collapsed : Visibility.Visible;
            if (chosenImage == null)
            {
                return;
            }
            var preview = owner.ProfileImage(chosenImage);
            preview.Width = 85;
            preview.Height = 64;
            preview.Stretch = Stretch.Uniform;
            attachmentRow.Children.Add(preview);
            attachmentRow.Children.Add(owner.Action("Remove", (_, _) => SetAttachment(null)));
        }

        internal void OnRemoveAttachment(object sender, RoutedEventArgs e)
        {
            SetAttachment(null);
        }

        /// <summary>
        /// Any attachment change drops the uploaded media and pendingId, since those belonged to
        /// the previous draft, and bumps the draft version.
        /// </summary>
        internal void SetAttachment(string path)
        {
            chosenImage = path;
            uploadedImage = null;
            pendingId = null;
            draftVersion++;
            ShowAttachment();
        }

        internal async void OnAttach(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Images and GIFs|*.png;*.gif;*.jpg;*.jpeg;*.webp" };
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }
            // Disabled during checks and conversion so a second pick cannot start; finally
            // re-enables it even on failure.
            attach.IsEnabled = false;
            try
            {
                string file = dialog.FileName;
                // The limit is 10 × 1024 × 1024 bytes, matching the message.
                if (new FileInfo(file).Length > 10485760)
                {
                    throw new IOException("Choose an image smaller than 10 MB.");
                }
                // Formats other than PNG and GIF are converted to one PNG frame in UserFolder,
                // narrowed to at most 2048 pixels wide with height keeping the aspect. A 4000-wide
                // JPEG becomes 2048 wide; a 1200-wide one keeps its size.
                if (!new[] { ".png", ".gif" }.Contains(Path.GetExtension(file).ToLowerInvariant()))
                {
                    string converted = Path.Combine(owner.UserFolder, "chat-" + Guid.NewGuid().ToString("N") + ".png");
                    await Media.Run(["-y", "-v", "error", "-i", file, "-vf", "scale=w='min(2048,iw)':h=-1", "-frames:v", "1", converted], null, 180000);
                    file = converted;
                }
                // The chat may have closed during conversion, so the attachment is set only if it
                // is still open.
                if (IsOpen())
                {
                    SetAttachment(file);
                }
            }
            catch (Exception ex)
            {
                owner.Notify(ex.Message);
            }
            finally
            {
                attach.IsEnabled = true;
            }
        }

        internal async Task LoadMedia(Border slot, SharedMedia52 media)
        {
            try
            {
                // Both the result and the failure placeholder are placed only if the chat is still
                // open once loading finishes.
                var element = await owner.MessageMedia52(media, user);
                if (IsOpen())
                {
                    slot.Child = element;
                }
            }
            catch (Exception ex)
            {
                Store.Log("Chat image: " + ex.Message);
                if (IsOpen())
                {
                    slot.Child = owner.Text("Image unavailable", 14, true);
                }
            }
        }

        internal void OnDraftChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the text invalidates pendingId and bumps the draft version, as an attachment
            // change does.
            pendingId = null;
            draftVersion++;
        }

        internal async void OnSendClick(object sender, RoutedEventArgs e)
        {
            await SendMessage();
        }

        internal async void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if (IsChatSendKey64(e.Key, Keyboard.Modifiers))
            {
                // Marking the key handled stops the TextBox from processing it as normal input
                // once it counts as a send key.
                e.Handled = true;
                await SendMessage();
            }
        }

        internal Task ReloadMessages()
        {
            return LoadMessages(false);
        }

        internal void Close()
        {
            try
            {
                liveCancel53.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The polling loop has already ended and released its token source.
            }
            owner.activeChat52 = null;
            owner.chatComposerProbe64 = null;
            // Clears the shared refresh only if it is still this session's delegate, so a newer
            // chat's refresh survives.
            if (owner.refreshCurrentChat == refresh)
            {
                owner.refreshCurrentChat = null;
            }
        }

        internal async Task PollMessages()
        {
            // The first load passes false; each loop iteration then passes true.
            await LoadMessages(false);
            while (IsOpen() && !liveCancel53.IsCancellationRequested)
            {
                await LoadMessages(true);
                try
                {
                    // Polls every second while status shows text and every 200 ms otherwise;
                    // cancellation from Close ends the wait and the loop.
                    await Task.Delay(status.Text.Length > 0 ? 1000 : 200, liveCancel53.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            // The token source is disposed here when polling stops, which is why Close tolerates
            // ObjectDisposedException.
            liveCancel53.Dispose();
        }
    }
}
