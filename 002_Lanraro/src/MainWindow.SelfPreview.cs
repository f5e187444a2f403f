/*
 * Runs a scripted self-check of the main window that drives real UI paths, checks layout and
 * state, and saves screenshots plus a JSON verdict under root. It first lays out each profile from
 * root/profiles.json at two interface scales and four window widths. It then walks through status
 * fonts, both button shapes, update and friend badges, how notifications handle window state,
 * hover rendering in the account popup, and whether settings pages are released after navigation.
 * The steps share the window's live state (account, preferences, Body, ModalHost, the update feed
 * probe) and run in sequence, each resetting what it needs through Clear, ShowSettings or
 * DismissModal. After writing result.json, with ok true or the exception, the application shuts
 * down.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NAudio.Utils;
using NAudio.Wave;
using NexusMods.Paths;
using OneOf;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Works on WPF elements throughout, so it must run on the window's dispatcher thread. It never
    /// hands a running app back to the caller, because the finally block shuts the application
    /// down.
    /// </summary>
    public async Task PreviewSelf(string root)
    {
        // Does nothing if the folder exists. It is needed before any screenshot or result.json is
        // written there.
        Directory.CreateDirectory(root);
        // Holds one anonymous record per profile, scale and width run. It is written on success
        // and on failure, so a partial list shows how far the layout loop got.
        List<object> serial = [];
        // Saved because the layout loop overwrites account with each profile in turn.
        var restoreAccount = account;
        // Preview-only release feed; cleared again in the finally so the app goes back
        // to checking real releases.
        AppUpdates.FeedProbe61 = () => Task.FromResult(new ReleaseFeed
        {
            Latest = AppUpdates.Current,
            Releases = [],
        });
        // The outer try exists for its finally. The inner catch turns any exception into an
        // ok=false result, and the finally still runs if writing that result throws.
        try
        {
            try
            {
                string path = Path.Combine(root, "profiles.json");
                // If the list is empty, the layout loop is skipped and serial stays empty.
                var list = Store.Read<List<Account>>(path, []);
                foreach (var profile in list)
                {
                    // Gives eight runs per profile: scales 1.0 and 1.2 crossed with widths 900,
                    // 1040, 1180 and 1600, all at height 850.
                    foreach (var identityScale in new[] { 1.0, 1.2 })
                    foreach (var width in new[] { 900d, 1040d, 1180d, 1600d })
                    {
                        // Normal state comes first so that Width and Height size the visible
                        // window and not a maximized one.
                        WindowState = WindowState.Normal;
                        Width = width;
                        Height = 850;
                        preferences.InterfaceScale = identityScale;
                        // Applied before the page is built so the new scale affects its layout.
                        ApplyInterface();
                        account = profile;
                        Clear("Profile");
                        // The default Profile page: the card on the left at 1.12fr,
                        // with Activity in the 1fr column beside it.
                        var page = new Grid();
                        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.12, GridUnitType.Star) });
                        page.ColumnDefinitions.Add(new ColumnDefinition());
                        var card = BuildProfileCard(profile, false, 600);
                        page.Children.Add(card);
                        var tracks = new StackPanel { Margin = new Thickness(28, 16, 0, 0) };
                        tracks.Children.Add(Text("Activity", 28, false));
                        tracks.Children.Add(Text("Online", 18, false));
                        Grid.SetColumn(tracks, 1);
                        page.Children.Add(tracks);
                        // Called after both children are in the grid and before the page joins
                        // Body.
                        FitProfileCard44(page, card);
                        Body.Children.Add(page);
                        // The delay lets pending dispatcher work run. UpdateLayout then forces
                        // measure and arrange, so ActualWidth and the transformed bounds below are
                        // current.
                        await Task.Delay(80);
                        UpdateLayout();
                        {
                            // Measures the card's right edge in page coordinates. One pixel of
                            // slack absorbs rounding, so a card ending at 600.6 in a 600-wide page
                            // still passes.
                            var bounds = card.TransformToAncestor(page)
                                .TransformBounds(new Rect(0, 0, card.ActualWidth, card.ActualHeight));
                            Check(bounds.Right <= page.ActualWidth + 1, "Profile overflows the resized page.");
                        }
                        // Only the first ComicStatus child is checked, and a card without one is
                        // not an error.
                        var story = card.Children.OfType<ComicStatus>().FirstOrDefault();
                        if (story is not null)
                        {
                            var bounds = story.TransformToAncestor(card)
                                .TransformBounds(new Rect(0, 0, story.ActualWidth, story.ActualHeight));
                            Check(bounds.Right <= card.ActualWidth + 1, "Status bubble overflows the profile.");
                        }
                        // All is true when the card has no ProfileArt children, so a card without
                        // an effect passes.
                        Check(card.Children.OfType<ProfileArt>().All(art =>
                            Math.Abs(art.ActualWidth - card.ActualWidth) < 1),
                            "Profile effect does not fill the resized card.");
                        // Screenshots are taken only at two of the four widths, for example
                        // "{Username}-900-100" at width 900 and scale 1.0. The other widths are
                        // still checked and recorded.
                        if (width == 900 || width == 1180)
                        {
                            Shot(root, $"{profile.Username}-{(int)width}-{(int)(identityScale * 100)}");
                        }
                        // painted is the laid-out card width. tracksBelow records whether the
                        // Activity panel is in row 1 after fitting, although it was added without
                        // a row.
                        serial.Add(new { profile.Username, width, identityScale, painted = card.ActualWidth, tracksBelow = Grid.GetRow(tracks) == 1 });
                    }
                }
                // Puts back the live account and a standard window size before the remaining
                // steps.
                account = restoreAccount;
                Width = 1180;
                Height = 850;
                preferences.InterfaceScale = 1;
                Clear("Fonts");
                // The list and the picker must both hold exactly eight entries, and the picker
                // must not be editable, so no free-typed font can be chosen.
                Check(AvailableStatusFonts.Length == 8, "Status font count is not eight.");
                Body.Children.Add(StatusFontPicker44("Minecraft", _ => { }));
                var picker = Descendants<ComboBox>(Body).Single();
                Check(picker.Items.Count == 8 && !picker.IsEditable, "Status font picker exposes extra fonts.");
                foreach (var font in AvailableStatusFonts)
                {
                    Check(new Typeface(StatusTypeface(font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
                        .TryGetGlyphTypeface(out var glyphs), "Font did not resolve: " + font);
                    // Arabic-script fonts are checked for alef, the others for a Latin letter.
                    Check(glyphs.CharacterToGlyphMap.ContainsKey(new[] { "Handjet", "Reem Kufi", "Amiri" }.Contains(font) ? 0x0627 : 'A'),
                        "Font lacks the expected script: " + font);
                }
                Shot(root, "eight-status-fonts");
                // Runs the NEW shape first, then Classic, so each pass also checks the switch away
                // from the other.
                foreach (var classic in new[] { false, true })
                {
                    preferences.ButtonShape = classic ? "Classic" : "NEW";
                    ApplyInterface();
                    ShowSettings();
                    await Task.Delay(100);
                    // Opens the Interface tab, found by its tooltip, inside the freshly built
                    // settings page.
                    Descendants<Button>(Body).First(b => Equals(b.ToolTip, "Interface"))
                        .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    UpdateLayout();
                    Shot(root, classic ? "classic-interface" : "new-interface");
                    Check(ButtonArtwork.GetClassic(SettingsNav) == classic, "Navigation did not inherit button shape.");
                    // Clicks the button for the current shape and then saves pending settings, to
                    // show that saving does not reset the shape. If savePendingSettings is null,
                    // applied is false.
                    Descendants<Button>(Body).Single(b => Equals(b.ToolTip, classic ? "Classic" : "NEW"))
                        .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    var applied = savePendingSettings != null && await savePendingSettings();
                    Check(applied, "Could not apply settings during shape persistence verification.");
                    Check(preferences.ButtonShape == (classic ? "Classic" : "NEW"), "Applying other settings reset the button shape.");
                    // Every tile surface in the opened editor modal must carry the same classic
                    // flag as the preference.
                    OpenProfileEditorHome(null);
                    UpdateLayout();
                    Check(Descendants<LanraroTileSurface>(ModalHost).All(surface => ButtonArtwork.GetClassic(surface) == classic),
                        "Profile editor did not inherit button shape.");
                    Shot(root, classic ? "classic-profile-editor" : "new-profile-editor");
                    DismissModal();
                    // A throwaway context menu anchored to SettingsNav checks that the flag also
                    // reaches surfaces in a popup's own tree.
                    var menu = new ContextMenu();
                    menu.Items.Add(new MenuItem { Header = "Clip options" });
                    menu.PlacementTarget = SettingsNav;
                    menu.IsOpen = true;
                    await Task.Delay(100);
                    Check(Descendants<LanraroTileSurface>(menu).All(surface => ButtonArtwork.GetClassic(surface) == classic),
                        "Context menu did not inherit button shape.");
                    menu.IsOpen = false;
                }
                // Any fetch made during the badge step sees 99.0.0, newer than the installed
                // version.
                AppUpdates.FeedProbe61 = () => Task.FromResult(new ReleaseFeed
                {
                    Latest = "99.0.0",
                    Releases = [new AppRelease { Version = "99.0.0", DisplayVersion = "Preview update" }],
                });
                // Sets availability directly, without waiting for a fetch. The next checks need
                // the gear dot, the navigation dot and the tagged update-tab dot all visible.
                SetUpdateAvailability61(new ReleaseFeed { Latest = "99.0.0" });
                ShowSettings();
                SetSidebarOpen(true);
                await Task.Delay(300);
                Check(gearUpdateDot61?.Visibility == Visibility.Visible, "Floating update badge missing.");
                Check(Descendants<NoticeDot61>(SettingsNav).Any(dot => dot.Visibility == Visibility.Visible),
                    "Settings navigation badge missing.");
                Check(Descendants<NoticeDot61>(Body).Any(dot => Equals(dot.Tag, "UpdateAvailable61") && dot.Visibility == Visibility.Visible),
                    "Update tab badge missing.");
                SetSidebarOpen(true);
                await Task.Delay(300);
                Shot(root, "update-indicators");
                SetSidebarOpen(false);
                // A Latest equal to Current means nothing newer is available, so the gear dot must
                // collapse again.
                SetUpdateAvailability61(new ReleaseFeed { Latest = AppUpdates.Current });
                Check(gearUpdateDot61?.Visibility == Visibility.Collapsed, "Installed update badge did not clear.");
                Clear("Friends");
                // Marks SampleFriend unread before the button is built, so the button's dot must
                // start visible.
                UpdateUnreadFriends61([new SocialConversation52 { Username = "SampleFriend", LatestId = 17 }]);
                var friend = new SocialProfile { Username = "SampleFriend", DisplayName = "SampleFriend" };
                var friendButton = IdentityButton55(friend, 280, true, (_, _) => { });
                Body.Children.Add(friendButton);
                await Task.Delay(100);
                UpdateLayout();
                Check(Descendants<NoticeDot61>(friendButton).Single().Visibility == Visibility.Visible, "Unread friend badge missing.");
                // Only the heading is checked here. The requester entry appears in the screenshot.
                AddFriendRequests61(Body, new List<SocialProfile> { new SocialProfile { Username = "Requester", DisplayName = "Requester" } },
                    () => Task.CompletedTask);
                Check(Descendants<TextBlock>(Body).Any(t => t.Text == "Friend Requests"), "Friend Requests heading missing.");
                Shot(root, "friends-unread-and-requests");
                ClearUnreadFriend61("SampleFriend");
                Check(Descendants<NoticeDot61>(friendButton).Single().Visibility == Visibility.Collapsed, "Read friend badge did not clear.");
                // The window is maximized first, so the toast click can be checked not to drop it
                // to normal.
                WindowState = WindowState.Maximized;
                await Task.Delay(150);
                ShowMessageToast52(new Account { Username = "PreviewFriend", DisplayName = "Preview friend" }, "Preview message", null);
                await Task.Delay(100);
                // A synthetic left-button-up on the toast popup stands in for a user click.
                socialPopup.Popup.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                {
                    RoutedEvent = MouseLeftButtonUpEvent,
                });
                await Task.Delay(100);
                Check(WindowState == WindowState.Maximized, "Notification changed a maximized window to normal.");
                DismissModal();
                // After a minimize, RestoreForNotice61 must return to the state held before it,
                // which here is maximized.
                WindowState = WindowState.Minimized;
                RestoreForNotice61();
                Check(WindowState == WindowState.Maximized, "Notification did not restore the previous maximized state.");
                WindowState = WindowState.Normal;
                Clear("Account");
                OpenLogoutPopup();
                await Task.Delay(100);
                // Casts Content to Grid. None of its direct children may carry a BlurEffect while
                // the popup is open.
                Check(((Grid)Content).Children.OfType<FrameworkElement>().All(element => element.Effect is not BlurEffect),
                    "Account popup still blurs the whole application.");
                foreach (var button in Descendants<Button>(ModalHost))
                {
                    // Hovers each modal button in turn and waits 1.2 s for its hover animation to
                    // settle before checking that rendering has stopped.
                    button.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = MouseEnterEvent });
                    await Task.Delay(1200);
                    foreach (var ink in Descendants<HoverInk>(button))
                    {
                        Check(!ink.RenderingActive, "Settled hover still runs a rendering loop.");
                    }
                }
                Shot(root, "light-account-popup");
                DismissModal();
                // Twelve visits to Settings, each page held only by a weak reference, test whether
                // a closed page can be collected.
                var pages = new List<WeakReference>();
                for (var i = 0; i < 12; i++)
                {
                    ShowSettings();
                    await Task.Delay(100);
                    pages.Add(new WeakReference(Body.Children[0]));
                    Clear("Navigation check");
                    await Task.Delay(60);
                }
                // Waiting for ApplicationIdle lets queued dispatcher work finish first. The second
                // Collect reclaims objects released by finalizers run after the first.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                // Only the first ten of the twelve pages must be collected. The two most recent
                // are not required to be.
                Check(pages.Take(10).All(page => !page.IsAlive), "Closed settings pages remain retained after repeated navigation.");
                // The flags are literal true values. Reaching this line means every earlier step
                // finished without throwing.
                Store.Write(Path.Combine(root, "result.json"), new
                {
                    ok = true,
                    profileFits = true,
                    serial,
                    statusFonts = true,
                    buttonShapes = true,
                    updateBadges = true,
                    friendBadges = true,
                    notificationState = true,
                    accountPopup = true,
                    navigationReleased = true,
                });
            }
            catch (Exception ex)
            {
                // Lists the font families embedded under Assets/Fonts, together with the error and
                // the runs recorded so far, to help explain a font failure.
                Store.Write(Path.Combine(root, "result.json"), new
                {
                    ok = false,
                    error = ex.ToString(),
                    fonts = Fonts.GetFontFamilies(new Uri("pack://application:,,,/"), "./Assets/Fonts/")
                        .Select(family => family.Source)
                        .ToArray(),
                    serial,
                });
            }
        }
        finally
        {
            // No headless preview fetch may outlive this method.
            AppUpdates.FeedProbe61 = null;
            // Ends the app whether the run passed or failed.
            Application.Current.Shutdown();
        }
    }
}
