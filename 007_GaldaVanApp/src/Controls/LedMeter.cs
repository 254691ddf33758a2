using System;
using Avalonia.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace GaldaVan.App.Controls;

/// <summary>
/// An LED bar. It draws a well (<see cref="TrackBrush"/>, ringed by <see cref="TrackBorderBrush"/>)
/// and a row of segments lit from the left in proportion to <see cref="Value"/> (0..1).
///
/// Each lit segment is a flat block of one colour, with gaps between the segments.
///
/// Two ways to colour the lit run, chosen by what a binding drives:
/// * <c>OnBrush</c> alone (or without solid <c>MidBrush</c>/<c>HotBrush</c>): the lit segments are flat <c>OnBrush</c>.
/// * Solid <c>OnBrush</c>, <c>MidBrush</c> and <c>HotBrush</c>: each lit segment is coloured with
///   <see cref="MeterGradient.ColorAt"/> for its position across the whole well.
/// Unlit segments are drawn with <see cref="OffBrush"/>.
///
/// A nonzero <see cref="SegmentCount"/> divides the well into exactly that many equal segments instead of
/// using <c>SegmentWidth</c>.
/// </summary>
public class LedMeter : TemplatedControl
{
    /// <summary>
    /// The default of 0 leaves every segment unlit.
    /// </summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<LedMeter, double>(nameof(Value));

    public static readonly StyledProperty<IBrush?> OnBrushProperty =
        AvaloniaProperty.Register<LedMeter, IBrush?>(nameof(OnBrush));

    public static readonly StyledProperty<IBrush?> OffBrushProperty =
        AvaloniaProperty.Register<LedMeter, IBrush?>(nameof(OffBrush));

    public static readonly StyledProperty<IBrush?> MidBrushProperty =
        AvaloniaProperty.Register<LedMeter, IBrush?>(nameof(MidBrush));

    public static readonly StyledProperty<IBrush?> HotBrushProperty =
        AvaloniaProperty.Register<LedMeter, IBrush?>(nameof(HotBrush));

    public static readonly StyledProperty<double> WarnStopProperty =
        AvaloniaProperty.Register<LedMeter, double>(nameof(WarnStop), 0.45d);

    public static readonly StyledProperty<double> DangerStopProperty =
        AvaloniaProperty.Register<LedMeter, double>(nameof(DangerStop), 0.75d);

    public static readonly StyledProperty<IBrush?> TrackBrushProperty =
        AvaloniaProperty.Register<LedMeter, IBrush?>(nameof(TrackBrush));

    public static readonly StyledProperty<IBrush?> TrackBorderBrushProperty =
        AvaloniaProperty.Register<LedMeter, IBrush?>(nameof(TrackBorderBrush));

    public static readonly StyledProperty<double> SegmentWidthProperty =
        AvaloniaProperty.Register<LedMeter, double>(nameof(SegmentWidth), 9d);

    public static readonly StyledProperty<double> SegmentGapProperty =
        AvaloniaProperty.Register<LedMeter, double>(nameof(SegmentGap), 4d);

    public static readonly StyledProperty<double> WellPaddingProperty =
        AvaloniaProperty.Register<LedMeter, double>(nameof(WellPadding), 6d);

    public static readonly StyledProperty<double> MeterCornerRadiusProperty =
        AvaloniaProperty.Register<LedMeter, double>(nameof(MeterCornerRadius), 6d);

    /// <summary>
    /// A value of 0 or below selects the SegmentWidth layout, because only counts above zero take
    /// the equal-cell path.
    /// </summary>
    public static readonly StyledProperty<int> SegmentCountProperty =
        AvaloniaProperty.Register<LedMeter, int>(nameof(SegmentCount), 0);

    static LedMeter()
    {
        // A property left out of this list would not redraw when its binding changes.
        AffectsRender<LedMeter>(
            ValueProperty,
            OnBrushProperty,
            OffBrushProperty,
            MidBrushProperty,
            HotBrushProperty,
            WarnStopProperty,
            DangerStopProperty,
            TrackBrushProperty,
            TrackBorderBrushProperty,
            SegmentWidthProperty,
            SegmentGapProperty,
            WellPaddingProperty,
            MeterCornerRadiusProperty,
            SegmentCountProperty);
    }

    /// <summary>Current reading, normally 0..1; rendering clamps. 0 leaves every segment unlit.</summary>
    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    /// <summary>
    /// The lit-segment colour, drawn as flat segments. When it and <see cref="MidBrush"/>/<see cref="HotBrush"/>
    /// are all solid colours it is the safe colour of the <see cref="MeterGradient"/> that colours the lit
    /// segments instead.
    /// </summary>
    public IBrush? OnBrush { get => GetValue(OnBrushProperty); set => SetValue(OnBrushProperty, value); }

    /// <summary>
    /// The colour of every unlit segment.
    /// </summary>
    public IBrush? OffBrush { get => GetValue(OffBrushProperty); set => SetValue(OffBrushProperty, value); }

    /// <summary>
    /// The middle gradient colour. When <see cref="OnBrush"/>, this and <see cref="HotBrush"/> are all solid
    /// colour brushes, every lit segment is coloured through <see cref="MeterGradient"/> for its position;
    /// otherwise the lit segments are flat <see cref="OnBrush"/>.
    /// </summary>
    public IBrush? MidBrush { get => GetValue(MidBrushProperty); set => SetValue(MidBrushProperty, value); }

    /// <summary>The danger colour of the gradient. See <see cref="MidBrush"/>.</summary>
    public IBrush? HotBrush { get => GetValue(HotBrushProperty); set => SetValue(HotBrushProperty, value); }

    /// <summary>Warning stop of the gradient, 0..1; see <see cref="MeterGradient"/>.</summary>
    public double WarnStop { get => GetValue(WarnStopProperty); set => SetValue(WarnStopProperty, value); }

    /// <summary>Danger stop of the gradient, 0..1; see <see cref="MeterGradient"/>.</summary>
    public double DangerStop { get => GetValue(DangerStopProperty); set => SetValue(DangerStopProperty, value); }

    /// <summary>Fill of the well behind the segments (the unlit background).</summary>
    public IBrush? TrackBrush { get => GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

    /// <summary>1-px ring around the well.</summary>
    public IBrush? TrackBorderBrush { get => GetValue(TrackBorderBrushProperty); set => SetValue(TrackBorderBrushProperty, value); }

    /// <summary>Width of each segment in px; <see cref="SegmentGap"/> follows each segment.</summary>
    public double SegmentWidth { get => GetValue(SegmentWidthProperty); set => SetValue(SegmentWidthProperty, value); }

    /// <summary>Pixels between adjacent segments (same scale as <see cref="SegmentWidth"/>).</summary>
    public double SegmentGap { get => GetValue(SegmentGapProperty); set => SetValue(SegmentGapProperty, value); }

    /// <summary>Inset (px) from the control's bounds to the inner well that the segments are drawn into.</summary>
    public double WellPadding { get => GetValue(WellPaddingProperty); set => SetValue(WellPaddingProperty, value); }

    /// <summary>Corner rounding (px) of the well's ring; lit segments inside it are square-cornered blocks.</summary>
    public double MeterCornerRadius { get => GetValue(MeterCornerRadiusProperty); set => SetValue(MeterCornerRadiusProperty, value); }

    /// <summary>
    /// 0 draws segments of <see cref="SegmentWidth"/> separated by <see cref="SegmentGap"/>, lit in proportion
    /// to <see cref="Value"/>. Nonzero divides the well into exactly this many equal segments separated by
    /// <see cref="SegmentGap"/>; <see cref="Value"/> * count rounded half away from zero are lit, drawn as flat
    /// <see cref="OnBrush"/> or, with a gradient, coloured by <see cref="MeterGradient.ColorAt"/> using the
    /// segment's index as the position; the rest draw <see cref="OffBrush"/>. <see cref="SegmentWidth"/> is
    /// then ignored.
    /// </summary>
    public int SegmentCount { get => GetValue(SegmentCountProperty); set => SetValue(SegmentCountProperty, value); }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return;

        // The half-pixel inset keeps the centred 1-px ring inside the bounds.
        var outer = new Rect(size).Deflate(0.5);
        var border = TrackBorderBrush;
        var pen = border is null ? null : new Pen(border, 1);
        context.DrawRectangle(TrackBrush, pen, new RoundedRect(outer, MeterCornerRadius));

        // The well is inset from the full bounds, not from the ring. For example, padding 6 on
        // 100x20 gives a well at 6,6 that is 88x8. Padding of half the height or more leaves only
        // the ring.
        var inner = new Rect(size).Deflate(new Thickness(WellPadding));
        if (inner.Width <= 0 || inner.Height <= 0) return;

        // There is no Minimum or Maximum here, so readings outside 0..1 are pinned to them.
        var fraction = Math.Clamp(Value, 0, 1);

        // The gradient spans the whole well, so a segment's colour depends on its position on the
        // scale, not on how much of the meter is lit.
        MeterGradient? gradient;
        // The gradient is chosen once and shared by both layouts below.
        if (OnBrush is ISolidColorBrush on &&
            MidBrush is ISolidColorBrush mid &&
            HotBrush is ISolidColorBrush hot)
        {
            gradient = new MeterGradient(
                on.Color,
                mid.Color,
                hot.Color,
                Math.Clamp(WarnStop, 0d, 1d),
                Math.Clamp(DangerStop, 0d, 1d));
        }
        else
        {
            gradient = null;
        }

        if (SegmentCount > 0)
        {
            // Equal cells, each drawn in one flat colour.
            var segments = SegmentCount;
            var gap = SegmentGap;
            // For example, a width of 88, a gap of 4 and 8 segments give (88 − 28) / 8 = 7.5 px
            // per cell. When the gaps use up the width, as with 23 segments, the cell is 0 and
            // only the well is drawn.
            var cell = (inner.Width - gap * (segments - 1)) / segments;
            if (cell <= 0) return;
            // For example, 0.5625 × 8 = 4.5, which lights 5 segments, since halves round up.
            var lit = (int)Math.Round(fraction * segments, MidpointRounding.AwayFromZero);
            for (var i = 0; i < segments; i++)
            {
                IBrush? brush;
                if (i >= lit)
                {
                    brush = OffBrush;
                }
                else if (gradient is { } f)
                {
                    // The first segment takes position 0 and the last takes position 1 whether or
                    // not it is lit. With 8 segments, segment 3 sits at 3/7 ≈ 0.43. A single
                    // segment uses 1.
                    var position = segments <= 1 ? 1d : i / (double)(segments - 1);
                    brush = new SolidColorBrush(f.ColorAt(position));
                }
                else
                {
                    brush = OnBrush;
                }

                // A null brush leaves the well showing through that cell.
                if (brush is null) continue;
                // For example, cell 2 begins at 6 + 2 × (7.5 + 4) = 29. Every cell is drawn
                // exactly once, either lit or unlit.
                var left = inner.X + i * (cell + gap);
                context.DrawRectangle(brush, null, new Rect(left, inner.Y, cell, inner.Height));
            }

            return;
        }

        var segmentWidth = SegmentWidth;
        // For example, 9 + 4 = 13 px from the start of one cell to the next.
        var period = SegmentWidth + SegmentGap;
        // A period at or below zero would never advance x in the loops that follow.
        if (segmentWidth <= 0 || period <= 0) return;

        // All cells are painted in OffBrush first, and the lit part is drawn over them.
        DrawSegments(context, inner, segmentWidth, period, OffBrush);

        // For example, an 88-px well at 0.5 gives 44 px lit.
        var litWidth = inner.Width * fraction;
        if (litWidth <= 0) return;

        if (gradient is { } g)
        {
            // Walk the same cells DrawSegments laid down, and recolour just the lit ones.
            var litRight = inner.X + litWidth;
            // The cells start at inner.X + k × period, the same positions DrawSegments used. With
            // inner.X 6 and a lit right edge of 50, cells start at 6, 19, 32 and 45, and the last
            // one is cut to 5 px.
            var x = inner.X;
            while (x < inner.Right && x < litRight)
            {
                var width = Math.Min(segmentWidth, Math.Min(inner.Right - x, litRight - x));
                if (width <= 0) break;

                // The position is the centre of the drawn piece across the whole well. The cell at
                // 19 has its centre at 23.5, which gives (23.5 − 6) / 88 ≈ 0.2.
                var position = inner.Width > 0 ? (x + width / 2d - inner.X) / inner.Width : 0d;
                var lit = new SolidColorBrush(g.ColorAt(position));
                context.DrawRectangle(lit, null, new Rect(x, inner.Y, width, inner.Height));
                // Stepping a full period leaves the gap unpainted, so the OffBrush is never drawn
                // into it.
                x += period;
            }

            // This return keeps the flat path from repainting the cells that were just coloured.
            return;
        }

        // Flat colour: repaint the segments in OnBrush, clipped to the lit width.
        if (OnBrush is null) return;

        // The clip cuts a partly lit cell at the lit edge, matching the truncation in the gradient
        // path.
        using (context.PushClip(new Rect(inner.X, inner.Y, litWidth, inner.Height)))
        {
            DrawSegments(context, inner, segmentWidth, period, OnBrush);
        }
    }

    /// <summary>
    /// Lays cells from inner.X every period and cuts the last cell at inner.Right. A null brush
    /// draws nothing. The caller must pass a period above zero, or x never advances.
    /// </summary>
    private static void DrawSegments(DrawingContext context, Rect inner, double segmentWidth, double period, IBrush? brush)
    {
        if (brush is null) return;

        for (double x = inner.X; x < inner.Right; x += period)
        {
            var width = Math.Min(segmentWidth, inner.Right - x);
            if (width <= 0) break;
            context.DrawRectangle(brush, null, new Rect(x, inner.Y, width, inner.Height));
        }
    }
}
