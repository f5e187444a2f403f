using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using XamlAnimatedGif;

namespace Lanraro;

public partial class MainWindow
{
#if LEFT_OUT // another program's update overlay: GlassContainer, Input/Option/GlassButton styles, AddOverlay, behaviors.DownloadFeed, Settings.LastDownloadRefreshUtc
    void Downloads()
    {
        var panel = new StackPanel { Margin = new Thickness(34), MaxWidth = 760, Background=new SolidColorBrush(Color.FromArgb(66,255,255,255)) };
        var versions = new ComboBox { Style = Input(), ItemContainerStyle = Option(), Margin=new Thickness(42,0,42,0) };
        var right = new StackPanel { Margin = new Thickness(42,0,42,28) };
        var progress = new LanraroDownload { Width = 440, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var status = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(176, 139, 255)), FontSize = 17 };
        var refresh = new Button { Content = "Refresh", Style = GlassButton(), Margin = new Thickness(42,0,42,0) };
        var install = new Button { Content = "Install", Style = GlassButton(), Margin = new Thickness(42,0,42,0) };
        bool busy = false;
        if ((Canvas.ActualWidth - panel.Width) > 0) panel.Margin = new Thickness((Canvas.ActualWidth - panel.Width) / 2, 8, 0, 10);
        void Latest(ReleaseFeed f)
        {
            versions.ItemsSource = f.Releases;
            // Show is attached before the feed is requested, so selecting index 0 also fills in
            // the notes.
            versions.SelectedIndex = 0;
        }
        void Show(object? _, SelectionChangedEventArgs __)
        {
            right.Children.Clear();
            // The notes are cleared first, so an empty selection leaves the panel blank.
            if (versions.SelectedItem is not AppRelease r) return;
            right.Children.Add(Text("What's new · " + (string.IsNullOrEmpty(r.DisplayVersion) ? r.Version : r.DisplayVersion) + (r.IsLatest44 ? " · NEW!" : ""), 24, false));
            right.Children.Add(Text(r.Date, 14, true));
            // At most 12 note lines are shown.
            foreach (var line in r.Notes.Take(12)) right.Children.Add(Text("• " + line, 17, true));
            // Install stays hidden for the running version and disabled while a download is in
            // progress.
            install.IsEnabled = r.Version != AppUpdates.Current && !busy;
            install.Visibility = r.Version == AppUpdates.Current ? Visibility.Collapsed : Visibility.Visible;
        }
        versions.SelectionChanged += Show;
        async void Install(object? _, RoutedEventArgs a)
        {
            // busy blocks a second install from starting while one is running.
            if (versions.SelectedItem is not AppRelease r || busy) return;
            if (engine.Recording) { Notify("Stop the current recording before updating."); return; }
            // Every control that could change the selection or start another action is locked
            // until success or failure.
            busy = true; AppUpdates.Installing66 = true; refresh.IsEnabled = versions.IsEnabled = install.IsEnabled = false;
            progress.Visibility = Visibility.Visible; progress.Begin(string.IsNullOrEmpty(r.DisplayVersion) ? r.Version : r.DisplayVersion, r.Bytes);
            // On any exception, the failure is logged and the busy flags and controls are reset so
            // the user can retry.
            try
            {
                status.Text = "Downloading · 0%";
                var archive = await AppUpdates.Download(r, new Progress<double>(p => { progress.Report(p); status.Text = $"Downloading · {p * 100:0}%"; }));
                progress.Complete();
                status.Text = "Verified · restarting Lanraro…";
                var helper = await Task.Run(() => AppUpdates.PrepareAgent());
                // The helper receives the archive, the install folder and this process id.
                // ArgumentList quotes each entry separately.
                var start = new ProcessStartInfo(helper) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden, ArgumentList = { "--apply-update", archive, AppContext.BaseDirectory, Environment.ProcessId.ToString() } };
                Process.Start(start);
                await Exit();
            }
            catch (Exception ex) { Store.Log("Update installation: " + ex); progress.Fail(); status.Text = ex.Message; busy = false; refresh.IsEnabled = versions.IsEnabled = install.IsEnabled = true; AppUpdates.Installing66 = false; }
        }
        refresh.Click += async (_, a) => await Guard(RestorePreviousData);
        install.Click += Install;
        panel.Children.Add(versions); panel.Children.Add(refresh); panel.Children.Add(install); panel.Children.Add(progress); panel.Children.Add(status); panel.Children.Add(right);
        AddOverlay(new GlassContainer{CornerRadius=36,Child=panel});
        // The feed request is not awaited. A missing last-refresh time is passed as
        // DateTime.MinValue.
        _ = behaviors.DownloadFeed(f => Latest(f), Settings.LastDownloadRefreshUtc ?? DateTime.MinValue);
    }
#endif
}
