using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Tanuki.Services;

namespace Tanuki.Converters;

/// <summary>true gives TrueBrush, anything else FalseBrush.</summary>
public sealed class BoolToBrushConverter : IValueConverter
{
    public IBrush? TrueBrush { get; set; }
    public IBrush? FalseBrush { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? TrueBrush : FalseBrush;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>A hex colour string ("#4ec5e6", "#AARRGGBB") to a solid brush; other text gives null.</summary>
public sealed class StringToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && Color.TryParse(s, out var c) ? new SolidColorBrush(c) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// The default folder, while it keeps the name "Library", shows it localized; any other name shows as it is. Bound either to
/// the name alone, or to (name, IsDefault, Localizer.Language) so it follows a language switch.
/// </summary>
public sealed class FolderDisplayNameConverter : IValueConverter, IMultiValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value as string == FolderService.DefaultFolderName ? Localizer.Instance["Library"] : value;

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.Count > 1 && values[1] is true && values[0] as string == FolderService.DefaultFolderName
            ? Localizer.Instance["Library"] : values.FirstOrDefault() as string;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
