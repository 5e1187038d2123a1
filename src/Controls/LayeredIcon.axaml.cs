/*
 * A user control whose inner mark and corner rounding scale with its own rendered size.
 * UpdateLayerSizes reruns whenever the bounds change, MarkScale changes, or the control is
 * attached to the visual tree. It takes the shorter side of the bounds, sizes the "MarkViewbox"
 * part to that times MarkScale, and rounds the "Root" border by 21% of it. WithGradient builds an
 * instance whose background content is a corner-to-corner gradient Border.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Tanuki.Controls;

public partial class LayeredIcon : UserControl
{
    public static readonly StyledProperty<Control?> BackgroundContentProperty = AvaloniaProperty.Register<LayeredIcon, Control?>(nameof(BackgroundContent));
    /// <summary>
    /// Fraction of the shorter side given to the mark. With the default 0.6, a 50x40 icon gets a
    /// 24x24 mark.
    /// </summary>
    public static readonly StyledProperty<double> MarkScaleProperty = AvaloniaProperty.Register<LayeredIcon, double>(nameof(MarkScale), defaultValue: 0.6);

    public Control? BackgroundContent
    {
        get => GetValue(BackgroundContentProperty);
        set => SetValue(BackgroundContentProperty, value);
    }

    public double MarkScale
    {
        get => GetValue(MarkScaleProperty);
        set => SetValue(MarkScaleProperty, value);
    }

    static LayeredIcon()
    {
        // These class handlers are registered once per type, so every instance resizes itself when
        // its own bounds or MarkScale change.
        Visual.BoundsProperty.Changed.AddClassHandler<LayeredIcon>(
            static (s, _) => s.UpdateLayerSizes());
        MarkScaleProperty.Changed.AddClassHandler<LayeredIcon>(
            static (s, _) => s.UpdateLayerSizes());
    }

    public LayeredIcon()
    {
        InitializeComponent();

        // Runs a sizing pass on attachment, in addition to the bounds and scale handlers.
        AttachedToVisualTree += (_, _) => UpdateLayerSizes();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void UpdateLayerSizes()
    {
        var baseSize = Math.Min(Bounds.Width, Bounds.Height);
        // A zero or negative size, such as before the first layout, leaves the previous sizes in
        // place.
        if (baseSize <= 0) return;

        var markSize = baseSize * MarkScale;
        // The radius is 21% of the shorter side, so 40 gives 8.4.
        var cornerRadius = baseSize * 0.21;

        // If a named part is not found, its update is skipped without throwing.
        if (this.FindControl<Viewbox>("MarkViewbox") is { } mark)
        {
            mark.Width = markSize;
            mark.Height = markSize;
        }

        if (this.FindControl<Border>("Root") is { } root)
        {
            root.CornerRadius = new CornerRadius(cornerRadius);
        }
    }

    /// <summary>
    /// Create a LayeredIcon that uses a diagonal gradient between the given colors
    /// as background and the bundled vector as mark.
    /// </summary>
    public static LayeredIcon WithGradient(Color from, Color to)
        => new LayeredIcon
        {
            BackgroundContent = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(from, 0.0),
                        new GradientStop(to, 1.0)
                    }
                }
            }
        };
}
