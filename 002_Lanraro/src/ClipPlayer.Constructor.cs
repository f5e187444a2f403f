/*
 * Builds the whole player view for one clip: a wall with one cell per monitor name, where every
 * track of that name becomes a SoftwareVideo in a shared host grid, then a seek slider, a
 * transport row, an audio panel with a checkbox and gain slider per audio file, and export tools.
 * Screens and their tracks sit in two index-aligned lists, which rotation and open handling use to
 * find a screen's monitor name. When the clip has audio, only the first screen created is handed
 * the audio files, and the other screens follow the shared playback position through MasterClock.
 * Rotation angles are keyed by monitor name, read from view-rotation.json when the player is
 * built, and written back on each rotate.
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
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
    private Popup audioPopup = new() { AllowsTransparency = true, StaysOpen = false, Placement = PlacementMode.Bottom, PopupAnimation = PopupAnimation.None };
    private DispatcherTimer fullscreenIdle36 = new() { Interval = TimeSpan.FromMilliseconds(1600) };
    private double masterVolume37 = 1;
    private List<Button> monitorButtons = new();
    public StackPanel View { get; } = new();
    public WrapPanel ExportTools { get; } = new() { HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Works as a one-shot: the Tick handler set in the constructor stops the timer before calling
    /// FlushMix, so each Start yields at most one flush 220 ms later.
    /// </summary>
    private DispatcherTimer mixSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(220) };
    /// <summary>
    /// Parallel to screenTracks: entry i of both lists is added in the same step, so screens[i]
    /// always shows screenTracks[i].
    /// </summary>
    private List<SoftwareVideo> screens = new();
    private List<AudioFileReader> readers = new();
    private List<VolumeSampleProvider> volumes = new();
    private List<Task> audioPreparation = new();
    private List<Track> screenTracks = new();
    private Stopwatch timeline = new();
    /// <summary>
    /// Holds one grid per monitor group; every screen of that group is stacked inside it.
    /// </summary>
    private List<Grid> videoHosts = new();
    /// <summary>
    /// checks, gains and gainLabels get one entry per audio file, in clip.Audio order.
    /// </summary>
    private List<CheckBox> checks = new();
    private List<Slider> gains = new();
    private List<TextBlock> gainLabels = new();
    /// <summary>
    /// Starts running as soon as the player is built, unlike timeline, which is created stopped.
    /// </summary>
    private Stopwatch syncClock = Stopwatch.StartNew();
    private HashSet<SoftwareVideo> openedVideos = new();
    /// <summary>
    /// A fresh "N"-format Guid (32 hex digits, no hyphens) gives each player its own folder under
    /// preview.
    /// </summary>
    private string previewFolder = Path.Combine(Store.Root, "preview", Guid.NewGuid().ToString("N"));
    private CancellationTokenSource previewCancellation = new();
    public StackPanel PopupTools36 { get; } = new();
    /// <summary>
    /// Only filled when the player is not a favorite preview, so the hover handlers change nothing
    /// there.
    /// </summary>
    private List<(FrameworkElement Host, Button Button)> rotateButtons70 = new();
    private StackPanel screenChoice70 = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Replaced in the constructor by the contents of the clip's view-rotation.json, keyed by
    /// monitor name.
    /// </summary>
    private Dictionary<string, int> viewRotations = new();
    private HashSet<SoftwareVideo> playingScreens = new();
    private double lastScrub = -1;
    private Stopwatch scrubClock = Stopwatch.StartNew();
    private double liveScrubTarget70 = -1;
    private Popup previewPopup = new() { AllowsTransparency = true, Placement = PlacementMode.Relative, StaysOpen = true, IsHitTestVisible = false };
    private Image hoverFrame = new() { Width = 176, Height = 99, Stretch = Stretch.Uniform };
    private TextBlock hoverTime = new() { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 17, Margin = new Thickness(0, 6, 0, 0) };
    private List<BitmapImage> filmFrames = new();
    private UniformGrid filmstrip = new() { Columns = 16, Height = 36, Margin = new Thickness(0, 6, 0, 0), ClipToBounds = true };
    private Task activeThumbnail = Task.CompletedTask;
    private Image scrubPoster = new() { Stretch = Stretch.Uniform, IsHitTestVisible = false, Visibility = Visibility.Collapsed };

    /// <summary>
    /// Wires every control to player methods in a fixed order: screens first, then seek and
    /// transport, then the audio rows, then export tools and keys. userFolder is optional; without
    /// it no playback preferences or settings are read, and favoritePreview swaps trimming for a
    /// favorite transport.
    /// </summary>
    public ClipPlayer(Clip clip, string? userFolder = null, bool favoritePreview = false)
    {
        // The using declaration disposes the measurement when the constructor returns, so it
        // covers the whole build.
        using var measured = EntryTrace.Measure("ClipPlayer.constructor");
        this.clip = clip;
        favoritePreview58 = favoritePreview;
        nativeAudio = clip.Audio.Count > 0;
        // Stays null without a user folder, and the audio loop then falls back to an empty
        // preference map.
        playbackPreferences = userFolder is null ? null : Path.Combine(userFolder, "audio-playback.json");
        mixSaveTimer.Tick += (_, _) => { mixSaveTimer.Stop(); FlushMix(); };
        viewRotations = Store.Read(Path.Combine(clip.Folder, "view-rotation.json"), new Dictionary<string,int>());
        // Tracks with the same name become one group and so one cell: one group gives a single
        // column, two or more give two columns.
        var groups = clip.Videos.GroupBy(v => v.Name).ToArray();
        var wall = new AdaptiveMonitorWall52 { Columns = groups.Length == 1 ? 1 : 2, Margin = new Thickness(0,0,0,8) };
        foreach (var group in groups)
        {
            var cell = new StackPanel();
            var captionRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var rotate = new Button { Content = "↻", ToolTip = "Rotate view 90°", Width = 42, Height = 32, FontSize = 21, Padding = new Thickness(2), Opacity = .25, Margin = new Thickness(8,0,8,0), HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(rotate, Dock.Right); captionRow.Children.Add(rotate); captionRow.Children.Add(new TextBlock { Text = group.Key, Foreground = Theme.Muted, VerticalAlignment = VerticalAlignment.Center });
            // In a favorite preview the caption row is never added, so the rotate button exists
            // but is not shown.
            if (!favoritePreview58) { captionRow.Visibility = Visibility.Collapsed; cell.Children.Add(captionRow); rotateButtons70.Add((cell, rotate)); }
            // Hovering any cell brightens every rotate button in the wall, not only the one in
            // that cell.
            cell.MouseEnter += (_, _) => { foreach (var item in rotateButtons70) item.Button.Opacity = .85; }; cell.MouseLeave += (_, _) => { foreach (var item in rotateButtons70) item.Button.Opacity = .25; }; rotate.Click += (_, _) => RotateView(group);
            var host = new Grid { Height = 330, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center }; videoHosts.Add(host);
            cell.Margin = new Thickness(12,0,12,0); cell.VerticalAlignment = VerticalAlignment.Center; cell.Children.Add(new MonitorFrame { Child = host, Padding = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center }); wall.Children.Add(cell);
            foreach (var track in group)
            {
                // Only when nativeAudio is set and no screen exists yet does the new screen
                // receive all audio paths; every later screen gets null.
                var media = new SoftwareVideo(Path.Combine(clip.Folder, track.File), nativeAudio && screens.Count==0 ? clip.Audio.Select(a=>Path.Combine(clip.Folder,a.File)).ToArray() : null, true) { Stretch = Stretch.Uniform, Height = 330 };
                // A screen that does not play audio follows the shared position shifted by its
                // track start, e.g. position 12 s with Start 2 s gives 10 s.
                if (!media.PlaysAudio) media.MasterClock = () => PlaybackPosition - track.Start;
                // Opening work is posted to the control's dispatcher, so the rotation and resize
                // in PrepareSquareTrim run on its UI thread.
                media.MediaOpened += (_, _) => media.Dispatcher.BeginInvoke(() => PrepareSquareTrim(media));
                // Logs the message, then blocks on the dispatcher until the status line shows the
                // fallback notice.
                media.Failed += message => { Store.Log($"Player decode fallback: {message}"); media.Dispatcher.Invoke(() => Status.Text = "Native player stopped · decode fallback active"); };
                media.MouseMoved62 += NativeFullscreenPointer62; media.Background = Brushes.Transparent;
                media.MouseLeftButtonDown += (_, _) => TogglePlayback();
                // Adding to screens and screenTracks together keeps their indices aligned.
                host.Children.Add(media); InstallFirstFrame66(host,media,track); screens.Add(media); screenTracks.Add(track);
            }
        }
        videoWall = wall;
        wall.SizeChanged += (_,_) => ResizeStage();
        videoStage = new Border { Background = Brushes.Transparent, Child = wall };
        // The scrub poster shares the overlay cell with the stage and sits above it, collapsed
        // until shown.
        var videoOverlay = new Grid(); videoOverlay.Children.Add(videoStage); videoOverlay.Children.Add(scrubPoster);
        var full = new Button { Content = "⛶", Width = 48, Height = 44, FontSize = 24, Padding = new Thickness(0), Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, ToolTip = "Full screen · F" };
        fullscreenButton = full; full.Click += (_, _) => ToggleFullscreen();
        videoOverlay.Children.Add(full); View.Children.Add(videoOverlay);
        if (!favoritePreview58) InstallMonitorButtons(groups.Select(g=>g.Key).ToArray(), wall);
        // Maximum is held at no less than 0.1 so a zero-length clip still gets a non-empty range;
        // Left and Right jump 5 seconds, Space toggles playback.
        seek = new Slider { Minimum = 0, Maximum = Math.Max(.1, clip.Duration), Margin = new Thickness(0,2,0,0), Foreground = Theme.Ink, IsMoveToPointEnabled = false, SmallChange = 1, LargeChange = 5, Focusable = true }; View.Children.Add(seek); InstallTimeline(); seek.PreviewKeyDown += (_,e) => { if (e.Key == Key.Left) MoveSeek(-5); else if (e.Key == Key.Right) MoveSeek(5); else if (e.Key == Key.Space) TogglePlayback(); };
        var k = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,6,0,0) }; transportPanel = k; play = new Button { Content = "▶", FontSize = 32, Width = 94, Height = 48, ToolTip = "Play / Pause · Space" }; play.Click += (_,_) => TogglePlayback(); k.Children.Add(play);
        var back = new Button { Content = "↶", Width = 72, Height = 48, FontSize = 27, ToolTip = "Back 5 seconds" }; back.Click += (_,_) => MoveSeek(-5); k.Children.Add(back);
        var forward = new Button { Content = "↷", Width = 72, Height = 48, FontSize = 27, ToolTip = "Forward 5 seconds" }; forward.Click += (_,_) => MoveSeek(5); k.Children.Add(forward);
        time = new TextBlock { Text = "0:00 / " + Format(clip.Duration), VerticalAlignment = VerticalAlignment.Center, Margin=new Thickness(10,0,0,10) };
        // Takes the fullscreen button back off the video overlay and shrinks it; the control stays
        // reachable through fullscreenButton.
        videoOverlay.Children.Remove(full);
        full.Width = 48; full.Height = 40; full.FontSize = 26; full.Margin = new Thickness(0);
        // Runs after all three transport buttons are added, so play, back and forward all get the
        // same height and spacing.
        foreach (Button playback in k.Children.OfType<Button>()) { playback.Height = 44; playback.Margin = new Thickness(5,0,5,0); }
        // Star, auto, star columns keep the transport buttons centered while the time text fills
        // the right column from its left edge.
        transportRow36 = new Grid(); transportRow36.ColumnDefinitions.Add(new()); transportRow36.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); transportRow36.ColumnDefinitions.Add(new());
        Grid.SetColumn(k, 1); transportRow36.Children.Add(k); Grid.SetColumn(time, 2); time.HorizontalAlignment = HorizontalAlignment.Left; transportRow36.Children.Add(time); View.Children.Add(transportRow36);
        audioPanel = new StackPanel { Width = 390, MaxWidth=440, HorizontalAlignment=HorizontalAlignment.Left, Margin = new Thickness(0,8,0,0), Visibility = Visibility.Collapsed };
        // Every audio input is mixed as 48 kHz stereo float.
        var mix = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(48000,2)) { ReadFully=true };
        var saved = ReadMix(Path.Combine(clip.Folder,"mix.json"));
        var preferred = playbackPreferences is null ? new Dictionary<string,MixChoice>() : ReadMix(playbackPreferences);
        foreach (var a in clip.Audio)
        {
            var row = new Grid { Margin = new Thickness(0,0,0,12), MinHeight = 60 };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new() { Width = new GridLength(58) });
            row.RowDefinitions.Add(new() { Height = GridLength.Auto }); row.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // Lookup order is the user preference by AudioPreferenceKey, then AudioAliasKey, then
            // the track name, and only then the clip's mix.json by file name.
            MixChoice? item=null; if (!preferred.TryGetValue(AudioPreferenceKey(a), out item) && !preferred.TryGetValue(AudioAliasKey(a), out item) && !preferred.TryGetValue(a.Name, out item)) saved.TryGetValue(a.File, out item);
            // Without any saved choice, ClipLibrary.DefaultAudio decides whether the track starts
            // enabled.
            var enabled = item?.Enabled ?? ClipLibrary.DefaultAudio(clip,a);
            var check = new CheckBox { Content = new TextBlock { Text = a.Name, TextWrapping = TextWrapping.Wrap, MaxWidth=320,FontSize=15 },IsChecked=enabled,FontSize=15,VerticalAlignment=VerticalAlignment.Center};
            // Without a saved volume the slider starts at 0.85.
            var g = new Slider { Minimum = 0, Maximum = 1, Value = item?.Volume ?? .85, VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled=true, SmallChange=0.01,LargeChange=.1,ToolTip="Track volume",Height=36, Style=(Style)System.Windows.Application.Current.FindResource("LanraroVolume") };ContinuousSlider.Attach(g);
            // Shows the gain as a whole percentage, e.g. 0.85 reads "85%".
            var percentage = new TextBlock { Text = $"{g.Value*100:0}%", Foreground = Theme.Muted, VerticalAlignment=VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right }; gainLabels.Add(percentage);
            g.ValueChanged += (_,_) => percentage.Text = $"{g.Value*100:0}%";
            Grid.SetColumnSpan(check, 2); check.Margin = new Thickness(0,0,0,8); row.Children.Add(check);
            g.Margin=new Thickness(26,0,12,0); Grid.SetRow(g,1); row.Children.Add(g);
            Grid.SetColumn(percentage,1); Grid.SetRow(percentage,1); row.Children.Add(percentage);
            var support = new Grid { Margin = new Thickness(0,0,0,12) }; support.Children.Add(new Border { Child=row, Padding=new Thickness(0,8,0,8), Background=Brushes.Transparent }); audioPanel.Children.Add(support); checks.Add(check); gains.Add(g);
            // With native audio, checking, unchecking or moving the slider each call
            // UpdateNativeMix again.
            if (nativeAudio) { check.Checked += (_,_) => UpdateNativeMix(); check.Unchecked += (_,_) => UpdateNativeMix(); g.ValueChanged += (_,_) => UpdateNativeMix(); }
            else if (Path.GetExtension(a.File).Equals(".wav", StringComparison.OrdinalIgnoreCase)) try {
                var reader = new AudioFileReader(Path.Combine(clip.Folder,a.File)); ISampleProvider s = reader; if(s.WaveFormat.SampleRate!=48000) s=new WdlResamplingSampleProvider(s,48000); if(s.WaveFormat.Channels==1) s=new MonoToStereoSampleProvider(s); if(s.WaveFormat.Channels!=2) { reader.Dispose(); throw new IOException("Unsupported playback channel count."); }
                readers.Add(reader); var v = new VolumeSampleProvider(s) { Volume = enabled ? (float)g.Value : 0 }; volumes.Add(v); mix.AddMixerInput(v); check.Checked += (_,_) => { v.Volume = (float)g.Value; UpdateNativeMix(); }; check.Unchecked += (_,_) => { v.Volume=0; UpdateNativeMix(); }; g.ValueChanged += (_,_) => { if(check.IsChecked==true) v.Volume=(float)g.Value; UpdateNativeMix(); };
            } catch (Exception ex) { Store.Log($"Audio decoder fallback: {ex.Message}"); audioPreparation.Add(LoadCompatibleAudio(a,check,g,mix)); }
            else
                audioPreparation.Add(LoadCompatibleAudio(a,check,g,mix));
        }
        // Runs once after every audio row exists, so the initial checkbox and slider values reach
        // the mix together.
        if (nativeAudio) UpdateNativeMix();
        if (clip.Audio.Count > 0 && !nativeAudio) { output = new WaveOutEvent { DesiredLatency = 100 }; output.Init(new LimitedSamples(mix)); }
        else if (clip.Audio.Count == 0 && !favoritePreview58) View.Children.Add(new TextBlock { Text="No audio devices were available.", Foreground=Theme.Muted });
        monitor = new ComboBox { Width = 240,HorizontalAlignment=HorizontalAlignment.Left };
        // Adds one entry per video track, so tracks sharing a name appear more than once.
        foreach (var v in clip.Videos) monitor.Items.Add(v.Name);
        // The combined option is only offered when at least two distinct monitor names exist.
        if (clip.Videos.Select(t=>t.Name).Distinct().Count() > 1) monitor.Items.Add("All monitors · combined");
        monitor.SelectedIndex=0; ExportTools.Children.Add(monitor);
        // Starts checked only when a user folder is given and its settings.json enables separate
        // audio tracks.
        separate = new CheckBox { Content="Separate audio tracks", IsChecked=userFolder!=null&&Store.Read(Path.Combine(userFolder,"settings.json"),new Preferences()).SeparateAudioTracks,ToolTip="Keep PC audio and each microphone as independent tracks in the exported MP4",Margin=new Thickness(10),VerticalAlignment=VerticalAlignment.Center};ExportTools.Children.Add(separate);
        export = new Button { Content = "Export video", HorizontalAlignment = HorizontalAlignment.Left }; export.Click += Export; export.Background=MainWindow.LanraroSurface55(); Pulse53Player(export); ExportTools.Children.Add(export); if (favoritePreview58) InstallFavoriteTransport58(); else InstallTrimming();
        // The status text is set on Loaded, since Status only finds the main window once the view
        // is in it.
        InstallPlayerKeys(); View.Loaded += (_, _) => Status.Text = nativeAudio ? "Preview ready · native synchronized audio mix" : "Preview ready · audio loads in the background";
    }

    /// <summary>The status line of the main window holding the player; elsewhere the text goes nowhere.</summary>
    TextBlock Status => (Window.GetWindow(View) as MainWindow)?.Status ?? new TextBlock();

    /// <summary>Turns every screen of one monitor a further 90° and keeps the angle in view-rotation.json.</summary>
    void RotateView(IGrouping<string, Track> group)
    {
        // Adds 90° to the stored angle, or to 0 if none, wrapping at 360, e.g. 270 becomes 0.
        viewRotations[group.Key] = ((viewRotations.TryGetValue(group.Key, out int angle) ? angle : 0) + 90) % 360;
        // Applies the new angle to every screen whose track carries this monitor name.
        for (int i = 0; i < screens.Count; i++) if (screenTracks[i].Name == group.Key) screens[i].SetPreviewRotation(viewRotations[group.Key]);
        // Writes the whole dictionary, so the angles of all monitors are saved together.
        Store.Write(Path.Combine(clip.Folder, "view-rotation.json"), viewRotations);
        // Rotation can swap a screen's width and height, so the stage is fitted again.
        ResizeStage();
    }

    /// <summary>
    /// Once a screen has opened it counts as opened, its saved rotation reaches mpv and the stage is
    /// fitted to the now known picture size.
    /// </summary>
    void PrepareSquareTrim(SoftwareVideo media)
    {
        openedVideos.Add(media);
        // IndexOf finds the screen's track through the aligned lists; a monitor with no saved
        // angle keeps its default orientation.
        if (viewRotations.TryGetValue(screenTracks[screens.IndexOf(media)].Name, out int angle)) media.SetPreviewRotation(angle);
        ResizeStage();
    }
}
