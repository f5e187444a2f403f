using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Drawing;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Point = System.Windows.Point;
#if LEFT_OUT // namespace Lanraro.Maps exists nowhere in the program
using Lanraro.Maps;
#endif
using Microsoft.Win32;
using NAudio.Wave;
using WinFormsClipboard = System.Windows.Forms.Clipboard;

namespace Lanraro;

public partial class MainWindow : Window
{
    private sealed partial class RangeEditor
    {
        internal void SecondsChosen(object? sender, SelectionChangedEventArgs e)
        {
            if (seconds.SelectedItem is double length)
                range.SetRange(range.Start, length);
        }

        internal void ApplySeconds()
        {
            // Invariant culture makes "12.5" parse in every locale. The accepted length is 0.25 to
            // 30 s inclusive.
            if (double.TryParse(seconds.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var length) && length >= 0.25 && length <= 30)
            {
                range.SetRange(range.Start, length);
                return;
            }
            ShowRange();
        }

        internal void SecondsLostFocus(object? sender, KeyboardFocusChangedEventArgs e) => ApplySeconds();

        internal void SecondsKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplySeconds();
                e.Handled = true;
            }
        }

        internal void AudioOpened(object? sender, EventArgs e)
        {
            ready = true;
            // The media opens at 0, so it is moved to the clip start before the first play.
            media.Position = TimeSpan.FromSeconds(range.Start);
            state.Text = "Ready";
        }

        internal void AudioFailed(object? sender, ExceptionEventArgs e)
        {
            state.Text = "Audio couldn't load: " + e.ErrorException.Message;
        }

        internal async void TogglePreview(object? sender, RoutedEventArgs e)
        {
            try
            {
                // A linked player takes precedence; the local MediaElement is used only when
                // online is null.
                if (online != null)
                {
                    if (online.Playing)
                    {
                        await online.PauseAudio();
                        return;
                    }
                    await online.PlayRange(range.Start, range.End, true);
                    return;
                }
                // ready is set only by AudioOpened, so Play does nothing until the file has
                // opened.
                if (!ready)
                {
                    state.Text = "Audio is still loading.";
                    return;
                }
                if (playing)
                {
                    media.Pause();
                    timer.Stop();
                    playing = false;
                }
                else
                {
                    // Rewinds when outside the clip or within 50 ms of its end, so Play restarts
                    // the clip instead of stopping at once.
                    if (media.Position.TotalSeconds < range.Start || media.Position.TotalSeconds >= range.End - 0.05)
                        media.Position = TimeSpan.FromSeconds(range.Start);
                    media.Play();
                    playing = true;
                    timer.Start();
                }
                SetActionLabel(playback, playing ? "Pause preview" : "Play preview");
            }
            catch (Exception ex) { state.Text = ex.Message; }
        }

        internal async void StopPreview(object? sender, RoutedEventArgs e)
        {
            media.Pause();
            media.Position = TimeSpan.FromSeconds(range.Start);
            timer.Stop();
            playing = false;
            SetActionLabel(playback, "Play preview");
            if (online != null)
                await online.PauseAudio();
        }

        /// <summary>
        /// Local-file path. Clearing link makes SaveSong trim and upload this file instead of
        /// storing a link.
        /// </summary>
        internal async Task LoadSong(string path, bool original)
        {
            source = path;
            link = "";
            double duration = await Media.Duration(path);
            // Close can run while the duration is being read, so nothing is applied to the
            // controls after the editor has closed.
            if (closed) return;
            range.Duration = duration;
            // The saved start is reused only when reopening the current song; a newly picked file
            // starts at 0. The length is capped at the file's duration.
            range.SetRange(original ? person.MusicStart : 0, Math.Min(person.MusicLength, duration));
            range.Peaks = AudioRange55.LanraroStems55();
            range.InvalidateVisual();
            media.Open(new Uri(path));
            // Reopening the current song keeps its saved title unless it is empty.
            if (!original || songName.Text.Length == 0)
                songName.Text = System.IO.Path.GetFileNameWithoutExtension(path);
            ShowRange();
            state.Text = "Ready · drag to choose your exact part";
        }

        internal async void ChooseSong(object? sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Audio|*.mp3;*.wav;*.m4a;*.aac;*.ogg;*.flac" };
            if (dialog.ShowDialog(owner) != true) return;
            try
            {
                // The linked player is disposed first so previews fall through to the local file.
                if (online != null)
                {
                    online.Dispose();
                    online = null;
                }
                await LoadSong(dialog.FileName, false);
            }
            catch (Exception ex) { state.Text = ex.Message; }
        }

        internal async void SaveSong(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Clips must be longer than 1 ms and at most 30 s; anything else leaves the
                // profile unchanged without a message.
                if (range.End - range.Start > 0.001 && range.End - range.Start <= 30)
                {
                    string id = "";
                    if (link.Length == 0)
                    {
                        if (source == null) throw new IOException("Choose a song first.");
                        // Each trim writes a new file under a fresh 32-hex-digit name, so earlier
                        // trims are never overwritten.
                        string trimmed = System.IO.Path.Combine(owner.UserFolder, "music-" + Guid.NewGuid().ToString("N") + ".m4a");
                        await TrimMusic52(source, trimmed, range.Start, range.End - range.Start);
                        // Trim and upload finish before the profile is touched, so a failure here
                        // leaves the saved song as it was.
                        id = (await owner.UploadMedia55("music", trimmed, "")).Id;
                    }
                    person.MusicTitle = songName.Text.Trim();
                    person.MusicStart = range.Start;
                    person.MusicLength = range.End - range.Start;
                    // A linked song stores no local source and no upload id.
                    person.MusicSource = link.Length > 0 ? "" : source ?? "";
                    person.MusicLink = link;
                    person.MusicId = id;
                    owner.SyncMusicDraft56(); owner.SaveProfile(); owner.QueueProfileSync(); owner.DismissModal(); owner.ShowProfile();
                }
            }
            catch (Exception ex) { state.Text = ex.Message; }
        }

        internal void OpenOptions(object? sender, RoutedEventArgs e)
        {
            owner.OpenMusicOptions56();
        }

        internal void Close()
        {
            // closed stops LoadSong and RefreshLinked from writing to the controls after this
            // point.
            closed = true;
            timer.Stop();
            media.Close();
            online?.Dispose();
        }

        internal void ShowError(string error)
        {
            state.Text = error;
        }

        internal void RefreshLinked()
        {
            if (closed) return;
            // Must only run while online is set; it is read without a check.
            if (online.Error.Length > 0)
            {
                state.Text = online.Error;
                return;
            }
            // The range is reset to the saved clip only when the linked duration changes, so later
            // refreshes keep the user's selection.
            if (online.Duration > 0 && range.Duration != online.Duration)
            {
                range.Duration = online.Duration;
                range.SetRange(person.MusicStart, person.MusicLength);
            }
            range.Position = online.Position;
            range.InvalidateVisual();
            SetActionLabel(playback, online.Playing ? "Pause preview" : "Play preview");
            state.Text = online.Ready
                ? MusicLink53.Parse(link).Provider == "Spotify" ? "Spotify preview · timing depends on Spotify" : "Ready · linked audio timeline"
                : "Loading player…";
        }
    }

    private sealed class MusicOptionsMenu
    {
        public MainWindow window;
        public List<Button> choices;
        public Grid tiles;
        public int columns;
        public Button color;

        internal Button AddTile(string label, string caption, string icon, RoutedEventHandler click, int variant)
        {
            Button tile = window.Action(label, click);
            tile.Style = (Style)window.FindResource("LanraroTile");
            tile.Tag = variant;
            tile.HorizontalAlignment = HorizontalAlignment.Stretch;
            tile.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            tile.Padding = new Thickness(14, 10, 14, 10);
            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            layout.Children.Add(new LanraroMenuIcon { Kind = icon, Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = label, FontSize = 17, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = caption, FontSize = 13, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
            Grid.SetColumn(text, 1);
            layout.Children.Add(text);
            tile.Content = layout;
            choices.Add(tile);
            tiles.Children.Add(tile);
            return tile;
        }

        internal async void SetLink(object? sender, RoutedEventArgs e) => await window.SetMusicLink53();

        internal async void EditCurrentSong(object? sender, RoutedEventArgs e) => await window.EditSong55(false, null);

        internal void OpenColors(object? sender, RoutedEventArgs e)
        {
            window.OpenSoundtrackColors62();
        }

        internal async void ChooseNewSong(object? sender, RoutedEventArgs e) => await window.EditSong55(true, null);

        internal void RemoveSong(object? s, RoutedEventArgs e)
        {
            // The saved start and length are kept; only the title, link, source and id are
            // cleared.
            var account = window.account;
            account.MusicTitle = "";
            account.MusicLink = ""; account.MusicSource = ""; account.MusicId = "";
            window.SyncMusicDraft56(); window.SaveProfile(); window.DismissModal(); window.ShowProfile();
        }

        internal void ArrangeTiles(double width)
        {
            // Below 460 px the tiles use one column. The early return skips rebuilding rows when
            // the count is unchanged.
            int wanted = width < 460 ? 1 : 2;
            if (columns == wanted) return;
            columns = wanted;
            tiles.ColumnDefinitions.Clear();
            for (int i = 0; i < columns; i++)
                tiles.ColumnDefinitions.Add(new ColumnDefinition());
            tiles.RowDefinitions.Clear();
            int row = 0, column = 0;
            foreach (var choice in choices)
            {
                // In two columns the color tile spans both. If it falls mid-row it starts a new
                // row. Tiles A, B, color, C lay out as A r0c0, B r0c1, color r1 spanning both
                // columns, C r2c0.
                bool wide = choice == color && columns == 2;
                if (wide && column > 0)
                {
                    row++;
                    column = 0;
                }
                while (tiles.RowDefinitions.Count <= row)
                    tiles.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(choice, row);
                Grid.SetColumn(choice, column);
                Grid.SetColumnSpan(choice, wide ? 2 : 1);
                choice.Height = columns == 2 ? 84 : 72;
                // Side-by-side tiles each get a 6 px inner margin, giving a 12 px gap that matches
                // the 12 px row spacing.
                choice.Margin = new Thickness(columns == 2 && column == 1 ? 6 : 0, 0, columns == 2 && column == 0 && !wide ? 6 : 0, 12);
                if (!wide && ++column != columns) continue;
                row++;
                column = 0;
            }
        }

        internal void TilesResized(object? sender, SizeChangedEventArgs e)
        {
            ArrangeTiles(tiles.ActualWidth);
        }

        internal void BackToEditor()
        {
            window.OpenProfileEditorHome(null);
        }
    }

    private sealed class FriendAvatar
    {
        public MainWindow window;
        public SocialProfile remote;
        public Border frame;

        internal async Task Load()
        {
            try
            {
                string path = await SocialService.DownloadMedia(window.account.Username, remote, false);
                // If the download produced no file, the frame keeps its current content.
                if (File.Exists(path))
                    frame.Child = window.ProfileImage(path);
            }
            catch (Exception ex) { Store.Log("Friend avatar: " + ex.Message); }
        }
    }

    private sealed class FriendBanner
    {
        public Grid art;
        public MainWindow window;
        public double width;
        public Account person;
        public SocialProfile remote;
        public Border frame;

        internal void Show(string path)
        {
            // Cleared first so a reload replaces the previous art rather than stacking on it.
            art.Children.Clear();
            // eyes.gif leaves the art empty and returns before the fade mask is set.
            if (System.IO.Path.GetFileName(path).Equals("eyes.gif", StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(path))
            {
                var image = window.ProfileImage(path);
                image.Width = width;
                // Banners are drawn at a 4:1 width-to-height ratio.
                image.Height = width / 4;
                image.HorizontalAlignment = HorizontalAlignment.Right;
                image.Stretch = Stretch.UniformToFill;
                // Exact string "#FFFFFF" means no tint; any other value must be a color string
                // ColorConverter accepts.
                if (person.NameplateTint != "#FFFFFF")
                    image.Effect = new GrainTint((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(person.NameplateTint));
                art.Children.Add(image);
            }
            else if (person.NameplateEffect > 0)
            {
                art.Children.Add(new ProfileArt(person.NameplateEffect, window, true, null, false, "") { Width = width, HorizontalAlignment = HorizontalAlignment.Right, Opacity = 0.85 });
            }
            // Fades the art from transparent at the left edge to fully opaque at 80% of its width.
            var fade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            fade.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            fade.GradientStops.Add(new GradientStop(Colors.White, 0.8));
            art.OpacityMask = fade;
        }

        internal async Task Load()
        {
            try
            {
                Show(await SocialService.DownloadMedia(window.account.Username, remote, "nameplate"));
            }
            catch (Exception ex) { Store.Log("Friend banner: " + ex.Message); }
        }

        internal void FrameResized(object? sender, SizeChangedEventArgs e)
        {
            // Framed nameplates are not clipped. Otherwise the 14 px rounded clip is rebuilt on
            // each resize because the geometry has a fixed size.
            if (person.NameplateFrame > 0) return;
            frame.Clip = new RectangleGeometry(new Rect(0, 0, frame.ActualWidth, frame.ActualHeight), 14, 14);
        }
    }

    private sealed class ModalLayout
    {
        public MainWindow window;
        public System.Action back;
        public bool fitting;
        public Border modal;
        public double width;
        public DockPanel heading;
        public FrameworkElement content;
        public double? height;
        public SizeChangedEventHandler resize;

        internal void Dismiss(object? sender, RoutedEventArgs e)
        {
            window.DismissModal();
        }

        internal void GoBack(object? sender, RoutedEventArgs e)
        {
            back();
        }

        internal void Fit()
        {
            // Setting Width and Height below raises SizeChanged, which calls Fit again. This flag
            // stops that re-entry.
            if (fitting) return;
            fitting = true;
            try
            {
                // Width is capped at the host width minus 56 px but never below 300. With width
                // 600 and a 500 px host this gives 444.
                modal.Width = Math.Min(width, Math.Max(300, window.ModalHost.ActualWidth - 56));
                // 42 px is taken off for the modal's chrome before measuring.
                double inner = Math.Max(1, modal.Width - 42);
                heading.Measure(new System.Windows.Size(inner, double.PositiveInfinity));
                content.Measure(new System.Windows.Size(inner, double.PositiveInfinity));
                // An explicit height wins; otherwise the measured content plus heading plus 42 px
                // is used.
                double wanted = height ?? content.DesiredSize.Height + heading.DesiredSize.Height + 42;
                // At least 160 px, capped at host height minus 56 px, with the cap never below
                // 180. A 200 px host caps it at 180.
                modal.Height = Math.Min(Math.Max(180, window.ModalHost.ActualHeight - 56), Math.Max(160, wanted));
            }
            finally
            {
                fitting = false;
            }
        }

        internal void Resized(object? sender, SizeChangedEventArgs e)
        {
            Fit();
        }

        internal void Unloaded(object? sender, RoutedEventArgs e)
        {
            // The same handler is detached from all three sources so the host no longer holds this
            // layout once it unloads.
            window.ModalHost.SizeChanged -= resize;
            content.SizeChanged -= resize;
            heading.SizeChanged -= resize;
        }
    }

    private sealed partial class WindowReportScope
    {
        public MainWindow window;
        public string root;
    }
}
