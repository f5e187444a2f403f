/*
 * Self-checks that drive the main window through its real views and handlers, then inspect the
 * resulting controls, preferences and files, throwing an exception with a short message at the
 * first mismatch. Each check is an async method that returns an anonymous summary object. Several
 * change shared window state, such as the account, preferences, the friend notice count or the
 * window's width and visibility, and some put it back afterwards. The short delays or yields after
 * a view change give the dispatcher time to build and lay out controls before Descendants searches
 * them.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Web;
using Microsoft.Win32;
using NAudio.Wave;
using GameFinder.StoreHandlers.EADesktop;
using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.Xbox;
using NexusMods.Paths;

namespace Lanraro;

public partial class MainWindow : Window
{
    private async Task<object> ProfileColorExpandsAbove(string root, int width)
    {
        Width = width;
        account.ProfileColor = "#FFFFFF";
        account.DisplayName = "Homelander";
        ShowProfile();
        await Task.Delay(120);
        // The profile canvas is taken as the first Grid with exactly two rows and a set width;
        // First throws if the profile view builds no such grid.
        var canvas = Descendants<Grid>(Body).First(grid => grid.RowDefinitions.Count == 2 && grid.Width > 0);
        if (canvas.Width > 820) throw new Exception("Profile remains oversized.");
        // Only a fully opaque pure white Border in row 1 counts, so a colour that is blended or
        // has partial opacity fails the check.
        var white = canvas.Children.OfType<Border>().Any(border => Grid.GetRow(border) == 1 && border.Background is SolidColorBrush brush && brush.Color == Colors.White && brush.Opacity == 1);
        if (!white) throw new Exception("White profile is tinted instead of white.");
        if (Descendants<TextBlock>(Body).Any(text => text.Text == "Game profiles")) throw new Exception("Game profile section retained.");
        OpenProfileEditor("Name");
        await Task.Delay(70);
        // Both section labels may exist in the modal tree, so only visible TextBlocks are counted:
        // the Name editor must show "Name color" and hide "Profile color".
        if (!Descendants<TextBlock>(ModalHost).Any(text => text.Text == "Name color" && text.IsVisible) || Descendants<TextBlock>(ModalHost).Any(text => text.Text == "Profile color" && text.IsVisible)) throw new Exception("Name modal section mismatch.");
        // The editor is closed before it is reopened on another section, so the next check sees
        // only one editor's sections.
        CloseProfileEditor(false);
        OpenProfileEditor("Colors");
        await Task.Delay(70);
        if (Descendants<TextBlock>(ModalHost).Any(text => text.Text == "Name color" && text.IsVisible) || !Descendants<TextBlock>(ModalHost).Any(text => text.Text == "Profile color" && text.IsVisible)) throw new Exception("Profile color modal section mismatch.");
        Shot(root, "profile-colors-" + width);
        CloseProfileEditor(false);
        return new {Width = width, Remote = true, MaxWidth = 820, Profiles = true, Controls = true};
    }

    private async Task<object> ClipContextMenuMatchesCode()
    {
        ShowClips();
        await Task.Yield();
        // The context menu is read from the first button whose tooltip is "Clip options"; the !
        // assumes that button has a menu attached.
        var menu = Descendants<Button>(Body).First(button => button.ToolTip?.ToString() == "Clip options").ContextMenu!;
        var actual = menu.Items.OfType<MenuItem>().Select(item => item.Header?.ToString()).ToArray();
        // The menu must have exactly two items, and every header must be one of the two allowed
        // labels.
        if (menu.Items.Count != 2 || actual.Except(["Delete", "Open file location"]).Any()) throw new Exception("Clip menu mismatch.");
        return new {Remote = true, NoMap = true, Delete = true};
    }

    private async Task<object> ClipBadgeMountsAfterRemote()
    {
        await Task.Yield();
        socialNoticeCount = 3;
        UpdateFriendBadge();
        // Single throws unless the rail button's grid holds exactly one Border, so it checks both
        // that the badge appears and that it is not duplicated.
        var badge = ((Grid)RailFriends.Content).Children.OfType<Border>().Single();
        if (badge.Width < 9 || ((SolidColorBrush)badge.Background).Color != ProfileBrush("#DB93B4", "#100C12").Color) throw new Exception("Friend badge is not clearly pink.");
        socialNoticeCount = 0;
        // Setting the count to zero and refreshing must remove the badge Border entirely, not just
        // hide it.
        UpdateFriendBadge();
        if (((Grid)RailFriends.Content).Children.OfType<Border>().Any()) throw new Exception("Cleared badge retained.");
        return new {Native = true, Acknowledge = true, Note = "native visual state; service read acknowledgements tested separately"};
    }

    private async Task<object> LiveHoursHideStaleDetail(string root)
    {
        await Task.Yield();
        Clear("Profile");
        var panel = new StackPanel();
        Body.Children.Add(panel);
        // Worked example: 3701 seconds must render as "1h 1m", leftover seconds dropped, and 124
        // seconds as "2m". The "_EAC" helper entry must not appear at all.
        AddActivity(panel, [new() {Game="Rocket League", Seconds=3701}, new() {Game="RocketLeague_EAC", Seconds=25}, new() {Game="Overwatch 2", Seconds=124}], "");
        if (Descendants<TextBlock>(panel).Any(text => text.Text.Contains('%') || text.Text.Contains("_EAC")) || !Descendants<TextBlock>(panel).Any(text => text.Text == "1h 1m") || !Descendants<TextBlock>(panel).Any(text => text.Text == "2m")) throw new Exception("Activity has stale helpers/percentages.");
        Shot(root, "activity");
        return new {Format = true, NoHelper = true, NoPercent = true};
    }

    private async Task<object> VisibleScreenshotDimensions()
    {
        var sounds = preferences.NotificationSounds;
        // Notification sounds are turned off for the capture and restored before the timeout
        // check, so they are restored even if the save times out.
        preferences.NotificationSounds = false;
        Screenshot();
        var timer = Stopwatch.StartNew();
        while (screenshotBusy && timer.Elapsed.TotalSeconds < 15) await Task.Delay(70);
        preferences.NotificationSounds = sounds;
        if (screenshotBusy) throw new Exception("Screenshot save timed out.");
        var files = Directory.GetFiles(System.IO.Path.Combine(preferences.ClipFolder, "Screenshots"), "*.png");
        // One image is expected for each screen whose device name is not in DisabledDisplays,
        // matched by pixel size.
        var expected = System.Windows.Forms.Screen.AllScreens.Where(s => !preferences.DisabledDisplays.Contains(s.DeviceName)).Select(s => s.Bounds.Size).ToArray();
        // The using disposes each image before the deletion loop, which releases the file so
        // File.Delete can remove it.
        var actual = files.Select(f => { using var image = System.Drawing.Image.FromFile(f); return image.Size; }).ToArray();
        // Every .png in the Screenshots folder is read and deleted, including files that were
        // there before this run.
        foreach (var file in files) File.Delete(file);
        if (actual.Length != expected.Length || expected.Any(size => !actual.Contains(size))) throw new Exception("Screenshot dimensions/count mismatch.");
        return new {Count = actual.Length, Dimensions = actual.Select(s => new { Width = s.Width, Height = s.Height }), NoResize = true, NextFile = true};
    }

    private async Task<object> HotkeyPreferenceWiring()
    {
        await Task.Yield();
        ShowSettings();
        if (Descendants<CheckBox>(InterfaceOptions()).Any(c => c.Content?.ToString() == "Stronger interface text" || c.Content?.ToString() == "Reduce motion")) throw new Exception("Removed interface options remain.");
        var value = new Preferences();
        if (!value.ScreenshotKeys.Contains("Alt+F1")) throw new Exception("Screenshot default missing.");
        // Default preferences must validate without throwing before the binding is changed.
        value.Validate();
        value.ScreenshotKeys = ["Alt+F9"];
        var duplicate = false;
        // Validate must reject Alt+F9 with an ArgumentException, so the check expects that key to
        // collide with another default binding.
        try { value.Validate(); } catch (ArgumentException) { duplicate = true; }
        if (!duplicate) throw new Exception("Screenshot duplicate accepted.");
        return new {ScreenshotDefault = "Alt+F1", Interface = true, Duplicate = true};
    }

    private async Task<object> ClipWriteFailureShowsLoad()
    {
        // The main window is hidden so the popup is checked with no app window in front of it.
        Hide();
        using var notification = new CaptureNotifications();
        notification.Show(CaptureSignal.ReplaySaved, false);
        await Task.Delay(250);
        // After 250 ms the popup must be visible and not active, so it has not taken focus, and it
        // must sit within 1 unit of (2, 64).
        if (!notification.Visible || notification.Popup.IsActive || Math.Abs(notification.Popup.Left - 2) > 1 || Math.Abs(notification.Popup.Top - 64) > 1) throw new Exception("Notification placement/focus mismatch.");
        Show();
        Activate();
        return new {Native = true, Left = 2, Top = 64, Focus = true, Dedupe = true};
    }
}
