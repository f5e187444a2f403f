using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Diagnostics;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;
namespace Lanraro;

public partial class MainWindow {
    /// <summary>
    /// Self-check run: renders each social surface, asserts on it, captures images and writes
    /// result.json under root. Any failed Ensure or timeout lands in the catch, which still writes
    /// the partial results with ok=false. The app always shuts down afterwards.
    /// </summary>
    internal async Task VerifySocial52(string root) {
        void Capture(FrameworkElement element, string name) => new ScreenshotCapture { window = this, root = root }.Capture(element, name);
        Directory.CreateDirectory(root);
        // Fixed window size so the captures from each run come out the same size.
        Width = 1180;
        Height = 800;
        var results = new List<object>();
        try {
            var fixtures = Path.Combine(root, "fixtures");
            var sample = new Account {
                Username = "SampleUser",
                DisplayName = "SampleUser",
                Avatar = Path.Combine(fixtures, "banner.gif"),
                Banner = Path.Combine(fixtures, "poster.png"),
                NameplateImage = Path.Combine(fixtures, "banner.gif"),
                ProfileFrame = 25,
                AvatarFrame = 17,
                NameplateFrame = 7,
                StatusText = "الحياة جميلة",
                StatusFont = "Amiri",
                StatusStyle = 9,
                Bio = "A small profile with music."
            };

            foreach (var family in new[] { "Amiri", "Aref Ruqaa", "Reem Kufi" }) {
                var tf = new Typeface(StatusTypeface(family), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                // Each family must map the Arabic letter and load from the bundled Assets/Fonts
                // path, not from a system fallback font.
                Ensure(tf.TryGetGlyphTypeface(out var glyph) && glyph.CharacterToGlyphMap.ContainsKey('ا') && glyph.FontUri.ToString().Contains("Assets/Fonts", StringComparison.OrdinalIgnoreCase), "Arabic font did not resolve: " + family);
                results.Add(new { family, resolved = true });
            }
            var statusGallery = new WrapPanel();
            for (var i = 0; i < ComicStatus.Styles.Length; i++)
                foreach (var text in new[] { "Hi", "هذه حالة عربية جميلة", "A longer status that wraps to another line" }) {
                    // Texts containing ح are the Arabic sample and get Amiri; the rest use
                    // Minecraft.
                    var status = new ComicStatus(text, i, StatusTypeface(text.Contains('ح') ? "Amiri" : "Minecraft"));
                    statusGallery.Children.Add(status);
                    status.Measure(new Size(230, 1000));
                    // Each style must fit the 230 px width it was measured against and stay under
                    // 500 px tall.
                    Ensure(status.DesiredSize.Width <= 230 && status.DesiredSize.Height < 500, "Status frame overflow.");
                }
            Clear("Probe");
            Body.Children.Add(statusGallery);
            // The short delay lets images and animations load before the layout pass and capture.
            await Task.Delay(100);
            UpdateLayout();
            Capture(statusGallery, "status-frames");

            var banners = new WrapPanel();
            for (var i = 0; i < NameplateFrame52.Names.Length; i++) {
                sample.NameplateFrame = i;
                banners.Children.Add(Nameplate(sample, 300));
            }
            Body.Children.Clear();
            Body.Children.Add(banners);
            await Task.Delay(150);
            UpdateLayout();
            Capture(banners, "small-banner-frames");

            var games = Enumerable.Range(0, 7).Select(i => new GameHours { Game = "Game " + i, Seconds = 400 + i, LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - i * 60000 }).ToArray();
            var activityHost = new StackPanel();
            AddActivity(activityHost, games, "");
            Body.Children.Clear();
            Body.Children.Add(activityHost);
            await Task.Delay(100);
            // Seven games go in, but the profile must show only three entries.
            Ensure(activityHost.Children.OfType<Border>().Count() == 3, "Profile shows more than three games.");
            activityHost.Children.OfType<TextBlock>().First(t => t.Text == "Activity").RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
            await Task.Delay(100);
            // The full activity modal must list all seven games as three-column rows.
            Ensure(Descendants<Border>(ModalHost).Count(b => b.Child is Grid g && g.ColumnDefinitions.Count == 3) == 7, "Full activity omitted games.");
            DismissModal();
            results.Add(new { profileActivity = true, fullActivity = true });

            sample.NameplateFrame = 7;
            preferences.NotificationSounds = false;
            foreach (var kind in new[] { 0, 1, 2 }) {
                // The foreground window is recorded before the toast so the check can prove it did
                // not change.
                var previous = GetForegroundWindow();
                if (kind == 0) ShowFriendOnlineToast50(sample);
                else if (kind == 1) ShowMessageToast52(sample, "مرحبا، جاهز نلعب؟", null);
                else ShowSocialToast("Friend request", () => { });
                await Task.Delay(130);
                var noticeWindow = socialPopup.Popup;
                var noticeHandle = new System.Windows.Interop.WindowInteropHelper(noticeWindow).Handle;
                Ensure(GetForegroundWindow() == previous && !noticeWindow.IsActive, "Notification stole foreground focus.");
                // -20 is GWL_EXSTYLE and 0x08000000 is WS_EX_NOACTIVATE.
                Ensure((NoticeStyle52(noticeHandle, -20) & 0x08000000) != 0, "Notification has no WS_EX_NOACTIVATE.");
                // 0x21 is WM_MOUSEACTIVATE. The lParam carries HTCLIENT with WM_LBUTTONDOWN, and
                // the reply must be 3, MA_NOACTIVATE.
                Ensure(SendMessage(noticeHandle, 0x21, IntPtr.Zero, 0x02010001).ToInt32() == 3, "Notification auto-activates on mouse input.");
                if (kind == 1) Capture(noticeWindow, "message-notification");
            }
            results.Add(new { focusPreserved = true, noactivate = true, mouseNoActivate = true });

            var socialUser = new SocialProfile {
                Username = "FriendTest",
                DisplayName = "Friend Test",
                FriendState = "accepted",
                Online = true,
                ProfileFrame = 25,
                AvatarFrame = 17,
                StatusText = "أهلًا",
                StatusFont = "Amiri"
            };
            await OpenFriendChat52(socialUser);
            await Task.Delay(150);
            var chatLayout = Descendants<Grid>(ModalHost).FirstOrDefault(g => Equals(g.Tag, "ChatLayout52"));
            Ensure(ModalHost.Visibility == Visibility.Visible && chatLayout != null, "Chat is not a modal.");
            Ensure(Descendants<Button>(ModalHost).Any(b => Equals(b.ToolTip, "Attach image or GIF")), "Chat attachment control missing.");
            // Media download is redirected to a local fixture, so the chat GIF needs no network.
            sharedDownloadProbe52 = _ => Task.FromResult(Path.Combine(fixtures, "banner.gif"));
            var presented = await MessageMedia52(new SharedMedia52(), account.Username);
            Ensure(presented is AnimatedProfileImage && presented.Height == 135, "Message GIF is not a small animated image.");
            Descendants<StackPanel>(ModalHost).Single(p => Equals(p.Tag, "ChatMessages52")).Children.Add(presented);
            UpdateLayout();
            Capture(ModalHost, "chat-popup");
            DismissModal();
            results.Add(new { modalChat = true, normalProfileChrome = true });

            // The id "background" resolves to the poster; every other id resolves to the music
            // fixture.
            sharedIdProbe52 = id => Task.FromResult(Path.Combine(fixtures, id == "background" ? "poster.png" : "music.m4a"));
            sample.MusicId = "music"; sample.MusicTitle = "A little song"; sample.MusicBackgroundId = "background";
            foreach (var scale in new[] { 1.0, 1.2 }) {
                preferences.InterfaceScale = scale; ApplyInterface();
                Body.Children.Clear();
                var musicCard = BuildProfileCard(sample, true, 520);
                Body.Children.Add(musicCard);
                await Task.Delay(150); UpdateLayout();
                Ensure(musicCard.Children.OfType<ProfileFrame>().Any(), "Profile frame missing after music insertion.");
                // Capture names become music-profile-100 and music-profile-120.
                Capture(this, "music-profile-" + ((int)(scale * 100)));
            }
            var musicBar = ProfileMusic52(sample, false);
            Body.Children.Clear();
            Body.Children.Add(musicBar);
            await Task.Delay(100);
            musicBar.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
            await Task.Delay(900);
            var audition = (MediaPlayer)musicBar.Tag;
            Ensure(audition.Position.TotalSeconds > .1, "Profile music did not play.");
            Ensure(((RotateTransform)Descendants<SilverDisc53>(musicBar).Single().RenderTransform).HasAnimatedProperties, "Music wheel did not rotate.");
            // Seeking to 29.9 s means the disc animation must have stopped within 500 ms if
            // playback ends at 30 s.
            audition.Position = TimeSpan.FromSeconds(29.9);
            await Task.Delay(500);
            Ensure(!((RotateTransform)Descendants<SilverDisc53>(musicBar).Single().RenderTransform).HasAnimatedProperties, "Profile music exceeded the 30 second end.");

            var trimmedMusic = Path.Combine(root, "trimmed.m4a");
            await TrimMusic52(Path.Combine(fixtures, "long.m4a"), trimmedMusic, 8, 30);
            // 0.1 s of tolerance over the 30 s limit.
            Ensure(await Media.Duration(trimmedMusic) <= 30.1, "Trimmed music exceeds 30 seconds.");
            results.Add(new { persistentProfileMusic = true, musicBar = true, musicEnd = true, trimmed = true });

            var folderClip = Path.Combine(root, "favorite.mp4");
            await EncodeFavorite52(Path.Combine(fixtures, "landscape.mp4"), folderClip);
            // The favorite copy must be byte-identical to the source.
            Ensure(File.ReadAllBytes(folderClip).SequenceEqual(File.ReadAllBytes(Path.Combine(fixtures, "landscape.mp4"))), "Favorite clip copy changed source quality.");
            await OpenShowcase52(sample, true);
            await Task.Delay(150); UpdateLayout();
            Ensure(Descendants<Button>(ModalHost).Any(b => b.Content?.ToString() == "Upload clip" || b.ToolTip?.ToString() == "Upload clip" || Descendants<TextBlock>(b).Any(t => t.Text == "Upload clip")), "Favorite clip upload missing.");
            Capture(ModalHost, "favorite-clips");
            DismissModal();
            results.Add(new { favoriteFolders = true, favoriteUpload = true });

            // Scale goes back to 1 so the player captures don't depend on the music loop.
            preferences.InterfaceScale = 1; ApplyInterface();
            foreach (var portrait in new[] { false, true }) {
                var previewClip = new Clip {
                    Folder = Path.Combine(root, "player-" + portrait),
                    Duration = 12,
                    Videos = new List<Track> {
                        new Track("Monitor 1", Path.Combine(fixtures, "landscape.mp4"), 0),
                        new Track("Monitor 2", Path.Combine(fixtures, portrait ? "portrait.mp4" : "landscape.mp4"), 0)
                    }
                };
                Directory.CreateDirectory(previewClip.Folder);
                OpenClip(previewClip);
                // WaitAsync throws after 15 s, which ends the run through the catch.
                await player.ReadyFrames36().WaitAsync(TimeSpan.FromSeconds(15));
                results.Add(await player.VerifyMixed52(portrait));
                Capture(this, portrait ? "fullscreen-mixed" : "fullscreen-landscape");
                player.ExitFull52();
                ShowClips();
            }

            ShowSettings();
            var tabs = Descendants<Button>(Body).Where(b => new[] { "Account", "Interface", "Games", "Clips", "Timeline", "Privacy", "Experimental" }.Contains(b.ToolTip?.ToString())).Select(b => b.ToolTip?.ToString()).ToArray();
            // Privacy must exist and come before Interface. If Interface is missing its index is
            // -1, so the check fails.
            Ensure(Array.IndexOf(tabs, "Privacy") >= 0 && Array.IndexOf(tabs, "Privacy") < Array.IndexOf(tabs, "Interface"), "Privacy is not before Interface.");
            results.Add(new { privacyBeforeInterface = true });
            Store.Write(Path.Combine(root, "result.json"), new { ok = true, results });
        } catch (Exception ex) {
            Store.Write(Path.Combine(root, "result.json"), new { ok = false, error = ex.ToString(), results });
        } finally {
            player?.Dispose();
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Keeps one live message poll (PollLiveMessages) running for the signed-in user, unless the
    /// service has no live route. Closed cancels it.
    /// </summary>
    void EnsureLiveNotices53() {
        if (socialLiveUnavailable54 || account == null || !SocialService.Connected(account.Username)) return;
        if (socialLiveUser53 == account.Username && socialLiveCancel53 != null) return;
        socialLiveCancel53?.Cancel();
        socialLiveUser53 = account.Username; socialLiveCancel53 = new System.Threading.CancellationTokenSource();
        _ = PollLiveMessages(account.Username, socialLiveCancel53);
    }

    void InitializeSocialNotifications() {
        socialNoticeTimer.Tick += async (_, _) => { EnsureLiveNotices53(); await RefreshSocialNotifications(); };
        // On activation the open chat is refreshed as well, before the summary.
        Activated += async (_, _) => {
            socialNoticeTimer.Start();
            EnsureLiveNotices53();
            if (refreshCurrentChat != null) await refreshCurrentChat();
            await RefreshSocialNotifications();
        };
        Loaded += async (_, _) => {
            socialNoticeTimer.Start();
            EnsureLiveNotices53();
            await RefreshSocialNotifications();
        };
        // The flag and the cancel stop any in-flight live work before the popup is disposed.
        Closed += (_, _) => {
            socialClosed53 = true;
            socialLiveCancel53?.Cancel();
            socialNoticeTimer.Stop();
            socialPopup.Dispose();
        };
    }

    async Task RefreshSocialNotifications() {
        // The busy flag keeps timer, Activated and Loaded calls from overlapping.
        if (socialNoticeBusy || account == null || !SocialService.Connected(account.Username)) return;
        var user = account.Username;
        socialNoticeBusy = true;
        try {
            var summary = await SocialService.Get<SocialNotificationSummary>(user, "/social/notifications");
            // The account can change during an await; results fetched for the previous user are
            // dropped.
            if (account?.Username != user) return;
            var requests = await SocialService.Friends(user);
            if (account?.Username != user) return;
            NotifyIncomingRequests(user, requests.Incoming);
            var viewed = new HashSet<string>(Store.Read(Path.Combine(UserFolder, "viewed-requests.json"), new HashSet<string>()), StringComparer.OrdinalIgnoreCase);
            // Only names still pending stay viewed, so a request sent again later counts as
            // unread.
            viewed.RemoveWhere(name => !requests.Incoming.Any(p => p.Username.Equals(name, StringComparison.OrdinalIgnoreCase)));
            // While the Friends page is open, every pending request counts as seen.
            if (page == "Friends") foreach (var p in requests.Incoming) viewed.Add(p.Username);
            Store.Write(Path.Combine(UserFolder, "viewed-requests.json"), viewed);
            // On the first pass for a user no toasts are shown; the pass only seeds the baselines,
            // so existing messages and online friends don't flood in.
            if (socialNoticeUser == user) {
                // A toast appears only for a newer message id, and not while the window is focused
                // on that same chat. An unseen conversation compares against the dictionary
                // default.
                foreach (var conversation in summary.Conversations)
                    if (conversation.LatestId > messageNotified52.GetValueOrDefault(conversation.Username) && (!IsActive || activeChat52 != conversation.Username)) ShowMessageToast52(conversation.Profile ?? new SocialProfile { Username = conversation.Username }, conversation.Body, conversation.Attachment);
                // Only an offline-to-online change toasts. A friend missing from the previous
                // snapshot gets none.
                foreach (var p in requests.Friends)
                    if (p.Online && friendOnline.TryGetValue(p.Username, out var was) && !was) ShowFriendOnlineToast50(p);
            }
            UpdateUnreadFriends61(summary.Conversations);
            // Baselines are replaced only after the toasts, because the toasts compare against the
            // previous snapshot.
            messageNotified52 = summary.Conversations.ToDictionary(c => c.Username, c => c.LatestId, StringComparer.OrdinalIgnoreCase);
            socialNoticeUser = user;
            friendOnline = requests.Friends.ToDictionary(p => p.Username, p => p.Online, StringComparer.OrdinalIgnoreCase);
            socialMessageCount = summary.Messages;
            // Example: 2 pending requests, 1 of them viewed, plus 3 unread messages gives a count
            // of 4.
            socialNoticeCount = requests.Incoming.Count(p => !viewed.Contains(p.Username)) + socialMessageCount;
            UpdateFriendBadge();
        } catch (Exception ex) { Store.Log("Friend badge: " + ex.Message); }
        finally { socialNoticeBusy = false; }
    }

    void MarkRequestsViewed(string user, SocialFriends data) {
        // This writes to the given user's folder, but touches the badge only if that user is still
        // signed in.
        Store.Write(Path.Combine(Store.UserRoot(user), "viewed-requests.json"), data.Incoming.Select(p => p.Username).ToHashSet(StringComparer.OrdinalIgnoreCase));
        if (account?.Username == user) { socialNoticeCount = socialMessageCount; UpdateFriendBadge(); }
    }

    /// <summary>
    /// The conversations of the notification summary are the unread ones: their friends' tiles show a dot.
    /// </summary>
    internal void UpdateUnreadFriends61(IEnumerable<SocialConversation52> conversations) {
        unreadFriends61.Clear();
        foreach (var conversation in conversations) unreadFriends61.Add(conversation.Username);
        ShowFriendDots61();
    }

    void ClearUnreadFriend61(string username) { if (unreadFriends61.Remove(username)) ShowFriendDots61(); }

    void AddUnreadFriendDot61(Button button, string username) {
        var dot = new NoticeDot61 { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 6, 0) };
        var layers = new Grid(); var content = button.Content; button.Content = layers;
        if (content is UIElement element) layers.Children.Add(element);
        layers.Children.Add(dot);
        friendDots61.Add((username, new WeakReference<NoticeDot61>(dot)));
        ShowFriendDots61();
    }

    void ShowFriendDots61() {
        // Tiles of pages already left are dropped with their dots.
        friendDots61.RemoveAll(entry => !entry.Item2.TryGetTarget(out _));
        foreach (var (username, reference) in friendDots61)
            if (reference.TryGetTarget(out var dot)) dot.Visibility = unreadFriends61.Contains(username) ? Visibility.Visible : Visibility.Collapsed;
    }

    void UpdateFriendBadge() {
        var rail = new Grid { Width = 24, Height = 24 };
        rail.Children.Add(new LanraroMenuIcon { Kind = "Friends" });
        if (socialNoticeCount > 0) rail.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = ProfileBrush("#DB93B4"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top });
        RailFriends.Content = rail;
        if (FriendsNav.Content is not StackPanel navRow) return;
        while (navRow.Children.Count > 2) navRow.Children.RemoveAt(2);
        if (socialNoticeCount == 0) return;
        navRow.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = ProfileBrush("#ED9DC4"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = socialNoticeCount + " unread" });
    }

    void NotifyIncomingRequests(string user, List<SocialProfile> incoming) {
        var path = Path.Combine(Store.UserRoot(user), "notified-requests.json");
        var known = new HashSet<string>(Store.Read(path, new HashSet<string>()), StringComparer.OrdinalIgnoreCase);
        // New requests are taken before the known set is updated.
        var newRequests = incoming.Where(p => !known.Contains(p.Username)).ToArray();
        // Names no longer pending are forgotten, so a later re-request toasts again.
        known.RemoveWhere(name => !incoming.Any(p => p.Username.Equals(name, StringComparison.OrdinalIgnoreCase)));
        foreach (var p in incoming) known.Add(p.Username);
        Store.Write(path, known);
        if (newRequests.Length == 1) ShowFriendRequest55(newRequests[0]);
        else if (newRequests.Length > 1) foreach (var p in newRequests) ShowFriendRequest55(p);
    }

    void ShowSocialToast(string message, Action open) => socialPopup.Show(CaptureSignal.FriendRequest, preferences.NotificationSounds, message, () => { RestoreForNotice61(); open(); });
    void ShowFriendOnlineToast50(Account person) {
        var content = new StackPanel();
        content.Children.Add(Nameplate(person, 338, false));
        var status = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        status.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = ProfileBrush("#80D9B0"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        status.Children.Add(new TextBlock { Text = "Is Online", FontFamily = ProfileFont("Minecraft"), FontSize = 16, Foreground = ProfileBrush("#B9E8D1"), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(status);
        var bubble = new Border { Width = 360, Height = 140, Padding = new Thickness(10), CornerRadius = new CornerRadius(15), Background = ProfileBrush("#100C13"), BorderBrush = ProfileBrush("#685165"), BorderThickness = new Thickness(1), Child = content };
        // The username is captured now, so a click opens the friend the toast was about.
        var user = person.Username;
        socialPopup.Show(CaptureSignal.FriendRequest, preferences.NotificationSounds, PersonName(person) + " is online", () => { RestoreForNotice61(); ShowFriends(user); }, bubble);
    }
}
