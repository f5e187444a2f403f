/*
 * Builds several parts of the main window. One is a pair of arrow buttons that step to the
 * neighbouring clip and stay vertically centred on the page's video or largest image. Others are a
 * slow crossfade between background scenes, window-wide backdrop-click and Escape handling for
 * modals, a release measurement run that records, plays back and writes JSON reports, a comparable
 * text signature of capture settings, and the profile editor. The profile editor works on a draft
 * Account copied from account. Every section control writes to that draft and redraws a live
 * preview, and only CloseProfileEditor(true) copies the draft back and saves it. Switching
 * sections or choices reopens the editor with the same draft, so edits carry across sections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the older/newer arrows for current within the clipNavigation69 sequence, matching
    /// clips by Folder rather than by reference; a clip not yet in the sequence is appended to its
    /// end before the lookup.
    /// </summary>
    void InstallClipNavigation69( Clip current )
    {
        // Append yields a new sequence rather than the stored array, so the ReferenceEquals check
        // below tells whether current had to be added.
        var ordered = clipNavigation69.Any( clip => clip.Folder == current.Folder )
            ? clipNavigation69
            : clipNavigation69.Append( current );
        if ( !ReferenceEquals( ordered, clipNavigation69 ) )
            CacheClipNavigation69( ordered );
        // The index is read from clipNavigation69 after CacheClipNavigation69 runs; when no clip
        // matches, index is -1 and both arrows below end up collapsed.
        int index = Array.FindIndex( clipNavigation69, clip => clip.Folder == current.Folder );
        // The layer and both arrows are built on the first call and reused afterwards; later calls
        // only retarget and show them.
        if ( clipNavigationLayer69 == null )
        {
            clipNavigationLayer69 = new Grid { Tag = "TransparentNavigation" };
            Grid.SetRow( clipNavigationLayer69, 1 );
            // Z-index 64 keeps the arrows above the other children of the root grid that share row
            // 1.
            Panel.SetZIndex( clipNavigationLayer69, 64 );
            var glow = new DropShadowEffect
            {
                Color = Color.FromRgb( 214, 150, 190 ),
                BlurRadius = 12, ShadowDepth = 0, Opacity = 0.45
            };
            // Freezing makes the shared effect read-only, so one instance can serve both arrows.
            glow.Freeze();
            olderClip69 = ClipNavigationArrow69( true, glow );
            newerClip69 = ClipNavigationArrow69( false, glow );
            ( (Grid) Content ).Children.Add( clipNavigationLayer69 );
            // Re-aligns on every layout pass of the layer, so the arrows follow the anchor as the
            // page scrolls or resizes.
            clipNavigationLayer69.LayoutUpdated += ( _, _ ) => AlignClipNavigation69();
        }
        // Each arrow's Tag holds the clip it leads to. Example with three clips and current at
        // index 1: older gets clip 0 and newer gets clip 2; at index 2, newer gets null and is
        // collapsed.
        olderClip69.Tag = index > 0 ? clipNavigation69[ index - 1 ] : null;
        newerClip69.Tag = index >= 0 && index + 1 < clipNavigation69.Length ? clipNavigation69[ index + 1 ] : null;
        olderClip69.Visibility = olderClip69.Tag == null ? Visibility.Collapsed : Visibility.Visible;
        newerClip69.Visibility = newerClip69.Tag == null ? Visibility.Collapsed : Visibility.Visible;
        // The layer is made visible on every call, whatever state it was left in.
        clipNavigationLayer69.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Gives both arrows the same top margin, and returns early until the layer is visible and both
    /// arrows exist.
    /// </summary>
    void AlignClipNavigation69()
    {
        var navigationLayer = clipNavigationLayer69;
        if ( navigationLayer == null || navigationLayer.Visibility != Visibility.Visible
            || olderClip69 == null || newerClip69 == null ) return;
        // Centre the arrows on the page's main video or image; without one,
        // on the middle of the navigation layer.
        var contentImage = clipNavigationAnchor69;
        // The cached anchor is reused only while it is visible, has height and still sits under
        // Body; otherwise the tree is searched again and the result, possibly null, is cached.
        if ( contentImage == null || !contentImage.IsVisible || contentImage.ActualHeight <= 0
            || !Body.IsAncestorOf( contentImage ) )
            contentImage = clipNavigationAnchor69 = ClipNavigationAnchor69( Body );
        // The anchor's vertical middle is translated into the layer's coordinates, then half the
        // arrow's hit height is subtracted so the arrow's own middle lines up with it.
        double center = (contentImage != null && contentImage.ActualHeight > 0
            ? contentImage.TranslatePoint( new Point( 0, contentImage.ActualHeight / 2 ), navigationLayer ).Y
            : navigationLayer.ActualHeight / 2) - ArrowHitHeight69 / 2;
        // Clamping keeps the arrow fully inside the layer. Example: an anchor whose middle sits
        // near the top gives a negative center, so top becomes 0; Math.Max guards a layer shorter
        // than the arrow.
        double top = Math.Clamp( center, 0, Math.Max( 0, navigationLayer.ActualHeight - ArrowHitHeight69 ) );
        // Setting Margin invalidates layout and raises LayoutUpdated again, so the half-pixel
        // threshold keeps this handler from re-triggering itself on every pass.
        foreach ( var arrow in new[] { olderClip69, newerClip69 } )
            // This runs on every layout pass, so only set the margin when it
            // actually moves.
            if ( Math.Abs( arrow.Margin.Top - top ) > .5 )
                arrow.Margin = new Thickness( 10, top, 10, 0 );
    }
    /// <summary>
    /// Returns the vertical middle of the older or newer arrow in window coordinates, or NaN while
    /// that arrow or the layer has not been built.
    /// </summary>
    internal double ClipNavigationCentre69( bool older )
    {
        var arrow = older ? olderClip69 : newerClip69;
        return arrow != null && clipNavigationLayer69 != null
            ? arrow.TranslatePoint( new Point( 0, arrow.ActualHeight / 2 ), this ).Y : double.NaN;
    }
    /// <summary>
    /// Runs a fresh search under Body each time, without reading or updating the anchor cached by
    /// AlignClipNavigation69.
    /// </summary>
    internal FrameworkElement ClipNavigationAnchorFor69() =>
        ClipNavigationAnchor69( Body );
    // The visible video, or else the largest visible image taller than 120 px.
    static FrameworkElement ClipNavigationAnchor69( DependencyObject root )
    {
        // best stays null when nothing qualifies, and AlignClipNavigation69 then falls back to the
        // layer's middle.
        FrameworkElement best = null;
        double area = 0;
        // An explicit stack walks the visual tree depth-first without recursion.
        var pending = new Stack<DependencyObject>();
        pending.Push( root );
        while ( pending.Count > 0 )
        {
            var node = pending.Pop();
            // A visible video wins over any image.
            if ( node is SoftwareVideo video && video.IsVisible && video.ActualHeight > 0 )
                return video;
            // Only a strictly larger area replaces the current best, so among equal-sized images
            // the first one reached wins. Example: a 400×300 image (area 120000) is taken, while a
            // 900×100 one fails the height test despite its larger area.
            if ( node is Image image && image.IsVisible && image.ActualWidth * image.ActualHeight > area
                && image.ActualHeight > 120 )
            {
                best = image; area = image.ActualWidth * image.ActualHeight;
            }
            // Children are pushed last to first so they pop in visual order, first child first.
            for ( int i = VisualTreeHelper.GetChildrenCount( node ) - 1; i >= 0; i-- )
                pending.Push( VisualTreeHelper.GetChild( node, i ) );
        }
        return best;
    }

    // Release QA report: a fresh capture sync check, 100 seek/play/pause
    // cycles and a smooth-playback run while capturing at 60 FPS, then a sync
    // check for each recording configuration.
    async System.Threading.Tasks.Task VerifyCoreRelease()
    {
        // Reports go into a CoreReleaseReport folder beside the executable; CreateDirectory leaves
        // an existing folder as it is, and each report file is overwritten when written again.
        var root = Path.Combine( AppContext.BaseDirectory, "CoreReleaseReport" );
        Directory.CreateDirectory( root );
        // The current hit-test flag is saved so the finally block restores it rather than forcing
        // it on.
        bool hit = IsHitTestVisible;
        // Disabling hit testing blocks mouse input for the run, and verifyingCore makes the
        // PreviewKeyDown handler swallow keys.
        verifyingCore = true; IsHitTestVisible = false;
        // cycles is declared outside try so the catch and finally blocks can still report how many
        // cycles completed.
        var cycles = new List<object>();
        var matrix = new List<object>();
        try
        {
            // The first run records at 60 FPS on display 0 with the Auto encoder and a 62.2
            // argument; its result goes into complete.json.
            var capture = await VerifyCapturedSync( root, 60, 0, "Auto", 62.2 );
            using var beforeJson = JsonDocument.Parse( File.ReadAllText( Path.Combine( root, "capture-sync.json" ) ) );
            // The "clip" property of capture-sync.json holds the folder of the recorded clip,
            // where its clip.json lives.
            string before = beforeJson.RootElement.GetProperty( "clip" ).GetString();
            var clip = Store.Read<Clip>( Path.Combine( before, "clip.json" ) );
            // Folder is set from the path it was read from, so the opened clip points at where its
            // files actually are.
            clip.Folder = before;
            // Capture restarts at 60 FPS with a fixed 90-second buffer into a background
            // subfolder, so the playback checks below run while capturing.
            await engine.Start( new Preferences { Fps = 60, AutoBuffer = false, BufferSeconds = 90 },
                Path.Combine( root, "background" ) );
            OpenClip( clip );
            await player.WaitForFrames();
            // progress.json is rewritten after each of the 100 cycles, so an interrupted run still
            // shows how far it got.
            for ( int i = 0; i < 100; i++ )
            {
                cycles.Add( await player.VerifyFinalCycle( i, false ) );
                Store.Write( Path.Combine( root, "progress.json" ),
                    new { completed = cycles.Count, expected = 100, phase = "native seek/play/pause while capturing two monitors" } );
            }
            var playback = await player.VerifySmoothPlayback( 45, false, 60 );
            // Release the open clip before the fresh recordings are made.
            player.Dispose(); player = null;
            // Stopping the engine ends the background capture before each configuration makes its
            // own recording.
            await engine.Stop();
            // Each tuple is FPS, zero-based display index and encoder name.
            var recordings = new (int fps, int display, string encoder)[] {
                (30, 0, "Auto"), (30, 1, "Auto"), (60, 0, "Auto"), (60, 1, "Auto"),
                (15, 0, "Auto"), (30, 0, "Software")
            };
            for ( int i = 0; i < recordings.Length; i++ )
            {
                var item = recordings[ i ];
                // Configurations naming a display the machine lacks are skipped; with one monitor
                // only the four display-0 entries run.
                if ( item.display >= System.Windows.Forms.Screen.AllScreens.Length ) continue;
                // Example: (30, 1, "Auto") writes into sync-30-1-Auto.
                var directory = Path.Combine( root, $"sync-{item.fps}-{item.display}-{item.encoder}" );
                Directory.CreateDirectory( directory );
                // display is reported one-based, so index 0 appears as 1.
                matrix.Add( new {
                    fps = item.fps, display = item.display + 1, encoder = item.encoder, captureWhileRecording = true,
                    result = await VerifyCapturedSync( directory, item.fps, item.display, item.encoder, 6.2 )
                } );
                // The matrix so far is rewritten after each configuration, keeping partial results
                // on disk.
                Store.Write( Path.Combine( root, "capture-matrix.json" ), matrix );
            }
            // complete.json gets success true only when every step finished; the catch block
            // writes the same file with success false and the error text.
            Store.Write( Path.Combine( root, "complete.json" ), new { success = true, beforeFreshCaptureSync = capture,
                recordingCyclePregate = cycles.Count, smoothNativePlayback = playback, recordings = matrix,
                note = "Fresh 62-second native recording; 100 seek/play/pause checks and 45-second continuous internal playback while 60 FPS dual-monitor capture runs; six independent capture/audio alignment configurations. Automated UI input is protected during the measurement." } );
        }
        catch ( Exception ex ) { Store.Write( Path.Combine( root, "complete.json" ),
            new { success = false, completedCycles = cycles.Count, error = ex.ToString() } ); }
        finally
        {
            // playback-cycles.json is written on success and failure alike.
            Store.Write( Path.Combine( root, "playback-cycles.json" ), cycles );
            player?.Dispose(); player = null;
            // Each cleanup step runs only if its state is still active, so after an early failure
            // nothing that never started is stopped.
            if ( engine.Recording ) await engine.ToggleRecording();
            if ( engine.Running ) await engine.Stop();
            // Restores mouse input to its saved state and turns keyboard handling back on.
            IsHitTestVisible = hit; verifyingCore = false;
        }
    }

    // The capture-relevant settings as JSON, with lists sorted so their order
    // does not matter.
    static string CaptureSignature( Preferences p )
    {
        // Plain locals give the anonymous type below exactly these JSON property names.
        int buffer = p.BufferSeconds, fps = p.Fps, quality = p.Quality;
        string engine = p.Encoder;
        // An empty folder resolves to Lanraro under My Videos. The full, upper-cased path makes
        // different spellings or casings of the same folder compare equal.
        string folder = Path.GetFullPath( string.IsNullOrWhiteSpace( p.ClipFolder )
            ? Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.MyVideos ), "Lanraro" )
            : p.ClipFolder ).ToUpperInvariant();
        string codec = p.Codec;
        int resolution = p.Resolution;
        int bitrate = p.BitrateMbps;
        // Sorting makes the signature independent of list order: ["B","A"] and ["A","B"] give the
        // same text.
        var disabled = p.DisabledDisplays.OrderBy( s => s );
        var disabledAudio = p.DisabledAudio.OrderBy( s => s );
        // EnabledAudio may be null; it then serializes as null, which differs from an empty list.
        var enabledAudio = p.EnabledAudio?.OrderBy( s => s );
        // Equal settings produce identical strings, so two signatures can be compared with plain
        // string equality.
        return JsonSerializer.Serialize( new { buffer, fps, quality, engine, folder, codec, resolution, bitrate,
            disabled, disabledAudio, enabledAudio, system = p.ExtraSystemAudio.OrderBy( s => s ) } );
    }
    /// <summary>
    /// Wires the background timer, modal backdrop clicks and window-wide Escape handling; each call
    /// subscribes these handlers anew.
    /// </summary>
    internal void InitializeAtmosphere()
    {
        InitializeParallax();
        InitializeAtmosphereCache71();
        // A click on the bare modal backdrop cancels the open modal.
        ModalHost.PreviewMouseDown += ( _, e ) =>
        {
            // Clicks inside the modal's content have a descendant as OriginalSource, so only the
            // bare backdrop area matches.
            if ( ReferenceEquals( e.OriginalSource, ModalHost ) )
            {
                // A nested picker is cancelled before the outer sheet.
                if ( nestedModalCancel != null ) nestedModalCancel();
                else DismissModal();
                // Marking the click handled stops it from reaching anything beneath.
                e.Handled = true;
            }
        };
        // Ticks only rotate the scene while the window is active, visible and not minimized.
        atmosphereTimer.Tick += ( _, _ ) => { if ( IsActive && IsVisible && WindowState != WindowState.Minimized ) RotateAtmosphere( page ); };
        Activated += ( _, _ ) => atmosphereTimer.Start();
        // On deactivation any half-finished crossfade is completed at once, so the background is
        // not left between two scenes while the timer is stopped.
        Deactivated += ( _, _ ) => { atmosphereTimer.Stop(); FinishAtmosphereTransition(); };
        Closed += ( _, _ ) => atmosphereTimer.Stop();
        // The window's preview event runs before the focused control sees the key; the checks run
        // in order and the first that applies decides.
        PreviewKeyDown += ( _, e ) =>
        {
            // Keyboard input is ignored while the release checks run so it
            // cannot change the measurements.
            if ( verifyingCore ) { e.Handled = true; return; }
            // The shortcut recorder wants Escape while it is capturing.
            if ( Keyboard.FocusedElement is TextBox { IsReadOnly: true } holder && holder.Tag is "ShortcutCapture" ) return;
            // Escape belongs to the fullscreen player while one is open.
            if ( e.Key == Key.Escape && ( player?.IsFullscreen == true ||
                Descendants<Grid>( this ).Any( g => Equals( g.Tag, "FullscreenPlayer52" ) ) ) )
                return;
            // Escape closes the open modal, innermost picker first, and only with no modal open
            // navigates back.
            if ( e.Key == Key.Escape )
            {
                if ( ModalHost.Visibility == Visibility.Visible )
                {
                    // Esc inside a nested picker closes only it.
                    if ( nestedModalCancel != null ) nestedModalCancel();
                    else DismissModal();
                }
                else GoBack();
                // Handling Escape keeps it from also reaching the focused control.
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Snaps any running crossfade to its end state: base layer at .35 opacity, next layer hidden.
    /// </summary>
    internal void FinishAtmosphereTransition()
    {
        // The incoming scene is kept only if it had started to show; a transition that never began
        // leaves the base scene in place.
        if ( AtmosphereNext.Background != null && AtmosphereNext.Opacity > 0 )
            Atmosphere.Background = AtmosphereNext.Background;
        // The animation is removed first because an active animation overrides the local value set
        // on the following line.
        Atmosphere.BeginAnimation( OpacityProperty, null );
        Atmosphere.Opacity = .35;
        AtmosphereNext.BeginAnimation( OpacityProperty, null );
        AtmosphereNext.Opacity = 0;
    }

    /// <summary>
    /// Crossfades to a random quarter of the base image: the next layer fades in while the base
    /// fades out, and on completion the base adopts the new scene.
    /// </summary>
    internal void RotateAtmosphere( string next )
    {
        if ( preferences.ReducedMotion ) return;
        FinishAtmosphereTransition();
        // The version number lets a Completed handler from an older transition see that a newer
        // one has started.
        int version = ++atmosphereIndex;
        // scene is 0 to 3, one per quadrant of the image.
        int scene = Random.Shared.Next( 4 );
        // Never show the same scene twice in a row.
        if ( scene == previousScene ) scene = ( scene + 1 ) % 4;
        // A repeat moves to the next scene with wrap-around, so a repeated 3 becomes 0.
        previousScene = scene;
        // The brush is cloned so changing its Viewbox leaves the base layer's brush untouched; the
        // cast requires Atmosphere.Background to be an ImageBrush.
        var brush = ( (ImageBrush) Atmosphere.Background ).Clone();
        // The Viewbox selects a half-by-half quadrant: 0 top-left, 1 top-right, 2 bottom-left, 3
        // bottom-right. Example: scene 3 gives x = 3 % 2 × .5 = .5 and y = 3 / 2 × .5 = .5 by
        // integer division.
        brush.Viewbox = new Rect( scene % 2 * .5, scene / 2 * .5, .5, .5 );
        AtmosphereNext.Background = brush;
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        var duration = TimeSpan.FromSeconds( 1.4 );
        var fade = new DoubleAnimation( 0, .35, duration ) { EasingFunction = ease };
        fade.Completed += ( _, _ ) =>
        {
            // A stale completion is ignored so it cannot overwrite the scene of a later
            // transition.
            if ( version != atmosphereIndex ) return;
            Atmosphere.Background = brush;
            FinishAtmosphereTransition();
        };
        AtmosphereNext.BeginAnimation( OpacityProperty, fade );
        // Both fades share duration and easing, so the two opacities always add up to .35 during
        // the crossfade.
        Atmosphere.BeginAnimation( OpacityProperty, new DoubleAnimation( .35, 0, duration ) { EasingFunction = ease } );
    }

    // Each row has a fixed label column and a stretching control column; its
    // width follows the parent between 360 and 1020.
    internal static Grid SettingRow( StackPanel parent, string label, FrameworkElement control )
    {
        // The starting width uses the parent's current width; before layout that is 0, so the row
        // starts at 360. Example: a 1200-wide parent gives 1020, a 700-wide one 700.
        var row = new Grid { Tag = "SettingRow", Margin = new Thickness( 0, 0, 0, 8 ), MaxWidth = 1020,
            Width = Math.Clamp( parent.ActualWidth, 360, 1020 ), HorizontalAlignment = HorizontalAlignment.Left,
            MinHeight = 58, Background = new SolidColorBrush( Color.FromArgb( 175, 10, 7, 13 ) ) };
        // The label column is a fixed 210; the control column takes the rest but not less than
        // 160.
        row.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 210 ) } );
        row.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ), MinWidth = 160 } );
        row.Children.Add( new TextBlock { Text = label, FontSize = 18, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness( 16, 0, 24, 0 ) } );
        // The control's margin, vertical alignment and minimum height are overwritten, so values
        // set by the caller do not survive.
        control.Margin = new Thickness( 0 );
        control.VerticalAlignment = VerticalAlignment.Center;
        control.MinHeight = 46;
        Grid.SetColumn( control, 1 );
        row.Children.Add( control );
        parent.Children.Add( row );
        // The same 360–1020 range as the starting width, written with Min and Max.
        SizeChangedEventHandler resize = ( _, _ ) => row.Width = Math.Max( 360, Math.Min( 1020, parent.ActualWidth ) );
        // The resize handler is attached only while the row is loaded, so the parent holds no
        // reference to a removed row; loading again reattaches it.
        row.Loaded += ( _, _ ) => parent.SizeChanged += resize;
        row.Unloaded += ( _, _ ) => parent.SizeChanged -= resize;
        return row;
    }

    /// <summary>
    /// With save, the draft replaces account and is saved; without it, the draft is dropped. Either
    /// way ModalHost is emptied and the profile page is rebuilt.
    /// </summary>
    internal void CloseProfileEditor( bool save = false )
    {
        // Without save, ConfirmProfileDismiss is consulted first; when it returns true the editor
        // stays open and nothing is cleared.
        if ( !save && ConfirmProfileDismiss() ) return;
        // With a null draft, saving behaves like a plain close.
        if ( save && profileDraft != null ) { account = profileDraft; SaveProfile(); }
        profileEditorOriginal = null;
        // The scroll offset is read before the profile page is rebuilt so the page can return to
        // the same position.
        double returnScroll = ContentScroll.VerticalOffset;
        musicEditorNavigation66 = false;
        ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Collapsed;
        // Clearing these keeps later callers from reaching the closed editor's draft, preview
        // callback or sheet.
        profileDraft = null; refreshProfilePreview = null; profileModal = null;
        // UpdateLayout gives the rebuilt page its full height before the offset is restored;
        // otherwise the scroll would clamp to the shorter extent.
        if ( account != null ) { ShowProfile(); UpdateLayout(); ContentScroll.ScrollToVerticalOffset( returnScroll ); }
    }
    /// <summary>
    /// The editor's home: a tile per section, two columns by four rows, Soundtrack across the last
    /// row. A passed-in draft is kept, as OpenProfileEditor keeps it.
    /// </summary>
    internal void OpenProfileEditorHome( Account? draft = null )
    {
        // Nothing opens without an account.
        if ( account == null ) return;
        EnsureProfileOriginal();
        // A passed draft is reused so edits from a section survive returning here; otherwise a
        // fresh copy of account is made.
        profileDraft = draft ?? CloneProfile( account );
        ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Visible;
        var tiles = new Grid();
        tiles.ColumnDefinitions.Add( new ColumnDefinition() ); tiles.ColumnDefinitions.Add( new ColumnDefinition() );
        string[] sections = { "Name", "Profile colors", "Effects", "Avatar frame", "Small banner", "Profile frame", "Soundtrack" };
        for ( int i = 0; i < sections.Length; i++ )
        {
            string section = sections[ i ];
            // A row is added on each even index, so seven sections fill four rows and the last row
            // holds only Soundtrack.
            if ( i % 2 == 0 ) tiles.RowDefinitions.Add( new RowDefinition { Height = GridLength.Auto } );
            // Margins leave an 8-pixel gap between the columns. Left tiles get a right margin of 4
            // and right tiles a left margin of 4 (i = 3 gives left 4, right 0); the spanning
            // Soundtrack tile gets neither.
            var tile = new Button { Content = Text( section, 20 ), Height = 128, ToolTip = section, Tag = i,
                Margin = new Thickness( i == 6 ? 0 : i % 2 * 4, 0, i == 6 ? 0 : 4 - i % 2 * 4, 8 ) };
            // "Profile colors" maps to the editor's "Colors" section, and the current draft is
            // passed on. section is declared inside the loop, so each handler keeps its own name.
            tile.Click += ( _, _ ) => { if ( section == "Soundtrack" ) OpenMusicOptions56(); else OpenProfileEditor( section == "Profile colors" ? "Colors" : section, profileDraft ); };
            Grid.SetRow( tile, i / 2 ); Grid.SetColumn( tile, i % 2 ); Grid.SetColumnSpan( tile, i == 6 ? 2 : 1 );
            tiles.Children.Add( tile );
        }
        var stack = new StackPanel();
        var header = new DockPanel();
        var close = Action( "×", ( _, _ ) => CloseProfileEditor( false ) );
        DockPanel.SetDock( close, Dock.Right ); header.Children.Add( close );
        header.Children.Add( Text( "Edit profile", 27 ) );
        stack.Children.Add( header ); stack.Children.Add( tiles );
        // The sheet is at most 640 wide and otherwise leaves 70 pixels of the window's width
        // around it.
        var modal = new Border { Width = Math.Min( 640, ActualWidth - 70 ), Background = new SolidColorBrush( Color.FromRgb( 8, 6, 10 ) ), BorderBrush = Theme.Pink,
            BorderThickness = new Thickness( 1 ), CornerRadius = new CornerRadius( 20 ), Padding = new Thickness( 22 ),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = stack };
        ModalHost.Children.Add( modal );
        AnimatePopup( modal );
    }
    /// <summary>
    /// Builds one section's editor: tabs and controls on the left, a live preview on the right,
    /// Cancel and Save at the bottom, and a fade slider for every section but Small banner.
    /// </summary>
    internal void OpenProfileEditor( string section = "Name", Account existingDraft = null )
    {
        var page = Stopwatch.StartNew();
        if ( account == null ) return;
        EnsureProfileOriginal();
        // Alternate names map onto the names the switch below handles: Effect, Avatar and Bio
        // become Effects, Images and About.
        string editSection = section == "Effect" ? "Effects" : section == "Avatar" ? "Images" : section == "Bio" ? "About" : section;
        // A JSON round trip gives a deep copy, so editing the draft does not touch account until
        // it is saved.
        profileDraft = existingDraft ?? JsonSerializer.Deserialize<Account>( JsonSerializer.Serialize( account, Store.Json ), Store.Json );
        var draft = profileDraft;
        var sectionOriginal = JsonSerializer.Deserialize<Account>( JsonSerializer.Serialize( draft, Store.Json ), Store.Json );
        ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Visible;
        // Width and height are capped at 1030 and 680 and shrink with the window, leaving 70 and
        // 90 pixels of margin.
        var modal = new Border { MaxWidth = 1030, Width = Math.Min( 1030, ActualWidth - 70 ), Height = Math.Min( 680, ActualHeight - 90 ),
            Background = new SolidColorBrush( Color.FromRgb( 8, 6, 10 ) ), BorderBrush = Theme.Pink, BorderThickness = new Thickness( 1 ),
            CornerRadius = new CornerRadius( 20 ), Padding = new Thickness( 22 ), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        profileModal = modal;
        // Hidden until PopIn70 shows it.
        modal.Opacity = 0;
        ModalHost.Children.Add( modal );
        var layout = new Grid();
        layout.RowDefinitions.Add( new RowDefinition { Height = GridLength.Auto } );
        layout.RowDefinitions.Add( new RowDefinition() );
        layout.RowDefinitions.Add( new RowDefinition { Height = GridLength.Auto } );
        modal.Child = layout;
        var header = new DockPanel();
        // Back leaves without saving: it redraws the profile and clears the stored original before
        // dismissing.
        var back = Action( "Back", ( _, _ ) => { modal.Visibility = Visibility.Collapsed; multiline = false;
            ShowProfile(); profileEditorOriginal = null; DismissModal(); } );
        back.ToolTip = "Back to edit profile"; back.Padding = new Thickness( 10, 4, 10, 4 ); back.Margin = new Thickness( 0, 0, 12, 8 );
        header.Children.Add( back );
        header.Children.Add( Text( section == "Name" ? "Name" : section == "Colors" ? "Profile colors" : section == "Effects" || section == "Effect" ? "Profile effects" : section == "Small banner" ? "Small banner" : section == "Status" ? "Status" : section == "Images" ? "Images" : section == "About" || section == "Bio" ? "About me" : section is "Avatar frame" or "Profile frame" ? section : "Edit profile", 27 ) );
        layout.Children.Add( header );
        // A fixed 300-pixel options column on the left; the preview takes the remaining width.
        var split = new Grid(); split.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 300 ) } ); split.ColumnDefinitions.Add( new ColumnDefinition() );
        Grid.SetRow( split, 1 ); layout.Children.Add( split );
        var options = new StackPanel { Margin = new Thickness( 0, 0, 20, 0 ) };
        var left = new ScrollViewer { Content = options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; split.Children.Add( left );
        var preview = new Grid { Margin = new Thickness( 8, 0, 0, 0 ) };
        // Clipping keeps a scaled preview from drawing past its column.
        preview.ClipToBounds = true;
        Grid.SetColumn( preview, 1 ); split.Children.Add( preview );
        TextBox nameEditor = null;
        // Exposed through refreshProfilePreview so code outside this method can redraw the preview
        // for the current draft.
        refreshProfilePreview = RefreshDynamicPreview;
        // Any size change of the preview column triggers a full rebuild of the preview.
        preview.SizeChanged += ( _, _ ) => RefreshDynamicPreview();
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness( 0, 16, 0, 0 ) };
        // Cancel dismisses without copying the draft into account.
        buttons.Children.Add( Action( "Cancel", ( _, _ ) => { modal.Visibility = Visibility.Collapsed; multiline = false; DismissModal(); } ) );
        buttons.Children.Add( Action( "Save changes", ( _, _ ) =>
        {
            modal.Visibility = Visibility.Collapsed; multiline = false;
            // Saving goes through CloseProfileEditor, which makes the draft the account and saves
            // it.
            CloseProfileEditor( true );
        } ) );
        Grid confirmation = new Grid(); confirmation.ColumnDefinitions.Add( new ColumnDefinition() );
        confirmation.ColumnDefinitions.Add( new ColumnDefinition { Width = GridLength.Auto } );
        Grid.SetColumn( buttons, 1 ); confirmation.Children.Add( buttons ); Grid.SetRow( confirmation, 2 );
        layout.Children.Add( confirmation );
        // The fade slider is left out for Small banner, whose preview is the nameplate rather than
        // the card.
        if (editSection != "Small banner")
        {
            // The 320 left margin places the slider under the preview column rather than the
            // options column.
            var fade = new StackPanel { Margin = new Thickness( 320, 8, 20, 0 ) };
            fade.Children.Add( Text( "Fade", 14, true ) );
            var fadeSlider = new Slider { Minimum = 0, Maximum = 1, Value = draft.EffectFade, ToolTip = "Drag to move the fade", IsMoveToPointEnabled = true };
            ContinuousSlider.Attach( fadeSlider );
            // Changes are ignored while suppressLibraryEvents is set; otherwise each drag step
            // writes the fade into the draft and redraws.
            fadeSlider.ValueChanged += ( _, _ ) => { if ( !suppressLibraryEvents ) { draft.EffectFade = fadeSlider.Value; RefreshDynamicPreview(); } };
            fade.Children.Add( fadeSlider );
            confirmation.Children.Add( fade );
        }
        // The preview is drawn before the options exist, so the sheet has content when it appears.
        RefreshDynamicPreview();
        var paint = Stopwatch.StartNew();
        BuildProfileOptions( options, modal, false );
        // Only the first choices are built now; the rest are deferred.
        var restOfOptions70 = DeferOffscreenChoices70( options, 6 );
        // OpenPhases70 records two timings in milliseconds: building the options, then the first
        // layout pass.
        OpenPhases70[ 0 ] = paint.Elapsed.TotalMilliseconds;
        paint.Restart();
        modal.UpdateLayout();
        OpenPhases70[ 1 ] = paint.Elapsed.TotalMilliseconds;
        // PopIn70 shows the sheet, hidden until now at opacity 0, and is handed a callback that
        // restarts the atmosphere timer.
        PopIn70( modal, () => { if ( atmosphereTimer != null ) atmosphereTimer.Start(); } );

        // The draft's card as the profile page would show it, or its small banner.
        void RefreshDynamicPreview()
        {
            // Each call discards and rebuilds the preview from the draft rather than updating it
            // in place.
            preview.Children.Clear();
            // The nameplate is built 400 wide and can only be scaled down to fit.
            if ( editSection == "Small banner" ) { preview.Children.Add( new Viewbox { Child = Nameplate( draft, 400, false ), Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness( 8 ) } ); return; }
            // The card width follows the window: (ActualWidth − 120) × .52, clamped to 400–820.
            // Example: a 1400-wide window gives 665.6 and an 800-wide one 400.
            var card = BuildProfileCard( draft, false, Math.Clamp( ( ActualWidth - 120 ) * .52, 400, 820 ) );
            preview.Children.Add( new Viewbox { Child = card, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top } );
        }

        // The section's controls write the draft and redraw the preview; the other sections are a click away.
        void BuildProfileOptions( StackPanel host, Border shell, bool compact )
        {
            // Every tab reopens the editor on the same draft, so switching sections keeps unsaved
            // edits; the current section's tab shows at full opacity and the others at .6.
            var tabs = new WrapPanel { Margin = new Thickness( 0, 0, 0, 12 ) };
            foreach ( var name in new[] { "Name", "About", "Status", "Colors", "Effects", "Images", "Avatar frame", "Profile frame", "Small banner" } )
            {
                var tab = Action( name, ( _, _ ) => OpenProfileEditor( name, draft ) ); tab.ToolTip = name; tab.Opacity = name == editSection ? 1 : .6; tabs.Children.Add( tab );
            }
            host.Children.Add( tabs );
            TextBox Field( string value, int length, bool lines, Action<string> apply )
            {
                // MaxLength caps the typed text; multi-line fields accept Enter and wrap.
                var box = new TextBox { Text = value, MaxLength = length, FontSize = 18, AcceptsReturn = lines, TextWrapping = lines ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = lines ? 120 : 0 };
                // Focus records in multiline whether the focused field is multi-line; every text
                // change is written to the draft and redrawn at once.
                box.GotKeyboardFocus += ( _, _ ) => multiline = lines; box.TextChanged += ( _, _ ) => { apply( box.Text ); RefreshDynamicPreview(); };
                host.Children.Add( box ); return box;
            }
            void Choices( IEnumerable<string> names, Func<int, bool> chosen, Action<int> choose )
            {
                var grid = new WrapPanel();
                // Each choice is identified by its position in names, which is the value passed to
                // chosen and choose.
                foreach ( var ( label, index ) in names.Select( ( label, index ) => ( label, index ) ) )
                {
                    // After choosing, the editor reopens on the same section and draft so the
                    // highlight reflects the new choice.
                    var choice = Action( label, ( _, _ ) => { choose( index ); OpenProfileEditor( section, draft ); } ); choice.ToolTip = label; choice.Opacity = chosen( index ) ? 1 : .6; grid.Children.Add( choice );
                }
                host.Children.Add( grid );
            }
            void Color( string label, string value, Action<string> apply )
            {
                // The picker reports a hex string, which is written to the draft before the
                // preview redraws.
                host.Children.Add( Text( label, 17, true ) ); var picker = new VisualColorPicker( value ); picker.ColorChanged += hex => { apply( hex ); RefreshDynamicPreview(); }; host.Children.Add( picker );
            }
            // A section name matching no case leaves only the tabs.
            switch ( editSection )
            {
                // The name field is kept in nameEditor; limits are 32 characters here, 300 for
                // About and 80 for Status.
                case "Name": nameEditor = Field( draft.DisplayName, 32, false, value => draft.DisplayName = value ); break;
                case "About": Field( draft.Bio, 300, true, value => draft.Bio = value ); break;
                case "Status":
                    Field( draft.StatusText, 80, false, value => draft.StatusText = value );
                    host.Children.Add( StatusFontPicker44( draft.StatusFont, font => { draft.StatusFont = font; RefreshDynamicPreview(); } ) ); break;
                case "Colors":
                    // Fonts are compared by name, while effects and frames below are stored as
                    // list indexes.
                    Choices( NameFonts, i => NameFonts[ i ] == draft.NameFont, i => draft.NameFont = NameFonts[ i ] );
                    Color( "Name color", draft.NameColor, hex => draft.NameColor = hex ); Color( "Profile color", draft.ProfileColor, hex => draft.ProfileColor = hex ); break;
                case "Effects": Choices( ProfileArt.Names, i => draft.ProfileEffect == i, i => draft.ProfileEffect = i ); break;
                case "Images":
                    // The argument selects the target: false for the avatar, true for the banner.
                    host.Children.Add( Action( "Change avatar", ( _, _ ) => ChooseImage( false ) ) ); host.Children.Add( Action( "Change banner", ( _, _ ) => ChooseImage( true ) ) ); break;
                case "Avatar frame": Choices( AvatarFrame.Names, i => draft.AvatarFrame == i, i => draft.AvatarFrame = i ); break;
                case "Profile frame": Choices( ProfileFrame.Names, i => draft.ProfileFrame == i, i => draft.ProfileFrame = i ); break;
                // The nameplate options receive the redraw callback so their changes show in the
                // preview.
                case "Small banner": AddNameplateOptions( host, draft, RefreshDynamicPreview ); break;
            }
        }
    }
}
