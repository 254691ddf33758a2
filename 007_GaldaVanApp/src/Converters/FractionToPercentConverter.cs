/*
 * Turns a fraction into whole-percent text for one-way bindings; it holds no state, so the shared
 * Instance serves every binding.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace GaldaVan.App.Converters;

/// Converts a 0..1 double into its 0..100 readout text. One-way only.
public sealed class FractionToPercentConverter : IValueConverter
{
    public static readonly FractionToPercentConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double fraction = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            _ => 0.0
        };
        // Non-numeric input counts as 0, and clamping keeps the result within 0..100; for example
        // 0.125 becomes 12.5 and rounds away from zero to "13".
        int percent = (int)Math.Round(Math.Clamp(fraction, 0.0, 1.0) * 100.0, MidpointRounding.AwayFromZero);
        return percent.ToString(CultureInfo.InvariantCulture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
