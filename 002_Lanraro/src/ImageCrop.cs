/*
 * A dialog in which the user drags and zooms an image inside a fixed frame, either a rectangle or
 * a circle, and gets back the chosen region in source pixels. The constructor loads the bitmap,
 * works out the scale at which it first covers the frame, and builds the controls. Dragging, the
 * mouse wheel and the slider all change the shared offsets `left` and `top` and the zoom. Each
 * change then goes through `Update`, which resizes and places the image. Apply turns the offsets
 * back into a pixel rectangle in `Selection`, and `Finish` sends the result to `Complete` if it is
 * set, or to `DialogResult` if not.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using Geometry = System.Windows.Media.Geometry;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Slider = System.Windows.Controls.Slider;

namespace Lanraro;

public sealed class ImageCrop : Window
{
    readonly BitmapImage bitmap;
    readonly Image image;
    readonly Canvas canvas;
    readonly Slider zoom;
    /// <summary>
    /// Frame size in display units, and the image scale at zoom 1.
    /// </summary>
    readonly double width, height, fit;
    /// <summary>
    /// Image offset within the canvas, zero or negative once it overflows the frame; `previousZoom`
    /// lets `Update` scale about the centre.
    /// </summary>
    double left, top, previousZoom = 1;
    /// <summary>
    /// Last pointer position while dragging, null otherwise.
    /// </summary>
    Point? drag;
    
    public (int X, int Y, int Width, int Height) Selection { get; private set; }

    public Action<bool> Complete { get; set; }

    /// <summary>
    /// When `Complete` is set it alone gets the result and `DialogResult` is left untouched.
    /// </summary>
    void Finish(bool result)
    {
        if (Complete is not null) Complete(result);
        else DialogResult = result;
    }

    public ImageCrop(string file, bool banner, Window owner, double ratio = 3.6, bool fitWhole = false)
    {
        Owner=owner;
        Title=banner?"Adjust banner":"Adjust avatar";
        Width = 650;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background = Theme.Yellow;
        Foreground = Theme.Ink;
        FontFamily = owner.FontFamily;
        ResizeMode = ResizeMode.NoResize;
        Appearance.DarkTitle(this);
        bitmap = new();
        bitmap.BeginInit();
        // `OnLoad` reads the whole file during `EndInit`, so the pixel sizes can be checked right
        // after.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new(file);
        bitmap.EndInit();
        if (bitmap.PixelWidth > 16000 || bitmap.PixelHeight > 16000) throw new System.IO.IOException("Choose an image smaller than 16000 pixels.");
        width = banner ? 576 : 360;
        height = banner ? 576 / ratio : 360;
        // Taking the larger ratio makes the image cover the frame at zoom 1. A banner with ratio
        // 3.6 is 576×160, so a 1000×500 image gives max(0.576, 0.32) = 0.576, and it shows at
        // 576×288.
        fit = Math.Max(width / bitmap.PixelWidth, height / bitmap.PixelHeight);
        var content = new StackPanel { Margin = new(24) };
        Content = content;
        content.Children.Add(new TextBlock { Text = "Drag to position. Scroll to zoom.", FontSize = 16, Margin=new(0,0,0,18)});
        canvas = new() { Width = width, Height = height, Background=Theme.Pink,  ClipToBounds=true, HorizontalAlignment=HorizontalAlignment.Center };
        image = Path.GetExtension(file).Equals(".gif", StringComparison.OrdinalIgnoreCase)
            ? new AnimatedProfileImage(file, owner)
            : new Image { Source = bitmap };
        image.Stretch = Stretch.Fill;
        canvas.Children.Add(image);
        var frame = new Border { Child = canvas, CornerRadius=new(banner?12:180), HorizontalAlignment=HorizontalAlignment.Center, ClipToBounds=true };
        // Avatars are also clipped to an ellipse that fills the canvas.
        if (!banner) canvas.Clip = new EllipseGeometry(new(width / 2, height / 2), width / 2, height / 2);
        content.Children.Add(frame);
        var zoomPercent = new TextBlock { Text="Zoom 100%", Foreground=Theme.Muted, HorizontalAlignment=HorizontalAlignment.Right, Margin=new(0,12,0,0) };
        content.Children.Add(zoomPercent);
        zoom = new() { Minimum = 1, Maximum = 4, Value = 1, IsMoveToPointEnabled = true, SmallChange=.01, LargeChange=.1, Margin = new(0, 10, 0, 16) };
        ContinuousSlider.Attach(zoom);
        zoom.ValueChanged += (_, _) => { zoomPercent.Text = $"Zoom {zoom.Value * 100:0}%"; Update(true); };
        content.Children.Add(zoom);
        canvas.MouseLeftButtonDown += (_, e) => { drag = e.GetPosition(canvas); canvas.CaptureMouse(); };
        canvas.MouseMove += (_, e) => { if (drag is not null && e.LeftButton == MouseButtonState.Pressed) { var p = e.GetPosition(canvas); left += p.X - drag.Value.X; top += p.Y - drag.Value.Y; drag = p; Update(); } };
        canvas.MouseLeftButtonUp += (_, _) => { drag = null; canvas.ReleaseMouseCapture(); };
        // A standard wheel notch of 120 changes the zoom by 0.1.
        canvas.MouseWheel += (_, e) => zoom.Value = Math.Clamp(zoom.Value + e.Delta / 1200.0, zoom.Minimum, 4);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Finish(false);
        buttons.Children.Add(cancel);
        var apply = new Button { Content = "Apply" };
        apply.Click += (_, _) =>
        {
            var scale = fit * zoom.Value;
            // A negative offset means the image is shifted past the frame's edge, so dividing by
            // the scale gives the source pixel at the frame's corner. With left −100 and scale
            // 0.576, cropX is 174 and the width is min(826, 1000) = 826.
            var cropX = Math.Max(0, (int)Math.Round(-left / scale));
            var cropY = Math.Max(0, (int)Math.Round(-top / scale));
            var cropWidth = Math.Min(bitmap.PixelWidth - cropX, (int)Math.Round(width / scale));
            var cropHeight = Math.Min(bitmap.PixelHeight - cropY, (int)Math.Round(height / scale));
            Selection = (cropX, cropY, cropWidth, cropHeight);
            Finish(true);
        };
        buttons.Children.Add(apply);
        content.Children.Add(buttons);
        // The image starts centred in the frame.
        left = (width - bitmap.PixelWidth * fit) / 2;
        top = (height - bitmap.PixelHeight * fit) / 2;
        Update();
    }

    void Update(bool center = false)
    {
        var w = bitmap.PixelWidth * fit * zoom.Value; var h = bitmap.PixelHeight * fit * zoom.Value;
        image.Width = w; image.Height = h;
        if (center)
        {
            // The offsets scale about the frame centre, so going from zoom 1 to 2 doubles each
            // offset's distance from the centre and the centre point stays fixed.
            var change = zoom.Value / previousZoom;
            left = width / 2 - (width / 2 - left) * change;
            top = height / 2 - (height / 2 - top) * change;
        }
        // Clamping to [frame − image, 0] keeps the frame from showing a gap beside a larger image.
        left = w < width ? (width - w) / 2 : Math.Clamp(left, width - w, 0); top = h < height ? (height - h) / 2 : Math.Clamp(top, height - h, 0);
        Canvas.SetLeft(image, left); Canvas.SetTop(image, top);
        previousZoom = zoom.Value;
    }
}
