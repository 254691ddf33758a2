/*
 * Supplies the shared drawing helpers that derived curve controls layer in their Render pass:
 * DrawWell paints the background over the full bounds, PlotRect gives the inset area the curve
 * occupies, and the grid, hatch, guide and label helpers are drawn before the curve is stroked
 * with StrokePolyline and TensionPen. Every colour, stop and radius is a styled property
 * registered to trigger a re-render. The brushes default to null, and several helpers then draw
 * nothing: DrawHorizontalGrid and DrawHatch return silently, while Label and GuidePen return null
 * for the caller to check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace GaldaVan.App.Controls;

/// <summary>
/// The shared visual convention for a sampled 0-1 curve: a recessed well with inset plot bounds,
/// a faint horizontal grid, dashed value guides, hatching for dead regions, and a tension-ramp
/// polyline.
/// </summary>
public abstract class CurveField : TemplatedControl
{
    /// <summary>
    /// Brush properties have no default value, so each stays null until a style or caller sets it.
    /// </summary>
    public static readonly StyledProperty<IBrush?> TrackBrushProperty =
        AvaloniaProperty.Register<CurveField, IBrush?>(nameof(TrackBrush));

    public static readonly StyledProperty<IBrush?> TrackBorderBrushProperty =
        AvaloniaProperty.Register<CurveField, IBrush?>(nameof(TrackBorderBrush));

    public static readonly StyledProperty<IBrush?> GridBrushProperty =
        AvaloniaProperty.Register<CurveField, IBrush?>(nameof(GridBrush));

    public static readonly StyledProperty<IBrush?> GuideBrushProperty =
        AvaloniaProperty.Register<CurveField, IBrush?>(nameof(GuideBrush));

    public static readonly StyledProperty<IBrush?> LabelBrushProperty =
        AvaloniaProperty.Register<CurveField, IBrush?>(nameof(LabelBrush));

    public static readonly StyledProperty<IBrush?> CurveOnBrushProperty =
        AvaloniaProperty.Register<CurveField, IBrush?>(nameof(CurveOnBrush));

    public static readonly StyledProperty<IBrush?> CurveMidBrushProperty =
        AvaloniaProperty.Register<CurveField, IBrush?>(nameof(CurveMidBrush));

    public static readonly StyledProperty<IBrush?> CurveHotBrushProperty =
        AvaloniaProperty.Register<CurveField, IBrush?>(nameof(CurveHotBrush));

    /// <summary>
    /// WarnStop and DangerStop are fractions of the value axis; TensionPen clamps both into 0–1
    /// before passing them to MeterGradient, so out-of-range settings cannot push the blend off the
    /// plot.
    /// </summary>
    public static readonly StyledProperty<double> WarnStopProperty =
        AvaloniaProperty.Register<CurveField, double>(nameof(WarnStop), 0.45);

    public static readonly StyledProperty<double> DangerStopProperty =
        AvaloniaProperty.Register<CurveField, double>(nameof(DangerStop), 0.75);

    /// <summary>
    /// Corner radius of the well's rounded rectangle in DrawWell, not of the plot area.
    /// </summary>
    public static readonly StyledProperty<double> FieldCornerRadiusProperty =
        AvaloniaProperty.Register<CurveField, double>(nameof(FieldCornerRadius), 6.0);

    static CurveField()
    {
        // Registering every appearance property here means a style or binding change repaints the
        // control without the derived class listing these again.
        AffectsRender<CurveField>(
            TrackBrushProperty, TrackBorderBrushProperty, GridBrushProperty, GuideBrushProperty,
            LabelBrushProperty, CurveOnBrushProperty, CurveMidBrushProperty, CurveHotBrushProperty,
            WarnStopProperty, DangerStopProperty, FieldCornerRadiusProperty);
    }

    public IBrush? TrackBrush
    {
        get => GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public IBrush? TrackBorderBrush
    {
        get => GetValue(TrackBorderBrushProperty);
        set => SetValue(TrackBorderBrushProperty, value);
    }

    public IBrush? GridBrush
    {
        get => GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public IBrush? GuideBrush
    {
        get => GetValue(GuideBrushProperty);
        set => SetValue(GuideBrushProperty, value);
    }

    public IBrush? LabelBrush
    {
        get => GetValue(LabelBrushProperty);
        set => SetValue(LabelBrushProperty, value);
    }

    public IBrush? CurveOnBrush
    {
        get => GetValue(CurveOnBrushProperty);
        set => SetValue(CurveOnBrushProperty, value);
    }

    public IBrush? CurveMidBrush
    {
        get => GetValue(CurveMidBrushProperty);
        set => SetValue(CurveMidBrushProperty, value);
    }

    public IBrush? CurveHotBrush
    {
        get => GetValue(CurveHotBrushProperty);
        set => SetValue(CurveHotBrushProperty, value);
    }

    public double WarnStop
    {
        get => GetValue(WarnStopProperty);
        set => SetValue(WarnStopProperty, value);
    }

    public double DangerStop
    {
        get => GetValue(DangerStopProperty);
        set => SetValue(DangerStopProperty, value);
    }

    public double FieldCornerRadius
    {
        get => GetValue(FieldCornerRadiusProperty);
        set => SetValue(FieldCornerRadiusProperty, value);
    }

    /// <summary>Inset plot bounds, with extra room at the bottom for tick labels.</summary>
    protected Rect PlotRect(Size size) => Inset(size, left: 8, top: 8, right: 10, bottom: 17);

    /// <summary>
    /// Width and height are floored at zero so a control smaller than its margins yields an empty
    /// plot rather than a negative one; for a 15×20 control, width 15−8−10 = −3 and height 20−8−17
    /// = −5 both become 0, and callers stop when they see that.
    /// </summary>
    private static Rect Inset(Size size, double left, double top, double right, double bottom) =>
        new Rect(left, top, Math.Max(0, size.Width - left - right), Math.Max(0, size.Height - top - bottom));

    /// <summary>The recessed well every curve field draws on: the track fill with an optional
    /// border and rounded corners.</summary>
    protected void DrawWell(DrawingContext context, Size size)
    {
        // Deflating by half a unit on every side keeps a one-unit border stroke, which is centred
        // on the rectangle's edge, inside the control's bounds.
        var area = new Rect(size).Deflate(0.5);
        Pen? border = null;
        if (TrackBorderBrush is { } b)
        {
            border = new Pen(b);
        }
        context.DrawRectangle(TrackBrush, border, new RoundedRect(area, FieldCornerRadius));
    }

    /// <summary>Pen for a curve that carries a value: when all three curve brushes are solid
    /// colours the stroke blends through them as the value rises, with the stop fractions placing
    /// the blend; otherwise it is a plain stroke in the on brush.</summary>
    protected Pen TensionPen(Rect plot, double thickness)
    {
        // The blended pen is built only when all three curve brushes are solid colours; a gradient
        // or null brush in any slot falls through to the single-brush pen below.
        if (CurveOnBrush is ISolidColorBrush on
            && CurveMidBrush is ISolidColorBrush mid
            && CurveHotBrush is ISolidColorBrush hot)
        {
            var ramp = new MeterGradient(on.Color, mid.Color, hot.Color,
                Math.Clamp(WarnStop, 0, 1), Math.Clamp(DangerStop, 0, 1));
            // The ramp is sampled 25 times at offsets i/24; offset 0.25 (i = 6) takes
            // ColorAt(0.75), so colours higher on the plot come from higher values.
            var stops = new GradientStops();
            const int steps = 24;
            for (var i = 0; i <= steps; i++)
            {
                var off = i / (double)steps;
                // ColorAt takes the value axis; offsets run from the top of the plot downwards.
                stops.Add(new GradientStop(ramp.ColorAt(1.0 - off), off));
            }
            // Absolute start and end points tie the gradient to the plot's vertical extent rather
            // than to the curve geometry's bounding box, so a point's colour depends only on its
            // height, that is, its value.
            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(plot.X, plot.Y, RelativeUnit.Absolute),
                EndPoint = new RelativePoint(plot.X, plot.Bottom, RelativeUnit.Absolute),
                GradientStops = stops
            };
            return new Pen(brush, thickness)
            {
                LineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
        }
        return new Pen(CurveOnBrush, thickness) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
    }

    /// <summary>Stroke a polyline from a sampled point list — the one shape every curve here shares.</summary>
    protected static void StrokePolyline(DrawingContext context,
        IReadOnlyList<Point> points, Pen pen)
    {
        // With no points or only one there is no segment, so nothing is drawn.
        if (points.Count < 2)
        {
            return;
        }
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            // The figure is begun unfilled and ended open, and DrawGeometry gets no fill brush, so
            // only the stroke appears and no closing edge runs back to the first point.
            geometryContext.BeginFigure(points[0], false);
            for (var i = 1; i < points.Count; i++)
            {
                geometryContext.LineTo(points[i], true);
            }
            geometryContext.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geometry);
    }

    protected void DrawHorizontalGrid(DrawingContext context, Rect plot, int divisions)
    {
        var grid = GridBrush;
        if (grid is null || divisions < 2)
        {
            return;
        }
        var pen = new Pen(grid, 1.0);
        // Only interior lines are drawn; with four divisions that is three lines at 25%, 50% and
        // 75% of the plot height, leaving the plot's top and bottom edges without a line.
        for (var i = 1; i < divisions; i++)
        {
            var y = plot.Y + plot.Height * i / divisions;
            context.DrawLine(pen, new Point(plot.X, y), new Point(plot.Right, y));
        }
    }

    /// <summary>Diagonal hatching clipped to <paramref name="region"/>, in the grid ink, for
    /// dead-zone spans of a curve.</summary>
    protected void DrawHatch(DrawingContext context, Rect region)
    {
        var grid = GridBrush;
        if (grid is null || region.Width <= 0 || region.Height <= 0)
        {
            return;
        }
        var pen = new Pen(grid, 1.0);
        using (context.PushClip(region))
        {
            // Each line rises the region's full height over the same horizontal run, giving 45°
            // strokes spaced 7 units apart; starting one height to the left lets the first strokes
            // enter through the left edge, and the clip trims every overshoot.
            for (var x = region.X - region.Height; x < region.Right; x += 7)
            {
                context.DrawLine(pen, new Point(x, region.Bottom), new Point(x + region.Height, region.Y));
            }
        }
    }

    /// <summary>
    /// Returning null when no label brush is set makes labels optional; callers skip drawing when
    /// they get null.
    /// </summary>
    protected FormattedText? Label(string text, double size = 10)
    {
        var brush = LabelBrush;
        if (brush is null)
        {
            return null;
        }
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, size, brush);
    }

    /// <summary>The dashed-guide pen shared by the fields that draw guide lines.</summary>
    protected Pen? GuidePen()
    {
        var brush = GuideBrush;
        if (brush is null)
        {
            return null;
        }
        // The dash array gives three units of line then three of gap, scaled by the pen's one-unit
        // thickness.
        return new Pen(brush, 1.0, new DashStyle(new double[] { 3, 3 }, 0));
    }
}
