using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;

namespace Lanraro {
    public partial class MainWindow : Window, IComponentConnector {
        /// <summary>
        /// Depth-first over the visual tree. Every UIElement that carries an Effect has it cleared,
        /// and each one cleared adds one to scope.removed.
        /// </summary>
        private static void StripEffects(DependencyObject d, ref MainWindow.EffectStripScope scope) {
            UIElement uiElement = d as UIElement;
            if (uiElement != null && uiElement.Effect != null) {
                uiElement.Effect = null;
                ++scope.removed;
            }
            int childrenCount = VisualTreeHelper.GetChildrenCount(d);
            for (int index = 0; index < childrenCount; ++index) {
                StripEffects(VisualTreeHelper.GetChild(d, index), ref scope);
            }
        }

        /// <summary>
        /// Reads a public or non-public instance property by reflection. Returns -1 when the
        /// property is missing, its value is null or it is not a boxed long (a boxed int also
        /// yields -1).
        /// </summary>
        internal static long ReadInt64Property(object animator, string name) {
            var property = animator.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            object raw = property?.GetValue(animator);
            return raw is long l ? l : -1L;
        }
        /// <summary>
        /// Returns "" when the user folder is missing or no file starts with the prefix; otherwise
        /// the file with the newest UTC write time.
        /// </summary>
        private static string FindLatestMediaFile(string user, string prefix, ref MainWindow.MediaSearchScope scope) {
            return !Directory.Exists(Path.Combine(scope.media, user)) ? "" : Directory.EnumerateFiles(Path.Combine(scope.media, user), prefix + "*").OrderByDescending<string, DateTime>(new Func<string, DateTime>(File.GetLastWriteTimeUtc)).FirstOrDefault<string>() ?? "";
        }

        internal static long ReadInt64Value(object target, string name) {
            object b = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(target);
            return b is long l ? l : -1L;
        }

        internal static long ReadAnimatorTicks(object animator, string name) {
            var property = animator.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            object raw = property?.GetValue(animator);
            return raw is long l ? l : -1L;
        }

        /// <summary>
        /// Each Expect* helper throws when its condition is false. Most throw IOException, and
        /// several just forward to this one.
        /// </summary>
        internal static void ExpectAnimatorState(bool ok, string message) { if (!ok) throw new System.IO.IOException(message); }

        internal static void ExpectAnimatorTiming(bool valid, string message) {
            if (!valid) throw new IOException(message);
        }

        /// <summary>
        /// UpdateLayout runs first so ActualWidth and ActualHeight reflect pending changes. At 96
        /// DPI one pixel equals one layout unit, and sizes are truncated to whole pixels.
        /// File.Create overwrites an earlier snapshot of the same name.
        /// </summary>
        private void SaveWindowSnapshot(string name, ref MainWindow.WindowSnapshotScope scope) {
            this.UpdateLayout();
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(this);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using (FileStream stream = File.Create(Path.Combine(scope.root, name + ".png")))
                pngBitmapEncoder.Save(stream);
        }

        internal static void ExpectModalStep(bool ok, string message) { if (!ok) throw new System.IO.IOException(message); }

        /// <summary>
        /// Single throws when no button, or more than one, under ModalHost has this tooltip.
        /// Raising ClickEvent runs only the Click handlers; a Command bound to the button is not
        /// executed this way.
        /// </summary>
        private void ClickModalButton(string name) {
            Enumerable.Single<Button>(Descendants<Button>(ModalHost), b => object.Equals(b.ToolTip, name)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        internal static void ExpectModalOutcome(bool value, string text) => ExpectAnimatorState(value, text);

        private static void SaveElementSnapshot(FrameworkElement area, string name, ref MainWindow.ElementSnapshotScope scope) {
            area.UpdateLayout();
            // Math.Max keeps each dimension at least 1, because RenderTargetBitmap rejects a zero
            // size, for example for a collapsed element.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(Math.Max(1, (int)area.ActualWidth), Math.Max(1, (int)area.ActualHeight), 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(area);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using (FileStream stream = File.Create(Path.Combine(scope.root, name + ".png")))
                pngBitmapEncoder.Save(stream);
        }

        private static long HashAnimationFrame(ref MainWindow.AnimationFrameScope scope) {
            // A missing or non-bitmap source hashes to 0.
            if (!(scope.animation.Source is BitmapSource source))
                return 0;
            // The buffer size assumes four bytes per pixel, so the source must be a 32-bit format.
            byte[] pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
            source.CopyPixels(pixels, source.PixelWidth * 4, 0);
            // Polynomial hash seeded with 17 and multiplied by 31, wrapping on overflow. For pixel
            // bytes [1, 2]: 17*31+1 = 528, then 528*31+2 = 16370. The value only serves to compare
            // frames with each other.
            return Enumerable.Aggregate<byte, long>(pixels, 17L, (hash, value) => hash * 31L + value);
        }

        internal static void ExpectFrameChange(bool pass, string message) { if (!pass) throw new System.IO.IOException(message); }

        internal static void ExpectFrameHold(bool pass, string message) { if (!pass) throw new System.IO.IOException(message); }

        internal static void ExpectFrameLoop(bool pass, string message) { if (!pass) throw new System.IO.IOException(message); }
        private static byte[] HashCropPixels(ref MainWindow.CropPixelsScope scope) {
            // An unloaded image throws here instead of returning an empty hash. The SHA-256 digest
            // matches only for identical pixel bytes.
            BitmapSource source = (BitmapSource)(scope.image.Source ?? throw new Exception("Animated crop did not load."));
            byte[] pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
            source.CopyPixels(pixels, source.PixelWidth * 4, 0);
            return SHA256.HashData(pixels);
        }

        internal static void ExpectCropResult(bool ok, string message) { if (!ok) throw new System.IO.IOException(message); }

        /// <summary>
        /// Same lookup as ReadInt64Value, but the fallback is 0 instead of -1, so a missing
        /// property here cannot be told apart from a real zero.
        /// </summary>
        internal static long ReadInt64OrZero(object target, string name) {
            object b = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(target);
            return b is long l ? l : 0L;
        }

        internal static void ExpectCounterValue(bool valid, string message) {
            if (!valid) throw new IOException(message);
        }

        internal static void DoNothing() { }

        internal static byte[] SampleThumbnailPixels(AnimatedProfileImage image) {
            if (!(image.Source is BitmapSource source))
                return Array.Empty<byte>();
            // Scales each axis on its own to 32×32, ignoring aspect ratio: a 64×16 source uses
            // factors 0.5 and 2.
            TransformedBitmap bitmap = new TransformedBitmap(source, new ScaleTransform(32.0 / source.PixelWidth, 32.0 / source.PixelHeight));
            // Stride comes from the actual format, rounded up to whole bytes: 32 px at 32 bpp
            // gives 128 bytes, and at 24 bpp gives 96.
            int stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[bitmap.PixelHeight * stride];
            bitmap.CopyPixels(pixels, stride, 0);
            return pixels;
        }

        private void SaveContentSnapshot(string name, ref MainWindow.ContentSnapshotScope scope) {
            this.UpdateLayout();
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            // Only the window's content is rendered, into a bitmap of the full window size, so any
            // area the content does not cover stays transparent.
            renderTargetBitmap.Render((Visual)this.Content);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using (FileStream stream = File.Create(Path.Combine(scope.root, name + ".png")))
                pngBitmapEncoder.Save(stream);
        }

        internal static void ExpectUnsavedPrompt(bool ok, string message) {
            if (!ok) throw new System.IO.IOException(message);
        }

        /// <summary>
        /// Only direct children of ModalHost are searched for the Grid tagged
        /// "ProfileUnsavedPrompt". Single throws unless exactly one such grid exists and exactly
        /// one button inside it carries the tooltip.
        /// </summary>
        private void ClickUnsavedPromptButton(string name, ref MainWindow.ContentSnapshotScope scope) {
            Enumerable.Single<Button>(Descendants<Button>(Enumerable.Single<Grid>(Enumerable.OfType<Grid>(ModalHost.Children), g => object.Equals(g.Tag, "ProfileUnsavedPrompt"))), b => object.Equals(b.ToolTip, name)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        private void SaveEditorSnapshot(string name, ref MainWindow.EditorSnapshotScope scope) {
            this.UpdateLayout();
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(this);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using (FileStream stream = File.Create(Path.Combine(scope.root, name + ".png")))
                pngBitmapEncoder.Save(stream);
        }

        private static byte[] RenderContentPixels(FrameworkElement content) {
            // No UpdateLayout here, so the size is whatever the last layout pass produced; a zero
            // size makes the constructor throw.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(content);
            byte[] pixels = new byte[renderTargetBitmap.PixelWidth * renderTargetBitmap.PixelHeight * 4];
            renderTargetBitmap.CopyPixels(pixels, renderTargetBitmap.PixelWidth * 4, 0);
            return pixels;
        }

        internal static void ExpectRenderedContent(bool okay, string why) { if (!okay) throw new System.IO.IOException(why); }

        private static byte[] ReadGifPixels(ref MainWindow.GifPixelsScope scope) {
            BitmapSource source = (BitmapSource)(scope.image.Source ?? throw new Exception("GIF did not load."));
            byte[] pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
            source.CopyPixels(pixels, source.PixelWidth * 4, 0);
            return pixels;
        }

        internal static byte[] SampleScaledPixels(AnimatedProfileImage image) {
            if (!(image.Source is BitmapSource source2))
                return Array.Empty<byte>();
            var bitmap = new TransformedBitmap(source2, new ScaleTransform(32.0 / source2.PixelWidth, 32.0 / source2.PixelHeight));
            int stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[bitmap.PixelHeight * stride];
            bitmap.CopyPixels(pixels, stride, 0);
            return pixels;
        }

        internal static void ExpectThumbnail(bool value, string reason) => ExpectAnimatorState(value, reason);

        internal static void ExpectThumbnailMatch(bool ok, string message) {
            if (!ok) throw new System.IO.IOException(message);
        }

        /// <summary>
        /// Matches by Content equality, so the label must equal the checkbox's content exactly.
        /// Single throws on no match or on duplicates.
        /// </summary>
        private static CheckBox FindOption(string label, ref MainWindow.OptionSearchScope scope) {
            return Enumerable.Single<CheckBox>(scope.checks, c => object.Equals(c.Content, label));
        }

        internal static void ExpectOptionChecked(bool value, string error) {
            if (!value) throw new System.IO.IOException(error);
        }

        internal static void ExpectOptionResult(bool yes, string why) {
            if (!yes) throw new System.IO.IOException(why);
        }

        /// <summary>
        /// The bypass flag is raised only around DismissModal and cleared right after, so later
        /// dismissals run with it off. The draft and its original are cleared only after the modal
        /// is dismissed.
        /// </summary>
        private void CloseEditorWithoutPrompt(ref MainWindow.ClosedEditorScope scope) {
            this.profileConfirmBypass = true;
            this.DismissModal();
            this.profileConfirmBypass = false;
            this.profileDraft = null;
            this.profileEditorOriginal = null;
        }

        private void SaveClosedEditorSnapshot(string name, ref MainWindow.ClosedEditorScope scope) {
            this.UpdateLayout();
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(this);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using (FileStream stream = File.Create(Path.Combine(scope.root, name + ".png")))
                pngBitmapEncoder.Save(stream);
        }

        internal static void ExpectEditorClosed(bool okay, string why) { if (!okay) throw new System.IO.IOException(why); }

        /// <summary>
        /// Throws plain Exception, not IOException, so a handler that catches only IOException will
        /// not catch this failure.
        /// </summary>
        internal static void ExpectEditorState(bool ok, string message) {
            if (!ok) throw new Exception(message);
        }

        internal static void ExpectScreenState(bool ok, string message) {
            if (!ok) throw new System.IO.IOException(message);
        }

        private void SaveReportSnapshot(string name, ref MainWindow.ReportSnapshotScope scope) {
            // Only these two names render a WPF element ("banner-color" uses ModalHost,
            // "profile-exterior" uses Body); every other name takes the screen-capture branch
            // below.
            if (name == "profile-exterior" || name == "banner-color") {
                this.UpdateLayout();
                FrameworkElement frameworkElement = name == "banner-color" ? this.ModalHost : this.Body;
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int) frameworkElement.ActualWidth, (int) frameworkElement.ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(frameworkElement);
                PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
                pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                using (FileStream stream = File.Create(Path.Combine(scope.report, name + ".png")))
                    pngBitmapEncoder.Save(stream);
            }
            else {
                // Captured with GDI from the screen, not rendered from the visual tree, so the
                // image holds whatever is on screen over the window's area at that moment,
                // including overlapping windows. PointToScreen works in device pixels, so the size
                // follows display scaling: an 800×600 window at 150% gives a 1200×900 bitmap.
                // PointToScreen throws if the window is not connected to a presentation source.
                Point location = this.PointToScreen(new Point(0.0, 0.0));
                Point screen = this.PointToScreen(new Point(this.ActualWidth, this.ActualHeight));
                Bitmap bitmap = new Bitmap((int) (screen.X - location.X), (int) (screen.Y - location.Y));
                try {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                        graphics.CopyFromScreen((int) location.X, (int) location.Y, 0, 0, bitmap.Size);
                    bitmap.Save(Path.Combine(scope.report, name + ".png"));
                }
                finally {
                    bitmap?.Dispose();
                }
            }
        }

        internal static void ExpectBannerColor(bool value, string message) => ExpectAnimatorState(value, message);

        internal static void ExpectExterior(bool ok, string message) {
            if (!ok) throw new System.IO.IOException(message);
        }

        internal static void ExpectReportFile(bool ok, string message) {
            if (!ok) throw new System.IO.IOException(message);
        }

        internal static void ExpectReportState(bool valid, string message) {
            if (!valid) throw new IOException(message);
        }

        private void SaveLayoutSnapshot(string name, ref MainWindow.LayoutSnapshotScope scope) {
            this.UpdateLayout();
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(this);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using (FileStream stream = File.Create(Path.Combine(scope.root, name + ".png")))
                pngBitmapEncoder.Save(stream);
        }

        internal static void ExpectLayoutStep(bool condition, string reason) => ExpectAnimatorState(condition, reason);

        internal static void ExpectLayoutResult(bool okay, string why) { if (!okay) throw new System.IO.IOException(why); }

        internal static void ExpectLayoutVisible(bool condition, string message) { if (!condition) throw new System.IO.IOException(message); }

        internal static void ExpectLayoutSize(bool value, string message) => ExpectAnimatorState(value, message);

        internal static void ExpectLayoutText(bool value, string message) => ExpectAnimatorState(value, message);

        /// <summary>
        /// Lazy pre-order walk that yields the item itself first. It follows only the visual tree,
        /// so text in templates that are not applied or in items that are not realized is not
        /// found.
        /// </summary>
        internal static IEnumerable<TextBlock> FindTextBlocks(DependencyObject item) {
            if (item is TextBlock textBlock)
                yield return textBlock;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); ++i) {
                foreach (TextBlock descendant in Lanraro.MainWindow.FindTextBlocks(VisualTreeHelper.GetChild(item, i)))
                    yield return descendant;
            }
        }

#if LEFT_OUT // a second copy of AudioOption: the one built is MainWindow.HelperTypes.cs's
        private partial record AudioOption(string Id, string Name, bool Output, bool Default);
#endif

        internal static void ExpectTextFound(bool condition, string reason) => ExpectAnimatorState(condition, reason);

        private static void SaveElementImage(FrameworkElement element, string name, ref MainWindow.ElementImageScope scope) {
            element.UpdateLayout();
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(Math.Max(1, (int) element.ActualWidth), Math.Max(1, (int) element.ActualHeight), 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(element);
            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            using (FileStream stream = File.Create(Path.Combine(scope.root, name + ".png")))
                pngBitmapEncoder.Save(stream);
        }

        /// <summary>
        /// Returns the first HoverInk in depth-first pre-order, the item itself included, or null
        /// when the subtree has none.
        /// </summary>
        internal static HoverInk FindHoverInk(DependencyObject item) {
            if (item is HoverInk hoverInk)
                return hoverInk;
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(item); ++index) {
                HoverInk hoverInk2 = MainWindow.FindHoverInk(VisualTreeHelper.GetChild(item, index));
                if (hoverInk2 != null)
                    return hoverInk2;
            }
            return null;
        }

        /// <summary>
        /// Same search and result as FindHoverInk.
        /// </summary>
        internal static HoverInk FindFirstHoverInk(DependencyObject item) {
            if (item is HoverInk hoverInk)
                return hoverInk;
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(item); ++index) {
                HoverInk hoverInk2 = MainWindow.FindFirstHoverInk(VisualTreeHelper.GetChild(item, index));
                if (hoverInk2 != null)
                    return hoverInk2;
            }
            return null;
        }

        /// <summary>
        /// The hover checks throw plain Exception, unlike most other checks.
        /// </summary>
        internal static void ExpectHoverInk(bool ok, string message) {
            if (!ok) throw new System.Exception(message);
        }

        internal static void ExpectHoverState(bool ok, string message) {
            if (!ok) throw new System.Exception(message);
        }

        internal static void ExpectHoverColor(bool ok, string message) {
            if (!ok) throw new System.Exception(message);
        }

        internal static void ExpectHoverReset(bool ok, string message) {
            if (!ok) throw new System.Exception(message);
        }

        /// <summary>
        /// x and y are fractions of the bitmap's width and height, truncated to a pixel: x = 0.5 on
        /// a 200-px-wide bitmap reads column 100. A value of 1.0 points one past the last pixel,
        /// and CopyPixels throws on it.
        /// </summary>
        private static byte[] SamplePixel(double x, double y, ref MainWindow.PixelSampleScope scope) {
            byte[] numArray = new byte[4];
            scope.pixels.CopyPixels(new Int32Rect((int) (scope.pixels.PixelWidth * x), (int) (scope.pixels.PixelHeight * y), 1, 1), numArray, 4, 0);
            return numArray;
        }

        // The scopes the local functions above take by ref: the locals they share with their probe.
        private struct EffectStripScope { public int removed; }
        private struct MediaSearchScope { public string media; }
        private struct WindowSnapshotScope { public string root; }
        private struct ElementSnapshotScope { public string root; }
        private struct AnimationFrameScope { public Image animation; }
        private struct CropPixelsScope { public Image image; }
        private struct ContentSnapshotScope { public string root; }
        private struct EditorSnapshotScope { public string root; }
        private struct GifPixelsScope { public Image image; }
        private struct OptionSearchScope { public IEnumerable<CheckBox> checks; }
        private struct ClosedEditorScope { public string root; }
        private struct ReportSnapshotScope { public string report; }
        private struct LayoutSnapshotScope { public string root; }
        private struct ElementImageScope { public string root; }
        private struct PixelSampleScope { public BitmapSource pixels; }
    }
}
