/*
 * A sealed singleton holding small predicates, projections, factories and empty delegates over the
 * app's models and WPF controls. Most predicates pick out a control by comparing its tooltip,
 * content, text, tag, grid row or size against fixed literals. Others project captures, tracks and
 * clips to names or ids, build a sample clip or a canned release feed, or read frame counters from
 * a GIF animator. Several tuple-returning methods have the same shape as the input of a following
 * predicate or projection, so they can be chained as select, filter and select. The one field
 * shown is the static Instance.
 */
using GameFinder.RegistryUtils;
using GameFinder.StoreHandlers.EADesktop;
using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.Xbox;
using System.Text.Encodings.Web;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Lanraro;
using System;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using XamlAnimatedGif;
namespace Lanraro;
public partial class MainWindow : Window
{
    sealed partial class SharedLambdas {
        /// <summary>
        /// Eagerly created shared instance; the members are instance methods, so callers reach them
        /// through this object rather than constructing the class.
        /// </summary>
        public static readonly SharedLambdas Instance = new();
        /// <summary>
        /// Plain string equality, so "1.2" and "1.2.0" do not match here even though they parse to
        /// equal numeric versions.
        /// </summary>
        internal bool IsCurrentRelease(AppRelease r) => r.Version == AppUpdates.Current;
        /// <summary>
        /// Version.Parse throws on null or text such as "preview", and the exception leaves this
        /// call. Parsed versions compare numerically, so "1.10.0" ranks above "1.9.0", which a
        /// string comparison would reverse.
        /// </summary>
        internal Version ParseReleaseVersion(AppRelease r) => Version.Parse(r.Version);
        /// <summary>
        /// Ordinal, case-sensitive match, so a kind of "recording" is not counted.
        /// </summary>
        internal bool IsRecording(Clip c) => c.Kind == "Recording";
        internal int VideoProcessId(VideoCapture v) => v.Process.Id;
        internal string AudioCaptureName(AudioCapture a) => a.Name;
        /// <summary>
        /// Both parts must hold: the role is exactly "Microphone" and the name lacks the literal
        /// substring. String.Contains is ordinal and case-sensitive, so a lowercase spelling of
        /// that substring is kept.
        /// </summary>
        internal bool IsNonSonarMicrophone(AudioCapture a) => a.Role == "Microphone" && !a.Name.Contains("Sonar");
        internal bool IsRecordingClip(Clip c) => c.Kind == "Recording";
        internal string AudioTrackName(Track a) => a.Name;
        internal string VideoCaptureName(VideoCapture v) => v.Name;
        /// <summary>
        /// Type pattern: passes only for a boxed Int32 tag; a null tag or a boxed long fails.
        /// </summary>
        internal bool HasIntTag(Button b) => b.Tag is int;
        internal bool HasRecentVideoFrames(VideoCapture v) => v.HasRecentFrames;
        internal int CaptureProcessId(VideoCapture v) => v.Process.Id;
        internal bool IsCaptureFresh(VideoCapture v) => v.HasRecentFrames;
        /// <summary>
        /// Static object.Equals tolerates a null Tag and compares strings by value. A tag that is
        /// not a string never matches.
        /// </summary>
        internal bool IsChatSendFailure(TextBlock t) => Equals(t.Tag, "ChatSendFailure64");
        /// <summary>
        /// Grid.GetRow returns 0 when no row was set, so a border with no explicit row also counts
        /// as top row.
        /// </summary>
        internal bool IsInTopRow(Border b) => Grid.GetRow(b) == 0;
        /// <summary>
        /// A null tooltip yields null, which fails the comparison. Any other tooltip is compared
        /// through its ToString output, unlike the Equals-based checks, which need the tooltip
        /// itself to be that string.
        /// </summary>
        internal bool HasUploadEffectTooltip(Button b) => b.ToolTip?.ToString() == "Upload effect";
        /// <summary>
        /// Requires row 1 and hit testing turned off; a visible row-1 border that still takes
        /// clicks fails.
        /// </summary>
        internal bool IsUnclickableSecondRow(Border b) => Grid.GetRow(b) == 1 && !b.IsHitTestVisible;
        /// <summary>
        /// Builds a sample clip from its index. Even indexes get the first category and odd ones
        /// the second. Multiples of 3 are recordings, the rest replays. Duration is i + 1, and
        /// Created moves back one day per index. "D3" pads to three digits: if 100 - i is
        /// 7, the name is "Clip 007".
        /// </summary>
        internal Clip MakeSampleClip(int i) => new() {
            Category = i % 2 == 0 ? "Desktop" : "Rocket League",
            Kind = i % 3 == 0 ? "Recording" : "Replay", Name = "Clip " + (100 - i).ToString("D3"),
            Duration = i + 1, Created = DateTime.Now.AddDays(-i) };
        internal bool HasSelectClipsTooltip(Button b) => b.ToolTip?.ToString() == "Select clips";
        internal bool HasSelectClipTooltip(Button b) => b.ToolTip?.ToString() == "Select clip";
        internal bool IsTrackVolumeSlider(Slider s) => s.ToolTip?.ToString() == "Track volume";
        internal bool IsTrackVolume(Slider s) => s.ToolTip?.ToString() == "Track volume";
        /// <summary>
        /// Exact equality: a box whose MaxLength is 8 or 0 (no limit) fails.
        /// </summary>
        internal bool HasSevenCharLimit(TextBox t) => t.MaxLength == 7;
        internal bool HasAboutTooltip(Button b) => b.ToolTip?.ToString() == "About";
        internal bool HasColorsTooltip(Button b) => b.ToolTip?.ToString() == "Colors";
        internal bool HasInterfaceTooltip(Button b) => b.ToolTip?.ToString() == "Interface";
        internal bool IsStrongerTextCheckBox(CheckBox c) => c.Content?.ToString() == "Stronger interface text";
        internal bool IsReduceMotionCheckBox(CheckBox c) => c.Content?.ToString() == "Reduce motion";
        /// <summary>
        /// OfType scans only the grid's direct children, so a label nested inside a panel within
        /// the grid is not found.
        /// </summary>
        internal bool HasExportFolderLabel(Grid g) => g.Children.OfType<TextBlock>().Any(t => t.Text == "Export folder");
        internal void IgnoreCall() {}
        internal bool IsPlayingImage(AnimatedProfileImage g) => !g.Paused;
        /// <summary>
        /// Pairs the source file name with the animator. With no source URI the name is "?".
        /// Uri.LocalPath throws for a relative URI.
        /// </summary>
        internal (string Item1, object Item2) GifFileAndAnimator(AnimatedProfileImage g) => (Path.GetFileName(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "?"), AnimationBehavior.GetAnimator(g));
        /// <summary>
        /// Input shape matches the output of GifFileAndAnimator, so this can drop images without an
        /// animator before their counters are read.
        /// </summary>
        internal bool HasAnimator((string Item1, object Item2) p) => p.Item2 != null;
        /// <summary>
        /// Reads two named counters from the animator object through ReadInt64Property; the
        /// returned pair keeps the order composed, presented.
        /// </summary>
        internal (long Item1, long Item2) ComposedAndPresentedFrames((string Item1, object Item2) p) => (ReadInt64Property(p.Item2, "ComposedFrames63"), ReadInt64Property(p.Item2, "PresentedFrames63"));
        /// <summary>
        /// Same parameter shape as the indexed Select overload, pairing each file with its
        /// position.
        /// </summary>
        internal (string, int) FileWithIndex(string f, int i) => (f, i);
        internal (int Item1, int Item2) PresentedAndDroppedFrames(SoftwareVideo v) => (v.PresentedFrames, v.NativeDroppedFrames);
        /// <summary>
        /// Replace removes every occurrence of both literals, not only a leading or trailing one.
        /// It is ordinal and case-sensitive, so a name ending ".MP4" keeps its extension.
        /// </summary>
        internal string ShortClipName(string m) => m.Replace("Rocket League® ", "").Replace(".mp4", "");
        internal bool IsNotPaused(AnimatedProfileImage g) => !g.Paused;
        internal void DoNothingOnClick(object a, RoutedEventArgs b) {}
        /// <summary>
        /// Math.Min guards Substring against keys shorter than ten characters. The value is rounded
        /// by the "0" format: ("LoadSettingsFile", 12.6) gives "LoadSettin 13ms".
        /// </summary>
        internal string FormatTiming(KeyValuePair<string, double> p) => $"{p.Key.Substring(0, Math.Min(10, p.Key.Length))} {p.Value:0}ms";
        internal double SecondValue((double Item1, double Item2) g) => g.Item2;
        internal double SecondItem((double Item1, double Item2) g) => g.Item2;
        /// <summary>
        /// Strictly greater: exactly 20 fails.
        /// </summary>
        internal bool IsAboveTwenty(double g) => g > 20;
        internal bool IsAnimating(AnimatedProfileImage g) => !g.Paused;
        internal (string, object) GifNameAndAnimator(AnimatedProfileImage g) => (Path.GetFileName(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "?"), AnimationBehavior.GetAnimator(g));
        internal bool HasNamedAnimator((string, object) p) => p.Item2 != null;
        /// <summary>
        /// Like ComposedAndPresentedFrames but also reads a third counter for skipped
        /// presentations, through ReadInt64Value.
        /// </summary>
        internal (long, long, long) FrameAndSkipCounts((string, object) p) => (ReadInt64Value(p.Item2, "ComposedFrames63"), ReadInt64Value(p.Item2, "PresentedFrames63"), ReadInt64Value(p.Item2, "SkippedPresentations63"));
        internal bool IsUnpaused(AnimatedProfileImage g) => !g.Paused;
        internal bool HasBitmapCache(UIElement e) => e.CacheMode is BitmapCache;
        /// <summary>
        /// "0.##" prints up to two decimals without trailing zeros: 2 gives "2", 1.5 gives "1.5",
        /// 0.333 gives "0.33". Formatting follows the current culture, so the separator may be a
        /// comma. "-" marks an element without a BitmapCache.
        /// </summary>
        internal string BitmapCacheScale(UIElement e) => e.CacheMode is BitmapCache c ? c.RenderAtScale.ToString("0.##") : "-";
        internal bool IsGifRunning(AnimatedProfileImage g) => !g.Paused;
        internal bool HasEffect((UIElement e, Effect ef, Brush m) s) => s.ef != null;
        internal bool HasMask((UIElement e, Effect ef, Brush m) s) => s.m != null;
        /// <summary>
        /// Builds a label from the element type, then the effect type, then a mask marker, as
        /// present. A Border with a DropShadowEffect and an opacity mask gives
        /// "Border:DropShadowEffect:mask"; a bare Grid gives "Grid".
        /// </summary>
        internal string EffectLabel((UIElement e, Effect ef, Brush m) s) => s.e.GetType().Name + (s.ef != null ? ":" + s.ef.GetType().Name : "") + (s.m != null ? ":mask" : "");
        /// <summary>
        /// With no source URI the empty-string fallback makes the image count as non-avatar; the
        /// substring test is case-sensitive.
        /// </summary>
        internal bool IsPlayingNonAvatar(AnimatedProfileImage g) => !g.Paused && !(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "").Contains("avatar");
        internal bool IsAvatarGif(AnimatedProfileImage g) => (AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "").Contains("avatar");
        internal bool IsPlayingGif(AnimatedProfileImage g) => !g.Paused;
        internal string VideoTrackName(Track v) => v.Name;
        /// <summary>
        /// Returns an already completed task whose feed names the running version as latest and
        /// lists no releases.
        /// </summary>
        internal Task<ReleaseFeed?> CurrentReleaseFeed() => Task.FromResult<ReleaseFeed?>(new() { Latest = AppUpdates.Current, Releases = new() });
        internal void IgnoreMessage(string a) {}
        internal bool HasExactInterfaceTooltip(Button b) => Equals(b.ToolTip, "Interface");
        /// <summary>
        /// Canned feed with one release; Latest and that release's Version are the same string,
        /// which ParseReleaseVersion accepts.
        /// </summary>
        internal Task<ReleaseFeed?> PreviewUpdateFeed() => Task.FromResult<ReleaseFeed?>(new() { Latest = "99.0.0", Releases = new() { new() { Version = "99.0.0", DisplayVersion = "Preview update" } } });
        internal bool IsNoticeVisible(NoticeDot61 d) => d.Visibility == Visibility.Visible;
        /// <summary>
        /// Both must hold: the tag equals the literal and the dot is Visible; Hidden or Collapsed
        /// fails.
        /// </summary>
        internal bool IsUpdateNoticeVisible(NoticeDot61 d) => Equals(d.Tag, "UpdateAvailable61") && d.Visibility == Visibility.Visible;
        internal void IgnoreEvent(object a, RoutedEventArgs b) {}
        internal Task DoNothingAsync() => Task.CompletedTask;
        internal bool IsFriendRequestsTitle(TextBlock t) => t.Text == "Friend Requests";
        /// <summary>
        /// A null Effect also counts as not blurred.
        /// </summary>
        internal bool IsNotBlurred(FrameworkElement e) => e.Effect is not BlurEffect;
        internal void NoOp() {}
        /// <summary>
        /// True once the target is gone, meaning IsAlive reports false.
        /// </summary>
        internal bool IsCollected(WeakReference p) => !p.IsAlive;
        internal string FontSource(FontFamily f) => f.Source;
        internal bool IsExportFolderLabel(TextBlock t) => t.Text == "Export folder";
        internal bool HasThirtySecondOption(ComboBox c) => c.Items.Cast<object>().Any(x => x.ToString() == "30s");
        /// <summary>
        /// Strict thresholds: a button before layout has ActualWidth 0 and fails, as does one
        /// exactly 30 wide.
        /// </summary>
        internal bool IsVisibleAndSized(Button b) => b.IsVisible && b.ActualWidth > 30 && b.ActualHeight > 20;
        /// <summary>
        /// The with expression returns a modified copy and leaves t unchanged; i = 3 gives DeviceId
        /// "delta-device-3".
        /// </summary>
        internal Track WithDeltaDeviceId(Track t, int i) => t with { DeviceId = "delta-device-" + i };
        internal bool HasTrackVolumeTooltip(Slider s) => s.ToolTip?.ToString() == "Track volume";
        internal bool IsVolumeSlider(Slider s) => s.ToolTip?.ToString() == "Track volume";
        internal bool HasDeleteSelectedTooltip(Button b) => b.ToolTip?.ToString() == "Delete selected";
        /// <summary>
        /// Directory.Exists returns false for null, empty or inaccessible paths too, so those clips
        /// count as missing.
        /// </summary>
        internal bool HasMissingFolder(Clip c) => !Directory.Exists(c.Folder);
        internal bool HasDeleteTooltip(Button b) => b.ToolTip?.ToString() == "Delete";
        internal bool HasErrorSignalTooltip(Button b) => Equals(b.ToolTip, "Error signal");
        internal void IgnoreRoutedEvent(object a, RoutedEventArgs b) {}
        internal void IgnoreClick(object a, RoutedEventArgs b) {}
        internal bool IsActiveGif(AnimatedProfileImage g) => !g.Paused;
        /// <summary>
        /// The tuple's second element name differs from HasGifAnimator's parameter. Tuples convert by
        /// position, so the animator still lines up.
        /// </summary>
        internal (AnimatedProfileImage g, Animator? Item2) GifWithAnimator(AnimatedProfileImage g) => (g, AnimationBehavior.GetAnimator(g));
        /// <summary>
        /// Reads the animator by position from GifWithAnimator's output, whatever the tuple element
        /// is named there.
        /// </summary>
        internal bool HasGifAnimator((AnimatedProfileImage g, Animator? animator) p) => p.animator != null;
        internal long PresentedFrameCount((AnimatedProfileImage g, Animator? animator) p) => ReadInt64OrZero(p.animator, "PresentedFrames63");
        internal object? TooltipOf(Button b) => b.ToolTip;
        internal bool IsWindowActive(Window w) => w.IsActive;
        /// <summary>
        /// PrepareMethod JIT-compiles the ClipPlayer constructor taking (Clip, string, bool) ahead
        /// of first use. If no such constructor exists, GetConstructor returns null despite the !
        /// operator, and MethodHandle throws. Both steps share one try, so a failure in the first
        /// skips MpvNative.Ensure. Any exception is logged with its message and does not reach the
        /// caller.
        /// </summary>
        internal void WarmUpPlayer() { try { RuntimeHelpers.PrepareMethod(typeof(ClipPlayer).GetConstructor(new[] { typeof(Clip), typeof(string), typeof(bool) })!.MethodHandle); MpvNative.Ensure(); } catch (Exception e) { Store.Log("Player warmup: " + e.Message); } }
        /// <summary>
        /// GetValueOrDefault maps the indeterminate (null) state to false.
        /// </summary>
        internal bool IsBoxChecked(CheckBox c) => c.IsChecked.GetValueOrDefault();
        internal bool IsEntryUnchecked(KeyValuePair<string, CheckBox> a) => !a.Value.IsChecked.GetValueOrDefault();
        internal string EntryKey(KeyValuePair<string, CheckBox> a) => a.Key;
        /// <summary>
        /// Builds a Choice from the key, the two flags and the box state, in that argument order;
        /// an indeterminate box counts as unchecked.
        /// </summary>
        internal AudioDeviceSelection69.Choice ToDeviceChoice(KeyValuePair<string, (CheckBox Box, bool Input, bool Sonar)> a) => new(a.Key, a.Value.Input, a.Value.Sonar, a.Value.Box.IsChecked.GetValueOrDefault());
        internal (AnimatedProfileImage I, byte[] Item2) WithThumbnailPixels(AnimatedProfileImage i) => (i, SampleThumbnailPixels(i));
        /// <summary>
        /// Flattens the profile into a ten-element tuple in fixed order. Tuple equality is
        /// positional, so two profiles compare field by field in this order.
        /// </summary>
        internal (string, string, string, string, string, int, string, bool, SocialMedia, SocialMedia) ProfileValues(SocialProfile p) => (p.Username, p.DisplayName, p.NameFont, p.NameColor, p.StatusText, p.StatusStyle, p.StatusFont, p.Online, p.Avatar, p.Nameplate);
        internal bool IsProfileAvatarFace(Grid b) => Equals(b.Tag, "ProfileAvatarFace52");
        internal bool IsProfileBanner(Border b) => Equals(b.Tag, "ProfileBanner52");
        /// <summary>
        /// Suits Any or Count over a pixel buffer, to find whether anything non-black or
        /// non-transparent was drawn.
        /// </summary>
        internal bool IsNonZero(byte b) => b != 0;
        /// <summary>
        /// A delay of -1 is an infinite timeout; without a cancellation token the task never
        /// completes.
        /// </summary>
        internal Task WaitForever() => Task.Delay(-1);
        internal bool IsExitItem(System.Windows.Forms.ToolStripItem i) => i.Text == "Exit";
        internal bool IsShortcutCaptureBox(TextBox t) => Equals(t.Tag, "ShortcutCapture");
        internal bool HasApplySettingsTooltip(Button b) => Equals(b.ToolTip, "Apply settings");
        internal bool HasCancelTooltip(Button b) => Equals(b.ToolTip, "Cancel");
        internal bool HasProfileColorsTooltip(Button b) => Equals(b.ToolTip, "Profile colors");
        /// <summary>
        /// OrdinalIgnoreCase, so the name matches in any letter case.
        /// </summary>
        internal bool IsRematch(InstalledGames.Entry g) => g.Name.Equals("Rematch", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// ItemCollection.Contains compares items by equality, so a ComboBoxItem whose content is
        /// that text does not match; only a string item does.
        /// </summary>
        internal bool HasDesktopItem(ComboBox c) => c.Items.Contains("Desktop");
        internal bool HasFavoriteTooltip(Button b) => b.ToolTip?.ToString() == "Favorite";
        internal bool IsDesktopText(TextBlock t) => t.Text == "Desktop";
        internal bool IsAboutButton(Button b) => b.ToolTip?.ToString() == "About";
        internal bool IsVisibleMultilineBox(TextBox t) => t.IsVisible && t.AcceptsReturn;
        internal bool IsColorsButton(Button b) => b.ToolTip?.ToString() == "Colors";
        internal bool IsSliderVisible(Slider s) => s.IsVisible;
        /// <summary>
        /// A null tooltip becomes an empty string before the NameFonts lookup.
        /// </summary>
        internal bool HasNameFontTooltip(Button b) => NameFonts.Contains(b.ToolTip?.ToString() ?? "");
        internal bool HasStackPanelContent(Button b) => b.Content is StackPanel;
        internal bool IsInterfaceButton(Button b) => b.ToolTip?.ToString() == "Interface";
        internal bool IsVisibleUploadFont(Button b) => b.IsVisible && b.ToolTip?.ToString() == "Upload font";
        internal bool IsTicked(CheckBox c) => c.IsChecked.GetValueOrDefault();
        internal string? CheckBoxLabel(CheckBox c) => c.Content?.ToString();
        internal string FileNameOf(string f) => Path.GetFileName(f);
        /// <summary>
        /// File.GetLastWriteTimeUtc does not throw for a missing file; it returns a fixed earliest
        /// file-time value instead.
        /// </summary>
        internal DateTime LastWriteUtc(string f) => File.GetLastWriteTimeUtc(f);
        internal bool IsFavoriteButton(Button b) => b.ToolTip?.ToString() == "Favorite";
        internal bool IsStarText(TextBlock t) => t.Text == "★";
        internal bool IsSelectClipButton(Button b) => b.ToolTip?.ToString() == "Select clip";
        internal bool HasDeleteSelectedButton(DockPanel p) => p.Children.OfType<Button>().Any(b => b.ToolTip?.ToString() == "Delete selected");
        internal bool IsSelectedCountLabel(TextBlock t) => t.Text == "1 selected" && t.VerticalAlignment == VerticalAlignment.Center;
        internal bool HasClipOptionsTooltip(Button b) => b.ToolTip?.ToString() == "Clip options";
        internal string? MenuHeader(MenuItem m) => m.Header?.ToString();
        internal System.Drawing.Size ScreenSize(System.Windows.Forms.Screen s) => s.Bounds.Size;
        /// <summary>
        /// Image.FromFile keeps the file open until disposed; the using declaration releases it
        /// when the size is returned.
        /// </summary>
        internal System.Drawing.Size ImageFileSize(string f) { using var im = System.Drawing.Image.FromFile(f); return im.Size; }
        internal (int Item1, int Item2) SizeAsPair(System.Drawing.Size s) => (s.Width, s.Height);
        internal bool IsSizedTwoRowGrid(Grid g) => g.RowDefinitions.Count == 2 && g.Width > 0;
        /// <summary>
        /// Requires row 1 and a solid brush that is white (alpha included) with Opacity exactly 1;
        /// a gradient brush or a half-opaque white fails.
        /// </summary>
        internal bool IsWhiteSecondRow(Border b) => Grid.GetRow(b) == 1 && b.Background is SolidColorBrush bg && bg.Color == Colors.White && bg.Opacity == 1;
        internal bool IsGameProfilesTitle(TextBlock t) => t.Text == "Game profiles";
        internal bool IsNameColorLabel(TextBlock t) => t.Text == "Name color" && t.IsVisible;
        internal bool IsProfileColorLabel(TextBlock t) => t.Text == "Profile color" && t.IsVisible;
        internal bool IsVisibleNameColor(TextBlock t) => t.Text == "Name color" && t.IsVisible;
        internal bool IsVisibleProfileColor(TextBlock t) => t.Text == "Profile color" && t.IsVisible;
        /// <summary>
        /// Either marker is enough: a percent sign anywhere, or the case-sensitive substring
        /// "_EAC".
        /// </summary>
        internal bool HasPercentOrEac(TextBlock t) => t.Text.Contains('%') || t.Text.Contains("_EAC");
        internal bool IsOneHourOneMinute(TextBlock t) => t.Text == "1h 1m";
        internal bool IsTwoMinutes(TextBlock t) => t.Text == "2m";
        /// <summary>
        /// Pattern match on the string: a null Content fails, and only the two exact labels pass.
        /// </summary>
        internal bool IsInterfaceOptionBox(CheckBox c) => c.Content?.ToString() is "Stronger interface text" or "Reduce motion";
        internal bool HasEffectsButton(WrapPanel w) => w.Children.OfType<Button>().Any(b => b.Content?.ToString() == "Effects");
        internal bool IsEditProfileTitle(TextBlock t) => t.Text == "Edit profile";
        /// <summary>
        /// Looks exactly two levels down: ProfileArt must sit directly inside a Grid that is itself
        /// a direct child of g.
        /// </summary>
        internal bool HasNestedProfileArt(Grid g) => g.Children.OfType<Grid>().Any(c => c.Children.OfType<ProfileArt>().Any());
        internal bool HasPlayPauseTooltip(Button b) => b.ToolTip?.ToString() == "Play / Pause · Space";
        internal bool IsClipSelectButton(Button b) => b.ToolTip?.ToString() == "Select clip";
        internal bool SelectsClip(Button b) => b.ToolTip?.ToString() == "Select clip";
        internal bool IsSaveCutButton(Button b) => b.Content?.ToString() == "Save cut";
        internal bool IsSmallBannerLabel(TextBlock t) => t.Text == "Small banner";
        internal bool IsAddAboutMeLabel(TextBlock t) => t.Text == "Add about me";
        internal bool IsUploadEffectButton(Button b) => b.ToolTip?.ToString() == "Upload effect";
        internal bool IsActivityTitle(TextBlock t) => t.Text == "Activity";
        internal bool IsActivityLabel(TextBlock t) => t.Text == "Activity";
        internal bool HasVoiceAudioTooltip(Button b) => b.ToolTip?.ToString() == "Voice & Audio";
        internal string TextOf(TextBlock t) => t.Text;
        internal bool IsBlurred(FrameworkElement e) => e.Effect is BlurEffect;
        internal bool IsAboutOrStatusButton(Button b) => b.ToolTip?.ToString() is "About" or "Status";
        internal bool IsFadeSlider(Slider s) => s.ToolTip?.ToString() == "Drag to move the fade";
        internal bool HasProfileArt(Grid g) => g.Children.OfType<ProfileArt>().Any();
        /// <summary>
        /// RowSpan 1 excludes top-row borders that stretch over several rows.
        /// </summary>
        internal bool IsSingleTopRow(Border b) => Grid.GetRowSpan(b) == 1 && Grid.GetRow(b) == 0;
        internal bool ShowsProfileArt(Button b) => b.Content is StackPanel sp && sp.Children.OfType<ProfileArt>().Any();
        internal bool IsScreenshot(Clip c) => c.Kind == "Screenshot";
        internal bool MentionsFixture(TextBlock t) => t.Text.Contains("fixture");
        internal bool HasBitmapSource(Image i) => i.Source is BitmapSource;
        internal bool IsNonZeroByte(byte x) => x != 0;
        internal void StayIdle() {}
        internal bool HasHeight177(Grid g) => g.Height == 177;
        internal IEnumerable<Image> ChildImages(Grid g) => g.Children.OfType<Image>();
        /// <summary>
        /// A BitmapImage with no decode width set has DecodePixelWidth 0, which also passes.
        /// </summary>
        internal bool IsDownscaledImage(Image im) => im.Source is BitmapImage b && b.DecodePixelWidth <= 480;
        internal bool IsScreenshotClip(Clip c) => c.Kind == "Screenshot";
        internal bool IsLiveCapture(VideoCapture v) => v.IsLive;
        internal bool IsRecordingKind(Clip c) => c.Kind == "Recording";
        internal bool IsRocketLeagueText(TextBlock t) => t.Text == "Rocket League";
        internal bool ShowsTwoHours(TextBlock t) => t.Text.Contains("2.0 h");
        internal Task NoOpAsync() => Task.CompletedTask;
        internal bool IsAliceSynced(TextBlock t) => t.Text == "Alice synced";
        internal bool ShowsAliceSynced(Button b) => Descendants<TextBlock>(b).Any(t => t.Text == "Alice synced");
        /// <summary>
        /// Exact equality with 2000; a box with no limit (0) fails.
        /// </summary>
        internal bool HasMessageLimit(TextBox t) => t.MaxLength == 2000;
        internal bool HasSendTooltip(Button b) => b.ToolTip?.ToString() == "Send";
        internal bool IsNativeUiReply(TextBlock t) => t.Text == "Native UI reply";
        internal bool IsNativeReplyText(TextBlock t) => t.Text == "Native UI reply";
        internal bool IsCreateAccountText(TextBlock t) => t.Text == "Create account";
        internal bool IsLogInText(TextBlock t) => t.Text == "Log in";
    }
}
