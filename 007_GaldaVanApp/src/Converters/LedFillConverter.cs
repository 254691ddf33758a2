using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace GaldaVan.App.Converters;

/// Turns a 0..1 fraction into a star-sized [GridLength] for a segmented LED row. With the parameter
/// <c>"rest"</c> it returns the unlit remainder instead.
public sealed class LedFillConverter : IValueConverter
{
    public static readonly LedFillConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double fraction = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            _ => 0.0
        };

        // Must run before Clamp, since Clamp passes NaN through unchanged.
        if (double.IsNaN(fraction) || double.IsInfinity(fraction)) fraction = 0.0;
        fraction = Math.Clamp(fraction, 0, 1);

        string? mode = parameter as string;
        // Any parameter other than "rest", including null, returns the lit share.
        bool rest = mode != null && string.Equals(mode, "rest", StringComparison.OrdinalIgnoreCase);
        // Lit and rest always sum to 1*. For example, 0.3 gives 0.3* lit and 0.7* unlit.
        return new GridLength(rest ? 1 - fraction : fraction, GridUnitType.Star);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
