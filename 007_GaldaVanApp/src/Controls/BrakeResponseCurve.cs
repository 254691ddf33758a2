using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GaldaVan.Application.Effects;
using GaldaVan.Core.Presets;

namespace GaldaVan.App.Controls;

/// <summary>
/// The brake motor's response map: the motor's intensity against pedal deceleration.
/// The signal lives in g, the one unit an operator can reason about; below the onset threshold
/// demand is zero, so that span carries hatching rather than a zero-length line along the rail.
/// </summary>
public sealed class BrakeResponseCurve : CurveField
{
    public static readonly StyledProperty<double> OnsetGProperty =
        AvaloniaProperty.Register<BrakeResponseCurve, double>(nameof(OnsetG), 0.30);

    public static readonly StyledProperty<double> FullScaleGProperty =
        AvaloniaProperty.Register<BrakeResponseCurve, double>(nameof(FullScaleG), 1.40);

    public static readonly StyledProperty<double> CurveProperty =
        AvaloniaProperty.Register<BrakeResponseCurve, double>(nameof(Curve), 1.35);

    public static readonly StyledProperty<double> StrengthProperty =
        AvaloniaProperty.Register<BrakeResponseCurve, double>(nameof(Strength), 1.0);

    public static readonly StyledProperty<double> MinIntensityProperty =
        AvaloniaProperty.Register<BrakeResponseCurve, double>(nameof(MinIntensity), 0.05);

    public static readonly StyledProperty<double> MaxIntensityProperty =
        AvaloniaProperty.Register<BrakeResponseCurve, double>(nameof(MaxIntensity), 1.00);

    static BrakeResponseCurve()
    {
        // Any of these changing invalidates the visual, so Render rebuilds the whole figure from
        // the current values.
        AffectsRender<BrakeResponseCurve>(
            OnsetGProperty, FullScaleGProperty, CurveProperty, StrengthProperty,
            MinIntensityProperty, MaxIntensityProperty);
    }

    /// <summary>Onset threshold in g. Below it the motor demands nothing.</summary>
    public double OnsetG
    {
        get => GetValue(OnsetGProperty);
        set => SetValue(OnsetGProperty, value);
    }

    /// <summary>Full-scale threshold in g.</summary>
    public double FullScaleG
    {
        get => GetValue(FullScaleGProperty);
        set => SetValue(FullScaleGProperty, value);
    }

    public double Curve
    {
        get => GetValue(CurveProperty);
        set => SetValue(CurveProperty, value);
    }

    public double Strength
    {
        get => GetValue(StrengthProperty);
        set => SetValue(StrengthProperty, value);
    }

    public double MinIntensity
    {
        get => GetValue(MinIntensityProperty);
        set => SetValue(MinIntensityProperty, value);
    }

    public double MaxIntensity
    {
        get => GetValue(MaxIntensityProperty);
        set => SetValue(MaxIntensityProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var size = Bounds.Size;
        // A zero-sized control has nothing to draw into, not even the well.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        DrawWell(context, size);
        var plot = PlotRect(size);
        // The well is drawn first, so a control too small for the insets (under 18 wide or 25
        // tall) still shows its background.
        if (plot.Width <= 0 || plot.Height <= 0)
        {
            return;
        }

        // Built fresh on every render so the sampled curve always matches the current property
        // values.
        var settings = new BrakeMotorSettings
        {
            OnsetG = OnsetG,
            FullScaleG = FullScaleG,
            Curve = Curve,
            Strength = Strength,
            MinIntensity = MinIntensity,
            MaxIntensity = MaxIntensity
        };

        // A negative onset is clamped to zero. With the defaults, xMax = clamp(1.2 × 1.40, 0.30 +
        // 0.30, 6.0) = 1.68 g. The lower bound keeps at least 0.30 g of axis past the onset.
        var onset = Math.Max(0.0, OnsetG);
        // The axis runs past full scale so the saturation region reads as plateau rather than cliff.
        var xMax = Math.Clamp(1.2 * FullScaleG, onset + 0.30, 6.0);

        // Values outside 0..xMax pin to the plot edges instead of leaving the plot.
        var gToX = new Func<double, double>(g => plot.X + plot.Width * Math.Clamp(g / xMax, 0.0, 1.0));
        // Screen y grows downward, so intensity 1 maps to plot.Y and 0 maps to plot.Bottom.
        var valueToY = new Func<double, double>(v => plot.Bottom - plot.Height * Math.Clamp(v, 0.0, 1.0));

        // Ordered so that a swapped minimum and maximum still give a valid guide pair.
        var lo = Math.Min(MinIntensity, MaxIntensity);
        var hi = Math.Max(MinIntensity, MaxIntensity);

        // Demand is zero in the onset span, so that span is a dead band — one hatch block and no
        // warning ticks inside it.
        var onsetX = gToX(onset);
        // Skips the hatch when the onset lies within half a pixel of the left edge, as with an
        // onset of zero.
        if (onsetX > plot.X + 0.5)
        {
            DrawHatch(context, new Rect(plot.X, plot.Y, onsetX - plot.X, plot.Height));
        }

        DrawHorizontalGrid(context, plot, 4);
        DrawThresholdTicks(context, plot, onset, xMax, gToX);
        DrawIntensityGuides(context, plot, lo, hi, valueToY);

        // The dead band is a flat zero anchor with the curve rising at the onset, rather than a line
        // pinned to the floor where the figure carries no information.
        var points = new List<Point>
        {
            new Point(plot.X, valueToY(0.0)),
            new Point(onsetX, valueToY(0.0)),
            new Point(onsetX, valueToY(lo))
        };
        // Sampling starts at i = 1 because the onset point is already the third entry. At i =
        // Steps the sample lands exactly on xMax.
        const int Steps = 96;
        for (var i = 1; i <= Steps; i++)
        {
            var g = onset + (xMax - onset) * i / Steps;
            points.Add(new Point(gToX(g), valueToY(BrakeResponseMap.Intensity(g, settings))));
        }
        StrokePolyline(context, points, TensionPen(plot, 2.0));
    }

    private void DrawThresholdTicks(DrawingContext context, Rect plot, double onset, double xMax,
        Func<double, double> gToX)
    {
        // A vertical line marks the full-scale threshold, capped at the end of the axis; the onset
        // and, when it lies on the axis, the full-scale threshold get centred tick labels.
        var grid = GridBrush;
        if (grid is not null)
        {
            // When full scale lies beyond the axis, the line sits on the right edge.
            var fullX = gToX(Math.Min(FullScaleG, xMax));
            context.DrawLine(new Pen(grid, 1.0), new Point(fullX, plot.Y), new Point(fullX, plot.Bottom));
        }
        DrawCenteredTick(context, gToX(onset), plot.Bottom, FormatG(onset));
        // An off-axis full scale gets no label, because gToX would pin it onto the right edge.
        if (FullScaleG <= xMax)
        {
            DrawCenteredTick(context, gToX(FullScaleG), plot.Bottom, FormatG(FullScaleG));
        }
    }

    private void DrawCenteredTick(DrawingContext context, double x, double baseline, string text)
    {
        var label = Label(text, 10);
        if (label is null)
        {
            return;
        }
        // Keeps the label inside the control when the tick is near either side; a label wider
        // than the control starts at its left edge.
        var left = Math.Clamp(x - label.Width / 2.0, 0.0, Math.Max(0.0, Bounds.Width - label.Width));
        // Places the label three pixels below the plot, inside the 17 px bottom inset.
        context.DrawText(label, new Point(left, baseline + 3));
    }

    private void DrawIntensityGuides(DrawingContext context, Rect plot, double lo, double hi,
        Func<double, double> valueToY)
    {
        var pen = GuidePen();
        if (pen is null)
        {
            return;
        }
        DrawGuide(context, plot, pen, valueToY(hi), FormatPercent(hi));
        // With no headroom the two guides are one line, and labelling it twice collides.
        if (Math.Abs(hi - lo) > 0.01)
        {
            DrawGuide(context, plot, pen, valueToY(lo), FormatPercent(lo));
        }
    }

    private void DrawGuide(DrawingContext context, Rect plot, Pen pen, double y, string text)
    {
        context.DrawLine(pen, new Point(plot.X, y), new Point(plot.Right, y));
        var label = Label(text, 10);
        if (label is not null)
        {
            // The label sits just above its guide and is pulled back inside the plot when the
            // guide is near the top or bottom; a label taller than the plot starts at its top.
            var top = Math.Clamp(y - label.Height - 1, plot.Y, Math.Max(plot.Y, plot.Bottom - label.Height));
            context.DrawText(label, new Point(plot.Right - label.Width - 2, top));
        }
    }

    /// <summary>
    /// Uses the current culture, so 1.4 reads "1.40 g" or "1,40 g" depending on the locale.
    /// </summary>
    private static string FormatG(double g) => g.ToString("0.00", CultureInfo.CurrentCulture) + " g";

    /// <summary>
    /// The value is clamped to 0..1 and rounded to a whole percent, so 0.05 gives "5%".
    /// </summary>
    private static string FormatPercent(double v) =>
        (Math.Clamp(v, 0.0, 1.0) * 100.0).ToString("0", CultureInfo.CurrentCulture) + "%";
}
