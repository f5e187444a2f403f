/*
 * Drives the main window through its social features end to end and checks the results against
 * SocialService and the rendered visual tree. Each check switches the window between two accounts,
 * calls window methods or raises real button clicks, then polls or waits before asserting. On
 * success a check returns an anonymous object of flags; on failure it throws an Exception with a
 * message. CheckFriendsChat looks for a friend entry showing "Alice synced", the display name that
 * CheckPendingProfileRetry uploads, so it relies on that check having run first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
namespace Lanraro
{
public partial class MainWindow{
private sealed partial class SocialChecks {
    /// <summary>
    /// Set by the caller: the window under test, the two accounts whose perspectives the checks
    /// switch between, and the root folder that snapshots are written under.
    /// </summary>
    public MainWindow window; public Account alice, bob; public string root;
    /// <summary>
    /// Each call builds a fresh VerificationRun that shares this window and root, so every snapshot
    /// goes under the same root.
    /// </summary>
    void Snap(string name) => new VerificationRun { window = window, root = root }.Snapshot(name);
    static IEnumerable<TextBlock> Texts(DependencyObject node) => Descendants<TextBlock>(node);
    internal async Task<object> CheckPendingProfileRetry() {
        window.account = alice;
        window.LoadAccount();
        var tokenPath = Path.Combine(Store.UserRoot(alice.Username), "service-token.bin");
        var dirtyPath = Path.Combine(Store.UserRoot(alice.Username), "profile-dirty.flag");
        // The original token bytes are kept so the finally block can put them back.
        var token = File.ReadAllBytes(tokenPath);
        try {
            // Writing three arbitrary bytes over the token means this first upload is expected to
            // fail.
            File.WriteAllBytes(tokenPath, new byte[] { 1, 2, 3 });
            alice.DisplayName = "Alice synced";
            window.SaveProfile();
            await window.UploadProfile();
            // After the failed upload the dirty flag must still exist, which shows the edit is
            // still pending.
            if (!File.Exists(dirtyPath)) throw new Exception("Failed sync lost pending profile edit.");
        } finally {
            // The token is restored in finally, so later uploads and checks get it back even when
            // the assertion above throws.
            File.WriteAllBytes(tokenPath, token);
        }
        await window.UploadProfile();
        // With the real token restored, the retry must delete the flag, and Bob must see the new
        // name.
        if (File.Exists(dirtyPath) || (await SocialService.Profile(bob.Username, alice.Username)).DisplayName != "Alice synced")
            throw new Exception("Pending profile did not retry successfully.");
        return new { Kept = true, Retried = true, Synced = true };
    }
    internal async Task<object> CheckFriendsChat() {
        window.account = bob;
        window.LoadAccount();
        window.ShowFriends(null);
        var watch = Stopwatch.StartNew();
        // Polls every 100 ms for up to 15 seconds. It does not throw on timeout; the First call
        // below fails instead when the entry never appears.
        while (!Texts(window.Body).Any(t => t.Text == "Alice synced") && watch.Elapsed.TotalSeconds < 15)
            await Task.Delay(100);
        Descendants<Button>(window.Body).First(b => Descendants<TextBlock>(b).Any(t => t.Text == "Alice synced"))
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await Task.Delay(1000);
        // The message box is found by its MaxLength of 2000, and Single throws unless exactly one
        // box matches.
        Descendants<TextBox>(window.Body).Single(t => t.MaxLength == 2000).Text = "Lanraro native UI message ✦";
        var send = Descendants<Button>(window.Body).Single(b => b.ToolTip?.ToString() == "Send");
        send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        watch.Restart();
        // Waits for Send to become enabled again, up to 15 seconds. Delivery is then confirmed
        // from Alice's side on the server, not from the UI.
        while (!send.IsEnabled && watch.Elapsed.TotalSeconds < 15)
            await Task.Delay(100);
        var messages = (await SocialService.Get<MessagePage>(alice.Username, "/social/messages/" + bob.Username)).Messages;
        if (!messages.Any(m => m.Sender == bob.Username && m.Body == "Lanraro native UI message ✦"))
            throw new Exception("Real Friends send button did not deliver a message.");
        await SocialService.Send(alice.Username, "/social/messages/" + bob.Username, new { Body = "Native UI reply", ClientId = Guid.NewGuid().ToString("N") });
        // When the window is not active, the code calls refreshCurrentChat directly instead of
        // waiting for polling.
        if (!window.IsActive && window.refreshCurrentChat != null)
            await window.refreshCurrentChat();
        watch.Restart();
        while (!Texts(window.Body).Any(t => t.Text == "Native UI reply") && watch.Elapsed.TotalSeconds < 12)
            await Task.Delay(100);
        // The text is checked again because the loop above also exits on its 12-second timeout.
        if (!Texts(window.Body).Any(t => t.Text == "Native UI reply"))
            throw new Exception("Friends refresh did not receive a reply.");
        Snap("friend-messages");
        window.ShowClips(0);
        // Leaving the chat must disable friendsPoll; a null timer also counts as stopped.
        if (window.friendsPoll?.IsEnabled ?? false)
            throw new Exception("Chat polling survived navigation.");
        return new { Messages = 2, Opened = true, Sent = true, Delivered = true, Refreshed = true, Stopped = true };
    }
    internal async Task<object> CheckFriendRequests() {
        await SocialService.Change(alice.Username, "friend/request", bob.Username);
        if (!(await SocialService.Friends(bob.Username)).Incoming.Any(x => x.Username == alice.Username))
            throw new Exception("Incoming request missing.");
        window.account = bob;
        window.LoadAccount();
        window.Show();
        window.Activate();
        await window.RefreshSocialNotifications();
        // Bob's badge count must be at least 1 for the incoming request before the Friends page is
        // opened.
        if (window.socialNoticeCount < 1) throw new Exception("Incoming request badge missing.");
        window.ShowFriends(null);
        // Waits 1.2 seconds after opening Friends so the viewing can register before the badge
        // count is refreshed.
        await Task.Delay(1200);
        await window.RefreshSocialNotifications();
        if (window.socialNoticeCount != 0) throw new Exception("Viewed request badge did not clear.");
        // A second refresh must stay at zero, so a request that has been viewed is not counted
        // again.
        await window.RefreshSocialNotifications();
        if (window.socialNoticeCount != 0) throw new Exception("Viewed request was counted twice.");
        await SocialService.Change(bob.Username, "friend/accept", alice.Username);
        await SocialService.Change(bob.Username, "follow", alice.Username);
        var aliceFriends = await SocialService.Friends(alice.Username);
        var bobFriends = await SocialService.Friends(bob.Username);
        // Single throws unless each list holds exactly one entry, so extra friends or follows also
        // fail this check.
        if (aliceFriends.Friends.Single().Username != bob.Username || bobFriends.Following.Single().Username != alice.Username)
            throw new Exception("Friend/follow lists mismatch.");
        return new { Friends = true, Following = true };
    }
    internal async Task<object> CheckRemoteProfile() {
        window.account = bob;
        Store.Remember(bob);
        window.LoadAccount();
        window.ShowProfile();
        await Task.Delay(800);
        Snap("friends");
        await window.ShowRemoteProfile(alice.Username);
        await Task.Delay(1000);
        if (!Texts(window.Body).Any(t => t.Text == "Rocket League") || !Texts(window.Body).Any(t => t.Text.Contains("2.0 h")))
            throw new Exception("Remote activity did not render.");
        Snap("friend-profile");
        DependencyObject parent = window.Body;
        while (parent != null && parent is not ScrollViewer) parent = VisualTreeHelper.GetParent(parent);
        if (parent is ScrollViewer scroll) {
            // Scrolls down 550 units to bring the activity section into the snapshot, then scrolls
            // back to the top.
            scroll.ScrollToVerticalOffset(550);
            await Task.Delay(100);
            Snap("friend-activity");
            scroll.ScrollToTop();
        }
        return new { Rendered = true, Profile = true, Activity = true };
    }
}
}

}
