/*
 * Shows a profile effect image inside a clipped Border that ignores hit testing. The image is
 * either a custom file or one of 30 built-in GIFs, and it is tinted. Choice c uses file (c-1)/6
 * and colour (c-1)%6, so choice 14 is 2.gif in #BD8F9E, listed in Names as "Astral Figure / Rose".
 * ApplyAppearance tints animated images through a per-pixel filter and other images through a
 * GrainTint effect.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Lanraro
{
public sealed class ProfileArt : Border
{
        internal static bool DisableBakedTint70;
        private readonly bool own;
        private Color? backdrop70;
        private static readonly ConcurrentDictionary<int, BitmapSource> thumbnails70 = new();
        /// <summary>
        /// Returns null outside 1 to 30. Otherwise it decodes the GIF at width 360, bakes the
        /// choice's own colour over a black backdrop, and caches the result per choice for the rest
        /// of the process.
        /// </summary>
        internal static BitmapSource? Thumbnail70(int choice) => choice is < 1 or > 30 ? null : thumbnails70.GetOrAdd(choice, c => GrainTintFilter70.ApplyTo(ProfileBitmap61.Load(FileFor(c), 360), new GrainTintFilter70((Color)ColorConverter.ConvertFromString(ColorsHex[(c - 1) % 6]), false, Colors.Black, false).Apply));
        /// <summary>
        /// Falls back to a still ProfileArt when there is no thumbnail. For a choice below 1 this
        /// is an empty Border of the given height.
        /// </summary>
        internal static FrameworkElement ThumbnailView70(int choice, double height) => Thumbnail70(choice) is { } image ? new System.Windows.Controls.Image { Source = image, Height = height, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Right } : new ProfileArt(choice, null, false) { Height = height };
        internal bool DecorativeLayout42 { get; set; }
        /// <summary>
        /// The child is still measured, but the control reports zero size, so decorative art never
        /// enlarges its parent.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) { var measured = base.MeasureOverride(constraint); return DecorativeLayout42 ? new Size() : measured; }
        public static readonly string[] Motifs = { "Dissolving Face", "Split Void", "Astral Figure", "Rain Phantom", "Storm Figure" };
        public static readonly string[] ColorNames = { "Silver", "Rose", "Amber", "Violet", "Teal", "Ice" };
        public static readonly string[] ColorsHex = { "#D7D5DC", "#BD8F9E", "#BEA478", "#A295C6", "#8FBDB4", "#96AFC6" };
        public static readonly string[] Names = new[] { "None" }.Concat(Motifs.SelectMany(m => ColorNames.Select(c => m + " / " + c))).ToArray();
        internal static string FileFor(int choice) => Path.Combine(AppContext.BaseDirectory, "Assets", "Effects", ((Math.Clamp(choice, 1, 30) - 1) / 6) + ".gif");
        internal AnimatedProfileImage? Animation { get; }

        private readonly string file = "";

        internal void ApplyAppearance(bool light, string tint)
        {
                if (Child is not System.Windows.Controls.Image image) return;
                // Custom art with no explicit tint is shown with no effect at all.
                if (own && string.IsNullOrWhiteSpace(tint))
                {
                        image.Effect = null;
                        (image as AnimatedProfileImage)?.SetPixelFilter(null);
                        return;
                }
                // Colour precedence is the explicit tint, then a fixed dark colour on light
                // backgrounds, then the palette colour from Tag. For choice 8 that is
                // ColorsHex[1].
                var color = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(tint) ? (light ? "#100C14" : ColorsHex[Math.Max(0, (int)Tag - 1) % 6]) : tint);
                if (image is AnimatedProfileImage animation && !DisableBakedTint70)
                {
                        image.Effect = null;
                        // The backdrop is resolved once per instance and reused on later calls.
                        // Only custom files sample their top-left pixel.
                        backdrop70 ??= own ? BackgroundOf(file) : Colors.Black;
                        animation.SetPixelFilter(new GrainTintFilter70(color, light && string.IsNullOrWhiteSpace(tint), backdrop70.Value, own).Apply);
                }
                else
                {
                        // An existing GrainTint is reused, so Backdrop and KeyBackground are set
                        // only when the effect is created. Custom files get KeyBackground 1, so
                        // their coverage follows distance from their background colour.
                        var effects = image.Effect as GrainTint ?? new GrainTint(color) { KeyBackground = own ? 1 : 0, Backdrop = own ? BackgroundOf(file) : Colors.Black };
                        effects.Tint = color; effects.HighContrast = light && string.IsNullOrWhiteSpace(tint) ? 1 : 0; image.Effect = effects;
                }
        }

		public ProfileArt(int choice, Window? owner, bool animated = true, string? custom = null, bool lightBackground = false, string tint = "")
		{
                // File.Exists is false for a null or missing path, so that path falls back to the
                // numbered choice. Tag keeps the clamped choice for ApplyAppearance to use later.
                IsHitTestVisible = false; ClipToBounds = true; choice = Math.Clamp(choice, 0, 30); own = File.Exists(custom); Tag = choice;
                if (choice == 0 && !own) return;
                file = own ? custom! : FileFor(choice);
                System.Windows.Controls.Image image;
                // Only GIFs are animated. Any other image is decoded at full size, because width 0
                // sets no decode width.
                if (animated && Path.GetExtension(file).Equals(".gif", StringComparison.OrdinalIgnoreCase))
                {
                        Animation = new AnimatedProfileImage(file, owner);
                        image = Animation;
                }
                else
                {
                        var still = ProfileBitmap61.Load(file, 0);
                        image = new System.Windows.Controls.Image { Source = still, Stretch = Stretch.Uniform };
                }
                image.Stretch = Stretch.Uniform; image.HorizontalAlignment = HorizontalAlignment.Right; Child = image; ApplyAppearance(lightBackground, tint);
        }

        private static Color BackgroundOf(string file)
        {
                try
                {
                var source = new BitmapImage(); source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad; source.UriSource = new Uri(file); source.EndInit();
                var argb = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                // Bgra32 stores bytes as blue, green, red, alpha, hence indexes 2, 1 and 0. Alpha
                // is dropped, and any failure to load or decode yields black.
                byte[] pixel = new byte[4]; argb.CopyPixels(new Int32Rect(0,0,1,1),pixel,4,0); return Color.FromRgb(pixel[2], pixel[1], pixel[0]);
                }
                catch { return Colors.Black; }
        }
}
/// <summary>Account.ProfileEffect's choices beside ProfileArt.Names; 0 shows no effect.</summary>
public static class ProfileEffect { public const int None = 0; }
}
