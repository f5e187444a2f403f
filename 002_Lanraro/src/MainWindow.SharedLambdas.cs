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
    sealed partial class sp {
        /// <summary>
        /// The single shared instance these helpers are called through, so callers pass its methods
        /// as delegates instead of writing new lambdas.
        /// </summary>
        public static readonly sp ero = new();
        internal bool fnd(AppRelease r) => r.Version == AppUpdates.Current;
        /// <summary>
        /// Version.Parse throws on a version string that is not dotted numbers. For example,
        /// "1.2.3" parses, but "v1.2" or a null Version throws.
        /// </summary>
        internal Version fne(AppRelease r) => Version.Parse(r.Version);
        internal bool fng(Clip c) => c.Kind == "Recording";
        internal int fnh(VideoCapture v) => v.Process.Id;
        internal string fni(AudioCapture a) => a.Name;
        /// <summary>
        /// The name check uses string.Contains, which is ordinal and case-sensitive, so only that
        /// exact spelling in a device name excludes a microphone.
        /// </summary>
        internal bool fnj(AudioCapture a) => a.Role == "Microphone" && !a.Name.Contains("Sonar");
        internal bool fnk(Clip c) => c.Kind == "Recording";
        internal string fnl(Track a) => a.Name;
        internal string fnm(VideoCapture v) => v.Name;
        internal bool fnn(Button b) => b.Tag is int;
        internal bool fno(VideoCapture v) => v.HasRecentFrames;
        internal int fnp(VideoCapture v) => v.Process.Id;
        internal bool fnq(VideoCapture v) => v.HasRecentFrames;
        internal bool fny(TextBlock t) => Equals(t.Tag, "ChatSendFailure64");
        /// <summary>
        /// Grid.GetRow returns 0 when no row was set, so a Border without the attached property
        /// also matches here.
        /// </summary>
        internal bool foo(Border b) => Grid.GetRow(b) == 0;
        internal bool fop(Button b) => b.ToolTip?.ToString() == "Upload effect";
        internal bool fpc(Border b) => Grid.GetRow(b) == 1 && !b.IsHitTestVisible;
        /// <summary>
        /// Builds a sample clip from its index. Even indexes get the first category and odd ones
        /// the second. Multiples of 3 are recordings, the rest replays. Duration is i + 1, and
        /// Created moves back one day per index. "D3" pads to three digits: if BitrateMax70 - i is
        /// 7, the name is "Clip 007".
        /// </summary>
        internal Clip fpd(int i) => new() {
            Category = i % 2 == 0 ? "Desktop" : "Rocket League",
            Kind = i % 3 == 0 ? "Recording" : "Replay", Name = "Clip " + (BitrateMax70 - i).ToString("D3"),
            Duration = i + 1, Created = DateTime.Now.AddDays(-i) };
        internal bool fpe(Button b) => b.ToolTip?.ToString() == "Select clips";
        internal bool fpf(Button b) => b.ToolTip?.ToString() == "Select clip";
        internal bool fpi(Slider s) => s.ToolTip?.ToString() == "Track volume";
        internal bool fpj(Slider s) => s.ToolTip?.ToString() == "Track volume";
        /// <summary>
        /// Matches the field by its length limit rather than by a label.
        /// </summary>
        internal bool fpl(TextBox t) => t.MaxLength == 7;
        internal bool fpm(Button b) => b.ToolTip?.ToString() == "About";
        internal bool fpn(Button b) => b.ToolTip?.ToString() == "Colors";
        internal bool fpo(Button b) => b.ToolTip?.ToString() == "Interface";
        internal bool fpp(CheckBox c) => c.Content?.ToString() == "Stronger interface text";
        internal bool fpq(CheckBox c) => c.Content?.ToString() == "Reduce motion";
        internal bool fpr(Grid g) => g.Children.OfType<TextBlock>().Any(t => t.Text == "Export folder");
        internal void fqj() {}
        internal bool fqk(AnimatedProfileImage g) => !g.Paused;
        /// <summary>
        /// A missing source URI yields "?" as the file name, so the pair still carries the
        /// animator.
        /// </summary>
        internal (string Item1, object Item2) fql(AnimatedProfileImage g) => (Path.GetFileName(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "?"), AnimationBehavior.GetAnimator(g));
        internal bool fqm((string Item1, object Item2) p) => p.Item2 != null;
        internal (long Item1, long Item2) fqn((string Item1, object Item2) p) => (ReadInt64Property(p.Item2, "ComposedFrames63"), ReadInt64Property(p.Item2, "PresentedFrames63"));
        internal (string, int) fqo(string f, int i) => (f, i);
        internal (int Item1, int Item2) fqp(SoftwareVideo v) => (v.PresentedFrames, v.NativeDroppedFrames);
        internal string fqq(string m) => m.Replace("Rocket League® ", "").Replace(".mp4", "");
        internal bool fqr(AnimatedProfileImage g) => !g.Paused;
        internal void fqs(object a, RoutedEventArgs b) {}
        /// <summary>
        /// Math.Min keeps Substring from throwing on keys shorter than 10 characters. The "0"
        /// format rounds the value, so key "RenderLoopTick" with 12.6 gives "RenderLoop 13ms".
        /// </summary>
        internal string fqt(KeyValuePair<string, double> p) => $"{p.Key.Substring(0, Math.Min(10, p.Key.Length))} {p.Value:0}ms";
        internal double fqu((double Item1, double Item2) g) => g.Item2;
        internal double fqv((double Item1, double Item2) g) => g.Item2;
        /// <summary>
        /// Strictly above 20; a value of exactly 20 is not counted.
        /// </summary>
        internal bool fqw(double g) => g > 20;
        internal bool fqx(AnimatedProfileImage g) => !g.Paused;
        internal (string, object) fqy(AnimatedProfileImage g) => (Path.GetFileName(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "?"), AnimationBehavior.GetAnimator(g));
        internal bool fqz((string, object) p) => p.Item2 != null;
        internal (long, long, long) fra((string, object) p) => (ReadInt64Value(p.Item2, "ComposedFrames63"), ReadInt64Value(p.Item2, "PresentedFrames63"), ReadInt64Value(p.Item2, "SkippedPresentations63"));
        internal bool frb(AnimatedProfileImage g) => !g.Paused;
        internal bool frc(UIElement e) => e.CacheMode is BitmapCache;
        /// <summary>
        /// "0.##" drops trailing zeros: 1 gives "1", 0.5 gives "0.5", and 0.333 gives "0.33".
        /// Elements without a BitmapCache show "-".
        /// </summary>
        internal string frd(UIElement e) => e.CacheMode is BitmapCache c ? c.RenderAtScale.ToString("0.##") : "-";
        internal bool fre(AnimatedProfileImage g) => !g.Paused;
        internal bool frf((UIElement e, Effect ef, Brush m) s) => s.ef != null;
        internal bool frg((UIElement e, Effect ef, Brush m) s) => s.m != null;
        /// <summary>
        /// Produces labels such as "Border:BlurEffect:mask". The effect and mask parts appear only
        /// when set.
        /// </summary>
        internal string frh((UIElement e, Effect ef, Brush m) s) => s.e.GetType().Name + (s.ef != null ? ":" + s.ef.GetType().Name : "") + (s.m != null ? ":mask" : "");
        /// <summary>
        /// With no source the path falls back to an empty string, so the image counts as
        /// non-avatar. The check is case-sensitive.
        /// </summary>
        internal bool fri(AnimatedProfileImage g) => !g.Paused && !(AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "").Contains("avatar");
        internal bool frj(AnimatedProfileImage g) => (AnimationBehavior.GetSourceUri(g)?.LocalPath ?? "").Contains("avatar");
        internal bool frk(AnimatedProfileImage g) => !g.Paused;
        internal string fry(Track v) => v.Name;
        /// <summary>
        /// A feed whose latest version is the current one, with an empty release list.
        /// </summary>
        internal Task<ReleaseFeed?> fsd() => Task.FromResult<ReleaseFeed?>(new() { Latest = AppUpdates.Current, Releases = new() });
        internal void fse(string a) {}
        /// <summary>
        /// Equals matches only when ToolTip is that string itself. The ToString comparisons
        /// elsewhere also match any object whose text equals the label.
        /// </summary>
        internal bool fsf(Button b) => Equals(b.ToolTip, "Interface");
        /// <summary>
        /// The single release uses the same version as Latest, and it parses under Version.Parse.
        /// </summary>
        internal Task<ReleaseFeed?> fsg() => Task.FromResult<ReleaseFeed?>(new() { Latest = "99.0.0", Releases = new() { new() { Version = "99.0.0", DisplayVersion = "Preview update" } } });
        internal bool fsh(NoticeDot61 d) => d.Visibility == Visibility.Visible;
        internal bool fsi(NoticeDot61 d) => Equals(d.Tag, "UpdateAvailable61") && d.Visibility == Visibility.Visible;
        internal void fsj(object a, RoutedEventArgs b) {}
        internal Task fsk() => Task.CompletedTask;
        internal bool fsl(TextBlock t) => t.Text == "Friend Requests";
        internal bool fsm(FrameworkElement e) => e.Effect is not BlurEffect;
        internal void fsn() {}
        /// <summary>
        /// True once the referenced object has been collected.
        /// </summary>
        internal bool fso(WeakReference p) => !p.IsAlive;
        internal string fsp(FontFamily f) => f.Source;
        internal bool fsu(TextBlock t) => t.Text == "Export folder";
        internal bool fsv(ComboBox c) => c.Items.Cast<object>().Any(x => x.ToString() == "30s");
        /// <summary>
        /// ActualWidth and ActualHeight are 0 before layout, so buttons not yet measured fail this
        /// size check.
        /// </summary>
        internal bool fsz(Button b) => b.IsVisible && b.ActualWidth > 30 && b.ActualHeight > 20;
        /// <summary>
        /// The `with` copy changes only DeviceId, and the index keeps the IDs distinct:
        /// "delta-device-0", "delta-device-1", and so on.
        /// </summary>
        internal Track ftl(Track t, int i) => t with { DeviceId = "delta-device-" + i };
        internal bool ftm(Slider s) => s.ToolTip?.ToString() == "Track volume";
        internal bool ftn(Slider s) => s.ToolTip?.ToString() == "Track volume";
        internal bool fto(Button b) => b.ToolTip?.ToString() == "Delete selected";
        /// <summary>
        /// Directory.Exists also returns false for a null, empty or inaccessible path, so those
        /// clips count as missing too.
        /// </summary>
        internal bool ftp(Clip c) => !Directory.Exists(c.Folder);
        internal bool ftq(Button b) => b.ToolTip?.ToString() == "Delete";
        internal bool ftr(Button b) => Equals(b.ToolTip, "Error signal");
        internal void fts(object a, RoutedEventArgs b) {}
        internal void ftt(object a, RoutedEventArgs b) {}
        internal bool fud(AnimatedProfileImage g) => !g.Paused;
        /// <summary>
        /// The tuple's second element name differs from fuf's parameter. Tuples convert by
        /// position, so the animator still lines up.
        /// </summary>
        internal (AnimatedProfileImage g, Animator? Item2) fue(AnimatedProfileImage g) => (g, AnimationBehavior.GetAnimator(g));
        internal bool fuf((AnimatedProfileImage g, Animator? animator) p) => p.animator != null;
        internal long fug((AnimatedProfileImage g, Animator? animator) p) => ReadInt64OrZero(p.animator, "PresentedFrames63");
        internal object? fuh(Button b) => b.ToolTip;
        internal bool fuz(Window w) => w.IsActive;
        /// <summary>
        /// PrepareMethod compiles the ClipPlayer constructor ahead of first use. If that
        /// constructor no longer takes (Clip, string, bool), GetConstructor returns null and the
        /// call throws. That failure, like one from MpvNative.Ensure, is logged with the "Player
        /// warmup:" prefix rather than propagated.
        /// </summary>
        internal void fva() { try { RuntimeHelpers.PrepareMethod(typeof(ClipPlayer).GetConstructor(new[] { typeof(Clip), typeof(string), typeof(bool) })!.MethodHandle); MpvNative.Ensure(); } catch (Exception e) { Store.Log("Player warmup: " + e.Message); } }
        /// <summary>
        /// An indeterminate (null) check state counts as unchecked.
        /// </summary>
        internal bool fve(CheckBox c) => c.IsChecked.GetValueOrDefault();
        internal bool fvg(KeyValuePair<string, CheckBox> a) => !a.Value.IsChecked.GetValueOrDefault();
        internal string fvh(KeyValuePair<string, CheckBox> a) => a.Key;
        internal AudioDeviceSelection69.Choice fvi(KeyValuePair<string, (CheckBox Box, bool Input, bool Sonar)> a) => new(a.Key, a.Value.Input, a.Value.Sonar, a.Value.Box.IsChecked.GetValueOrDefault());
        internal (AnimatedProfileImage I, byte[] Item2) fwb(AnimatedProfileImage i) => (i, SampleThumbnailPixels(i));
        /// <summary>
        /// The element order is positional; consumers that deconstruct this tuple depend on it.
        /// </summary>
        internal (string, string, string, string, string, int, string, bool, SocialMedia, SocialMedia) fxs(SocialProfile p) => (p.Username, p.DisplayName, p.NameFont, p.NameColor, p.StatusText, p.StatusStyle, p.StatusFont, p.Online, p.Avatar, p.Nameplate);
        internal bool fxu(Grid b) => Equals(b.Tag, "ProfileAvatarFace52");
        internal bool fxv(Border b) => Equals(b.Tag, "ProfileBanner52");
        internal bool fxw(byte b) => b != 0;
        /// <summary>
        /// Without a cancellation token, this task never completes.
        /// </summary>
        internal Task fyf() => Task.Delay(-1);
        internal bool fyg(System.Windows.Forms.ToolStripItem i) => i.Text == "Exit";
        internal bool fyj(TextBox t) => Equals(t.Tag, "ShortcutCapture");
        internal bool fyk(Button b) => Equals(b.ToolTip, "Apply settings");
        internal bool fyl(Button b) => Equals(b.ToolTip, "Cancel");
        internal bool fym(Button b) => Equals(b.ToolTip, "Profile colors");
        /// <summary>
        /// Matches regardless of letter case.
        /// </summary>
        internal bool fyn(InstalledGames.Entry g) => g.Name.Equals("Rematch", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Items.Contains uses Equals, so only an item equal to that string matches, not one whose
        /// ToString gives it.
        /// </summary>
        internal bool fzx(ComboBox c) => c.Items.Contains("Desktop");
        internal bool fzy(Button b) => b.ToolTip?.ToString() == "Favorite";
        internal bool fzz(TextBlock t) => t.Text == "Desktop";
        internal bool gac(Button b) => b.ToolTip?.ToString() == "About";
        internal bool gad(TextBox t) => t.IsVisible && t.AcceptsReturn;
        internal bool gae(Button b) => b.ToolTip?.ToString() == "Colors";
        internal bool gaf(Slider s) => s.IsVisible;
        internal bool gag(Button b) => NameFonts.Contains(b.ToolTip?.ToString() ?? "");
        internal bool gah(Button b) => b.Content is StackPanel;
        internal bool gai(Button b) => b.ToolTip?.ToString() == "Interface";
        internal bool gaj(Button b) => b.IsVisible && b.ToolTip?.ToString() == "Upload font";
        internal bool gak(CheckBox c) => c.IsChecked.GetValueOrDefault();
        internal string? gal(CheckBox c) => c.Content?.ToString();
        internal string gao(string f) => Path.GetFileName(f);
        internal DateTime gaq(string f) => File.GetLastWriteTimeUtc(f);
        internal bool gas(Button b) => b.ToolTip?.ToString() == "Favorite";
        internal bool gat(TextBlock t) => t.Text == "★";
        internal bool gau(Button b) => b.ToolTip?.ToString() == "Select clip";
        internal bool gav(DockPanel p) => p.Children.OfType<Button>().Any(b => b.ToolTip?.ToString() == "Delete selected");
        /// <summary>
        /// The alignment check separates the centered count label from other text with the same
        /// wording.
        /// </summary>
        internal bool gax(TextBlock t) => t.Text == "1 selected" && t.VerticalAlignment == VerticalAlignment.Center;
        internal bool gay(Button b) => b.ToolTip?.ToString() == "Clip options";
        internal string? gaz(MenuItem m) => m.Header?.ToString();
        internal System.Drawing.Size gba(System.Windows.Forms.Screen s) => s.Bounds.Size;
        /// <summary>
        /// Disposing the image releases the file lock that Image.FromFile holds. A missing or
        /// unreadable file throws here.
        /// </summary>
        internal System.Drawing.Size gbb(string f) { using var im = System.Drawing.Image.FromFile(f); return im.Size; }
        internal (int Item1, int Item2) gbc(System.Drawing.Size s) => (s.Width, s.Height);
        internal bool gbd(Grid g) => g.RowDefinitions.Count == 2 && g.Width > 0;
        /// <summary>
        /// The opacity comparison is exact, so only a fully opaque white brush in row 1 matches.
        /// </summary>
        internal bool gbe(Border b) => Grid.GetRow(b) == 1 && b.Background is SolidColorBrush bg && bg.Color == Colors.White && bg.Opacity == 1;
        internal bool gbf(TextBlock t) => t.Text == "Game profiles";
        internal bool gbg(TextBlock t) => t.Text == "Name color" && t.IsVisible;
        internal bool gbh(TextBlock t) => t.Text == "Profile color" && t.IsVisible;
        internal bool gbi(TextBlock t) => t.Text == "Name color" && t.IsVisible;
        internal bool gbj(TextBlock t) => t.Text == "Profile color" && t.IsVisible;
        internal bool gbk(TextBlock t) => t.Text.Contains('%') || t.Text.Contains("_EAC");
        internal bool gbl(TextBlock t) => t.Text == "1h 1m";
        internal bool gbm(TextBlock t) => t.Text == "2m";
        internal bool gbn(CheckBox c) => c.Content?.ToString() is "Stronger interface text" or "Reduce motion";
        internal bool gbp(WrapPanel w) => w.Children.OfType<Button>().Any(b => b.Content?.ToString() == "Effects");
        internal bool gbr(TextBlock t) => t.Text == "Edit profile";
        internal bool gbs(Grid g) => g.Children.OfType<Grid>().Any(c => c.Children.OfType<ProfileArt>().Any());
        internal bool gbu(Button b) => b.ToolTip?.ToString() == "Play / Pause · Space";
        internal bool gbv(Button b) => b.ToolTip?.ToString() == "Select clip";
        internal bool gbw(Button b) => b.ToolTip?.ToString() == "Select clip";
        internal bool gbx(Button b) => b.Content?.ToString() == "Save cut";
        internal bool gca(TextBlock t) => t.Text == "Small banner";
        internal bool gcb(TextBlock t) => t.Text == "Add about me";
        internal bool gcc(Button b) => b.ToolTip?.ToString() == "Upload effect";
        internal bool gcd(TextBlock t) => t.Text == "Activity";
        internal bool gce(TextBlock t) => t.Text == "Activity";
        internal bool gcf(Button b) => b.ToolTip?.ToString() == "Voice & Audio";
        internal string gcg(TextBlock t) => t.Text;
        internal bool gch(FrameworkElement e) => e.Effect is BlurEffect;
        internal bool gci(Button b) => b.ToolTip?.ToString() is "About" or "Status";
        internal bool gcj(Slider s) => s.ToolTip?.ToString() == "Drag to move the fade";
        internal bool gcl(Grid g) => g.Children.OfType<ProfileArt>().Any();
        internal bool gcm(Border b) => Grid.GetRowSpan(b) == 1 && Grid.GetRow(b) == 0;
        internal bool gcn(Button b) => b.Content is StackPanel sp && sp.Children.OfType<ProfileArt>().Any();
        internal bool gco(Clip c) => c.Kind == "Screenshot";
        internal bool gcp(TextBlock t) => t.Text.Contains("fixture");
        internal bool gcq(Image i) => i.Source is BitmapSource;
        internal bool gdb(byte x) => x != 0;
        internal void gdf() {}
        /// <summary>
        /// Height is NaN when never set, so only a grid given exactly 177 matches.
        /// </summary>
        internal bool gdg(Grid g) => g.Height == 177;
        internal IEnumerable<Image> gdh(Grid g) => g.Children.OfType<Image>();
        /// <summary>
        /// DecodePixelWidth is 0 when no decode width was set, which also passes this check.
        /// </summary>
        internal bool gdi(Image im) => im.Source is BitmapImage b && b.DecodePixelWidth <= 480;
        internal bool gdn(Clip c) => c.Kind == "Screenshot";
        internal bool gdp(VideoCapture v) => v.IsLive;
        internal bool gdu(Clip c) => c.Kind == "Recording";
        internal bool ggt(TextBlock t) => t.Text == "Rocket League";
        internal bool ggu(TextBlock t) => t.Text.Contains("2.0 h");
        internal Task ggv() => Task.CompletedTask;
        internal bool ggw(TextBlock t) => t.Text == "Alice synced";
        internal bool ggx(Button b) => Descendants<TextBlock>(b).Any(t => t.Text == "Alice synced");
        internal bool ggz(TextBox t) => t.MaxLength == 2000;
        internal bool gha(Button b) => b.ToolTip?.ToString() == "Send";
        internal bool ghb(TextBlock t) => t.Text == "Native UI reply";
        internal bool ghc(TextBlock t) => t.Text == "Native UI reply";
        internal bool ghm(TextBlock t) => t.Text == "Create account";
        internal bool ghn(TextBlock t) => t.Text == "Log in";
    }
}
