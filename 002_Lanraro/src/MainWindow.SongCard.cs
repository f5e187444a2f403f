/*
 * Nested helper classes of the main window hold the logic for a profile song card, its context
 * menu and a favourite-font star, plus test helpers. SongCardState plays a song either from a
 * local shared file through a MediaPlayer or from a link through a LinkedAudio55 control. A
 * DispatcherTimer drives the local player's progress rail, while Updated events drive the linked
 * player's rail. MediaOpenWaiter turns the player's open events into an awaitable task. The test
 * classes click a follow button and check server state, and they record message reads, uploads and
 * sends in shared counters, with optional gates that keep calls pending.
 */
using CC = System.Convert;
using IO = System.IO;
using SecurityHash = System.Security.Cryptography.SHA256;
using Text = System.Text;
using Wpf = System.Windows;
namespace Lanraro
{
    public partial class MainWindow
    {
        private sealed partial class FollowButtonCheck
        {
            public MainWindow owner; public Account alice, bob;
            /// <summary>
            /// Signs in as bob and clicks alice's Unfollow button twice. After each click it waits
            /// for the button and checks that the tooltip flipped and that the server's Following
            /// flag agrees. It throws on the first mismatch.
            /// </summary>
            internal async System.Threading.Tasks.Task<object> CheckFollowButton()
            {
                owner.account = bob;
                owner.LoadAccount();
                var button = owner.SocialButton("Unfollow", "unfollow", alice.Username, () => System.Threading.Tasks.Task.CompletedTask);
                owner.Body.Children.Add(button);
                button.RaiseEvent(new Wpf.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // Polls up to 100 times at 100 ms, about ten seconds, and stops as soon as the
                // button is enabled again; if it never is, the check below reports the failure.
                for (var attempt = 0; attempt < 100 && !button.IsEnabled; attempt++)
                    await System.Threading.Tasks.Task.Delay(100);

                // After the unfollow, the button must be enabled, must offer "Follow", and the
                // profile lookup must report that bob no longer follows alice.
                if (!button.IsEnabled || button.ToolTip?.ToString() != "Follow" || (await SocialService.Profile(bob.Username, alice.Username)).Following)
                    throw new System.Exception("Unfollow button failed.");

                button.RaiseEvent(new Wpf.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                for (var attempt = 0; attempt < 100 && !button.IsEnabled; attempt++)
                    await System.Threading.Tasks.Task.Delay(100);

                if (button.ToolTip?.ToString() != "Unfollow" || !(await SocialService.Profile(bob.Username, alice.Username)).Following)
                    throw new System.Exception("Follow button failed.");

                return new { unfollowed = true, followed = true };
            }
        }
    }
}
namespace Lanraro
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shared bookkeeping for message tests; the collections and root are declared null! and
        /// must be assigned before any method that uses them runs.
        /// </summary>
        private sealed class MessageTestState
        {
            /// <summary>
            /// Counts every check, including one that fails, then throws IOException when the
            /// condition is false.
            /// </summary>
            internal void Check(bool okay, string error)
            {
                int previous = checks;
                checks = previous + 1;
                if (!okay) throw new IO.IOException(error);
            }

            internal string WriteImage(string name, byte red)
            {
                var path = IO.Path.Combine(root, name + ".png");
                // 2x2 Bgra32 image with a stride of 8 (two pixels times four bytes); each pixel is
                // blue 0, green 0, the given red and alpha 255, so images with different red
                // values differ.
                var source = Wpf.Media.Imaging.BitmapSource.Create(2, 2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[] { 0, 0, red, 255, 0, 0, red, 255, 0, 0, red, 255, 0, 0, red, 255 }, 8);
                var encoder = new Wpf.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(Wpf.Media.Imaging.BitmapFrame.Create(source));
                // The using declaration disposes the file stream when the method returns, after
                // Save has written the PNG.
                using var writer = IO.File.Create(path);
                encoder.Save(writer);
                return path;
            }

            /// <summary>
            /// Counts every read and ignores the first argument. A route containing "&amp;wait=1"
            /// blocks until the token is cancelled, counts that cancellation and rethrows it; any
            /// other route returns an empty page at once.
            /// </summary>
            internal async System.Threading.Tasks.Task<MessagePage> ReadMessages(string _, string route, System.Threading.CancellationToken token)
            {
                int previous = reads;
                reads = previous + 1;
                if (route.Contains("&wait=1"))
                {
                    try { await System.Threading.Tasks.Task.Delay(System.Threading.Timeout.Infinite, token); }
                    catch (System.OperationCanceledException) { previous = cancelled; cancelled = previous + 1; throw; }
                }
                return new();
            }

            internal bool HasOnePayload() => payloads.Count == 1;

            internal bool WasCancelled() => cancelled > 0;

            internal bool WasCancelledTwice() => cancelled > 1;

            public int checks;
            public string root = null!;
            public int reads;
            public int cancelled;
            public int uploads;
            public System.Collections.Generic.List<string> uploadFiles = null!;
            public System.Collections.Generic.List<(string Recipient, string Text, string Id)> payloads = null!;
            public System.Collections.Generic.HashSet<string> accepted = null!;
        }
    }
}
namespace Lanraro
{
    public partial class MainWindow
    {
        /// <summary>
        /// Upload and send hooks for composer tests that feed the shared MessageTestState; the Has*
        /// checks compare payload counts against beforePayload, the count taken before the step.
        /// </summary>
        private sealed class ComposerTestState
        {
            /// <summary>
            /// Records the upload and checks that the target is still "FriendTest". If uploadGate
            /// is set, the upload stays pending until the caller completes that gate; otherwise it
            /// finishes at once with a fixed media record.
            /// </summary>
            internal System.Threading.Tasks.Task<SharedMedia52> Upload(string _, string file, string target)
            {
                messages.uploads++;
                messages.uploadFiles.Add(file);
                messages.Check(target == "FriendTest", "Attachment recipient changed.");
                return uploadGate?.Task ?? System.Threading.Tasks.Task.FromResult(new SharedMedia52 { Id = "uploaded-first", Kind = "chat", Owner = "LanraroTest" });
            }

            internal System.Threading.Tasks.Task Send(string _, string route, object value)
            {
                // Only routes under /social/messages/ are recorded; any other send completes
                // immediately.
                if (!route.StartsWith("/social/messages/")) return System.Threading.Tasks.Task.CompletedTask;
                var payload = MainWindow.ReadChatSend(value);
                messages.payloads.Add(payload);
                messages.accepted.Add(payload.Id);
                // sendGate must be set before a message send arrives; the returned task stays
                // pending until the caller completes it, while the payload is already recorded.
                return sendGate!.Task;
            }

            internal bool SendEnabled() => ui.Send.IsEnabled;

            internal bool HasFirstPayload() => messages.payloads.Count == beforePayload + 1;

            internal bool HasSecondPayload() => messages.payloads.Count == beforePayload + 2;

            /// <summary>
            /// Same counts as HasFirstPayload and HasSecondPayload, so a retry is detected as one
            /// more recorded payload.
            /// </summary>
            internal bool HasFirstRetry() => messages.payloads.Count == beforePayload + 1;

            internal bool HasSecondRetry() => messages.payloads.Count == beforePayload + 2;

            internal bool SendEnabledAgain() => ui.Send.IsEnabled;

            public System.Threading.Tasks.TaskCompletionSource<SharedMedia52>? uploadGate;
            public System.Threading.Tasks.TaskCompletionSource<bool>? sendGate;
            public ChatComposerProbe64 ui = null!;
            public int beforePayload;
            public MessageTestState messages = null!;
        }
    }
}
namespace Lanraro
{
    public partial class MainWindow
    {
        /// <summary>
        /// Per-card state shared by the card's event handlers. closed is set on unload, loading
        /// blocks re-entry while a source loads, opened marks a local file ready, and
        /// localAudioActive62 is set just before the MediaPlayer opens a file.
        /// </summary>
        private sealed class SongCardState
        {
            public System.Windows.Media.MediaPlayer audio = null!;
            public Account person = null!;
            public MusicRail53 rail = null!;
            public System.Windows.Controls.TextBlock status = null!;
            public bool playing;
            public System.Windows.Threading.DispatcherTimer timer = null!;
            public System.Windows.Controls.Button transport = null!;
            public bool closed;
            public bool loading;
            public LinkedAudio55? online;
            public System.Windows.Controls.Border onlineHost = null!;
            public bool opened;
            public MainWindow owner = null!;
            public bool localAudioActive62;
            public VisibleMotion65 spinLife65 = null!;
            public System.Windows.Media.RotateTransform rotate = null!;
            public System.Windows.Controls.Image picture = null!;
            public SongMarquee55 title = null!;

            /// <summary>
            /// Local progress tick: the length comes from the media when known, else from the
            /// profile's MusicLength. Example: at 30 s of 120 s, the rail sits at 0.25. Max(0.1)
            /// keeps a zero length from dividing by zero.
            /// </summary>
            internal void TimerTick(object? sender, System.EventArgs e)
            {
                double length = audio.NaturalDuration.HasTimeSpan ? audio.NaturalDuration.TimeSpan.TotalSeconds : person.MusicLength;
                rail.Position = audio.Position.TotalSeconds / System.Math.Max(0.1, length);
                status.Text = ClipPlayer.Format(audio.Position.TotalSeconds) + " / " + ClipPlayer.Format(length);
                // Within 20 ms of the end, playback pauses, the timer stops and the button shows
                // Play again.
                if (audio.Position.TotalSeconds >= length - 0.02)
                {
                    audio.Pause();
                    playing = false;
                    timer.Stop();
                    transport.Content = new LanraroMenuIcon { Kind = "Play", Width = 18, Height = 18 };
                }
            }

            /// <summary>
            /// Toggles play and pause. A MusicLink uses the lazily built LinkedAudio55; otherwise
            /// the shared file for MusicId is opened once and then played or paused in the
            /// MediaPlayer. Any exception is shown in the status text.
            /// </summary>
            internal async System.Threading.Tasks.Task TogglePlayback()
            {
                // Ignores clicks after unload or while a source is still loading.
                if (closed | loading) return;
                if (person.MusicLink.Length == 0 && person.MusicId.Length == 0) return;
                try
                {
                    if (person.MusicLink.Length > 0)
                    {
                        if (online == null)
                        {
                            loading = true;
                            // The linked player is built on first use and placed in a zero-size
                            // clipped canvas at x = -4096, so it sits in the visual tree without
                            // showing.
                            online = new LinkedAudio55 { Height = 200, Width = 200, Visibility = Wpf.Visibility.Visible, IsHitTestVisible = false };
                            var canvas = new System.Windows.Controls.Canvas { Width = 0, Height = 0 };
                            canvas.ClipToBounds = true;
                            System.Windows.Controls.Canvas.SetLeft(online, -4096);
                            canvas.Children.Add(online);
                            onlineHost.Child = canvas;
                            // Handlers are attached before Initialize so failures and progress
                            // raised during initialization already reach the status line.
                            online.Failed += ShowMessage;
                            online.Updated += ShowOnlineProgress;
                            await online.Initialize(person.MusicLink);
                        }

                        // Plays only the chosen clip, from MusicStart to MusicStart + MusicLength;
                        // the return skips the local path, and the finally block still clears
                        // loading.
                        if (online.Playing) await online.PauseAudio();
                        else await online.PlayRange(person.MusicStart, person.MusicStart + person.MusicLength, false);
                        return;
                    }

                    if (!opened)
                    {
                        var waiter = new MediaOpenWaiter { song = this };
                        loading = true;
                        var file = await owner.SharedFile52(person.MusicId);
                        // If the card unloaded while the file was fetched, nothing is opened;
                        // finally still clears loading.
                        if (closed) return;
                        waiter.ready = new System.Threading.Tasks.TaskCompletionSource();
                        waiter.handler = waiter.Opened;
                        audio.MediaOpened += waiter.handler;
                        audio.MediaFailed += waiter.Failed;
                        if (owner.testMode) audio.Volume = 0;
                        localAudioActive62 = true;
                        audio.Open(new System.Uri(file));
                        // Waits up to ten seconds for MediaOpened or MediaFailed. A timeout or
                        // failure throws into the catch below, and opened stays false, so the next
                        // click tries to open the file again.
                        await waiter.ready.Task.WaitAsync(System.TimeSpan.FromSeconds(10));
                        opened = true;
                    }

                    if (playing)
                    {
                        audio.Pause();
                        timer.Stop();
                        playing = false;
                    }
                    else
                    {
                        // Rewinds when the position is within 40 ms of the end. For example, a 90
                        // s track paused at 89.98 s restarts at 0 instead of ending at once.
                        if (audio.NaturalDuration.HasTimeSpan && audio.Position >= audio.NaturalDuration.TimeSpan - System.TimeSpan.FromMilliseconds(40))
                            audio.Position = System.TimeSpan.Zero;
                        audio.Play();
                        playing = true;
                        timer.Start();
                    }
                }
                catch (System.Exception ex) { status.Text = ex.Message; }
                finally
                {
                    loading = false;
                    // Only the local path sets the icon here; for a linked song,
                    // ShowOnlineProgress keeps it in step.
                    if (online == null) transport.Content = new LanraroMenuIcon { Kind = playing ? "Pause" : "Play", Width = 18, Height = 18 };
                }
            }

            internal void ShowMessage(string message) => status.Text = message;

            /// <summary>
            /// Handles the linked player's Updated event. The icon is replaced only when its kind
            /// differs from the playing state. An error message takes priority over progress.
            /// </summary>
            internal void ShowOnlineProgress()
            {
                var link = online!;
                if ((transport.Content as LanraroMenuIcon)?.Kind != (link.Playing ? "Pause" : "Play"))
                    transport.Content = new LanraroMenuIcon { Kind = link.Playing ? "Pause" : "Play", Width = 18, Height = 18 };
                if (link.Error.Length > 0)
                {
                    status.Text = link.Error;
                    return;
                }
                // Position is measured from the clip start and clamped at 0. Example: start 60 s,
                // player at 75 s, length 30 s gives 15 s and a rail value of 0.5.
                var position = System.Math.Max(0, link.Position - person.MusicStart);
                rail.Position = position / System.Math.Max(0.1, person.MusicLength);
                status.Text = ClipPlayer.Format(position) + " / " + ClipPlayer.Format(person.MusicLength);
            }

            internal async void TransportClicked(object sender, Wpf.RoutedEventArgs e) => await TogglePlayback();

            internal async void CoverClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Marking the event handled keeps the cover click from reaching parent elements.
                e.Handled = true;
                await TogglePlayback();
            }

            internal void RailClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                e.Handled = true;
                // Seeking works only for a local file that has opened. Example: a click at x = 50
                // on a 200-wide rail of a 120 s track seeks to 30 s. Max(1) guards a zero-width
                // rail.
                if (opened)
                    audio.Position = System.TimeSpan.FromSeconds(System.Math.Clamp(e.GetPosition(rail).X / System.Math.Max(1, rail.ActualWidth), 0, 1) * (audio.NaturalDuration.HasTimeSpan ? audio.NaturalDuration.TimeSpan.TotalSeconds : person.MusicLength));
            }

            internal System.Threading.Tasks.Task EditSongNew() => owner.EditSong55(true, null);

            internal System.Threading.Tasks.Task EditSongCurrent() => owner.EditSong55(false, null);

            internal System.Threading.Tasks.Task OpenColors()
            {
                owner.OpenSoundtrackColors62();
                return System.Threading.Tasks.Task.CompletedTask;
            }

            internal System.Threading.Tasks.Task RemoveSong()
            {
                // Clears all four song fields, then syncs the draft, saves and redraws the
                // profile, which rebuilds this card.
                person.MusicId = person.MusicLink = person.MusicTitle = person.MusicSource = "";
                owner.SyncMusicDraft56();
                owner.SaveProfile();
                owner.ShowProfile();
                return System.Threading.Tasks.Task.CompletedTask;
            }

            /// <summary>
            /// Sets closed first so pending playback or artwork work stops touching the UI, then
            /// releases the timer, players and spin animation.
            /// </summary>
            internal void Unloaded(object sender, Wpf.RoutedEventArgs e)
            {
                closed = true;
                spinLife65.Dispose();
                timer.Stop();
                // Closes the MediaPlayer only if a file was opened in it.
                if (localAudioActive62) audio.Close();
                online?.Dispose();
                rotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            }

            /// <summary>
            /// Loads the cover and title for a linked song, or a cover taken from the local source
            /// file. Failures are only logged.
            /// </summary>
            internal async System.Threading.Tasks.Task LoadArtwork()
            {
                try
                {
                    if (person.MusicLink.Length > 0)
                    {
                        var item = await owner.MusicInfo53(person.MusicLink);
                        var img = await owner.MusicArt53(item.Artwork);
                        if (!closed)
                        {
                            picture.Source = img;
                            title.Text = item.Title;
                        }
                    }
                    else if (IO.File.Exists(person.MusicSource))
                    {
                        // The cover file is cached in the user folder under the SHA-256 hex of the
                        // source path, so each source gets its own cover and extraction runs once.
                        var coverPath = IO.Path.Combine(owner.UserFolder, "song-cover-" + CC.ToHexString(SecurityHash.HashData(Text::Encoding.UTF8.GetBytes(person.MusicSource))) + ".png");
                        if (!IO.File.Exists(coverPath))
                            await Media.Run(["-y", "-v", "error", "-i", person.MusicSource, "-map", "0:v:0", "-frames:v", "1", coverPath]);

                        if (!closed) picture.Source = LoadImage(coverPath, 1200);
                    }
                }
                catch (System.Exception ex) { Store.Log("Song artwork: " + ex.Message); }
            }
        }
    }
}
namespace Lanraro
{
    public partial class MainWindow
    {
        /// <summary>
        /// Bridges MediaPlayer open events to a task. handler holds the exact delegate so Opened
        /// can unsubscribe it.
        /// </summary>
        private sealed class MediaOpenWaiter
        {
            public System.EventHandler? handler;
            public System.Threading.Tasks.TaskCompletionSource ready = null!;
            public MainWindow.SongCardState song = null!;

            internal void Opened(object? sender, System.EventArgs e)
            {
                song.audio.MediaOpened -= handler;
                // TrySet calls ignore any completion after the first instead of throwing.
                ready.TrySetResult();
            }

            internal void Failed(object? sender, System.Windows.Media.ExceptionEventArgs e) => ready.TrySetException(e.ErrorException);
        }
    }
}
namespace Lanraro
{
    public partial class MainWindow
    {
        private sealed class SongMenuState
        {
            public System.Windows.Controls.ContextMenu menu = null!;
            public MainWindow.SongCardState song = null!;

            /// <summary>
            /// Each menu item first pauses any active local or linked playback and stops the timer,
            /// then runs its action.
            /// </summary>
            internal void AddItem(string label, System.Func<System.Threading.Tasks.Task> action)
            {
                var item = new System.Windows.Controls.MenuItem { Header = label };
                item.Click += async (_, _) =>
                {
                    if (song.localAudioActive62) song.audio.Pause();
                    song.timer.Stop();
                    if (song.online != null) await song.online.PauseAudio();
                    await action();
                };
                menu.Items.Add(item);
            }

            internal void ShowMenu(object sender, Wpf.RoutedEventArgs e)
            {
                e.Handled = true;
                menu.IsOpen = true;
            }
        }
    }
}
namespace Lanraro
{
    public partial class MainWindow
    {
        private sealed partial class FavoriteFontStar
        {
            public MainWindow owner = null!;
            public System.Windows.Controls.Button star = null!;
            public System.Windows.Controls.ComboBox fonts = null!;
            public System.Action<string> change = null!;

            /// <summary>
            /// Reads the favourites set on every call, using an empty case-insensitive set when
            /// none is stored, and shows a filled star when the trimmed font name is in the set.
            /// </summary>
            internal void UpdateStar()
            {
                var favorites = Store.Read<System.Collections.Generic.HashSet<string>>(owner.StatusFavoritesPath44, new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase));
                star.Content = favorites.Contains(fonts.Text.Trim()) ? "★" : "☆";
            }

            internal void FontSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                if (fonts.SelectedItem is string font)
                {
                    change(font);
                    // Queues the star refresh on the dispatcher so it runs after this selection
                    // change has finished and fonts.Text holds the new item.
                    owner.Dispatcher.BeginInvoke(new System.Action(UpdateStar));
                }
            }
        }
    }
}
