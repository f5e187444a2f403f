using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;

namespace Lanraro;

public partial class MainWindow : Window
{
    static List<object> GifInventory70(Visual root)
    {
        var found = new List<object>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        var dpi = PresentationSource.FromVisual(root)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            if (item is AnimatedProfileImage image && image.IsVisible && image.ActualWidth > 0)
            {
                // Bounds are converted to device pixels: at 150% scaling, 100 units become 150
                // pixels. Without a presentation source the identity matrix leaves them in layout
                // units.
                var bounds = image.TransformToAncestor(root).TransformBounds(new(0, 0, image.ActualWidth, image.ActualHeight)); bounds.Transform(dpi);
                found.Add(new
                {
                    asset = Path.GetFileName(XamlAnimatedGif.AnimationBehavior.GetSourceUri(image)?.LocalPath ?? "(not started)"), playing = !image.Paused,
                    width = Math.Round(bounds.Width), height = Math.Round(bounds.Height), source = image.Source is BitmapSource source ? $"{source.PixelWidth}x{source.PixelHeight}" : "?"
                });
            }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++) pending.Push(VisualTreeHelper.GetChild(item, i));
        }
        return found;
    }

    async Task<object> Sample70(TimeSpan length)
    {
        var process = Process.GetCurrentProcess(); var gaps = new List<double>();
        var last = TimeSpan.Zero; int frames = 0;
        int ui = GetCurrentThreadId70();
        var before = ThreadTimes(); var cpu0 = process.TotalProcessorTime; var wall = Stopwatch.StartNew();
        void Capture(object? _, EventArgs __)
        {
            // WPF raises CompositionTarget.Rendering with RenderingEventArgs, so the cast holds.
            // RenderingTime repeats when no new frame is composed, which then records a zero gap.
            var value = (RenderingEventArgs)__; frames++;
            // The first frame only sets the baseline, so there is one gap fewer than there are
            // frames.
            if (last != TimeSpan.Zero) gaps.Add((value.RenderingTime - last).TotalMilliseconds);
            last = value.RenderingTime;
        }
        CompositionTarget.Rendering += Capture; await Task.Delay(length); CompositionTarget.Rendering -= Capture;
        var after = ThreadTimes(); double seconds = wall.Elapsed.TotalSeconds;
        var sorted = gaps.OrderBy(g => g).ToArray();
        double Percentile(double share) => sorted.Length == 0 ? 0 : sorted[(int)((sorted.Length - 1) * share)];
        // Dividing CPU milliseconds by seconds × 10 gives percent of one core: 500 ms of CPU over
        // 5 s is 500 / 50 = 10%. A thread can reach at most 100%. The whole-process figure below
        // can exceed 100% on several cores.
        var threads = after.Select(p => (p.Key, (p.Value - before.GetValueOrDefault(p.Key)).TotalMilliseconds / (seconds * 10))).OrderByDescending(p => p.Item2).Take(5).Select(p => $"{p.Key}:{p.Item2:0.0}%").ToArray();
        return new { fps = Math.Round(frames / seconds, 1), p50Ms = Math.Round(Percentile(0.5), 1), p95Ms = Math.Round(Percentile(0.95), 1), maxMs = Math.Round(sorted.LastOrDefault(), 1), over34ms = gaps.Count(g => g > 34), appCpuPercent = Math.Round((process.TotalProcessorTime - cpu0).TotalMilliseconds / (seconds * 10), 1), hottestThreads = string.Join(' ', threads), at = DateTime.UtcNow - wall.Elapsed };
    }

    /// <summary>
    /// Processor time of each thread of this process, by thread id.
    /// </summary>
    static Dictionary<int, TimeSpan> ThreadTimes()
    {
        using var process = Process.GetCurrentProcess();
        return process.Threads.Cast<ProcessThread>().ToDictionary(thread => thread.Id, thread => thread.TotalProcessorTime);
    }

    static void Unused70() { }

    internal int PopsCompleted70 { get; private set; }

    void PopIn70(FrameworkElement popup, Action? settled = null)
    {
        popup.Opacity = 0;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Runs at Loaded priority so sizes are known. It animates the largest bordered Border
            // covering at least 80% of this window in both directions. Otherwise the popup is made
            // visible at once, so it is never left at opacity 0.
            var hit = popup as Border ?? Descendants<Border>(popup).OrderByDescending(b => b.ActualWidth * b.ActualHeight).FirstOrDefault(b => b.ActualWidth >= ActualWidth * 0.8 && b.ActualHeight >= ActualHeight * 0.8 && b.BorderThickness.Left >= 1);
            if (hit != null) AnimatePopup(hit);
            else popup.Opacity = 1;
        }));
    }

    static void WarmEditorArt70()
    {
        // Only the first call starts the warm-up; later calls reuse the same task. Errors are
        // logged, so the task does not fault.
        editorArt70 ??= Task.Run(() =>
        {
            try
            {
                for (int n = 1; n <= 30; n++) ProfileArt.Thumbnail70(n);
                var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Nameplates");
                foreach (var file in Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.png") : Array.Empty<string>()) ThumbCache70.Load(file, 500);
            }
            catch (Exception e) { Store.Log("Editor art warm-up: " + e.Message); }
        });
    }

    static Action DeferOffscreenChoices70(Panel options, int keep = 6)
    {
        var moved = new List<(Panel Parent, List<UIElement> Children)>();
        foreach (var shelf in options.Children.OfType<UniformGrid>())
            if (shelf.Children.Count > keep)
            {
                // The extras are copied to a list first, because removing children while
                // enumerating the live collection would throw.
                var extra = shelf.Children.Cast<UIElement>().Skip(keep).ToList();
                foreach (var item in extra) shelf.Children.Remove(item);
                moved.Add((shelf, extra));
            }
        return () =>
        {
            // Restores each shelf by inserting its saved children backwards at index keep, which
            // rebuilds the original order: with keep 6 and extras [G, H], H goes in at 6, then G
            // at 6 pushes H to 7. Each shelf must still hold at least keep children, or Insert
            // throws.
            for (int i = moved.Count - 1; i >= 0; i--) for (int j = moved[i].Children.Count - 1; j >= 0; j--) moved[i].Parent.Children.Insert(keep, moved[i].Children[j]);
        };
    }

    static BitmapSource FrameBitmap70(bool avatar, int style)
    {
        if (frameSamples70.TryGetValue((avatar, style), out var cached)) return cached;
        const double w = 96; double h = avatar ? 96 : 76;
        FrameworkElement frame = avatar ? new AvatarFrame(style) { Width = w, Height = h } : new ProfileFrame(style) { Width = w, Height = h };
        // The element is not in a visual tree, so it is measured and arranged by hand; otherwise
        // it would render with no size.
        frame.Measure(new Size(w, h)); frame.Arrange(new(0, 0, w, h));
        // Renders at 192 DPI, twice the layout size: a 96×76 frame becomes 192×152 pixels, staying
        // sharp at high scaling.
        var bitmap = new RenderTargetBitmap((int)(w * 2), (int)(h * 2), 192, 192, PixelFormats.Pbgra32);
        // Frozen so the one cached bitmap can be shared by every Image that shows it.
        bitmap.Render(frame); bitmap.Freeze(); frameSamples70[(avatar, style)] = bitmap; return bitmap;
    }

    static FrameworkElement FrameSample70(bool avatar, int style) => new WpfControls.Image { Source = FrameBitmap70(avatar, style), Width = 96, Height = avatar ? 96 : 76, HorizontalAlignment = HorizontalAlignment.Center };

    void WarmAvatarFrames70()
    {
        // Indexes start at 1, so style 0 of either kind is not pre-rendered.
        var pending = new Queue<(bool, int)>(Enumerable.Range(1, AvatarFrame.Names.Length - 1).Select(i => (true, i)).Concat(Enumerable.Range(1, ProfileFrame.Names.Length - 1).Select(i => (false, i))));
        void Step()
        {
            // Renders two bitmaps per idle turn, keeping each dispatch short so input stays
            // responsive.
            for (int count = 0; count < 2 && pending.Count > 0; count++) { var (avatar, index) = pending.Dequeue(); FrameBitmap70(avatar, index); }
            if (pending.Count > 0) Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Step));
        }
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Step));
    }

    FrameworkElement ColorPopupButton70(string label, string value, Action<string> apply)
    {
        var host = new StackPanel { Margin = new Thickness(0, 6, 0, 6), Children = { Text(label, 17, true) } };
        var swatch = new Border
        {
            Width = 26, Height = 26, CornerRadius = new(6), BorderBrush = Theme.Ink,
            BorderThickness = new(1), Background = ProfileBrush(value, "#100C12"), Margin = new(0, 0, 10, 0)
        };
        var code = new TextBlock { Text = value.ToUpperInvariant(), VerticalAlignment = VerticalAlignment.Center, FontSize = 15 };
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(swatch); face.Children.Add(code);
        var button = Action("", (_, _) => { }); button.Content = face; button.HorizontalAlignment = HorizontalAlignment.Left; button.Padding = new(10, 6, 14, 6); host.Children.Add(button);
        Popup? popup = null;
        button.Click += (_, _) =>
        {
            // A click while open only closes. Otherwise a new picker opens, starting from the
            // colour currently shown.
            if (popup?.IsOpen == true) { popup.IsOpen = false; return; }
            var visual = new VisualColorPicker(code.Text);
            visual.ColorChanged += hex =>
            {
                swatch.Background = ProfileBrush(hex, "#100C12");
                code.Text = hex.ToUpperInvariant(); apply(hex);
            };
            var shell = new Border
            {
                Child = visual, Padding = new(12), Background = new SolidColorBrush(Color.FromRgb(14, 10, 18)),
                BorderBrush = Theme.Pink, BorderThickness = new(1), CornerRadius = new(12),
                LayoutTransform = new ScaleTransform(preferences.InterfaceScale, preferences.InterfaceScale)
            };
            popup = new()
            {
                Child = shell, PlacementTarget = button, Placement = PlacementMode.Bottom,
                VerticalOffset = 6, StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.None
            };
            popup.Opened += (_, _) => AnimatePopup(shell);
            popup.IsOpen = true;
        };
        return host;
    }

    internal async Task TraceEntry(string folder)
    {
        var root = Path.Combine(AppContext.BaseDirectory, "EntryReport"); Directory.CreateDirectory(root);
        verifyingCore = true;
        var operations = new Dictionary<DispatcherOperation, double>(); double last = 0, maxGap = 0; var beats = new List<object>();
        // The timer runs at Send priority every 5 ms. The gap between ticks measures how long the
        // dispatcher was blocked, and gaps over 25 ms are recorded with the operations still
        // running.
        var timer = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(5) };
        timer.Tick += (_, _) =>
        {
            double now = EntryTrace.Now, gap = now - last; last = now;
            maxGap = Math.Max(maxGap, gap);
#if LEFT_OUT // Dispatcher.HasPendingInput and DispatcherOperation.Target are members WPF does not have
            if (gap > 25) beats.Add(new { label = EntryTrace.At, gap, inputPending = Dispatcher.HasPendingInput,
                operations = operations.Where(item => item.Key.Status != DispatcherOperationStatus.Completed).Select(item => new { priority = item.Key.Priority.ToString(), pendingMs = now - item.Value, target = item.Key.Target?.ToString(), operation = item.Key.ToString() }).ToArray() });
#else
            if (gap > 25) beats.Add(new { label = EntryTrace.At, gap,
                operations = operations.Where(item => item.Key.Status != DispatcherOperationStatus.Completed).Select(item => new { priority = item.Key.Priority.ToString(), pendingMs = now - item.Value, operation = item.Key.ToString() }).ToArray() });
#endif
        };
        // Operation start times are kept so each recorded gap can show how long every unfinished
        // operation has been pending.
        DispatcherHookEventHandler started = (_, e) => operations[e.Operation] = EntryTrace.Now;
        DispatcherHookEventHandler completed = (_, e) => operations.Remove(e.Operation);
        try
        {
            // Shows the clip list and waits before tracing starts, so that settling work is not
            // measured.
            ShowClips(0); await Task.Delay(1500);
            var clip = Store.Read<Clip>(Path.Combine(folder, "clip.json"), null); clip.Folder = folder;
            EntryTrace.Enabled = true;
            Dispatcher.Hooks.OperationStarted += started;
            Dispatcher.Hooks.OperationCompleted += completed;
            // Resets the baseline just before starting, so the first gap does not include the
            // setup delay.
            last = EntryTrace.Now; timer.Start();
            for (int i = 0; i < 8; i++)
            {
                using (EntryTrace.Measure("entry/" + i)) { OpenClip(clip); await player!.VerifyAutomaticStart(); await Task.Delay(150); }
                using (EntryTrace.Measure("back/" + i)) { ShowClips(0); await Task.Delay(350); }
            }
            // Throwing sends the run to the catch block, which records ok = false.
            if (maxGap > 90) throw new IOException("Entry UI heartbeat exceeded 90 ms: " + maxGap);
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, maxGap, beats });
        }
        catch (Exception e) { Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = e.ToString(), maxGap, beats }); }
        finally
        {
            EntryTrace.Save(Path.Combine(root, "spans.json")); EntryTrace.Enabled = false; timer.Stop();
            Dispatcher.Hooks.OperationStarted -= started;
            Dispatcher.Hooks.OperationCompleted -= completed;
            player?.Dispose();
            // Polls at most 100 times, 25 ms apart, for pending video cleanup before
            // shutting down.
            for (int i = 0; i < 100 && SoftwareVideo.PendingCleanup > 0; i++) await Task.Delay(25);
            // The application always shuts down after the self-test, whether it passed or failed.
            Application.Current.Shutdown();
        }
    }

    async Task AddFavoriteFromLibrary53(Clip clip)
    {
        if (account == null) return;
        if (account.Showcase.Count >= 6) { Notify("You can share up to six favorite clips."); return; }
        ChooseMonitor55(clip); await Task.CompletedTask;
    }

    async Task UploadFavorite53(string input)
    {
        if (account == null) return;
        try
        {
            Notify("Preparing favorite clip…");
            var output = Path.Combine(UserFolder, "favorite-" + Guid.NewGuid().ToString("N") + ".mp4");
            await EncodeFavorite52(input, output);
            // 26,214,400 bytes is 25 × 1024 × 1024, the 25 MB limit, checked on the encoded file.
            if (new FileInfo(output).Length > 26_214_400) throw new IOException("Choose a shorter clip. Maximum 25 MB.");
            var media = await UploadMedia55("clip", output, "");
            var thumbnail = output + ".png";
            // Takes the first frame as the thumbnail, at most 480 pixels wide. h=-1 keeps the
            // aspect ratio.
            await Media.Run(["-y", "-v", "error", "-i", output, "-vf", "scale=w='min(480,iw)':h=-1", "-frames:v", "1", thumbnail], null, 180000);
            await UploadMedia55("clip-thumbnail", thumbnail, media.Id);
            // The id is added to the showcase only after both uploads succeed; any failure just
            // shows its message.
            account.Showcase.Add(media.Id); SaveProfile(); await SocialService.UploadProfile(account); Notify("Added to Favorite clips");
        }
        catch (Exception e) { Notify(e.Message); }
    }

    FrameworkElement FavoritePreview53(Account person, bool own)
    {
        var layer = new Grid { Width = 216, Height = 112, Background = ProfileBrush("#241728", "#100C12") };
        var image = new WpfControls.Image { Stretch = Stretch.UniformToFill, Opacity = .9 };
        layer.Children.Add(image);
        layer.Children.Add(new Border { Background = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(245, 10, 7, 17), 90) });
        var label = new TextBlock { Text = "▶  Favorite clips", FontSize = 15, Foreground = Theme.Ink, Margin = new(15,0,15,12), VerticalAlignment = VerticalAlignment.Bottom };
        layer.Children.Add(label);
        var frame = new Border { Padding = new(0), CornerRadius = new(8), Background = Brushes.Transparent, Child = layer, BorderBrush = ProfileBrush("#A083A0", "#100C12"), BorderThickness = new(0) };
        var button = PlainButton53(frame, "Favorite clips", async (_, _) => { await OpenShowcase52(person, own); }); button.Padding = new(0); button.Background = Brushes.Transparent; button.Margin = new(18, 0, 0, 0); Pulse53(button);
        int hoverGeneration = 0;
        SoftwareVideo? videoPreview = null;
        var previewClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
#if LEFT_OUT // another program's SoftwareVideo (Preview, Frame event, Start, LoopCompleted, Restart)
        // Every 3 s, a preview whose loop has finished is restarted.
        previewClock.Tick += (_, _) => { if (videoPreview?.LoopCompleted == true) videoPreview.Restart(); };
#endif
        button.MouseEnter += async (_, _) =>
        {
            // Every enter and leave bumps the generation, so work started by an earlier hover
            // drops its result once the pointer has moved on.
            int generation = ++hoverGeneration;
            // Only the first showcase clip is previewed; an empty showcase shows nothing.
            var id = person.Showcase.FirstOrDefault(); if (string.IsNullOrEmpty(id)) return;
            try
            {
#if LEFT_OUT // another program's SoftwareVideo (Preview, Frame event, Start, LoopCompleted, Restart)
                if (own)
                {
                    var file = FavoriteFile53(id, ".mp4");
                    if (!File.Exists(file) || generation != hoverGeneration || !button.IsMouseOver) return;
                    videoPreview = SoftwareVideo.Preview($"library://{id}", new(216, 112));
                    videoPreview.Frame += picture => { if (generation == hoverGeneration && button.IsMouseOver) image.Source = picture.Frame; };
                    videoPreview.Failed += () => { if (generation == hoverGeneration) Store.Log(videoPreview.Error!.Message); };
                    if (!await videoPreview.Start(file, 230)) videoPreview = null;
                    previewClock.Start();
                    return;
                }
#endif
                var file2 = FavoriteFile53(id, ".png");
                if (generation == hoverGeneration && File.Exists(file2)) image.Source = LoadImage(file2, 216);
            }
            catch (Exception e) { Store.Log(e.Message); }
        };
        button.MouseLeave += (_, _) => { hoverGeneration++; videoPreview?.Dispose(); videoPreview = null; previewClock.Stop(); };
        button.Unloaded += new RoutedEventHandler((_, _) => { hoverGeneration++; videoPreview?.Dispose(); previewClock.Stop(); });
        WireFavorite52(person, own, button, layer, image, previewClock);
        return button;
    }

    string FavoriteFile53(string id, string extension)
    {
        var folder = Path.GetFullPath(Path.Combine(UserFolder, "favorites"));
        var file = Path.GetFullPath(Path.Combine(folder, id + extension));
        // The full-path prefix check keeps the file inside the favorites folder: an id such as
        // "../x" resolves to a file beside the folder and is rejected. The trailing separator
        // stops a sibling like "favorites2" from passing, and the comparison ignores case as
        // Windows paths do.
        if (!file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid favorite clip id.");
        return file;
    }

    /// <summary>
    /// Uploads a shared asset of the signed-in user; a thumbnail names the media it belongs to.
    /// </summary>
    Task<SharedMedia52> UploadMedia55(string kind, string file, string parentId) => SocialService.UploadShared52(account!.Username, kind, file, parentId);
    void AddProfileHeader52(Account person, bool own)
    {
        var top = new DockPanel { Margin = new(0, 6, 0, 32) };
        // The right-docked preview is added before the title, because the last child of a
        // DockPanel fills the remaining space.
        var preview = FavoriteScreen52(person, own); DockPanel.SetDock(preview, Dock.Right); top.Children.Add(preview);
        var title = Text("Profile", 36, false); DockPanel.SetDock(title, Dock.Left); top.Children.Add(title);
        Body.Children.Add(top);
    }

    FrameworkElement FavoriteScreen52(Account person, bool own) => FavoritePreview53(person, own);

    async Task OpenShowcase52(Account person, bool own)
    {
        if (account == null) return;
        var panel = new StackPanel();
        panel.Children.Add(Text(own ? "Choose the clips you want to share on your profile." : PersonName(person) + " · Favorite clips", 17, true));
        var clips = new WrapPanel();
        panel.Children.Add(clips);
        ClipPlayer? previewPlayer = null; int selection = 0; int playToken = 0;
        var playHost = new Border();
        panel.Children.Add(playHost);
        var modal = OpenPanel52(panel, "Favorite clips", 900, null, () => { playToken++; previewPlayer?.Dispose(); previewPlayer = null; }, false);
        panelClosed52 = () => { playToken++; previewPlayer?.Dispose(); };
        var tiles = new List<(Button Tile, WpfControls.Image Image)>();
        for (int index = 0; index < person.Showcase.Count; index++)
        {
            var id = person.Showcase[index];
            var card = new StackPanel();
            var image = new WpfControls.Image { Width = 230, Height = 130, Stretch = Stretch.Uniform };
            card.Children.Add(image);
            card.Children.Add(Text("Clip " + (index + 1), 17, false));
            // Each card's info request starts at once; the thumbnail loader awaits it later.
            var infoTask = SocialService.SharedInfo52(account.Username, id);
            var open = PlainButton53(card, "Play favorite clip", (_, _) =>
            {
#if LEFT_OUT // another program's clip player (ClipPlayer52, LanraroPage's Clip generator.html page)
                var play = new Func<Task>(async () =>
                {
                    // Disposes the previous player first, so only one clip plays at a time.
                    previewPlayer?.Dispose(); playHost.Child = null;
                    int token = ++playToken;
                    Func<string, string> url = name => SocialService.ShareUri(name).AbsoluteUri;
                    var preview = ClipPlayer52("library://" + id, u =>
                    {
                        // Adding count − 1 before the modulo wraps backwards without going
                        // negative: with 3 clips, 0 becomes 2.
                        if (string.Equals(u, "prev", StringComparison.OrdinalIgnoreCase)) selection = (selection + person.Showcase.Count - 1) % person.Showcase.Count;
                        if (string.Equals(u, "next", StringComparison.OrdinalIgnoreCase)) selection = (selection + 1) % person.Showcase.Count;
                        return true;
                    }, play: true, url: name => name == "library://" + id ? url(name) : LanraroPage.Asset("Clip generator.html").AbsoluteUri);
                    await preview.WaitUntilReady(TimeSpan.FromSeconds(8));
                    if (token != playToken) { preview.Dispose(); return; }
                    previewPlayer = preview;
                    if (own)
                    {
                        var arrows = new Grid { Height = 54, Margin = new(0, 8, 0, 0) };
                        var previous = Action("‹ Previous"); previous.HorizontalAlignment = HorizontalAlignment.Left; previous.Width = 116;
                        var next = Action("Next ›"); next.HorizontalAlignment = HorizontalAlignment.Right; next.Width = 116;
                        previous.Click += (_, _) => preview.Post(new { type = "startButton", name = "prev" });
                        next.Click += (_, _) => preview.Post(new { type = "startButton", name = "next" });
                        arrows.Children.Add(previous); arrows.Children.Add(next); playHost.Child = new StackPanel { Children = { preview.Element, arrows } };
                    }
                    else playHost.Child = preview.Element;
                });
                _ = play();
#endif
            }); open.Content = card; open.Margin = new(8); open.Padding = new(9); clips.Children.Add(open);
            tiles.Add((open, image));
            if (own)
            {
                var remove = Action("Remove from Favorite clips", async (_, _) =>
                {
                    await SocialService.DeleteShared52(account, id);
                    // For the own profile, the button's parent is the tile, so this removes the
                    // clip together with its remove button.
                    clips.Children.Remove(open.Parent as UIElement);
                    Notify("Removed from Favorite clips");
                });
                remove.Height = 36; remove.FontSize = 13; remove.Padding = new(8, 3, 8, 3);
                var tile = new StackPanel();
                // An element can have only one parent, so the button leaves the wrap panel before
                // joining its tile.
                clips.Children.Remove(open);
                tile.Children.Add(open);
                tile.Children.Add(remove);
                clips.Children.Add(tile);
                var menu = new ContextMenu { Background = ProfileBrush("#21182B", "#100C12"), Foreground = Theme.Ink };
                var item = new MenuItem { Header = "Remove from Favorite clips" };
                item.Click += async (_, _) =>
                {
                    await SocialService.DeleteShared52(account, id);
                    clips.Children.Remove(open.Parent as UIElement);
                    Notify("Removed from Favorite clips");
                };
                menu.Items.Add(item);
                open.ContextMenu = menu;
            }
#if LEFT_OUT // another program's shared-media model (base64 Thumbnail, EmbeddedMedia, Validation.ValidatePng)
            void LoadMetadata()
            {
                async Task Load()
                {
                    try
                    {
                        var shared = await infoTask;
                        if (!EmbeddedMedia.Valid(shared.Thumbnail)) throw new FileNotFoundException("Missing clip thumbnail", "clip.mp4.png");
                        var file = FavoriteFile53(id, ".png");
                        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                        if (!File.Exists(file))
                        {
                            // Rejects empty data and base64 text longer than 104,857,600
                            // characters (100 × 1024 × 1024) before decoding.
                            byte[] bytes = 0 < shared.Thumbnail!.Length && shared.Thumbnail.Length <= 104_857_600 ? Convert.FromBase64String(shared.Thumbnail) : throw new InvalidDataException("Clip thumbnail is too large.");
                            // The PNG is validated before writing, so invalid data never lands in
                            // the cached file that is reused on later opens.
                            if (!Validation.ValidatePng(bytes, out var reason)) throw new InvalidDataException("Clip thumbnail is invalid: " + reason);
                            await File.WriteAllBytesAsync(file, bytes);
                        }
                        Dispatcher.Invoke(() => image.Source = Image(file, 230));
                    }
                    catch (Exception e) { Store.Log(e.Message); }
                }
                _ = Load();
            }
            LoadMetadata();
#endif
        }
        if (person.Showcase.Count == 0) panel.Children.Add(Text("No favorite clips yet", 18, true));
        if (own)
        {
            panel.Children.Add(Text("Your shared clips are visible to anyone visiting your profile.", 14, true));
            var upload = Action("Upload clip", (_,_)=>{});
            panel.Children.Add(Action("Choose from Clips", (_, _) => ShowClips(0)));
            panel.Children.Add(upload);
            upload.Click += async (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Video files|*.mp4;*.mkv;*.mov;*.webm|All files|*.*" };
                if (dialog.ShowDialog(this) == true) await UploadFavorite53(dialog.FileName);
            };
        }
        // The tiles play in playHost, "Choose from Clips" opens the clip chooser, and Back leaves a
        // playing clip for the grid.
        var showcase = WireShowcase52(person, own, modal, clips, panel, playHost, panel.Children.OfType<Button>().FirstOrDefault(b => Equals(b.ToolTip, "Choose from Clips")) ?? new Button(), tiles);
        panelClosed52 += showcase.Closed;
        Descendants<Button>(modal).First(b => Equals(b.ToolTip, "Back")).Click += (_, _) => showcase.Back();
    }

    internal static async Task EncodeFavorite52(string input, string output)
    {
        // One index line is printed per audio stream, so the line count is the number of audio
        // tracks, and 0 when there are none.
        var audio = (await Media.Run(["-v", "error", "-select_streams", "a", "-show_entries", "stream=index", "-of", "csv=p=0", input], Media.Probe, 15000)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        // An mp4 of at most 25 MB with no more than one audio track is copied unchanged, skipping
        // the re-encode.
        if (Path.GetExtension(input).Equals(".mp4", StringComparison.OrdinalIgnoreCase) && new FileInfo(input).Length <= 26_214_400 && audio <= 1) { File.Copy(input, output, true); return; }
        // Fits the video inside 1280×720 keeping its aspect, then rounds each side down to an even
        // number, as yuv420p requires: 1000×563 stays in bounds and becomes 1000×562.
        var arguments = new List<string> { "-y", "-v", "error", "-i", input, "-map", "0:v:0", "-vf", "scale=w='min(1280,iw)':h='min(720,ih)':force_original_aspect_ratio=decrease,scale=trunc(iw/2)*2:trunc(ih/2)*2", "-c:v", "libx264", "-preset", "veryfast", "-crf", "24", "-threads", "2", "-pix_fmt", "yuv420p" };
        // Mixes every audio track into one. With 3 tracks the graph is
        // "[0:a:0][0:a:1][0:a:2]amix=inputs=3:duration=longest:normalize=1[a]".
        if (audio > 1) arguments.AddRange(new[] { "-filter_complex", string.Concat(Enumerable.Range(0, audio).Select(n => $"[0:a:{n}]")) + $"amix=inputs={audio}:duration=longest:normalize=1[a]", "-map", "[a]" });
        else if (audio == 1) arguments.AddRange(new[] { "-map", "0:a:0" });
        // +faststart puts the index at the front of the file so playback can start before the
        // whole file has arrived.
        arguments.AddRange(new[] { "-c:a", "aac", "-b:a", "160k", "-movflags", "+faststart", output });
        await Media.Run(arguments, null, 300000);
    }
}
