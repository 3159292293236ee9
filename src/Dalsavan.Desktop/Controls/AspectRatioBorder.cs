using Avalonia;
using Avalonia.Controls;

namespace Dalsavan.Desktop.Controls;

/// <summary>A border whose height follows its width: height = width / <see cref="AspectRatio"/>.</summary>
public class AspectRatioBorder : Border
{
    public static readonly StyledProperty<double> AspectRatioProperty =
        AvaloniaProperty.Register<AspectRatioBorder, double>(nameof(AspectRatio), 1d);

    static AspectRatioBorder()
    {
        AffectsMeasure<AspectRatioBorder>(AspectRatioProperty);
    }

    public double AspectRatio
    {
        get => GetValue(AspectRatioProperty);
        set => SetValue(AspectRatioProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Without a width to follow (e.g. inside a horizontal stack) the border sizes to its child.
        if (AspectRatio <= 0 || double.IsInfinity(availableSize.Width))
        {
            return base.MeasureOverride(availableSize);
        }

        var size = new Size(availableSize.Width, availableSize.Width / AspectRatio);
        base.MeasureOverride(size);
        return size;
    }
}
