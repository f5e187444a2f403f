/*
 * Builds the social side of profile pages and runs self-checks on profile visuals.
 * SocialView.LoadSocialAsync fills a host panel in one of two ways. For the signed-in user's own
 * profile it adds activity, friends and request buttons. For another user it adds friendship
 * actions, activity and a public friend grid. After each await it re-checks that the page it
 * started on is still current before touching the UI. RemoteProfileView draws another user's
 * profile and records the navigation version it belongs to, StatusLayout keeps a status element
 * and the panel below it in step, and EffectTest, EffectCheck, BannerCheck and GifCropCase run
 * animation, rendering, persistence and placement checks that throw on failure or return an
 * anonymous summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using NAudio.Wave;
using Microsoft.Web.WebView2.Wpf;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace Lanraro;

public partial class MainWindow : Window
{
    sealed partial class SocialView
    {
        /// <summary>
        /// Any exception from the steps below is caught at the end and shown as small text inside
        /// host, but only while host is still part of Body.
        /// </summary>
        internal async Task LoadSocialAsync()
        {
            try
            {
                // Syncs the activity tracker first, so OwnActivity below reads its state after the
                // sync.
                if (own && owner.activity != null) { owner.activity.Sync(); }
                // A profile already loaded into remote is used as is; only when it is null is the
                // profile fetched.
                SocialProfile profile = remote ?? await SocialService.Profile(user, target);
                // The fetch may finish after the user signed out or opened another page; in that
                // case the result is dropped rather than drawn into a stale panel.
                if (owner.account?.Username != user || !owner.ProfileHostIsCurrent(host)) return;
                if (own)
                {
                    owner.ownSocialCache = profile;
                    activityPanel.Children.Clear();
                    // The current game prefers the live activity tracker's value and falls back to
                    // the one in the fetched profile.
                    owner.AddActivity(activityPanel, owner.OwnActivity(), owner.activity?.CurrentGame ?? profile.CurrentGame, true, false);
                    SocialFriends friends = await SocialService.Friends(user);
                    // The friends request is a second await, so the same account and host checks
                    // are repeated before writing.
                    if (owner.account?.Username != user || !owner.ProfileHostIsCurrent(host)) return;
                    owner.ownFriendsCache = friends;
                    RenderFriends(friends);
                    if (friends.Incoming.Count > 0)
                    {
                        host.Children.Add(owner.Text("Friend Requests", 20));
                        foreach (SocialProfile request in friends.Incoming)
                        {
                            owner.AddPerson(host, request);
                            WrapPanel buttons = new WrapPanel();
                            // Each button gets a label, an endpoint path, the requester's name and
                            // a follow-up callback to run.
                            buttons.Children.Add(owner.SocialButton("Accept", "friend/accept", request.Username, new Func<Task>(OpenOwnProfile1)));
                            buttons.Children.Add(owner.SocialButton("Decline", "friend/decline", request.Username, new Func<Task>(OpenOwnProfile2)));
                            host.Children.Add(buttons);
                        }
                    }
                    if (friends.Outgoing.Count > 0)
                    {
                        host.Children.Add(owner.Text("Sent requests", 20));
                        foreach (SocialProfile sent in friends.Outgoing)
                        {
                            owner.AddPerson(host, sent);
                            host.Children.Add(owner.SocialButton("Cancel", "friend/remove", sent.Username, new Func<Task>(OpenOwnProfile3)));
                        }
                    }
                }
                else
                {
                    WrapPanel actions = new WrapPanel();
                    // FriendState is compared with exact, case-sensitive strings; any other value
                    // falls through to the "Add friend" branch.
                    if (profile.FriendState == "accepted")
                    {
                        actions.Children.Add(owner.Action("Message", OnShowFriends));
                        actions.Children.Add(owner.SocialButton("Remove friend", "friend/remove", target, new Func<Task>(OpenRemoteProfile1)));
                    }
                    else if (profile.FriendState == "pending")
                    {
                        // For a pending request, RequestFrom is compared case-insensitively with
                        // the signed-in user. If someone else sent it, the request is incoming and
                        // can be accepted. If the user sent it, it can only be cancelled.
                        if (!profile.RequestFrom.Equals(user, StringComparison.OrdinalIgnoreCase))
                        {
                            actions.Children.Add(owner.SocialButton("Accept friend", "friend/accept", target, new Func<Task>(OpenRemoteProfile2)));
                        }
                        else
                        {
                            actions.Children.Add(owner.SocialButton("Cancel request", "friend/remove", target, new Func<Task>(OpenRemoteProfile3)));
                        }
                    }
                    else
                    {
                        actions.Children.Add(owner.SocialButton("Add friend", "friend/request", target, new Func<Task>(OpenRemoteProfile4)));
                    }
                    host.Children.Add(actions);
                    owner.AddActivity(host, profile.Activity, profile.CurrentGame, profile.Online);
                    // The target name is URL-escaped before it becomes a path segment of the
                    // public friends request.
                    PublicFriends52 publicFriends = await SocialService.Get<PublicFriends52>(user, "/social/profile-friends/" + Uri.EscapeDataString(target));
                    // Only the host is re-checked after this fetch.
                    if (!owner.ProfileHostIsCurrent(host)) return;
                    // RemoteProfileView.Show creates a separate friends panel below the page; when
                    // none is set, the friends go straight into host.
                    StackPanel friendsHost = owner.profileFriendsHost ?? host;
                    // The header reads "Friends · Private" when the list is hidden, otherwise the
                    // count, for example "Friends / 3".
                    friendsHost.Children.Add(owner.Text(publicFriends.Hidden ? "Friends · Private" : "Friends / " + publicFriends.Friends.Count, 23));
                    // With four columns, ten friends lay out as three rows, the last holding two.
                    UniformGrid grid = new UniformGrid { Columns = 4 };
                    friendsHost.Children.Add(grid);
                    foreach (SocialProfile friend in publicFriends.Friends) owner.AddPerson(grid, friend);
                }
            }
            catch (Exception ex)
            {
                if (owner.Body.Children.Contains(host)) host.Children.Add(owner.Text(ex.Message, 13, true));
            }
        }
    }

    /// <summary>
    /// Click handler for a person entry: the open runs through owner.Guard, which receives the
    /// OpenProfile method to run.
    /// </summary>
    sealed class PersonLink
    {
        public MainWindow owner;
        public SocialProfile person;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await owner.Guard(OpenProfile);
        }

        internal Task OpenProfile() { return owner.ShowRemoteProfile(person.Username); }
    }

    sealed class RemoteProfileView
    {
        public MainWindow owner;
        public string target; public string user; public int version;
        public Account view; public Grid card;

        internal void Retry() { owner.ShowRemoteProfile(target); }

        /// <summary>
        /// True only while the same account is signed in and navigationVersion still equals the
        /// value Show recorded, so late results for an older page can be recognised.
        /// </summary>
        internal bool IsCurrent() { return owner.account?.Username == user && owner.navigationVersion == version; }

        /// <summary>
        /// Usernames match case-insensitively, so "Alex" and "alex" both count as the target.
        /// </summary>
        internal bool IsTarget(SocialProfile p) { return p.Username.Equals(target, StringComparison.OrdinalIgnoreCase); }

        internal void Show(SocialProfile data)
        {
            // The round trip through JSON with Store.Json builds a new Account object, so the
            // media fields set next change the copy and not data.
            view = JsonSerializer.Deserialize<Account>(JsonSerializer.Serialize((Account)data, Store.Json), Store.Json)!;
            view.Avatar = SocialService.CachedMedia52(data, "avatar");
            view.Banner = SocialService.CachedMedia52(data, "banner");
            view.EffectImage = SocialService.CachedMedia52(data, "effect");
            owner.Clear("Profile");
            // The version is read after Clear, so IsCurrent compares against the navigation state
            // of this newly built page.
            version = owner.navigationVersion; owner.AddProfileHeader52(view, false);
            Grid page = new Grid();
            // The card column gets 1.12 star and the activity column 1 star, so the card takes
            // just over half the width.
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.12, GridUnitType.Star) }); page.ColumnDefinitions.Add(new ColumnDefinition());
            // Card width is 52% of the window width less 120, kept within 400 to 820. For example,
            // 1400 gives 665.6 and 800 gives 353.6, raised to 400.
            card = owner.BuildProfileCard(view, false, Math.Clamp((owner.ActualWidth - 120) * 0.52, 400, 820));
            page.Children.Add(card); owner.FitProfileCard44(page, card);
            // The activity panel sits in column 1 beside the card and is stored on owner so later
            // social loading can reach it.
            owner.profileActivityHost = new StackPanel { Margin = new Thickness(28, 16, 0, 0) }; Grid.SetColumn(owner.profileActivityHost, 1); page.Children.Add(owner.profileActivityHost);
            owner.profileFriendsHost = new StackPanel { Margin = new Thickness(32, 0, 32, 0) };
            owner.Body.Children.Add(page); owner.Body.Children.Add(owner.profileFriendsHost);
            owner.AddProfileSocial(target, false, data);
        }
    }

    /// <summary>
    /// Keeps the status element within the card and pushes the lower panel's content down far
    /// enough to clear it.
    /// </summary>
    sealed class StatusLayout
    {
        public bool positioning;
        public Grid card; public FrameworkElement status; public Border lower;
        public MainWindow owner;

        internal void Position()
        {
            // Skips calls made while a pass is already running, and skips the pass before the card
            // has a width.
            if (positioning || card.ActualWidth <= 0) return;
            positioning = true;
            try
            {
                // Width is card width minus 184, capped at 230 and never below 1. For example, a
                // 350 card gives 166 and a 500 card gives 230.
                double statusWidth = Math.Max(1, Math.Min(230, card.ActualWidth - 184));
                status.MaxWidth = statusWidth; status.Width = double.NaN; status.Margin = new Thickness(156, 8, 0, 0);
                // The measure width adds the 156 left margin so the text wraps at statusWidth.
                status.Measure(new Size(statusWidth + 156, double.PositiveInfinity));
                double drop = Math.Max(0, status.DesiredSize.Height - 8);
                // The top padding is at least 78. A 100-high status gives a drop of 92, so the top
                // padding becomes 112.
                Thickness padding = new Thickness(28, Math.Max(78, drop + 20), 28, 24);
                // Padding is only assigned when it changes, which avoids setting off another
                // layout pass for the same value.
                if (lower.Padding != padding) lower.Padding = padding;
            }
            finally { positioning = false; }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e) { Position(); }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e) { Position(); }

        internal void OnStatusClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the click from also reaching the elements
            // underneath.
            owner.EditInlineProfile("Status"); e.Handled = true;
        }
    }

    sealed class EffectTest
    {
        public MainWindow owner; public HashSet<string> hashes; public UniformGrid sheet;
        public string root; public string source;

        /// <summary>
        /// Checks that the effect animates while shown, pauses when the window is hidden or
        /// minimized, and resumes when restored.
        /// </summary>
        internal async Task<object> RunAnimationTest()
        {
            owner.Clear("Profile test");
            ProfileArt drift = new ProfileArt(2, owner, true);
            drift.Width = 400; drift.Height = 240;
            owner.Body.Children.Add(drift);
            await Task.Delay(700);
            // A null Animation counts the same as a paused one.
            if (drift.Animation?.Paused ?? true) throw new Exception("Effect did not animate.");
            owner.Hide(); await Task.Delay(200);
            if (!drift.Animation.Paused) throw new Exception("Hidden profile still renders.");
            // The window is shown again before being minimized, so this step tests minimizing on
            // its own.
            owner.Show(); owner.WindowState = WindowState.Minimized; await Task.Delay(150);
            if (!drift.Animation.Paused) throw new Exception("Minimized profile still renders.");
            owner.WindowState = WindowState.Normal; await Task.Delay(150);
            if (drift.Animation.Paused) throw new Exception("Effect did not resume.");
            return new { hiddenRenders = false, minimizedRenders = false, resumed = true };
        }
    }

    sealed class EffectCheck
    {
        public int choice;
        public EffectTest test;

        internal async Task<object> RunAsync()
        {
            ProfileArt art = new ProfileArt(choice, test.owner) { Width = 240, Height = 130 };
            // The control is not placed in any window, so it is measured and arranged by hand to
            // get a size before rendering.
            art.Measure(new Size(240, 130)); art.Arrange(new Rect(0, 0, 240, 130));
            RenderTargetBitmap bitmap = new RenderTargetBitmap(240, 130, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(art);
            // Pbgra32 uses 4 bytes per pixel: the stride is 960 and the buffer 124,800 bytes.
            byte[] pixels = new byte[240 * 130 * 4];
            bitmap.CopyPixels(pixels, 240 * 4, 0);
            // A buffer that is all zero means the effect drew nothing.
            if (!pixels.Any(b => b != 0)) throw new Exception("Empty profile effect.");
            string hash = Convert.ToHexString(SHA256.HashData(pixels));
            // The hash set is shared by every check of the same EffectTest, so two effects that
            // render identical pixels fail here.
            if (!test.hashes.Add(hash)) throw new Exception("Duplicate effect image.");
            test.owner.account!.ProfileEffect = choice;
            test.owner.SaveProfile();
            // Reads account.json back from the user folder to confirm the saved effect reached
            // disk.
            var persisted = Store.Read<Account>(Path.Combine(test.owner.UserFolder, "account.json"));
            if (persisted is null || persisted.ProfileEffect != choice) throw new Exception("Effect did not persist.");
            // The short delay and UpdateLayout give the rebuilt page real positions before they
            // are measured.
            test.owner.ShowProfile(); await Task.Delay(60); test.owner.UpdateLayout();
            var page = test.owner.Body.Children.OfType<Grid>().First();
            var profileArt = page.Children.OfType<ProfileArt>().Single();
            var position = profileArt.TranslatePoint(new Point(0, 0), page);
            // The effect must sit alone in grid row 1 with its top at y 200 and its right edge on
            // the page's right edge, both within 1 pixel. Its opacity mask must be a linear
            // gradient that starts transparent and ends opaque.
            if (Grid.GetRow(profileArt) != 1 || Grid.GetRowSpan(profileArt) != 1 || Math.Abs(position.Y - 200) > 1 || Math.Abs(position.X + profileArt.ActualWidth - page.ActualWidth) > 1 || profileArt.OpacityMask is not LinearGradientBrush mask || mask.GradientStops[0].Color.A != 0 || mask.GradientStops[^1].Color.A != 255) throw new Exception("Selected effect must remain below the banner, touch the right edge, and fade toward the name.");
            var cell = new StackPanel { Background = Theme.Cream };
            cell.Children.Add(new Image { Source = bitmap, Width = 240, Height = 130 });
            // Each rendered effect is added to the contact sheet with its name from
            // ProfileArt.Names.
            cell.Children.Add(test.owner.Text(ProfileArt.Names[choice], 12)); test.sheet.Children.Add(cell);
            await Task.Yield();
            return new { choice, hash, drawn = true, distinct = true, persisted = true, placed = true };
        }
    }

    /// <summary>
    /// Holds the banner flag and the shared test for the GIF crop cases built on it.
    /// </summary>
    sealed class BannerCheck
    {
        public bool banner;
        public EffectTest test;
    }

    sealed partial class GifCropCase
    {
        public bool shifted;
        public BannerCheck check;

        [AsyncStateMachine(typeof(RunAsyncStateMachine))]
        internal Task<object> RunAsync()
        {
            // State -1 marks the machine as not yet started; Start runs the first MoveNext step on
            // the calling thread.
            RunAsyncStateMachine machine = default;
            machine.builder = AsyncTaskMethodBuilder<object>.Create();
            machine.cropCase = this;
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }
        /// <summary>The state machine RunAsync starts: it awaits the GIF crop check for this case.</summary>
        internal struct RunAsyncStateMachine : IAsyncStateMachine
        {
            public int state; public AsyncTaskMethodBuilder<object> builder; public GifCropCase cropCase; TaskAwaiter<object> awaiter;
            /// <summary>
            /// cropCase is copied to a local first because a lambda inside a struct cannot capture
            /// this. The delegate passes the test's root, source, banner flag and shifted flag to
            /// CheckGifCrop.
            /// </summary>
            public void MoveNext() { var test = cropCase; AwaitBody(ref this, ref state, ref builder, ref awaiter, () => test.check.test.owner.CheckGifCrop(test.check.test.root, test.check.test.source, test.check.banner, test.shifted)); }
            /// <summary>
            /// The builder tracks the boxed machine, so the call is forwarded to it.
            /// </summary>
            public void SetStateMachine(IAsyncStateMachine machine) => builder.SetStateMachine(machine);
        }
    }
}
