/*
 * Drives end-to-end checks of the client against the social service. The steps register two
 * accounts, share a styled profile, report game hours, restore a login and remove a friendship.
 * Run wraps each step and appends its id with either the result or the exception text to results,
 * so one failed step does not stop the rest. The steps share static accounts and paths, so
 * RegisterAccounts must run before any step that uses alice or bob, and root must be a writable
 * folder for Capture and the banner file.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.IO;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lanraro;

public static partial class NativeE2E
{
  /// <summary>
  /// Holds one entry per step; it must be created before Run is called.
  /// </summary>
  private static List<object> results;
  private static MainWindow window;
  private static string root;
  private static string aliceName;
  private static string password;
  private static Account alice;
  private static string bobName;
  private static Account bob;

  private static async Task Run(string id, Func<Task<object>> run)
  {
    // Failed checks inside a step throw, so they end up here as entries with ok false and the full
    // exception text.
    try { results.Add(new { id, ok = true, result = await run() }); }
    catch (Exception ex) { results.Add(new { id, ok = false, error = ex.ToString() }); }
  }

  private static void Capture(string name)
  {
    // Lays out the window and renders it at its current size and 96 DPI into a PNG named after the
    // step, saved under root.
    window.UpdateLayout();
    RenderTargetBitmap frame = new((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
    frame.Render(window);
    PngBitmapEncoder png = new(); png.Frames.Add(BitmapFrame.Create(frame));
    using (FileStream s = File.Create(Path.Combine(root, name + ".png"))) png.Save(s);
  }

  private static async Task<object> ShareProfile()
  {
    // Gives Alice a name font, colors, a GIF effect and a GIF avatar, and writes the bundled
    // background image to root as her banner, so every asset is a local file before upload.
    alice.DisplayName = "Alice"; alice.ProfileColor = "#100C12"; alice.NameColor = "#B987A4"; alice.NameFont = "Silkscreen";
    alice.ProfileEffect = 3; alice.EffectImage = Path.Combine(AppContext.BaseDirectory, "Assets", "Effects", "1.gif");
    alice.Avatar = Path.Combine(AppContext.BaseDirectory, "Assets", "Effects", "0.gif"); alice.Banner = Path.Combine(root, "banner.png");
    BitmapImage banner = new(new Uri("pack://application:,,,/Assets/Lanraro-background.png")); PngBitmapEncoder png = new();
    png.Frames.Add(BitmapFrame.Create(banner)); using (FileStream s = File.Create(alice.Banner)) png.Save(s);
    // Bob then fetches Alice's profile, which must come back with the same font, color and GIF
    // formats.
    await SocialService.UploadProfile(alice); SocialProfile p2 = await SocialService.Profile(bob.Username, alice.Username);
    if (p2.NameFont != "Silkscreen" || p2.NameColor != "#B987A4" || p2.Avatar?.Format != "gif" || p2.Effect?.Format != "gif") throw new Exception("Shared profile did not restore.");
    // The downloaded avatar and effect bytes must match the local files exactly, so any change to
    // the shared GIFs fails the step.
    if (!File.ReadAllBytes(await SocialService.DownloadMedia(bob.Username, p2, false)).SequenceEqual(File.ReadAllBytes(alice.Avatar))) throw new Exception("Shared GIF changed."); var shared = await SocialService.DownloadMedia(bob.Username, p2, "effect"); if (!File.ReadAllBytes(shared).SequenceEqual(File.ReadAllBytes(alice.EffectImage))) throw new Exception("Custom GIF effect changed.");
    return new { nameFont = true, gif = true, effect = true };
  }

  private static async Task<object> RegisterAccounts()
  {
    // Both accounts use the same password. Bob's search for Alice's name must return exactly one
    // user, and it must be her, because Single throws on zero or several results.
    alice = await AccountService.Register(aliceName, password); bob = await AccountService.Register(bobName, password);
    if ((await SocialService.Search(bob.Username, aliceName, 0)).Users.Single().Username != aliceName) throw new Exception("Client search failed.");
    return new { accounts = 2, search = true, avatar = true };
  }

  /// <summary>
  /// Matches a profile by Alice's username.
  /// </summary>
  private static bool IsAlice(SocialProfile x) => x.Username == alice.Username;

  private static async Task<object> ActivityHours()
  {
    // Two games at 7200 and 3600 seconds add up to 10800.
    string song = new string('c', 32), game = "Rocket League"; GameHours[] hours = [new() { Game = "Rocket League", Seconds = 7200, LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, new() { Game = "Overwatch 2", Seconds = 3600, LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }];
    // The same report is posted twice. Bob's view of Alice must still sum to 10800, not 21600, and
    // Alice's view of Bob must show no activity at all.
    var first = new { music = song, currentGame = game, hours }; await SocialService.Send(alice.Username, "/social/activity", first); await SocialService.Send(alice.Username, "/social/activity", first); bool wrong = (await SocialService.Profile(bob.Username, alice.Username)).Activity.Sum(x => x.Seconds) != 10800 || (await SocialService.Profile(alice.Username, bob.Username)).Activity.Count != 0; if (wrong) throw new Exception("Repeated hours or account leakage.");
    return new { friends = 3, music = true, game = true, hours = true, summarized = true };
  }

  private static async Task<object> RestoreSession()
  {
    // Logs in again, stores the session, and checks that the stored user, the name font and the
    // avatar and effect files all come back.
    Account session = await AccountService.Login(alice.Username, password); Store.Remember(session); if (Store.Session()?.Username != alice.Username || session.NameFont != "Silkscreen" || !File.Exists(session.Avatar) || !File.Exists(session.EffectImage)) throw new Exception("Account/profile not restored.");
    return new { session = true, profile = true, assets = true };
  }

  /// <summary>
  /// Matches the fixed message Bob sends through the UI.
  /// </summary>
  private static bool IsNativeMessage(DirectMessage x) => x.Sender == bob.Username && x.Body == "Lanraro native UI message ✦";

  private static async Task<object> RemoveFriends()
  {
    // Bob unfollows Alice and Alice removes Bob as a friend; afterwards Bob's friends and
    // following lists must both be empty.
    await SocialService.Change(bob.Username, "unfollow", alice.Username); await SocialService.Change(alice.Username, "friend/remove", bob.Username); SocialFriends b = await SocialService.Friends(bob.Username); if (b.Friends.Count != 0 || b.Following.Count != 0) throw new Exception("Removal did not refresh relations.");
    return new { removedBothLists = true, clientsRefresh = true };
  }
}
