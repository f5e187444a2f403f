/*
 * Supports the main window with popup settling, control re-layout, timing probes and the wiring of
 * favorite and showcase clips. Wait70 runs a popup's entrance animation behind a bitmap cache,
 * then restores the popup's plain state and calls back. LayoutHygiene70 detaches a set of controls
 * and re-adds them a few per background pass. ProbeFrames70 and TraceDispatcher70 hook rendering
 * and dispatcher events for a span and summarise frame gaps, thread CPU and slow operations.
 * WireFavorite52 and WireShowcase52 attach hover previews, posters and clip playback, using
 * counters so only the newest hover or click completes its async work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Window = System.Windows.Window;
using Button = System.Windows.Controls.Button;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;

namespace Lanraro;

public partial class MainWindow : Window
{
  /// <summary>
  /// The release callback always runs, either at once for an unloaded popup or when the settle
  /// timer fires.
  /// </summary>
  void Wait70(FrameworkElement ModalCard, Action release)
  {
    var popup = ModalCard; var settled = release;
    // An unloaded popup is not animated; it is shown at full opacity, its animated images are
    // resynced and release is called straight away.
    if (!popup.IsLoaded) { popup.Opacity = 1; if (ReferenceEquals(AnimatedProfileImage.HoldWithin, popup)) AnimatedProfileImage.HoldWithin = null; var stack = new Stack<DependencyObject>(); stack.Push(popup); while (stack.Count > 0) { var node = stack.Pop(); if (node is AnimatedProfileImage live) live.Resync(); for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) stack.Push(VisualTreeHelper.GetChild(node, i)); } settled?.Invoke(); return; }
    double box = 1; var source = PresentationSource.FromVisual(popup);
    // The render scale is the popup's on-screen size of one unit in device pixels: at a layout
    // scale of 1.5 on a 150% display, 1.5 × 1.5 gives 2.25. Any transform failure keeps the scale
    // at 1.
    if (source?.CompositionTarget != null) { try { var b = popup.TransformToAncestor(source.RootVisual).TransformBounds(new Rect(0, 0, 1, 1)); box = Math.Max(b.Width, b.Height) * source.CompositionTarget.TransformToDevice.M11; } catch (InvalidOperationException) { } }
    // Clamping to 0.5–4 keeps the cached bitmap from being tiny or very large.
    popup.CacheMode = new BitmapCache(Math.Clamp(box, 0.5, 4)) { SnapsToDevicePixels = true };
    AnimatePopup(popup);
    // The 270 ms wait is taken to cover the animation started by AnimatePopup; the timer then
    // undoes everything it set.
    var settle = new DispatcherTimer(DispatcherPriority.Background, Dispatcher){ Interval = TimeSpan.FromMilliseconds(270) };
    // Clearing the animations before setting opacity and scale to 1 is needed, because an active
    // animation would otherwise keep overriding the local values.
    settle.Tick += (_, _) => { settle.Stop(); popup.CacheMode = null; popup.BeginAnimation(OpacityProperty, null); popup.Opacity = 1; if (popup.RenderTransform is ScaleTransform t) { t.BeginAnimation(ScaleTransform.ScaleXProperty, null); t.BeginAnimation(ScaleTransform.ScaleYProperty, null); t.ScaleX = t.ScaleY = 1; } PopsCompleted70++; if (ReferenceEquals(AnimatedProfileImage.HoldWithin, popup)) AnimatedProfileImage.HoldWithin = null; var p = new Stack<DependencyObject>(); p.Push(popup); while (p.Count > 0) { var d = p.Pop(); if (d is AnimatedProfileImage a) a.Resync(); for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) p.Push(VisualTreeHelper.GetChild(d, i)); } settled?.Invoke(); };
    settle.Start();
  }
  /// <summary>
  /// Uses the options panel's own children as the starting candidate scopes.
  /// </summary>
  void MoveOptions70(Panel options, params UIElement[] controls) => LayoutHygiene70(options, options.Children, controls);
  void LayoutHygiene70(Panel options, UIElementCollection source, params UIElement[] controls)
  {
    // A scope holds a control when it is the control or one of its visual ancestors; a control's parent is its visual one.
    static bool Contains(UIElement scope, UIElement x) => scope.IsAncestorOf(x); static DependencyObject Parent(UIElement x) => VisualTreeHelper.GetParent(x);
    // Duplicate controls collapse into one entry in the set. An empty set finds nothing to move,
    // so the method returns with no effect.
    var requested = new HashSet<UIElement>(controls); var moved = new List<(Panel From, List<UIElement> Items)>(); var attached = HwndSource.FromVisual(this) as HwndSource;
    var root = attached?.RootVisual;
    var displayed = root == null ? [] : ((IEnumerable<DependencyObject>) new[]{root}).Union(Descendants<UserControl>(root)).Cast<UIElement>().Where(x => x.Visibility == Visibility.Visible);
    // Candidate scopes are tried in order: the source children, children of panels under options,
    // the window root and its visible user controls, then options itself. The first that qualifies
    // is the only one used.
    foreach (var scope in source.OfType<UIElement>().Concat(Descendants<Panel>(options).SelectMany(x => x.Children.OfType<UIElement>())).Concat(displayed).Concat(new[]{options}).Distinct().ToArray())
    {
      var owned = requested.Where(x => Contains(scope, x)).ToList();
      // A scope qualifies only if it holds every requested control.
      if (owned.Count != requested.Count) continue;
      var from = owned.Select(Parent).OfType<Panel>().Distinct().ToArray();
      // Scopes where the controls sit directly in options, or the scope is options itself, are
      // skipped.
      if (scope == options || (from.Length == 1 && from[0] == options)) continue;
      // Only the requested controls are removed from each source panel, and they are queued for
      // re-adding.
      foreach (var panel in from) { var items = owned.Where(x => ReferenceEquals(Parent(x), panel)).ToList(); foreach (var item in items) panel.Children.Remove(item); moved.Add((panel, items)); }
      break;
    }
    if (moved.Count == 0) return;
    // Each control is queued with the panel it came from, so it returns to that same panel, at the
    // end of its children.
    var queue = new Queue<(Panel, UIElement)>(moved.SelectMany(m => m.Items.Select(i => (m.From, i))));
    void Add()
    {
      // At most six controls are re-added per pass; 14 controls take three passes (6, 6, 2). A
      // panel that has been unloaded in between does not get its control back.
      for (int i = 0; i < 6 && queue.Count > 0; i++) { var (p, it) = queue.Dequeue(); if (p.IsLoaded) p.Children.Add(it); }
      if (queue.Count > 0) options.Dispatcher.BeginInvoke(DispatcherPriority.Background, Add);
    }
    if (queue.Count > 0) options.Dispatcher.BeginInvoke(DispatcherPriority.Background, Add);
  }

  /// <summary>
  /// True only when some video name repeats and the clip lasts at least 10 seconds.
  /// </summary>
  static bool HasRepeatedSources(Clip c) => c.Videos.GroupBy(v => v.Name).Any(g => g.Count() > 1) && c.Duration >= 10;
  /// <summary>
  /// Needs at least one video, all names unique and a duration of at least 5 seconds.
  /// </summary>
  static bool HasDistinctSources(Clip c) => c.Duration >= 5 && c.Videos.Count > 0 && c.Videos.GroupBy(v => v.Name).All(g => g.Count() == 1);
  static double ClipSeconds(Clip c) => c.Duration;
  static bool LongClip(Clip c) => c.Duration >= 8;
  static bool IsShown(SoftwareVideo v) => v.Visibility == Visibility.Visible;
  static double PlayheadSeconds(SoftwareVideo v) => v.Position.TotalSeconds;
  /// <summary>
  /// Matches a row by its tag and the exact label text.
  /// </summary>
  static bool IsBitrateRow(Grid g) => Equals(g.Tag, "SettingRow") && g.Children.OfType<TextBlock>().Any(t => t.Text == "Bitrate · Mbps");
  static IEnumerable<TextBox> RowInputs(Grid g) => g.Children.OfType<TextBox>();
  static Visual RootOf(HwndSource h) => h.RootVisual;
  static IEnumerable<Slider> Sliders(FrameworkElement r) => Descendants<Slider>(r);
  static bool IsPercentSlider(Slider x) => x.Maximum == 100;

  /// <summary>
  /// CPU use is reported per thread as a percentage of one core over the sampled span.
  /// </summary>
  async Task<string> ProbeFrames70(Process process, int ui, double seconds)
  {
    var last = TimeSpan.Zero; var gaps = new List<double>(); var frames = 0;
    EventHandler rendered = (s, e) =>
    {
      // Rendering can fire more than once with the same rendering time; repeats are ignored so
      // each frame counts once.
      if (e is not RenderingEventArgs a || a.RenderingTime == last) return;
      // The first frame only sets the baseline, so there are always one fewer gaps than frames.
      if (last != TimeSpan.Zero) gaps.Add((a.RenderingTime - last).TotalMilliseconds);
      last = a.RenderingTime; frames++;
    };
    Dictionary<int, TimeSpan> ThreadTimes()
    {
      var times = new Dictionary<int, TimeSpan>(); process.Refresh();
      // Threads that exit or deny access while being read are left out.
      foreach (ProcessThread thread in process.Threads) { try { times[thread.Id] = thread.TotalProcessorTime; } catch { } }
      return times;
    }
    var before = ThreadTimes();
    CompositionTarget.Rendering += rendered;
    try { await Task.Delay(TimeSpan.FromSeconds(seconds)); }
    finally { CompositionTarget.Rendering -= rendered; }
    // A thread that starts during the span counts from zero; one that ends is absent. Dividing ms
    // by seconds × 10 gives a percentage: 300 ms over 2 s is 15%.
    var threads = ThreadTimes().Select(p => (Id: p.Key, Ms: (p.Value - (before.TryGetValue(p.Key, out var b) ? b : TimeSpan.Zero)).TotalMilliseconds))
      .Select(p => (p.Id == ui ? "UI " : "") + $"{p.Id}:{Math.Round(p.Ms / (seconds * 10), 1)}%").ToList();
    var sorted = gaps.ToArray(); Array.Sort(sorted);
    // Takes index floor(q × n), capped at the last item: with 20 gaps, p50 is index 10 and p95 is
    // index 19. No gaps gives 0.
    double Percentile(double q) => sorted.Length != 0 ? sorted[Math.Min(sorted.Length - 1, (int)(q * sorted.Length))] : 0;
    return $"{frames} frames; p50 {Percentile(.5):0.0} ms; p95 {Percentile(.95):0.0} ms; threads {string.Join(", ", threads)}";
  }

  /// <summary>
  /// Each queued frame is handled in its own ApplicationIdle dispatch, so input and rendering run
  /// between frames. An empty queue does nothing.
  /// </summary>
  void PumpFrameBitmaps70(Queue<(bool, int)> pending)
  {
    void Next()
    {
      if (pending.Count == 0) return;
      var (flag, frame) = pending.Dequeue();
      FrameBitmap70(flag, frame);
      Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, Next);
    }
    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, Next);
  }

  /// <summary>
  /// Gaps and durations use EntryTrace.Now's units. Only gaps above 30 are kept as beats, while
  /// every gap counts toward the maximum.
  /// </summary>
  async Task<(double MaxGap, List<object> Beats)> TraceDispatcher70(TimeSpan span)
  {
    var last = EntryTrace.Now; var beats = new List<object>(); var maxGap = 0d;
    var operations = new Dictionary<DispatcherOperation, double>();
    EventHandler beat = (_, _) =>
    {
      var now = EntryTrace.Now; var gap = now - last;
      if (gap > 30) beats.Add(new { Gap = gap, At = now });
      maxGap = Math.Max(maxGap, gap); last = now;
    };
    DispatcherHookEventHandler started = (_, e) => operations[e.Operation] = EntryTrace.Now;
    DispatcherHookEventHandler completed = (_, e) =>
    {
      // Operations that began before the hooks were attached have no start entry and are skipped.
      if (!operations.Remove(e.Operation, out var start)) return;
      var elapsed = EntryTrace.Now - start;
      if (elapsed < 15) return;
      // The delegate comes from a non-public field by reflection; if it is absent, the recorded
      // name has empty type and method parts.
      var method = typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(e.Operation) as Delegate;
      EntryTrace.Record("dispatcher/" + e.Operation.Priority.ToString() + "/" + method?.Method.DeclaringType?.Name + "." + method?.Method.Name, start, elapsed);
    };
    CompositionTarget.Rendering += beat; Dispatcher.Hooks.OperationStarted += started; Dispatcher.Hooks.OperationCompleted += completed;
    try { await Task.Delay(span); }
    finally { CompositionTarget.Rendering -= beat; Dispatcher.Hooks.OperationStarted -= started; Dispatcher.Hooks.OperationCompleted -= completed; }
    return (maxGap, beats);
  }

  /// <summary>
  /// previewClock rewinds the preview each tick, so the hover clip loops while the pointer stays.
  /// </summary>
  void WireFavorite52(Account person, bool own, Button button, Grid layer, Image image, DispatcherTimer previewClock)
  {
    MediaElement videoPreview = null; var hoverGeneration = 0;
    button.Click += async (_, _) => await OpenShowcase52(person, own);
    previewClock.Tick += (_, _) => { if (videoPreview != null) videoPreview.Position = TimeSpan.Zero; };
    button.MouseEnter += async (_, _) =>
    {
      // Every hover and every stop bumps the generation, so any earlier hover still awaiting sees
      // a mismatch and gives up.
      var generation = ++hoverGeneration;
      if (person.Showcase.Count == 0) return;
      try
      {
        // The 180 ms delay means a quick pass over the button starts no download.
        await Task.Delay(180);
        if (generation != hoverGeneration || !button.IsLoaded) return;
        var info = await SocialService.SharedInfo52(account.Username, person.Showcase[0]);
        var path = await SocialService.DownloadShared52(account.Username, info);
        if (generation != hoverGeneration || !button.IsLoaded) return;
        videoPreview = new MediaElement { Source = new Uri(path), IsMuted = true, Volume = 0, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.UniformToFill };
        // Index 1 places the video above the layer's first child and below the rest.
        layer.Children.Insert(1, videoPreview);
        videoPreview.Play();
        previewClock.Start();
      }
      catch (Exception e) { Store.Log("Favorite hover: " + e.Message); }
    };
    // Runs on leave and unload so the media is closed and removed before the button goes away.
    void StopPreview()
    {
      hoverGeneration++;
      previewClock.Stop();
      if (videoPreview != null) { videoPreview.Stop(); videoPreview.Close(); layer.Children.Remove(videoPreview); videoPreview = null; }
    }
    button.MouseLeave += (_, _) => StopPreview();
    button.Unloaded += (_, _) => StopPreview();
    async Task LoadPoster()
    {
      try
      {
        // A person with no showcase items gets a bundled placeholder image.
        if (person.Showcase.Count == 0) { image.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Lanraro-scenes.png")); return; }
        var info = await SocialService.SharedInfo52(account.Username, person.Showcase[0]);
        if (info.ThumbnailId.Length > 0) image.Source = LoadImage(await SocialService.DownloadShared52(account.Username, info.ThumbnailId), 500);
      }
      catch (Exception e) { Store.Log("Favorite preview: " + e.Message); }
    }
    _ = LoadPoster();
  }

  (Action Back, Action Closed) WireShowcase52(Account person, bool own, Border modal, WrapPanel clips, StackPanel panel, Border playHost, Button choose, IReadOnlyList<(Button Tile, Image Image)> tiles)
  {
    // selection works like the favorite's hover generation: each tile click takes a new number and
    // later steps stop if it changed.
    ClipPlayer previewPlayer = null; var selection = 0;
    bool IsOpen() => ModalHost.Children.Contains(modal);
    // While a clip is playing, back rebuilds the showcase list instead of closing the modal.
    Action back = () => { if (previewPlayer != null) { _ = OpenShowcase52(person, own); return; } DismissModal(); };
    Action closed = () => previewPlayer?.Dispose();
    choose.Click += (_, _) => ChooseFavorite55();
    for (var i = 0; i < tiles.Count; i++)
    {
      // Tiles are matched to showcase entries by index, so the showcase list must hold at least as
      // many entries as there are tiles.
      var index = i; var id = person.Showcase[index]; var image = tiles[index].Image;
      // One info request per tile is started at once and shared by its click handler and its
      // poster loader.
      var infoTask = SocialService.SharedInfo52(account.Username, id);
      tiles[index].Tile.Click += async (_, _) =>
      {
        var current = ++selection;
        try
        {
          previewPlayer?.Dispose(); previewPlayer = null;
          clips.Visibility = Visibility.Collapsed;
          panel.Children[0].Visibility = Visibility.Collapsed;
          playHost.Child = new StackPanel { Children = { new Image { Source = image.Source, Height = 360, Stretch = Stretch.Uniform }, Text("Loading clip…", 14, true) } };
          // The modal grows to fit the player, at most 720 and leaving 56 of the host's height.
          modal.Height = Math.Min(ModalHost.ActualHeight - 56, 720);
          playHost.BringIntoView();
          var info = await infoTask;
          var path = await SocialService.DownloadShared52(account.Username, info);
          // A closed modal or a newer click discards this download.
          if (!IsOpen() || current != selection) return;
          previewPlayer?.Dispose();
          var folder = Path.Combine(Store.Root, "SharedPlayers", id);
          Directory.CreateDirectory(folder);
          // Each shared clip gets its own working folder under the store root, keyed by its id.
          var clip = new Clip { Folder = folder, Name = "Clip " + (index + 1), Kind = "Featured clip", Duration = await Media.Duration(path), Videos = [new Track("Monitor 1", path, 0)] };
          // The probe prints one index per audio stream. Any output means the file has audio,
          // which is added as the default mix track.
          if ((await Media.Run(["-v", "error", "-select_streams", "a", "-show_entries", "stream=index", "-of", "csv=p=0", path], Media.Probe, 15000)).Trim().Length > 0)
            clip.Audio.Add(new Track("Clip audio", path, 0) { DefaultMix = true });
          // The panel may have closed, or another tile been clicked, while the clip was probed.
          if (!IsOpen() || current != selection) return;
          previewPlayer = new ClipPlayer(clip, UserFolder, true);
          previewPlayer.Notice += Notify;
          playHost.Child = previewPlayer.View;
          playHost.BringIntoView();
        }
        catch (Exception e) { Notify(e.Message); }
      };
      async Task LoadPoster()
      {
        try
        {
          var info = await infoTask;
          if (info.ThumbnailId.Length == 0) return;
          var path = await SocialService.DownloadShared52(account.Username, info.ThumbnailId);
          // The poster is set only if the modal is still open.
          if (IsOpen()) image.Source = LoadImage(path, 400);
        }
        catch (Exception e) { Store.Log("Showcase poster: " + e.Message); }
      }
      _ = LoadPoster();
    }
    return (back, closed);
  }
}
