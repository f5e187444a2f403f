/*
 * Runs verification steps against the live main window and reports each result as an anonymous
 * object. The async checks on VerificationContext share its captured list: replay, recording and
 * second-replay steps add clips to it, and the decode, duration, export and playback checks read
 * it back, so those readers depend on the earlier steps having run. The nested case classes hold
 * index fields plus a context, or a link to a parent case that leads to one. The classes with a
 * Run method turn those indices into one configuration of settings, profile art, status text,
 * crop, library filters or navigation, and check the outcome through ExpectHardware.
 */
using System;
using System.Linq;

namespace Lanraro;

public partial class MainWindow
{
 private sealed partial class VerificationContext
 {
  /// <summary>
  /// Starts a capture, then polls screenshotBusy every 50 ms for at most 20 seconds. The PNG count
  /// must equal the number of monitors, so older files matching Screenshot*.png left in the folder
  /// would push the count too high.
  /// </summary>
  internal async System.Threading.Tasks.Task<object> CheckScreenshots()
  {
   this.run.window.Screenshot();
   var watch = System.Diagnostics.Stopwatch.StartNew();
   // The loop stops either when the capture finishes or when 20 seconds pass; the check after it
   // tells these two cases apart.
   while (this.run.window.screenshotBusy && watch.Elapsed.TotalSeconds < 20)
   {
    await System.Threading.Tasks.Task.Delay(50);
   }

   MainWindow.ExpectHardware(!this.run.window.screenshotBusy, "Screenshot stalled.");
   int count = System.IO.Directory.GetFiles(this.screenshots, "Screenshot*.png").Length;
   MainWindow.ExpectHardware(count == System.Windows.Forms.Screen.AllScreens.Length, "Missing screen PNG.");
   return new { count };
  }

  internal System.Threading.Tasks.Task<object> CheckScreenshotSizes()
  {

   // Each file is opened in a using block, so it is closed once its Size has been read and before
   // the comparison runs.
   System.Drawing.Size[] sizes = [.. System.IO.Directory.GetFiles(this.screenshots, "Screenshot*.png").Select(f =>
   {
    using var a = System.Drawing.Image.FromFile(f);
    return a.Size;
   })];

   // Only asks that each screen's bounds size appear among the files. Two monitors of the same
   // size can both be matched by a single file, and extra files do not fail this check.
   MainWindow.ExpectHardware(System.Windows.Forms.Screen.AllScreens.All(s => sizes.Contains(s.Bounds.Size)), "Screenshot dimensions incorrect.");
   return System.Threading.Tasks.Task.FromResult((object)new { sizes = sizes.Length });
  }

  internal async System.Threading.Tasks.Task<object> CheckReplay()
  {
   await this.run.window.engine.Replay(1);
   // Passes if any captured entry has kind Replay, whichever step added it.
   MainWindow.ExpectHardware(this.captured.Any(c => c.Kind is "Replay"), "No replay saved.");
   return new { captured = this.captured.Count };
  }

  internal async System.Threading.Tasks.Task<object> CheckRecording()
  {
   await this.run.window.engine.ToggleRecording();
   // After one toggle Recording is expected to be false, so recording has to be active when this
   // step begins.
   MainWindow.ExpectHardware(!this.run.window.engine.Recording && this.captured.Any(c => c.Kind is "Recording"), "Recording save failed.");
   return new { captured = this.captured.Count };
  }

  internal async System.Threading.Tasks.Task<object> CheckSecondReplay()
  {
   await this.run.window.engine.Replay(5);
   // Counts all entries, not only new ones: after one replay and one recording, this needs the
   // second replay to add at least one more.
   MainWindow.ExpectHardware(this.captured.Count >= 3, "Second replay missing.");
   return new { captured = this.captured.Count };
  }

  internal async System.Threading.Tasks.Task<object> CheckDecode()
  {
   // Decodes every video and audio track of every captured clip in full, allowing 180000 per call.
   // The errors field is always 0 because the loop keeps no error count.
   int tracks = 0;
   foreach (var clip in this.captured)
   {
    foreach (var c in clip.Videos.Concat(clip.Audio))
    {
     await Media.Run(["-v", "error", "-i", System.IO.Path.Combine(clip.Folder, c.File), "-f", "null", "-"], null, 180000);
     tracks++;
    }
   }

   return new { tracks, errors = 0 };
  }

  internal async System.Threading.Tasks.Task<object> CheckDurations()
  {
   double worst = 0;
   foreach (var clip in this.captured)
   {
    foreach (var t in clip.Videos.Concat(clip.Audio))
    {
     // A track's file duration plus its Start offset must match the clip duration. For example,
     // Start 0.3 with a 9.8 file in a 10.0 clip gives |9.8 + 0.3 − 10.0| = 0.1, which is under
     // 0.25. worst is only returned when every track passes.
     double c = Math.Abs(await Media.Duration(System.IO.Path.Combine(clip.Folder, t.File)) + t.Start - clip.Duration);
     worst = Math.Max(worst, c);
     MainWindow.ExpectHardware(c < 0.25, "Captured stream duration mismatched: " + t.Name + " / " + c);
    }
   }

   return new { worst };
  }

  internal async System.Threading.Tasks.Task<object> CheckExport()
  {
   // First throws InvalidOperationException when no Recording entry has been captured.
   var recording = this.captured.First(c => c.Kind is "Recording");
   string target = System.IO.Path.Combine(this.run.root, "real-export.mp4");

   // Each DefaultMix audio track is paired with 0.5 for the mix. The output file is then decoded
   // to confirm it can be read.
   await Media.Export(recording, 0, [.. recording.Audio.Where(t => t.DefaultMix).Select(t => (t, 0.5))], target);
   await Media.Run(["-v", "error", "-i", target, "-f", "null", "-"], null, 180000);
   return new { target, decoded = true };
  }

  internal async System.Threading.Tasks.Task<object> CheckRecordingPlayback()
  {
   var clip = this.captured.First(c => c.Kind is "Recording");

   // Opens the first recording, waits for frames, then runs the final-cycle and smooth-playback
   // checks.
   this.run.window.OpenClip(clip);
   await this.run.window.player.WaitForFrames();
   object cycle = await this.run.window.player.VerifyFinalCycle(0, false);
   object smooth = await this.run.window.player.VerifySmoothPlayback(2.4, false, null);
   this.run.smooth.Add(new { fixture = "native-recording-while-buffering", playback = smooth });
   // Rewrites the whole run.smooth list each time, so the JSON file holds every playback result
   // gathered so far.
   Store.Write<System.Collections.Generic.List<object>>(System.IO.Path.Combine(this.run.root, "smooth-playback.json"), this.run.smooth);
   this.run.window.ShowClips(0);
   return new { cycle, smooth };
  }
 }

 private sealed class GameClassificationCase
 {
  public int n;

  public MainWindow.VerificationContext context;

  internal System.Threading.Tasks.Task<object> Run()
  {
   // n modulo the game count picks the game; an empty list throws DivideByZeroException. Even n
   // uses a new exe name in the game folder, which must classify as the game. Odd n uses
   // CrashReporter.exe, which must classify as Desktop. For example, n = 3 with two games gives
   // games[1] and an expected result of Desktop.
   var game = context.games[this.n % context.games.Count];
   string exe = (this.n % 2 == 0) ? "new-renderer-" + this.n + ".exe" : "CrashReporter.exe";
   string classified = DesktopContext.Classify(System.IO.Path.Combine(game.Folder, exe));

   MainWindow.ExpectHardware(classified == ((this.n % 2 == 0) ? game.Name : "Desktop"), "Manifest or companion classification mismatch.");
   return System.Threading.Tasks.Task.FromResult((object)new { game = game.Name, store = game.Store, exe, classified });
  }
 }

 private sealed class FixtureCase
 {
  public int fixture;

  public MainWindow.VerificationContext context;
 }

 private sealed class FinalCycleCase
 {
  public int n;

  public MainWindow.FixtureCase fixtureCase;

  internal async System.Threading.Tasks.Task<object> Run()
  {
   // An even fixture number passes true as the second argument.
   return await fixtureCase.context.run.window.player.VerifyFinalCycle(this.n, fixtureCase.fixture % 2 == 0).ConfigureAwait(true);
  }
 }

 private sealed class ProfileEffectCase
 {
  public int c;

  public int v;

  public int m;

  public MainWindow.VerificationContext context;

  internal async System.Threading.Tasks.Task<object> Run()
  {
   // v indexes the four card widths, so values 0 to 3 are valid. v = 3 adds the tint, and
   // EffectFade runs 0, 0.33, 0.67, 1.0 as v goes up. m = 1 selects scale 1.15 and expects
   // UniformToFill; any other m selects 1.0 and expects Uniform.
   this.context.run.window.profileDraft.ProfileEffect = this.c;
   this.context.run.window.profileDraft.EffectImage = "";
   this.context.run.window.profileDraft.EffectTint = (this.v == 3) ? "#37AADB" : "";
   this.context.run.window.profileDraft.ProfileColor = (this.v % 2 == 0) ? "#000000" : "#FFFFFF";
   this.context.run.window.profileDraft.EffectScale = (this.m == 1) ? 1.15 : 1.0;
   this.context.run.window.profileDraft.EffectFade = this.v / 3.0;
   this.context.card.Width = (new double[]
    {
     320.0,
     480.0,
     740.0,
     1020.0
    })[this.v];
   this.context.run.window.ReplaceProfileArt(this.context.card, this.context.run.window.profileDraft);
   this.context.card.UpdateLayout();
   // Yields for 8 ms before the art is inspected for its first frame.
   await System.Threading.Tasks.Task.Delay(8);

   ProfileArt profileArt = this.context.card.Children.OfType<ProfileArt>().Single();
   System.Windows.Controls.Image image = profileArt.Child as System.Windows.Controls.Image;
   MainWindow.ExpectHardware(image != null && image.Source != null, "Effect has a blank/dead first frame.");
   MainWindow.ExpectHardware(Math.Abs(profileArt.ActualWidth - this.context.card.ActualWidth) < 1.0, "Fit/fill area does not match profile width.");
   MainWindow.ExpectHardware(((System.Windows.Controls.Image)profileArt.Child).Stretch == ((this.m == 1) ? System.Windows.Media.Stretch.UniformToFill : System.Windows.Media.Stretch.Uniform), "Incorrect fit/fill mode.");
   MainWindow.ExpectHardware(this.context.bannerImage == this.context.banner.Child, "Effect replaced banner media.");
   // Keeps the current Image, applies the opposite scale and requires the same element instance
   // afterwards, so a fit/fill change must not rebuild the media. The next assignment puts the
   // original scale back.
   System.Windows.UIElement child = profileArt.Child;
   this.context.run.window.profileDraft.EffectScale = ((this.m != 1) ? 1.15 : 1.0);
   this.context.run.window.ReplaceProfileArt(this.context.card, this.context.run.window.profileDraft);
   MainWindow.ExpectHardware(child == this.context.card.Children.OfType<ProfileArt>().Single().Child, "Fit/fill restarted GIF.");
   this.context.run.window.profileDraft.EffectScale = ((this.m != 1) ? 1.0 : 1.15);
   this.context.run.window.ReplaceProfileArt(this.context.card, this.context.run.window.profileDraft);
   return new { width = this.context.card.ActualWidth, mode = this.m, firstFrame = true, fitKept = true };
  }
 }

 private sealed class StatusCase
 {
  public int f;

  public int s;

  public MainWindow.VerificationContext context;

  internal System.Threading.Tasks.Task<object> Run()
  {
   // Clearing the slot leaves only this status in it. Even f renders Latin text and odd f renders
   // Arabic text, with fonts[f] supplying the typeface.
   this.context.slot.Children.Clear();
   var status = new ComicStatus((this.f % 2 == 0) ? "Lanraro ready!" : "جاهز للعب", this.s, this.context.run.window.StatusTypeface(this.context.fonts[this.f]));

   this.context.slot.Children.Add(status);
   // An explicit Measure and Arrange at 260×140 gives the control its actual size without waiting
   // for window layout.
   status.Measure(new System.Windows.Size(260, 140));
   status.Arrange(new System.Windows.Rect(0, 0, 260, 140));
   MainWindow.ExpectHardware(status.ActualWidth > 0 && status.ActualHeight > 0, "Status failed layout.");
   var image = new System.Windows.Media.Imaging.RenderTargetBitmap(260, 140, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

   image.Render(status);
   // Pbgra32 uses 4 bytes per pixel, so the stride is 1040 and the buffer is 145600 bytes. Any
   // nonzero byte counts as drawn content.
   var pixels = new byte[260 * 140 * 4];
   image.CopyPixels(pixels, 260 * 4, 0);
   MainWindow.ExpectHardware(pixels.Any(x => x != 0), "Status rendered blank.");
   return System.Threading.Tasks.Task.FromResult((object)new { shape = this.s, font = this.context.fonts[this.f], rendered = true });
  }
 }

 private sealed class CropRatioCase
 {
  public double ratio;

  public MainWindow.VerificationContext context;
 }

 private sealed class CropFileCase
 {
  public string @file;

  public MainWindow.CropRatioCase ratioCase;
 }

 private sealed class CropZoomCase
 {
  public double zoom;

  public MainWindow.CropFileCase fileCase;

  internal System.Threading.Tasks.Task<object> Run()
  {
   var crop = new ImageCrop(this.fileCase.@file, true, this.fileCase.ratioCase.context.run.window, this.fileCase.ratioCase.ratio, true);

   // Complete gets a no-op handler before Apply is clicked.
   crop.Complete = delegate (bool _)
   {
   };
   System.Windows.DependencyObject dependencyObject = (System.Windows.DependencyObject)crop.Content;
   var slider = MainWindow.Descendants<System.Windows.Controls.Slider>(dependencyObject).Single();

   slider.Value = this.zoom;
   // The value must read back within 1e-5. Snapping, or clamping to the slider's Minimum or
   // Maximum, would fail this check.
   MainWindow.ExpectHardware(Math.Abs(slider.Value - this.zoom) < 0.00001, "Zoom snapped.");
   var canvas = MainWindow.Descendants<System.Windows.Controls.Canvas>(dependencyObject).Single();
   var image = canvas.Children.OfType<System.Windows.Controls.Image>().Single();

   // The image must cover the canvas in both dimensions, within a tolerance of 0.1.
   MainWindow.ExpectHardware(image.Width >= canvas.Width - 0.1 && image.Height >= canvas.Height - 0.1, "Crop has uncovered area.");
   // Finds the button whose content text is Apply and raises its Click routed event. After that
   // the selection needs a non-negative origin and a positive width and height.
   MainWindow.Descendants<System.Windows.Controls.Button>(dependencyObject).First(b => b.Content?.ToString() is "Apply").RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
   MainWindow.ExpectHardware(crop.Selection.Item1 >= 0 && crop.Selection.Item2 >= 0 && crop.Selection.Item3 > 0 && crop.Selection.Item4 > 0, "Invalid crop selection.");
   crop.Close();
   return System.Threading.Tasks.Task.FromResult((object)new { zoom = this.zoom, ratio = this.fileCase.ratioCase.ratio, covered = true });
  }
 }

 private sealed class LibraryCase
 {
  public int n;

  public MainWindow.VerificationContext context;

  internal async System.Threading.Tasks.Task<object> Run()
  {
   // n works like base-4 digits: n%4 picks the kind, n/4%4 the sort and n/16%4 the date, and n ≥
   // 64 turns on favorites. For example, n = 37 gives Replay, Oldest first, Last 7 days, with
   // favorites off.
   this.context.run.window.libraryKind = new string[]
   {
    "All types",
    "Replay",
    "Recording",
    "Screenshot"
   }[this.n % 4];
   this.context.run.window.librarySort = new string[]
   {
    "Newest first",
    "Oldest first",
    "Longest first",
    "Name"
   }[this.n / 4 % 4];
   this.context.run.window.libraryDate = new string[]
   {
    "Any date",
    "Today",
    "Last 7 days",
    "Last 30 days"
   }[this.n / 16 % 4];
   this.context.run.window.favoritesOnly = (this.n >= 64);
   var watch = System.Diagnostics.Stopwatch.StartNew();
   // Odd n passes 24 to ShowClips and even n passes 0.
   this.context.run.window.ShowClips((this.n % 2 == 0) ? 0 : 24);
   this.context.run.window.UpdateLayout();
   // Awaiting an empty operation at ContextIdle priority waits for the dispatcher work queued at
   // higher priority, so the timing includes layout after ShowClips.
   await this.context.run.window.Dispatcher.InvokeAsync(delegate
   {
   }, System.Windows.Threading.DispatcherPriority.ContextIdle);

   watch.Stop();
   this.context.libraryTimes.Add(watch.Elapsed.TotalMilliseconds);
   // Grids 177 units tall are treated as posters. Every Image inside one must have a BitmapImage
   // source decoded at 480 pixels wide or less, so any other source type fails.
   MainWindow.ExpectHardware(MainWindow.Descendants<System.Windows.Controls.Grid>(this.context.run.window.Body).Where(g => g.Height == 177).SelectMany(g => g.Children.OfType<System.Windows.Controls.Image>()).All(im =>
   {
    System.Windows.Media.Imaging.BitmapImage bitmapImage = im.Source as System.Windows.Media.Imaging.BitmapImage;
    return bitmapImage != null && bitmapImage.DecodePixelWidth <= 480;
   }), "A poster decodes oversized images.");
   MainWindow.ExpectHardware(this.context.run.window.galleryPreview == null, "Idle library has active video preview.");
   return new { milliseconds = watch.Elapsed.TotalMilliseconds, kind = this.context.run.window.libraryKind, sort = this.context.run.window.librarySort, date = this.context.run.window.libraryDate };
  }
 }

 private sealed class NavigationCase
 {
  public int n;

  public MainWindow.VerificationContext context;

  internal System.Threading.Tasks.Task<object> Run()
  {
   // The width grows by 3 per n. Clearing the history means going back only sees Clips, Settings
   // and Profile, pushed in that order, so two GoBack calls should land on Settings and then
   // Clips.
   this.context.run.window.Width = 960 + this.n * 3;
   this.context.run.window.pageHistory.Clear();
   this.context.run.window.ShowClips(0);
   this.context.run.window.ShowSettings();
   this.context.run.window.ShowProfile();
   this.context.run.window.GoBack();
   MainWindow.ExpectHardware(this.context.run.window.page == "Settings", "Back lost settings page.");
   this.context.run.window.GoBack();
   MainWindow.ExpectHardware(this.context.run.window.page == "Clips", "Home is not Clips.");
   return System.Threading.Tasks.Task.FromResult((object)new { width = this.context.run.window.Width, page = this.context.run.window.page });
  }
 }

 private sealed class SettingsCase
 {
  public int n;

  public MainWindow.VerificationContext context;

  internal System.Threading.Tasks.Task<object> Run()
  {
   // n%4 picks the fps, n/4%5 the resolution and n%3 the codec. For example, n = 7 gives 120 fps,
   // 720, HEVC, Discord presence off and 8 replay seconds.
   var preferences = new Preferences
   {
    Fps = (new int[]
    {
     15,
     30,
     60,
     120
    })[this.n % 4],
    Resolution = (new int[]
    {
     0,
     720,
     1080,
     1440,
     2160
    })[this.n / 4 % 5],
    DiscordPresence = (this.n % 2 == 0),
    Codec = (new string[]
    {
     "H.264",
     "HEVC",
     "AV1"
    })[this.n % 3],
    BufferSeconds = 600,
    ReplaySeconds = this.n + 1
   };

   // Validate runs before the write, so the round trip compares against whatever values Validate
   // leaves.
   preferences.Validate();
   string path = System.IO.Path.Combine(this.context.run.root, "settings-roundtrip.json");
   Store.Write<Preferences>(path, preferences);
   var read = Store.Read<Preferences>(path, new Preferences());

   // Compares the JSON text of both objects using Store.Json options, not object references.
   MainWindow.ExpectHardware(System.Text.Json.JsonSerializer.Serialize<Preferences>(preferences, Store.Json) == System.Text.Json.JsonSerializer.Serialize<Preferences>(read, Store.Json), "Settings changed after round trip.");
   var account = new Account
   {
    StatusFont = this.context.fonts[this.n % 16],
    StatusStyle = this.n % 8,
    EffectTint = ((this.n % 2 == 0) ? "" : "#34BCDE"),
    EffectScale = ((this.n % 2 == 0) ? 1.0 : 1.15)
   };

   Store.Write<Account>(path, account);
   MainWindow.ExpectHardware(System.Text.Json.JsonSerializer.Serialize<Account>(account, Store.Json) == System.Text.Json.JsonSerializer.Serialize<Account>(Store.Read<Account>(path, new Account()), Store.Json), "Appearance fields changed after round trip.");
   return System.Threading.Tasks.Task.FromResult((object)new { preferences.Fps, preferences.Resolution, preferences.Codec, preferences.DiscordPresence });
  }
 }
}
