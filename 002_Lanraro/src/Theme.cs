using System.Windows.Media;

namespace Lanraro;

public static class Theme {
    public static readonly SolidColorBrush Ink = new(Color.FromRgb(238, 231, 234)), Muted = new(Color.FromRgb(155, 136, 146));
    /// <summary>
    /// Despite their names, Pink, Yellow and Cream are near-black tones.
    /// </summary>
    public static readonly SolidColorBrush Pink = new(Color.FromRgb(35, 23, 30)), Yellow = new(Color.FromRgb(6, 4, 7)), Cream = new(Color.FromRgb(16, 12, 18));
}
