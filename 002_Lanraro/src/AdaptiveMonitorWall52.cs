/*
 * Lays out children with widths proportional to a weight array, one weight per visible child, all
 * in one row; without matching weights it behaves as an ordinary UniformGrid. Setting new weights
 * invalidates measure, which reruns both layout passes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lanraro;

public sealed class AdaptiveMonitorWall52 : UniformGrid
{
    private double[]? weights;
    /// <summary>
    /// Arrays of equal length that differ by less than 0.1 per element count as unchanged, so small
    /// weight jitter does not force a new layout.
    /// </summary>
    public double[]? Weights52 { get => weights; set { if (weights is null && value is null || weights is not null && value is not null && weights.Length == value.Length && weights.Zip(value).All(p => Math.Abs(p.First - p.Second) < .1)) return; weights = value; InvalidateMeasure(); } }
    protected override Size MeasureOverride(Size constraint)
    {
        FrameworkElement[] children = Children.OfType<FrameworkElement>().Where(c => c.Visibility != Visibility.Collapsed).ToArray();
        // Falls back to uniform layout when weights are missing, their count differs from the
        // number of visible children, or the width is unbounded.
        if (weights is null || weights.Length != children.Length || !double.IsFinite(constraint.Width)) return base.MeasureOverride(constraint);
        double total = weights.Sum(), height = 0;
        // Each child gets its share of the width: weights {1, 3} in 400 px give 100 px and 300 px;
        // the row is as tall as its tallest child.
        for (int i = 0; i < children.Length; i++) { children[i].Measure(new(constraint.Width * weights[i] / total, constraint.Height)); height = Math.Max(height, children[i].DesiredSize.Height); }
        return new(constraint.Width, height);
    }
    protected override Size ArrangeOverride(Size size)
    {
        FrameworkElement[] children = Children.OfType<FrameworkElement>().Where(c => c.Visibility != Visibility.Collapsed).ToArray();
        if (weights is null || weights.Length != children.Length) return base.ArrangeOverride(size);
        double total = weights.Sum(), x = 0;
        // Children sit side by side from the left, with each x advancing by the previous child's
        // width.
        for (int i = 0; i < children.Length; i++) { double width = size.Width * weights[i] / total; children[i].Arrange(new(x, 0, width, size.Height)); x += width; }
        return size;
    }
}

/// <summary>The frame around one monitor's picture in the wall: its Padding (1 embedded, 0 in fullscreen) shows as a thin line.</summary>
public sealed class MonitorFrame : Border
{
    /// <summary>
    /// Snapping keeps the one-unit padding line sharp instead of blurred across two pixels.
    /// </summary>
    public MonitorFrame() { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5A, 0x4A, 0x62)); SnapsToDevicePixels = true; }
}
