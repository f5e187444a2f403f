/*
 * Renders UI elements off-screen for visual checks. Save measures against a 1000 by 900 bound and
 * writes a PNG, Render lays an element out at 280 by 160 and counts renders, and IsTile tests a
 * button's style.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanraro;

public partial class MainWindow
{
    sealed class Snapshots
    {
        public MainWindow Host;
        public string Root;
        public int Rendered;

        internal void Save(FrameworkElement element, string name)
        {
            Host.UpdateLayout();
            element.Measure(new Size(1000, 900));
            element.UpdateLayout();
            // Math.Max keeps each dimension at 1 px or more, since RenderTargetBitmap rejects a
            // zero size.
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)element.ActualWidth), Math.Max(1, (int)element.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(Root, name + ".png"));
            encoder.Save(stream);
        }

        internal void Render(FrameworkElement e)
        {
            e.Measure(new Size(280, 160));
            e.Arrange(new Rect(0, 0, 280, 160));
            new RenderTargetBitmap(280, 160, 96, 96, PixelFormats.Pbgra32).Render(e);
            Rendered++;
        }

        /// <summary>
        /// Compares by reference to the LanraroTile resource, so a copied or derived style does not
        /// count.
        /// </summary>
        internal bool IsTile(Button b) => ReferenceEquals(b.Style, Host.FindResource("LanraroTile"));
    }
}
