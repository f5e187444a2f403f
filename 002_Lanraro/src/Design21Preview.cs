/*
 * Shows the download panel, release notes and a strip of avatar frames in a window. It then drives
 * the panel through fixed steps and saves PNG snapshots to a DesignPreview folder next to the
 * program. After the frames, it checks that the panel's animation stops on completion, restarts,
 * pauses when hidden, resumes when shown and stops when removed. These checks are written as flags
 * to result.json, or the exception text is written to error.txt. In every case, the app shuts down
 * at the end.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace Lanraro;

/// <summary>Builds the two-column update preview and exercises its download-panel lifecycle.</summary>
internal static class Design21Preview
{
    /// <summary>
    /// As an async void method, any exception here would not reach a caller, so the whole sequence
    /// runs inside try/catch.
    /// </summary>
    public static async void Run(App app)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "DesignPreview");
        Directory.CreateDirectory(folder);
        var root = new StackPanel { Width = 1020, Background = new SolidColorBrush(Color.FromRgb(14, 10, 20)), Margin = new Thickness(0) };
        root.Children.Add(Text("Lanraro · Update preview", 27));
        var row = new Grid { Margin = new Thickness(24, 0, 24, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(row);
        var download = new LanraroDownload { Width = 450 };
        row.Children.Add(download);
        var notes = new StackPanel { Margin = new Thickness(20, 26, 8, 0) };
        Grid.SetColumn(notes, 1);
        row.Children.Add(notes);
        notes.Children.Add(Text("What's new · 0.1.14", 23));
        notes.Children.Add(Text("• Lanraro download backgrounds\n\n• Animated pickle jar follows progress\n\n• New avatar and profile frames", 17));
        notes.Children.Add(Text("Illustrative download · not a live transfer", 12));

        root.Children.Add(Text("Avatar frames", 22));
        var strip = new UniformGrid { Columns = 5, Rows = 2, Margin = new Thickness(20, 0, 20, 10) };
        root.Children.Add(strip);
        // The loop starts at index 1, so Names[0] gets no cell. The 5×2 grid has room for ten
        // cells.
        for (int i = 1; i < AvatarFrame.Names.Length; i++)
        {
            var panel = new StackPanel();
            var avatar = new Grid { Width = 118, Height = 118 };
            avatar.Children.Add(new Ellipse { Width = 80, Height = 80, Fill = new LinearGradientBrush(Colors.DarkSlateBlue, Colors.Plum, 45) });
            avatar.Children.Add(new AvatarFrame(i) { Width = 118, Height = 118 });
            panel.Children.Add(avatar);
            var label = Text(AvatarFrame.Names[i], 12);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(label);
            strip.Children.Add(panel);
        }

        var window = new Window
        {
            Title = "Lanraro design preview",
            Content = root,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/#Minecraft"),
            Background = Brushes.Black
        };
        app.MainWindow = window;
        window.Show();
        try
        {
            // The first snapshot shows a still state at 0.68 progress, taken after 900 ms to let
            // the panel settle.
            download.Begin("0.1.14", 12582912); download.Report(.68);
            await Task.Delay(900);
            Capture("update-preview.png", root, folder);

            download.Begin("0.1.14", 12582912);
            // Sixty snapshots are taken 75 ms apart. i/59.0 makes the last report exactly 1.
            for (int i = 0; i < 60; i++) { download.Report(i / 59.0); await Task.Delay(75); Capture($"frame-{i:000}.png", root, folder); }
            download.Complete();
            await Task.Delay(1200);
            // This passes only if, 1200 ms after Complete, the animation has stopped and the
            // displayed progress has reached 1.
            var completionStopped = !download.Animating && download.DisplayProgress == 1;
            Capture("update-complete.png", root, folder);

            // A second cycle proves the animation loop can be cleanly restarted after completion.
            download.Begin("0.1.14", 12582912);
            await Task.Delay(80);
            var restart = download.Animating;
            // Each visibility or tree change gets 80 ms before Animating is read.
            download.Visibility = Visibility.Hidden; await Task.Delay(80);
            var hidden = !download.Animating;
            download.Visibility = Visibility.Visible; await Task.Delay(80);
            var resumes = download.Animating;
            row.Children.Remove(download); await Task.Delay(80);
            var detachStopped = !download.Animating;

            // passed is true only when all five checks hold.
            File.WriteAllText(Path.Combine(folder, "result.json"), JsonSerializer.Serialize(new
            {
                completionStopped, restart, hidden, resumes, detachStopped,
                passed = completionStopped && restart && hidden && resumes && detachStopped
            }));
        }
        catch (Exception error) { File.WriteAllText(Path.Combine(folder, "error.txt"), error.ToString()); }
        finally { app.Shutdown(); }
    }

    internal static TextBlock Text(string value, double size = 18) => new()
    {
        Text = value, FontSize = size, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(18, 8, 18, 8)
    };

    /// <summary>
    /// The layout is updated first so ActualWidth and ActualHeight are current. At 96 DPI, one
    /// pixel equals one layout unit, and the cast drops any fraction.
    /// </summary>
    private static void Capture(string name, FrameworkElement root, string folder)
    {
        root.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(folder, name));
        encoder.Save(stream);
    }
}
