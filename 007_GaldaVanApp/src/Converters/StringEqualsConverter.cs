using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GaldaVan.App.Converters;

/// Converts any value to a bool by comparing its ToString() against the converter parameter (ordinal-ignore-case).
public sealed class StringEqualsConverter : IValueConverter
{
    public static readonly StringEqualsConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string? left = value?.ToString();
        string? right = parameter?.ToString();
        // Two nulls compare equal. Enums compare by member name, so "Smooth" matches regardless of
        // case.
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
