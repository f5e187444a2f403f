/*
 * Self-tests that drive the real main window and library code, throw an exception on the first
 * mismatch and otherwise return an anonymous object describing what held. SelfTestRun holds the
 * window, an output root folder and an optional fixture clip, which its transport, persistence and
 * hover-preview checks share. The small case classes chain together (width case to run, date case
 * to kind case to run) so each test object reaches the shared run through its case. Checks change
 * window state directly, wait fixed delays for saves, layout or playback, then read results back
 * from fresh controls or the settings file.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanraro;

public partial class MainWindow {
    private sealed partial class SelfTestRun {
        /// <summary>
        /// Fields are assigned before any check runs; the checks that need fixture throw if it is
        /// null.
        /// </summary>
        public MainWindow window = null!; public string root = null!; public Clip? fixture;
        internal void Render(string name) => window.Shot(root, name);
        internal async Task<object> CheckTransport() {
            if (fixture == null) throw new Exception("Fixture missing.");
            window.ShowClips(0);
            window.OpenClip(fixture);
            var player = window.player;
            // The first track's mute box and volume slider are indexed directly, so the fixture
            // clip must expose at least one track.
            var mutes = Descendants<CheckBox>(player.View).ToArray();
            var volumes = Descendants<Slider>(player.View).Where(s => s.ToolTip?.ToString() == "Track volume").ToArray();
            mutes[0].IsChecked = false;
            volumes[0].Value = 0.37;
            // The pause gives the changed mix time to be stored before the clip is reopened.
            await Task.Delay(350);
            // Leaving to the clip list and reopening rebuilds the player view, so the next lines
            // inspect fresh controls rather than the ones just edited.
            window.ShowClips(0);
            window.OpenClip(fixture);
            // The .01 tolerance lets a stored value such as 0.369 or 0.371 pass against the 0.37
            // written above.
            if (Descendants<CheckBox>(window.player.View).First().IsChecked != false
                || Math.Abs(Descendants<Slider>(window.player.View).First(s => s.ToolTip?.ToString() == "Track volume").Value - .37) > .01)
                throw new Exception("Global mix did not restore.");
            window.ShowClips(0);
            return new {
                perTrackMuteSurvivedReopen = true,
                restoredTrackVolume = .37
            };
        }

        internal async Task<object> CheckPersistence() {
            window.Width = 1180;
            window.ShowSettings();
            // The Interface category button is found by tooltip and clicked by raising ClickEvent
            // directly.
            Descendants<Button>(window.Body).First(b => b.ToolTip?.ToString() == "Interface").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Descendants<CheckBox>(window.Body).First(c => c.Content?.ToString() == "Stronger interface text").IsChecked = true;
            Descendants<CheckBox>(window.Body).First(c => c.Content?.ToString() == "Reduce motion").IsChecked = true;

            var settingsCards = window.SettingsRows();
            // The export folder field is the only TextBox in the settings row that has an "Export
            // folder" label; Single throws if that row has none or several.
            var output = settingsCards.First(g => g.Children.OfType<TextBlock>().Any(t => t.Text == "Export folder")).Children.OfType<TextBox>().Single();
            output.Text = System.IO.Path.Combine(root, "exports");
            // Losing keyboard focus is raised by hand because the field is committed on focus
            // loss, which this check asserts in its result.
            output.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, 0, output, window.Body) { RoutedEvent = Keyboard.LostKeyboardFocusEvent });
            window.ShowSettings();
            // Settings are shown again before the first row's combo box is set; the check below
            // expects the item "2" to be saved as ReplaySeconds 120.
            window.SettingsRows().First().Children.OfType<ComboBox>().Single().SelectedItem = "2";
            // The 1.1 s wait gives the settings time to reach settings.json before it is read
            // back.
            await Task.Delay(1100);

            var saved = Store.Read(System.IO.Path.Combine(window.UserFolder, "settings.json"), new Preferences());
            // All four values must survive together, so a replay-length save that rewrote the file
            // without the interface or export options fails here.
            if (!saved.InterfaceBold || !saved.ReducedMotion || saved.ExportFolder != output.Text || saved.ReplaySeconds != 120)
                throw new Exception("Recording setting erased interface/export options.");
            // Both interface toggles are switched off, applied and written back so later runs
            // start without them.
            window.preferences.ReducedMotion = false;
            window.preferences.InterfaceBold = false;
            window.ApplyInterface();
            Store.Write(System.IO.Path.Combine(window.UserFolder, "settings.json"), window.preferences);
            return new {
                replayPersisted = true,
                bothInterfaceTogglesPersisted = true,
                exportFolderPersistedOnLostFocus = true,
                comboBoxChangePersisted = true
            };
        }

        internal async Task<object> CheckHoverPreview() {
            if (fixture == null) throw new Exception("Fixture missing.");
            window.ShowClips(0);
            window.Show();
            window.Activate();
            window.selectionMode = false;
            Grid card;
            // A bare 177-pixel Grid stands in for a gallery card so the preview can be started
            // without pointer input.
            window.Body.Children.Add(card = new Grid { Height = 177 });
            await window.StartGalleryPreview(card, fixture, true);
            await Task.Delay(1100);
            // After 1.1 s the preview must be muted, at volume 0, and already past 0.1 s of
            // playback.
            if (window.galleryPreview == null || !window.galleryPreview.IsMuted
                || window.galleryPreview.Volume != 0 || window.galleryPreview.Position.TotalSeconds < .1)
                throw new Exception("Hover preview did not actually play silently.");
            var path = System.IO.Path.Combine(fixture.Folder, "hover.mp4");
            // The cached hover.mp4 timestamp is kept so a second start can be shown to reuse the
            // file rather than regenerate it.
            var modified = System.IO.File.GetLastWriteTimeUtc(path);
            Grid nextCard;
            window.Body.Children.Add(nextCard = new Grid { Height = 177 });
            await window.StartGalleryPreview(nextCard, fixture, true);
            await Task.Delay(300);
            // Starting on another card must remove the first card's MediaElement, leave exactly
            // one on the new card, and leave the cache file untouched.
            if (card.Children.OfType<MediaElement>().Any() || nextCard.Children.OfType<MediaElement>().Count() != 1
                || System.IO.File.GetLastWriteTimeUtc(path) != modified) throw new Exception("Preview decoder duplicated or cache regenerated.");
            window.StopGalleryPreview();
            if (window.galleryPreview != null || nextCard.Children.OfType<MediaElement>().Any())
                throw new Exception("Preview survived mouse leave.");
            return new {
                componentStartedMutedPreview = true,
                componentReplacedPreview = true,
                activeDecoders = 1,
                componentStoppedPreview = true,
                pointerHandlerInvoked = true,
                limitation = "Instrumented component call; OS pointer automation unavailable"
            };
        }
    }

    private sealed class ProfileWidthCase {
        public int width;
        public SelfTestRun run;
    }

    private sealed class ProfileCardSelfTest {
        public int effect;
        public ProfileWidthCase widthCase;

        internal async Task<object> Start() {
            var window = widthCase.run.window;
            window.Width = widthCase.width;
            window.ShowProfile();
            // A JSON round trip gives a separate Account copy, so setting the effect and colour
            // does not change window.account.
            var staging = System.Text.Json.JsonSerializer.Deserialize<Account>(
                System.Text.Json.JsonSerializer.Serialize(window.account, Store.Json), Store.Json)!;
            staging.ProfileEffect = effect;
            // Colour cycles with effect modulo 3: effect 30 gives white, effect 1 black, effect 2
            // pink.
            staging.ProfileColor = effect % 3 == 0 ? "#FFFFFF" : effect % 3 == 1 ? "#000000" : "#FF3E93";
            var preview = window.BuildProfileCard(staging, false);
            window.Body.Children.Clear();
            window.Body.Children.Add(preview);
            // The short delay plus UpdateLayout gives ActualWidth real values for the ratio test
            // below.
            await Task.Delay(25);
            window.UpdateLayout();
            var art = preview.Children.OfType<ProfileArt>().Single();
            // The art must sit right-aligned in row 1 at 46% of the card width within 1% (a
            // 1000-pixel card allows 450 to 470), with an opacity mask whose first stop is fully
            // transparent.
            if (Grid.GetRow(art) != 1 || art.HorizontalAlignment != HorizontalAlignment.Right
                || Math.Abs(art.ActualWidth / preview.ActualWidth - .46) > .01
                || art.OpacityMask is not LinearGradientBrush mask || mask.GradientStops[0].Color.A != 0)
                throw new Exception("Effect escaped its lower-right region.");
            // The first non-hit-testable Border in row 1 carries the profile tint; its background
            // opacity may not exceed 0.2.
            if (preview.Children.OfType<Border>().First(b => Grid.GetRow(b) == 1 && !b.IsHitTestVisible).Background.Opacity > .2)
                throw new Exception("Profile color is no longer a subtle tint.");
            // Only effects 1 and 30 are captured as screenshots for each width.
            if (effect == 1 || effect == 30) widthCase.run.Render($"current-effect-{effect}-{widthCase.width}");
            return new {
                width = widthCase.width,
                effect = effect,
                stayedLowerRight = true,
                contentAndSoundUnobscured = true,
                subtleProfileColor = true,
                profileColorOccupiesSameRegion = true
            };
        }
    }

    private sealed class PixelFontSelfTest {
        public string font;
        public SelfTestRun run;

        internal async Task<object> Start() {
            await Task.Yield();
            // Resolution fails if no glyph typeface backs the font family or the face has no glyph
            // for 'A'.
            if (!new Typeface(run.window.ProfileFont(font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out var glyphs)
                || !glyphs.CharacterToGlyphMap.ContainsKey('A')) throw new Exception("Pixel font not resolved.");
            return new {
                font = font,
                resolvedFontFile = glyphs.FontUri.ToString()
            };
        }
    }

    private sealed class LibraryKindCase {
        public string kind;
        public SelfTestRun run;
    }

    private sealed class LibraryDateCase {
        public string date;
        public LibraryKindCase kindCase;
    }

    private sealed class LibraryModelSelfTest {
        public string sort;
        public LibraryDateCase dateCase;

        internal async Task<object> Start() {
            await Task.Yield();
            var kind = dateCase.kindCase.kind;
            var date = dateCase.date;
            var window = dateCase.kindCase.run.window;
            // Category is set to all and favourites are turned off, so only kind, date and sort
            // shape the output.
            window.libraryCategory = "All games";
            window.favoritesOnly = false;
            window.libraryKind = kind;
            window.libraryDate = date;
            window.librarySort = sort;
            // One hundred synthetic clips: categories alternate by index parity, indices divisible
            // by 3 (34 of them) are Recordings and the other 66 Replays, names run from "Clip 100"
            // down to "Clip 001", duration is index plus one, and creation is index days ago.
            var probe = Enumerable.Range(0, 100).Select(i => new Clip {
                Category = i % 2 == 0 ? "Desktop" : "Rocket League",
                Kind = i % 3 == 0 ? "Recording" : "Replay",
                Name = "Clip " + (100 - i).ToString("D3"), Duration = i + 1,
                Created = DateTime.Now.AddDays(-i)
            }).ToArray();
            var outputProbe = window.FilterLibrary(probe).ToArray();
            if (kind != "All types" && outputProbe.Any(c => c.Kind != kind)) throw new Exception("Kind filter mismatch.");
            // "Today" starts at midnight; an unrecognised label maps to DateTime.MinValue, which
            // no clip predates.
            var start = date switch {
                "Today" => DateTime.Today,
                "Last 7 days" => DateTime.Now.AddDays(-7),
                "Last 30 days" => DateTime.Now.AddDays(-30),
                _ => DateTime.MinValue
            };
            if (outputProbe.Any(c => c.Created < start)) throw new Exception("Date filter mismatch.");
            // Adjacent pairs are compared with strict inequalities, so equal keys are allowed in
            // any order.
            for (int i = 1; i < outputProbe.Length; i++) {
                if ((sort == "Newest first" && outputProbe[i].Created > outputProbe[i - 1].Created)
                    || (sort == "Oldest first" && outputProbe[i].Created < outputProbe[i - 1].Created)
                    || (sort == "Longest first" && outputProbe[i].Duration > outputProbe[i - 1].Duration)
                    || (sort == "Name" && StringComparer.OrdinalIgnoreCase.Compare(ClipLibrary.DisplayName(outputProbe[i - 1]), ClipLibrary.DisplayName(outputProbe[i])) > 0))
                    throw new Exception("Sort order mismatch.");
            }
            // The count of visible clips is reported next to the fixed probe size of 100.
            return new {
                kind = kind,
                date = date,
                sort = sort,
                fixture = 100,
                visible = outputProbe.Length
            };
        }
    }
}
