using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GaldaVan.App.Converters;

/// Converts a bool into an opacity: true reads at full strength, anything else at 40 %.
public sealed class BoolToOpacityConverter : IValueConverter
{
    public static readonly BoolToOpacityConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-bool values and false all give 0.4. Only a boxed true gives 1.0.
        return value is bool present && present ? 1.0 : 0.4;
    }

    /// <summary>
    /// One-way only, so a two-way binding throws on write-back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
