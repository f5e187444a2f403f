/*
 * Runs a window-level performance probe and builds the Friends page. The probe turns on a shared
 * probe flag and then takes one of two paths. One path walks the profile view, the profile editor
 * and a simulated modal close, checking that both background borders hold a device-scaled bitmap
 * cache only while a modal is open. The other path switches that cache off and on across a profile
 * stage and an editor stage, recording animated-image frame counts, a timed sample and private
 * memory for each pass. Both paths end by clearing the flag and awaiting Exit. The Friends routine
 * either goes straight into a chat with a named user, or lays out a search row and a two-row area
 * that it fills from demo accounts, the cached friends list and a fresh load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using GameFinder.Common;
using GameFinder.RegistryUtils;
using GameFinder.StoreHandlers.EADesktop;
using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.Xbox;
using OneOf;
using XamlAnimatedGif;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// A flag file beside the executable selects the mode. The lifecycle mode throws at its first
    /// failed check and writes no report, but the finally block still runs.
    /// </summary>
    private async Task RunEditorPerfProbe71(string report)
    {
        // Holds one entry per stage and cache pass, so a full sweep makes 2 stages × 4 passes = 8
        // entries.
        List<object> results = new List<object>();
        // Stays true for the whole run and is cleared in finally, so every exit path resets it
        // before Exit, including a thrown check.
        global::Lanraro.MotionBudget61.ProbeActive = true;
        try
        {
            // Only the file's presence matters; its contents are never read.
            if (System.IO.File.Exists(System.IO.Path.Combine(System.AppContext.BaseDirectory, "editor-perf-lifecycle71.flag")))
            {
                ShowProfile();
                await System.Threading.Tasks.Task.Delay(500);
                UpdateAtmosphereCache71();
                // With the profile shown and no modal open, neither background border may carry a
                // cache mode.
                if (Atmosphere.CacheMode != null || AtmosphereNext.CacheMode != null)
                {
                    throw new System.Exception("Background cache survived outside a modal.");
                }
                OpenProfileEditorHome(null);
                await System.Threading.Tasks.Task.Delay(500);
                UpdateAtmosphereCache71();
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // Expected render scale is the horizontal DPI factor times 1.15. For example, 1.5
                // at 150% display scaling gives 1.725, and the check below allows a difference of
                // up to 0.001.
                double scale = dpi.DpiScaleX * 1.15;
                BitmapCache cache = Atmosphere.CacheMode as BitmapCache;
                // Only Atmosphere's scale is compared; AtmosphereNext just has to carry some
                // BitmapCache.
                if (cache == null || System.Math.Abs(cache.RenderAtScale - scale) > 0.001 || !(AtmosphereNext.CacheMode is BitmapCache))
                {
                    throw new System.Exception("Modal background cache missing or below device resolution.");
                }
                OpenProfileEditor("Effects", null);
                await System.Threading.Tasks.Task.Delay(700);
                UpdateAtmosphereCache71();
                if (!(Atmosphere.CacheMode is BitmapCache))
                {
                    throw new System.Exception("Editor lost its background cache.");
                }
                // Closing is simulated by collapsing the modal host. 100 is then used as
                // the wait in milliseconds before the release check.
                ModalHost.Visibility = System.Windows.Visibility.Collapsed;
                await System.Threading.Tasks.Task.Delay(100);
                UpdateAtmosphereCache71();
                // After the collapse and one cache update, both borders must have dropped their
                // cache.
                if (Atmosphere.CacheMode != null || AtmosphereNext.CacheMode != null)
                {
                    throw new System.Exception("Background cache did not release after closing.");
                }
                // The flags are written as literal true because reaching this line means every
                // check above passed.
                global::Lanraro.Store.Write(report, new
                {
                    at = System.DateTime.UtcNow,
                    closeCacheReleased = true,
                    editorCachePass = true,
                    scale = scale,
                    openCacheActive = true,
                    profileCacheReleased = true
                });
                // Returning here still goes through finally, so the flag is cleared and Exit runs.
                return;
            }

            // The profile stage measures the plain profile view. The editor stage first opens the
            // editor home and then its Effects section, 500 ms apart.
            foreach (string stage in new string[2] { "profile", "editor" })
            {
                ShowProfile();
                if (stage == "editor")
                {
                    OpenProfileEditorHome(null);
                    await System.Threading.Tasks.Task.Delay(500);
                    OpenProfileEditor("Effects", null);
                }
                // Gives each stage 2 s to settle before its first pass.
                await System.Threading.Tasks.Task.Delay(2000);

                // Alternates without and with the cache twice, so each setting is measured twice
                // in interleaved order.
                foreach (bool flag in new bool[4] { false, true, false, true })
                {
                    // A new probe for each pass keeps the baseline counts of one pass out of the
                    // next.
                    FrameCountProbe frameProbe = new FrameCountProbe();
                    DpiScale dpi = VisualTreeHelper.GetDpi(this);
                    double dpiScale = dpi.DpiScaleX;
                    Border[] array = new Border[2] { Atmosphere, AtmosphereNext };
                    foreach (Border border in array)
                    {
                        BitmapCache bitmapCache;
                        if (!flag)
                        {
                            bitmapCache = null;
                        }
                        else
                        {
                            // Uses the same 1.15 factor as the lifecycle check; a DPI factor of
                            // 2.0 gives 2.3. On false passes, null removes the cache instead.
                            bitmapCache = new BitmapCache(dpiScale * 1.15);
                            bitmapCache.SnapsToDevicePixels = true;
                        }
                        border.CacheMode = bitmapCache;
                    }
                    string label = stage + "/" + (flag ? "background-cache" : "original");
                    // Overwrites the stage file with the current label, such as
                    // "editor/background-cache", so it names the pass in progress.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppContext.BaseDirectory, "gpu-stage71.txt"), label);
                    await System.Threading.Tasks.Task.Delay(1000);

                    (AnimatedProfileImage g, global::XamlAnimatedGif.Animator animator)[] animators = Live70(this)
                        .Where(g => !g.Paused)
                        .Select(g => (g, animator: global::XamlAnimatedGif.AnimationBehavior.GetAnimator(g)))
                        .Where(p => p.animator != null)
                        .ToArray();
                    // Takes a baseline count for each non-paused image that has an animator,
                    // before the 5 s sample. The array is in the same order as the animators.
                    frameProbe.before = animators.Select(p => ReadInt64OrZero(p.animator, "PresentedFrames63")).ToArray();
                    object sample = await Sample70(System.TimeSpan.FromSeconds(5.0));
                    // FrameDelta gets each image–animator pair and compares against the baseline
                    // stored in frameProbe, so frames lines up with the animators index by index.
                    var frames = animators.Select(frameProbe.FrameDelta).ToArray();
                    System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
                    // Refresh drops cached process values so the reading is current. Dividing by
                    // 1048576 turns bytes into MB, e.g. 524288000 bytes gives 500.
                    process.Refresh();
                    results.Add(new
                    {
                        stage = label,
                        sample = sample,
                        frames = frames,
                        privateMemoryMb = process.PrivateMemorySize64 / 1048576.0
                    });
                    // Rewrites the report after every pass with a null timestamp, so an
                    // interrupted sweep still leaves the results gathered so far.
                    global::Lanraro.Store.Write(report, new
                    {
                        at = (System.DateTime?)null,
                        results = results
                    });
                }
            }
            // Only a completed sweep reaches this write, which adds the finish time.
            global::Lanraro.Store.Write(report, new
            {
                at = System.DateTime.UtcNow,
                results = results
            });
        }
        finally
        {
            global::Lanraro.MotionBudget61.ProbeActive = false;
            // Exit is awaited whether the probe passed or threw.
            await Exit();
        }
    }

    /// <summary>
    /// When a username is given, this opens a chat with that user instead of drawing the page.
    /// </summary>
    private async void ShowFriends(string openUsername)
    {
        FriendsPage view = new FriendsPage();
        view.openUsername = openUsername;
        view.window = this;
        // Without a signed-in account, the view built above is dropped and nothing is shown.
        if (account == null)
        {
            return;
        }
        if (view.openUsername != null)
        {
            // Lookup order is the cached friends list via MatchesOpenUsername, then
            // profileSnapshots52 by exact key, then a placeholder.
            SocialFriends socialFriends = ownFriendsCache;
            SocialProfile socialProfile;
            if (socialFriends == null)
            {
                socialProfile = null;
            }
            else
            {
                socialProfile = socialFriends.Friends.FirstOrDefault(view.MatchesOpenUsername);
            }
            if (socialProfile == null)
            {
                socialProfile = profileSnapshots52.GetValueOrDefault(view.openUsername);
                if (socialProfile == null)
                {
                    // The placeholder uses the username as its display name and is marked
                    // accepted, so the chat opens even for a user found in neither source.
                    socialProfile = new SocialProfile();
                    socialProfile.Username = view.openUsername;
                    socialProfile.DisplayName = view.openUsername;
                    socialProfile.FriendState = "accepted";
                }
            }
            await OpenFriendChat52(socialProfile);
            return;
        }
        // When Clear returns false the page is not built. The view's ReloadPage is handed to it as
        // the reload callback.
        if (!Clear("Friends", view.ReloadPage))
        {
            return;
        }
        // Stamps the view with the current navigation version and the account name used for later
        // social calls.
        view.version = navigationVersion;
        view.user = account.Username;
        Body.Children.Add(Text("Friends", 36.0, false));
        Grid grid = new Grid
        {
            MaxWidth = 1050.0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        view.query = new TextBox
        {
            FontSize = 18.0,
            MaxLength = 24,
            ToolTip = "Search usernames",
            Margin = new Thickness(0.0, 0.0, 14.0, 16.0)
        };
        grid.Children.Add(view.query);
        // Starts with an empty handler; the search handler is attached further down, only once the
        // social service is connected and no demo list is set.
        view.search = Action("Search", delegate
        {
        });
        Grid.SetColumn(view.search, 1);
        grid.Children.Add(view.search);
        Body.Children.Add(grid);
        Grid grid2 = new Grid
        {
            MaxWidth = 1320.0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        // Row 0 holds the people list. Row 1 holds a detail panel that stays collapsed except in
        // demo mode.
        grid2.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        grid2.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        view.personTiles = null;
        view.people = new StackPanel();
        grid2.Children.Add(view.people);
        StackPanel stackPanel = new StackPanel
        {
            Margin = new Thickness(0.0, 24.0, 0.0, 0.0)
        };
        Grid.SetRow(stackPanel, 1);
        grid2.Children.Add(stackPanel);
        Body.Children.Add(grid2);
        // Placeholder shown until the list contents are replaced.
        view.info = Text("Loading friends…", 17.0, true);
        view.people.Children.Add(view.info);
        stackPanel.Visibility = System.Windows.Visibility.Collapsed;
        // Demo accounts take over the whole page: a static list, a profile card and a sample chat,
        // with no search or loading.
        if (websiteDemoFriends != null)
        {
            stackPanel.Visibility = System.Windows.Visibility.Visible;
            view.people.Children.Clear();
            view.personTiles = null;
            view.people.Children.Add(Text("Friends · " + websiteDemoFriends.Count, 22.0, false));
            foreach (Account current in websiteDemoFriends)
            {
                // Each demo nameplate button has an empty handler, so clicking a tile does
                // nothing.
                Button button = Action("", delegate
                {
                });
                button.Content = Nameplate(current, 280.0, false);
                button.Padding = new Thickness(0.0);
                view.people.Children.Add(button);
            }
            stackPanel.Children.Clear();
            // Reads the first demo account, so the demo list must hold at least one entry. That
            // card's second row is fixed at 190.
            Grid grid3 = BuildProfileCard(websiteDemoFriends[0], false, 570.0);
            grid3.RowDefinitions[1].Height = new GridLength(190.0);
            stackPanel.Children.Add(grid3);
            stackPanel.Children.Add(Text("@nova · Online", 15.0, true));
            Border border = new Border
            {
                Background = Theme.Yellow,
                CornerRadius = new CornerRadius(12.0),
                Padding = new Thickness(20.0),
                Margin = new Thickness(0.0, 16.0, 0.0, 0.0)
            };
            border.Child = Text("Nova   Ready to play?\n\nLanraro   Let's go.", 18.0, false);
            stackPanel.Children.Add(border);
            return;
        }
        // Without a social connection for this user, the page stops at a login hint and the search
        // button stays inert.
        if (!SocialService.Connected(view.user))
        {
            view.info.Text = "Log in to use Friends.";
            return;
        }
        // Draws cached friends at once so the list is not blank while the load runs.
        if (ownFriendsCache != null)
        {
            view.people.Children.Clear();
            view.info.Text = "";
            view.people.Children.Add(Text("Friends · " + ownFriendsCache.Friends.Count, 22.0, false));
            foreach (SocialProfile friend in ownFriendsCache.Friends)
            {
                view.AddTile(friend);
            }
        }
        view.search.Click += view.OnSearchClick;
        view.query.KeyDown += view.OnQueryKeyDown;
        await view.LoadFriends();
        if (view.openUsername != null && view.IsCurrent())
        {
            try
            {
                SocialProfile result = await SocialService.Profile(view.user, view.openUsername);
                await view.OpenChat(result);
            }
            catch (Exception ex)
            {
                Store.Log(ex.Message);
            }
        }
    }
}
