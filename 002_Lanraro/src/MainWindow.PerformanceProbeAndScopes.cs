/*
 * Small helper classes nested in the main window hold the references one UI task needs and expose
 * handlers that are wired up elsewhere. The performance probe brings the window to normal state
 * and writes a phase marker. For four seconds it counts render frames and heartbeat gaps,
 * optionally sweeping the cursor, then writes frame-rate, percentile, CPU and memory figures as
 * JSON under its root. The other classes run a discard prompt overlay, settings deep links, a
 * looping gear animation, responsive profile layout, PNG snapshots, account service changes and a
 * friends list that skips redraws when nothing changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace Lanraro;

public partial class MainWindow : Window
{
    private sealed partial class PerformanceProbe
    {
        public MainWindow window; public string root;
        /// <summary>
        /// Throws IOException if the native performance window is not visible after being shown.
        /// Otherwise it returns the same anonymous result object that it writes to disk.
        /// </summary>
        internal async Task<object> Measure(string name, bool moving)
        {
            window.WindowState = WindowState.Normal;
            ShowPerformanceWindow61(new WindowInteropHelper(window).Handle, 9);
            window.Activate();
            // The 200 ms pause lets the state change and activation settle before anything is
            // measured.
            await Task.Delay(200);
            // phase.json is written before the visibility check, so it names the current phase
            // even when the check then throws.
            Store.Write(Path.Combine(root, "phase.json"), new
            {
                name
            });
            if (!PerformanceWindowVisible61(new WindowInteropHelper(window).Handle))
            {
                throw new IOException("Native performance window is hidden.");
            }
            using var process = Process.GetCurrentProcess();
            // Each animated image is paired with its SampleThumbnailPixels result taken before the run. The
            // "changed" field compares that value with a second call made afterwards.
            var anim = Descendants<AnimatedProfileImage>(window.Body).Select(i => (i, SampleThumbnailPixels(i))).ToArray();
            // This is the baseline of CPU seconds used up so far. Later, cpuPercent divides the
            // growth by wall time and core count: 0.8 s of CPU over 4 s on 4 cores gives 0.8 / 4 /
            // 4 * 100 = 5%.
            var cb = process.TotalProcessorTime.TotalSeconds;
            var watch = Stopwatch.StartNew();
            var intervals = new List<double>();
            var last = TimeSpan.Zero;
            var count = 0;
            // Input priority keeps the synthetic cursor moves ahead of normal dispatcher work. The
            // timer is started only when moving is true.
            var moveTimer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            moveTimer.Tick += (_, _) =>
            {
                var p = watch.Elapsed.TotalSeconds;
                // The cursor traces x = 350 ± 250 and y = 400 ± 180 in window coordinates, at
                // different sine and cosine rates. The point is converted to screen pixels for
                // SetCursorPos.
                var point = window.PointToScreen(new Point(350 + 250 * Math.Sin(p * 5), 400 + 180 * Math.Cos(p * 4)));
                SetCursorPos((int)point.X, (int)point.Y);
            };
            var latency = new List<double>();
            var heartbeat = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(20)
            };
            // Each tick records the gap since the previous tick, so values above 20 ms show
            // dispatcher delay. The first entry is measured from stopwatch start, because
            // heartbeatLast begins at 0.
            double heartbeatLast = 0; heartbeat.Tick += (_, _) => { var t = watch.Elapsed.TotalMilliseconds; latency.Add(t - heartbeatLast); heartbeatLast = t; };
            EventHandler rendering = (_, e) =>
            {
                var now = ((RenderingEventArgs)e).RenderingTime;
                // An interval is recorded only from the second frame on, while count includes
                // every frame. So 240 frames give 239 intervals.
                if (last != TimeSpan.Zero)
                {
                    intervals.Add((now - last).TotalMilliseconds);
                }
                last = now;
                count++;
            };
            CompositionTarget.Rendering += rendering;
            heartbeat.Start();
            if (moving)
            {
                moveTimer.Start();
            }
            // The 4000 ms window is nominal. fps divides by the stopwatch's real elapsed time,
            // which includes any delay overshoot.
            await Task.Delay(4000);
            moveTimer.Stop();
            heartbeat.Stop();
            CompositionTarget.Rendering -= rendering;
            // Refresh discards cached process data, so PrivateMemorySize64 reflects the end of the
            // run.
            process.Refresh();
            // Sorting lets the 95th percentile be read by index. With 240 entries the index is
            // (int)(239 * 0.95) = 227. Empty lists report 0.
            intervals.Sort();
            latency.Sort();
            var elapsed = watch.Elapsed.TotalSeconds;
            var value = new
            {
                name,
                active = window.IsActive,
                visible = window.IsVisible,
                window = window.WindowState.ToString(),
                popup = Equals(window.Tag, "Lanraro.AnimatedNotification"),
                animatedImages = Descendants<AnimatedProfileImage>(window.Body).Select(i => new
                {
                    loaded = i.IsLoaded,
                    visible = i.IsVisible,
                    paused = i.Paused,
                    changed = anim.Any(a => a.i == i && !a.Item2.SequenceEqual(SampleThumbnailPixels(i)))
                }).ToArray(),
                motionProbeActive = MotionBudget61.ProbeActive,
                fps = count / elapsed,
                p95 = intervals.Count == 0 ? 0 : intervals[(int)((intervals.Count - 1) * .95)],
                worst = intervals.DefaultIfEmpty(0).Max(),
                latency95 = latency.Count == 0 ? 0 : latency[(int)((latency.Count - 1) * .95)],
                cpuPercent = (process.TotalProcessorTime.TotalSeconds - cb) / elapsed / Environment.ProcessorCount * 100.0,
                privateMb = process.PrivateMemorySize64 / 1048576.0
            };
            // Spaces become hyphens in the file name, so "idle scroll" is saved as
            // idle-scroll.json.
            Store.Write(Path.Combine(root, name.Replace(' ', '-') + ".json"), value);
            return value;
        }
    }
    /// <summary>
    /// Holds the modal overlay and the actions for each choice. previous is the nested-modal cancel
    /// action that was active before this prompt and is restored on close.
    /// </summary>
    private sealed class DiscardPrompt
    {
        public MainWindow owner;
        public Grid overlay;
        public Action previous;
        public Action save;
        public Action discard;

        internal void Close()
        {
            owner.ModalHost.Children.Remove(overlay);
            owner.nestedModalCancel = previous;
        }

        /// <summary>
        /// Close runs before save, so the overlay is removed even if save throws. Exceptions are
        /// reported through Notify instead of escaping the click handler.
        /// </summary>
        internal void OnSave(object a, RoutedEventArgs r)
        {
            try
            {
                Close();
                save();
            }
            catch (Exception ex)
            {
                owner.Notify(ex.Message);
            }
        }

        /// <summary>
        /// Unlike OnSave, any exception from discard propagates to the caller.
        /// </summary>
        internal void OnDiscard(object a, RoutedEventArgs r)
        {
            Close();
            discard();
        }
    }
    /// <summary>
    /// Links a settings section and a field label so the settings view can open and highlight them.
    /// </summary>
    private sealed class SettingsLink
    {
        public MainWindow owner;
        public string section;
        public string @field;

        internal void Open()
        {
            owner.OpenSettingsSection(section, @field);
        }

        internal bool IsSectionButton(Button b)
        {
            // Section buttons are found by tooltip. "Audio" maps to the label "Voice & Audio", and
            // every other section must match its tooltip exactly.
            return Equals(b.ToolTip, (section == "Audio") ? "Voice & Audio" : section);
        }

        internal bool IsFieldRow(Grid g)
        {
            // Only grids tagged SettingRow count, and a TextBlock child's text must equal field
            // exactly.
            if (Equals(g.Tag, "SettingRow"))
                return g.Children.OfType<TextBlock>().Any((TextBlock t) => t.Text == @field);
            return false;
        }
    }
    private sealed class GearMotion
    {
        public TranslateTransform drift;
        public DropShadowEffect glow;
        public SettingsGear glyph;
        public MainWindow owner;

        /// <summary>
        /// Passing null to BeginAnimation first removes any running animation, so repeated events
        /// never stack timelines. Opacity 0.65 then becomes the resting value.
        /// </summary>
        internal void Restart()
        {
            drift.BeginAnimation(TranslateTransform.YProperty, null);
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            glyph.BeginAnimation(UIElement.OpacityProperty, null);
            glyph.Opacity = 0.65;
            // The loops run only when reduced motion is off, the motion budget allows it, and the
            // window is visible and not minimized. Otherwise the gear stays static at 0.65
            // opacity.
            if (!owner.preferences.ReducedMotion && MotionBudget61.Active(owner) && owner.IsVisible && owner.WindowState != WindowState.Minimized)
            {
                // Vertical drift from -2 to 3 px over 1.8 s, reversing forever. It is capped at 30
                // fps to limit render cost.
                DoubleAnimation doubleAnimation = new DoubleAnimation(-2.0, 3.0, new Duration(TimeSpan.FromSeconds(1.8)));
                doubleAnimation.AutoReverse = true;
                doubleAnimation.RepeatBehavior = RepeatBehavior.Forever;
                DoubleAnimation doubleAnimation2 = doubleAnimation;
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(doubleAnimation2, 30);
                drift.BeginAnimation(TranslateTransform.YProperty, doubleAnimation2);
                // The opacity pulse runs from 0.30 to 1.0 over 1.7 s. The differing period from
                // the drift keeps the two cycles out of step.
                DoubleAnimation doubleAnimation3 = new DoubleAnimation(0.30, 1.0, new Duration(TimeSpan.FromSeconds(1.7)));
                doubleAnimation3.AutoReverse = true;
                doubleAnimation3.RepeatBehavior = RepeatBehavior.Forever;
                DoubleAnimation doubleAnimation4 = doubleAnimation3;
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(doubleAnimation4, 30);
                glyph.BeginAnimation(UIElement.OpacityProperty, doubleAnimation4);
            }
        }

        /// <summary>
        /// Every event handler below just calls Restart, so load, state, activation, visibility and
        /// motion-setting changes all re-evaluate the animation conditions.
        /// </summary>
        internal void OnLoaded(object a, RoutedEventArgs r)
        {
            Restart();
        }

        internal void OnStateChanged(object a, EventArgs r)
        {
            Restart();
        }

        internal void OnActivated(object a, EventArgs r)
        {
            Restart();
        }

        internal void OnVisibleChanged(object a, DependencyPropertyChangedEventArgs r)
        {
            Restart();
        }

        internal void OnMotionChanged(object a, EventArgs r)
        {
            Restart();
        }
    }
    private sealed class ProfileLayoutFit
    {
        /// <summary>
        /// Set while Fit runs, because resizing the card can raise SizeChanged again and re-enter
        /// Fit.
        /// </summary>
        public bool fitting;
        public Grid layout;
        /// <summary>
        /// Null until the first Fit, so the first call always applies the column layout.
        /// </summary>
        public bool? stacked;
        public Grid card;

        public ProfileLayoutFit()
        {
        }

        internal void Fit()
        {
            if (fitting || layout.ActualWidth <= 0.0)
                return;
            fitting = true;
            try
            {
                // Below 1040 px the layout stacks. The second column collapses to zero width and
                // the second child moves to column 0, row 1.
                bool flag = layout.ActualWidth < 1040.0;
                if (stacked != flag)
                {
                    stacked = flag;
                    layout.ColumnDefinitions[0].Width = new GridLength(flag ? 1.0 : 1.12, GridUnitType.Star);
                    layout.ColumnDefinitions[1].Width = (flag ? new GridLength(0.0) : new GridLength(1.0, GridUnitType.Star));
                    if (layout.Children.Count > 1)
                    {
                        Grid.SetColumn(layout.Children[1], flag ? 0 : 1);
                        Grid.SetRow(layout.Children[1], flag ? 1 : 0);
                    }
                }
                // Card width is the available column minus 64 px of padding. At 1200 px side by
                // side: 1200 * 1.12 / 2.12 − 64 ≈ 569.96. At 900 px stacked: 900 − 64 = 836, which
                // is clamped to 820.
                double num = (flag ? layout.ActualWidth : layout.ActualWidth * 1.12 / 2.12) - 64.0;
                if (num > 100.0)
                {
                    double width = Math.Clamp(num, 240.0, 820.0);
                    // The 0.5 px tolerance avoids resizing for rounding noise.
                    if (Math.Abs(card.Width - width) > 0.5)
                    {
                        MainWindow.ResizeProfileCard(card, width);
                    }
                }
            }
            finally
            {
                fitting = false;
            }
        }

        internal void OnLoaded(object a, RoutedEventArgs r)
        {
            Fit();
        }

        internal void OnSizeChanged(object a, SizeChangedEventArgs r)
        {
            Fit();
        }
    }
    private sealed class SnapshotScope
    {
        public MainWindow owner;
        public string root;

        internal void Snapshot(string name)
        {
            // Forces a layout pass so the capture reflects pending changes. The bitmap is the
            // window's actual size truncated to whole pixels at 96 DPI.
            owner.UpdateLayout();
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)owner.ActualWidth, (int)owner.ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(owner);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using FileStream stream = File.Create(Path.Combine(root, name + ".png"));
            pngBitmapEncoder.Save(stream);
        }

        internal bool IsTile(Button button)
        {
            // The match is against the shared LanraroTile style resource.
            return object.Equals(button.Style, owner.FindResource("LanraroTile"));
        }
    }
    private sealed class AccountServiceEdit
    {
        public MainWindow owner;
        public TextBox url;

        /// <summary>
        /// async void is required for a routed event handler. Guard wraps ApplyAsync.
        /// </summary>
        internal async void OnApply(object a, RoutedEventArgs r)
        {
            await owner.Guard(ApplyAsync);
        }

        internal async Task ApplyAsync()
        {
            // Changing the service is refused while recording. The check comes before Configure,
            // so nothing is altered in that case.
            if (owner.engine.Recording)
            {
                throw new InvalidOperationException("Stop recording before changing account service.");
            }
            // The new service is configured first. The running engine, the activity object and the
            // stored session file are then dropped, so the next login starts fresh against the new
            // URL.
            AccountService.Configure(url.Text);
            if (owner.engine.Running)
            {
                await owner.engine.Stop();
            }
            owner.activity?.Dispose();
            owner.activity = null;
            File.Delete(Path.Combine(Store.Root, "session.bin"));
            owner.account = null;
            owner.ShowLogin(false);
        }
    }
    private sealed partial class SocialView
    {
        public MainWindow owner;
        public string peopleSignature;
        public StackPanel peoplePanel;
        public bool own;
        public SocialProfile remote;
        public string user;
        public StackPanel host;
        public StackPanel activityPanel;
        public string target;

        internal void OnSearch(object a, RoutedEventArgs r)
        {
            owner.SearchFriends();
        }

        internal void OnShowProfile(object a, RoutedEventArgs r)
        {
            owner.ShowProfile();
        }

        internal void RenderFriends(SocialFriends list)
        {
            // The fields that affect display are serialized into a signature string. An identical
            // signature means nothing visible changed, so the panel is not rebuilt.
            string text = JsonSerializer.Serialize(new
            {
                friends = from p in list.Friends
                          select new
                          {
                              p.Username,
                              p.DisplayName,
                              p.NameFont,
                              p.NameColor,
                              p.StatusText,
                              p.StatusStyle,
                              p.StatusFont,
                              p.Online,
                              p.Avatar,
                              p.Nameplate
                          }
            }, Store.Json);
            if (text == peopleSignature)
            {
                return;
            }
            peopleSignature = text;
            peoplePanel.Children.Clear();
            // The header shows the friend count, and people are laid out in a four-column grid.
            peoplePanel.Children.Add(owner.Text($"Friends  /  {list.Friends.Count}", 23, false));
            UniformGrid unit = new UniformGrid { Columns = 4 };
            peoplePanel.Children.Add(unit);
            foreach (var person in list.Friends)
            {
                owner.AddPerson(unit, person);
            }
        }

        internal void OnShowFriends(object a, RoutedEventArgs r)
        {
            owner.ShowFriends(target);
        }

        internal Task OpenRemoteProfile1()
        {
            // target is read at call time, so a change to target before invocation opens the newer
            // profile.
            return owner.ShowRemoteProfile(target);
        }

        internal Task OpenRemoteProfile2()
        {
            return owner.ShowRemoteProfile(target);
        }

        internal Task OpenRemoteProfile3()
        {
            return owner.ShowRemoteProfile(target);
        }

        internal Task OpenRemoteProfile4()
        {
            return owner.ShowRemoteProfile(target);
        }

        internal Task OpenOwnProfile1()
        {
            owner.ShowProfile();
            return Task.CompletedTask;
        }

        internal Task OpenOwnProfile2()
        {
            owner.ShowProfile();
            return Task.CompletedTask;
        }

        internal Task OpenOwnProfile3()
        {
            owner.ShowProfile();
            return Task.CompletedTask;
        }
    }
}
