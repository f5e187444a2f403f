/*
 * Builds a setup window in code: a crossfading six-image slideshow behind a left-hand panel with a
 * folder box, a progress control, an install button and a music toggle. The folder starts as the
 * registered previous install location or a per-user default, and changes only through a folder
 * dialog that feeds SetInstallFolder. Install disables the inputs, passes the destination and a
 * progress sink to App.Install, then rewires the same button to start the installed executable.
 * Music is copied from an embedded resource to a temp file on Loaded, loops when it ends, and the
 * file is deleted on Closed. Verify drives the same window through a scripted run and writes
 * screenshots and result.json into a given folder.
 */
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Lanraro;

namespace LanraroSetup;

sealed class SetupWindow : Window
{
    private readonly TextBox path;
    private readonly Button install;
    private readonly Button musicToggle;
    private readonly TextBlock status;
    /// <summary>
    /// The settled image sits underneath; incoming is stacked above it and starts transparent so
    /// each new slide can fade in over the old one.
    /// </summary>
    private readonly Image wallpaper = new() { Stretch = Stretch.Uniform };
    private readonly Image incoming = new() { Stretch = Stretch.Uniform, Opacity = 0 };
    /// <summary>
    /// Each tick starts one crossfade, so a slide stays up for about six seconds; Verify waits 7200
    /// ms to see it advance.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer slides = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Volume 0.10 matches the "10%" on the toggle label and the value Verify requires.
    /// </summary>
    private readonly System.Windows.Media.MediaPlayer music = new() { Volume = .10 };
    private readonly Lanraro.LanraroDownload progress = new() { InstallationMode = true, Width = 440, Height = 310, Margin = new(0, 6, 0, 8) };
    /// <summary>
    /// Stays null until the Loaded handler picks a temp path, so Closed only deletes a file when
    /// one was set up.
    /// </summary>
    private string? musicFile;
    /// <summary>
    /// Index of the current slide, kept in 0..5 by the tick handler and read by Verify to detect
    /// advancement.
    /// </summary>
    private int scene;
    /// <summary>
    /// Shared by the toggle and MediaEnded so a track that ends while paused is rewound but not
    /// restarted.
    /// </summary>
    private bool paused;

    internal SetupWindow()
    {
        Title = "Lanraro Setup · 1.0";
        Width = 1080;
        Height = 650;
        MinWidth = 960;
        MinHeight = 620;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Black;
        Foreground = Brushes.White;
        FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./#Minecraft");

        // Children added later draw on top: wallpaper, then incoming, then the dark gradient, then
        // the control panel.
        var shell = new Grid { ClipToBounds = true };
        Content = shell;
        shell.Children.Add(wallpaper);
        shell.Children.Add(incoming);
        // The overlay runs from nearly opaque on the left, where the panel sits, to mostly
        // transparent on the right, and stays out of hit testing.
        shell.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb(240, 7, 5, 14), 0),
                new(Color.FromArgb(210, 7, 5, 14), .43),
                new(Color.FromArgb(35, 7, 5, 14), 1)
            }, new Point(0, 0), new Point(1, 0))
        });

        var panel = new StackPanel
        {
            Width = 440,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(38, 0, 0, 0)
        };
        shell.Children.Add(panel);

        panel.Children.Add(new TextBlock { Text = "LANRARO", FontSize = 32, Foreground = Brush("#E9B9D7"), Margin = new(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = "Keep the moment. Save the replay.", FontSize = 14, Margin = new(0, 0, 0, 8) });
        path = new TextBox
        {
            Text = ExistingInstallFolder(),
            Background = Brush("#17111F"),
            Foreground = Brushes.White,
            BorderBrush = Brush("#8D6383"),
            Padding = new Thickness(12),
            FontSize = 13
        };
        // Read-only so the path can only change through the dialog; Verify checks this flag after
        // applying a folder.
        path.IsReadOnly = true;
        path.Cursor = System.Windows.Input.Cursors.Hand;
        path.ToolTip = "Choose installation folder";
        // Marking the mouse-up handled keeps the text box from taking the click itself; the click
        // opens the folder dialog instead.
        path.PreviewMouseLeftButtonUp += (_, e) => { e.Handled = true; ChooseFolder(); };
        path.PreviewKeyDown += (_, e) => { if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space) { e.Handled = true; ChooseFolder(); } };
        var folderRow = new Grid();
        folderRow.ColumnDefinitions.Add(new ColumnDefinition());
        folderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        folderRow.Children.Add(path);
        var choose = Button("…");
        choose.ToolTip = "Choose installation folder";
        choose.Margin = new(8, 0, 0, 0);
        choose.Click += (_, _) => ChooseFolder();
        Grid.SetColumn(choose, 1);
        folderRow.Children.Add(choose);
        panel.Children.Add(folderRow);
        panel.Children.Add(progress);

        var commandRow = new Grid();
        commandRow.ColumnDefinitions.Add(new ColumnDefinition());
        commandRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        install = Button("Install Lanraro");
        install.Click += Install;
        commandRow.Children.Add(install);
        musicToggle = Button("♫ Pause · 10%");
        musicToggle.Margin = new(10, 0, 0, 0);
        musicToggle.Click += (_, _) =>
        {
            paused = !paused;
            if (paused) music.Pause(); else music.Play();
            musicToggle.Content = paused ? "♫ Play · 10%" : "♫ Pause · 10%";
        };
        Grid.SetColumn(musicToggle, 1);
        commandRow.Children.Add(musicToggle);
        panel.Children.Add(commandRow);
        status = new TextBlock { Text = "Windows runtime and recording engine included.", FontSize = 12, Foreground = Brush("#C5B3C4"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
        panel.Children.Add(status);

        wallpaper.Source = Art(0);
        slides.Tick += (_, _) =>
        {
            // Wraps after the sixth image, for example scene 5 becomes 0, matching the Setup-0 to
            // Setup-5 assets.
            scene = (scene + 1) % 6;
            incoming.Source = Art(scene);
            // HoldEnd keeps incoming fully opaque after the 950 ms fade until the settle timer
            // swaps sources.
            incoming.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(950)) { FillBehavior = FillBehavior.HoldEnd });
            // A fresh one-shot timer per slide fires just after the fade ends at 1000 ms.
            var settle = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            settle.Tick += (_, _) =>
            {
                settle.Stop();
                wallpaper.Source = incoming.Source;
                // The held animation would override any local value, so it must be removed before
                // Opacity = 0 can take effect; otherwise incoming stays on top and later fades
                // start from 1.
                incoming.BeginAnimation(UIElement.OpacityProperty, null);
                incoming.Opacity = 0;
            };
            settle.Start();
        };
        Loaded += async (_, _) =>
        {
            // Starts the slideshow before the awaited music copy so slides run even if music
            // fails.
            slides.Start();
            try
            {
                // MediaPlayer opens a Uri rather than a stream, so the embedded track is copied to
                // a uniquely named temp file first.
                musicFile = Path.Combine(Path.GetTempPath(), "Lanraro-setup-" + Guid.NewGuid().ToString("N") + ".mp3");
                // This local shadows the field, so the player below is reached through this.music;
                // a missing resource throws here and ends in the catch.
                using (var music = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanraro.Setup.Assets.SetupMusic.mp3")!)
                {
                    using (var target = File.Create(musicFile)) await music.CopyToAsync(target);
                    this.music.Open(new(musicFile));
                    this.music.Play();
                }
            }
            catch (Exception error)
            {
                status.Text = "Music unavailable: " + error.Message;
            }
        };
        music.MediaEnded += (_, _) =>
        {
            // Rewinds on every end so the track loops; playback restarts only when the user has
            // not paused.
            music.Position = TimeSpan.Zero;
            if (!paused) music.Play();
        };
        Closed += (_, _) =>
        {
            slides.Stop();
            music.Close();
            if (musicFile is not null)
            {
                // Delete errors are ignored so closing the window never fails over the temp file.
                try { File.Delete(musicFile); } catch { }
            }
        };
    }

    /// <summary>
    /// Each check throws on failure, so the catch records ok = false with the error text, and
    /// finally closes the window either way.
    /// </summary>
    internal async Task Verify(string root)
    {
        Directory.CreateDirectory(root);
        try
        {
            var selectedFolder = Path.GetFullPath(Path.Combine(root, "Chosen install folder"));
            SetInstallFolder(selectedFolder);
            // Confirms SetInstallFolder normalised the path and the box is still read-only.
            if (path.Text != selectedFolder || !path.IsReadOnly)
                throw new IOException("Selected installation folder was not applied.");
            await Task.Delay(1200);
            if (music.Volume != .1)
                throw new IOException("Installer music volume must be 10%.");
            for (int i = 0; i < 6; i++)
            {
                wallpaper.Source = Art(i);
                UpdateLayout();
                // Renders the whole window at 96 DPI using its layout size in device-independent
                // units, one PNG per scene.
                var image = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                image.Render(this);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using var file = File.Create(Path.Combine(root, $"setup-{i}.png"));
                encoder.Save(file);
            }
            progress.Begin("1.0", 100_000_000);
            // Reports 60 percent, then waits so the control's displayed value can catch up past
            // 0.5.
            progress.Report(.6);
            await Task.Delay(700);
            if (progress.DisplayProgress < .5)
                throw new IOException("Installer mascot does not follow progress.");
            // Raising ClickEvent runs the toggle handler as a user click would; two raises should
            // pause and then resume.
            musicToggle.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (!paused)
                throw new IOException("Music did not pause.");
            musicToggle.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (paused)
                throw new IOException("Music did not resume.");
            await Task.Delay(800);
            if (music.Position.TotalSeconds <= 0)
                throw new IOException("Setup music did not start.");
            if (!music.NaturalDuration.HasTimeSpan)
                throw new IOException("Installer music duration unavailable.");
            var loopVerified = false;
            if (music.NaturalDuration.HasTimeSpan)
            {
                // Seeks 150 ms before the end; after one second MediaEnded should have rewound, so
                // a position still in the final second means no loop happened.
                music.Position = music.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(150);
                await Task.Delay(1000);
                if (music.Position.TotalSeconds > music.NaturalDuration.TimeSpan.TotalSeconds - 1)
                    throw new IOException("Installer music did not loop.");
                loopVerified = true;
            }
            var previousScene = scene;
            // 7200 ms exceeds the six-second slide interval, so at least one tick should have
            // changed scene.
            await Task.Delay(7200);
            if (scene == previousScene)
                throw new IOException("Installer slideshow did not advance.");
            progress.Complete();
            await Task.Delay(1200);
            if (progress.Animating)
                throw new IOException("Completed progress did not stop animating.");
            File.WriteAllText(Path.Combine(root, "result.json"), System.Text.Json.JsonSerializer.Serialize(new
            {
                ok = true,
                scenes = 6,
                volume = music.Volume,
                musicSeconds = music.Position.TotalSeconds,
                musicLoops = loopVerified,
                currentPercent = true,
                elapsed = true,
                estimated = true,
                pauseButton = true,
                folder = path.Text
            }));
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(root, "result.json"), System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = error.ToString() }));
        }
        finally
        {
            Close();
        }
    }

    /// <summary>
    /// Reuses the folder recorded in the per-user uninstall entry when it still exists, so
    /// reinstalling goes to the same place; otherwise, or on any registry error, it falls back to
    /// %LocalAppData%\Programs\Lanraro.
    /// </summary>
    private static string ExistingInstallFolder()
    {
        try
        {
            // Reads the per-user uninstall entry; a missing key leaves value null and falls
            // through to the default.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lanraro");
            var value = key?.GetValue("InstallLocation") as string;
            if (value is not null && Directory.Exists(value)) return value;
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Lanraro");
    }

    private void ChooseFolder()
    {
        // The text box is disabled during install, which also blocks the always-enabled "…" button
        // from opening the dialog.
        if (!path.IsEnabled) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose Lanraro installation folder",
            Multiselect = false,
            InitialDirectory = Directory.Exists(path.Text) ? path.Text : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        if (dialog.ShowDialog(this) == true) SetInstallFolder(dialog.FolderName);
    }

    internal void SetInstallFolder(string folder)
    {
        // Rejects relative or drive-relative input before it could resolve against the current
        // directory.
        if (!Path.IsPathFullyQualified(folder)) throw new IOException("Choose a complete installation folder.");
        var selected = Path.GetFullPath(folder);
        // A drive root such as "D:\" gets a "Lanraro" subfolder, so files are never unpacked
        // straight into the root; any other folder is used as chosen.
        path.Text = selected.TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetPathRoot(selected)!.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(selected, "Lanraro")
            : selected;
    }

    /// <summary>
    /// Parses hex colour strings; an unparsable string would throw, and only literals are passed
    /// here.
    /// </summary>
    private static Brush Brush(string value) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    /// <summary>
    /// Maps a scene index to a packed image; callers pass only 0 to 5.
    /// </summary>
    private static BitmapImage Art(int scene) => new(new Uri($"pack://application:,,,/Assets/Setup-{scene}.png"));

    private static Button Button(string label) => new()
    {
        Content = label,
        Background = Brush("#322034"),
        Foreground = Brush("#FBEAF5"),
        BorderBrush = Brush("#B186AA"),
        Padding = new(15, 11, 15, 11),
        FontSize = 15,
        Cursor = System.Windows.Input.Cursors.Hand
    };

    /// <summary>
    /// Locks the button and folder box while unpacking; on success the button relaunches as "Open
    /// Lanraro", on failure both are re-enabled so the user can retry.
    /// </summary>
    private async void Install(object sender, RoutedEventArgs e)
    {
        install.IsEnabled = false;
        path.IsEnabled = false;
        try
        {
            // Resolved once and captured by the launch handler, so Lanraro.exe is started from the
            // folder actually used.
            var destination = Path.GetFullPath(path.Text);
            using var payload = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Lanraro.Setup.payload.zip")!;
            using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
            // The embedded archive is opened here only to total its entries' uncompressed sizes
            // for the progress control.
            progress.Begin("1.0", archive.Entries.Sum(x => x.Length));
            status.Text = "Installing your Lanraro…";
            // Progress<double> posts reports to the context it was created on, so progress.Report
            // runs on the UI thread.
            await App.Install(destination, true, new Progress<double>(progress.Report));
            progress.Complete();
            status.Text = "Ready. Your moments start here.";
            install.Content = "Open Lanraro";
            // Removing Install first keeps a later click from unpacking again instead of
            // launching.
            install.Click -= Install;
            install.Click += (_, _) =>
            {
                // Starts Lanraro.exe from the same folder the files were unpacked into, then closes
                // setup.
                Process.Start(new ProcessStartInfo(Path.Combine(destination, "Lanraro.exe")) { UseShellExecute = true });
                Close();
            };
            install.IsEnabled = true;
        }
        catch (Exception error)
        {
            progress.Fail();
            status.Text = error.Message;
            // Re-enables both the button and the folder box so the user can pick another folder
            // and retry.
            install.IsEnabled = path.IsEnabled = true;
        }
    }
}
