/*
 * Draws a preview plot of brake-release intensity over time for the current brake-motor settings.
 * Render copies the four styled properties into a BrakeMotorSettings, asks BrakeReleaseTrace for
 * the window length and the intensity samples, and maps time and value into the plot area from
 * CurveField. Drawing runs in a fixed order: the well, the hatched dead zones, the grid, the
 * curve, then the axis labels, so each layer paints over the ones before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using GaldaVan.Application.Effects;
using GaldaVan.Core.Presets;

namespace GaldaVan.App.Controls;

/// The brake-release preview inside <see cref="CurveField"/> — the release intensity over time, drawn with
/// a time axis from 0 to the release window in ms and hatched dead zones outside the felt range.
public sealed class BrakeReleaseCurve : CurveField
{
    /// <summary>
    /// Release shape to preview, EaseOut by default; Instant gets a drawn step in BuildCurve and
    /// Exponential gets a τ marker in DrawTimeAxis.
    /// </summary>
    public static readonly StyledProperty<GaldaVan.Core.Presets.BrakeReleaseCurve> ReleaseCurveProperty =
        AvaloniaProperty.Register<BrakeReleaseCurve, GaldaVan.Core.Presets.BrakeReleaseCurve>(nameof(ReleaseCurve),
            defaultValue: GaldaVan.Core.Presets.BrakeReleaseCurve.EaseOut);

    /// <summary>
    /// Passed on through the settings; the drawn time span comes from BrakeReleaseTrace.WindowMs,
    /// not from this value directly.
    /// </summary>
    public static readonly StyledProperty<int> ReleaseMsProperty =
        AvaloniaProperty.Register<BrakeReleaseCurve, int>(nameof(ReleaseMs), 250);

    /// <summary>
    /// Lower edge of the felt range as an intensity fraction; Render clamps it to 0..1 before
    /// hatching.
    /// </summary>
    public static readonly StyledProperty<double> ReleaseFeltFloorProperty =
        AvaloniaProperty.Register<BrakeReleaseCurve, double>(nameof(ReleaseFeltFloor), 0.10);

    /// <summary>
    /// Upper edge of the felt range as an intensity fraction, also clamped to 0..1 before hatching.
    /// </summary>
    public static readonly StyledProperty<double> ReleaseFeltCeilingProperty =
        AvaloniaProperty.Register<BrakeReleaseCurve, double>(nameof(ReleaseFeltCeiling), 0.85);

    static BrakeReleaseCurve()
    {
        // Any change to these four properties invalidates the visual, so the preview redraws on
        // its own.
        AffectsRender<BrakeReleaseCurve>(ReleaseCurveProperty, ReleaseMsProperty, ReleaseFeltFloorProperty, ReleaseFeltCeilingProperty);
    }

    public GaldaVan.Core.Presets.BrakeReleaseCurve ReleaseCurve
    {
        get => GetValue(ReleaseCurveProperty);
        set => SetValue(ReleaseCurveProperty, value);
    }

    public int ReleaseMs
    {
        get => GetValue(ReleaseMsProperty);
        set => SetValue(ReleaseMsProperty, value);
    }

    public double ReleaseFeltFloor
    {
        get => GetValue(ReleaseFeltFloorProperty);
        set => SetValue(ReleaseFeltFloorProperty, value);
    }

    public double ReleaseFeltCeiling
    {
        get => GetValue(ReleaseFeltCeilingProperty);
        set => SetValue(ReleaseFeltCeilingProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var size = Bounds.Size;
        // Nothing is drawn, not even the well, until layout gives the control a size.
        if (size.Width <= 0.0 || size.Height <= 0.0) return;

        DrawWell(context, size);

        var plot = PlotRect(size);
        // PlotRect can come out empty even when the control has a size; the well has already been
        // drawn by then.
        if (plot.Width <= 0.0 || plot.Height <= 0.0) return;

        var settings = new BrakeMotorSettings
        {
            ReleaseCurve = ReleaseCurve,
            ReleaseMs = ReleaseMs,
            ReleaseFeltFloor = ReleaseFeltFloor,
            ReleaseFeltCeiling = ReleaseFeltCeiling,
        };
        // At least 1 ms, so t / window in Tx never divides by zero; a window of 0 becomes 1.
        double window = Math.Max(1.0, BrakeReleaseTrace.WindowMs(settings));
        // Time to x: with a 250 ms window, t = 125 lands at the horizontal middle, and times past
        // the window pin to the right edge.
        double Tx(double t) => plot.X + plot.Width * Math.Clamp(t / window, 0.0, 1.0);
        // Intensity to y with 1 at the top, because screen y grows downward; values outside 0..1
        // pin to the plot edges.
        double Vy(double v) => plot.Bottom - plot.Height * Math.Clamp(v, 0.0, 1.0);

        double floor = Math.Clamp(ReleaseFeltFloor, 0.0, 1.0);
        double ceiling = Math.Clamp(ReleaseFeltCeiling, 0.0, 1.0);
        DrawDeadZones(context, plot, floor, ceiling, Vy);

        // Drawn after the hatches so the grid lines stay visible over them.
        DrawHorizontalGrid(context, plot, 4);

        var points = BuildCurve(settings, window, Tx, Vy);
        // Stroked after the grid and hatches so the curve sits on top of both.
        StrokePolyline(context, points, TensionPen(plot, 2.0));

        DrawTimeAxis(context, plot, settings, window, Tx);
    }

    private List<Point> BuildCurve(BrakeMotorSettings settings, double window, Func<double, double> tToX, Func<double, double> valueToY)
    {
        // Instant is drawn as an explicit three-point step instead of being sampled.
        if (settings.ReleaseCurve == GaldaVan.Core.Presets.BrakeReleaseCurve.Instant)
        {
            // A vertical drop at t = 0, then flat at zero.
            return new List<Point>
            {
                new Point(tToX(0.0), valueToY(1.0)),
                new Point(tToX(0.0), valueToY(0.0)),
                new Point(tToX(window), valueToY(0.0)),
            };
        }

        // 97 samples (k = 0..96) include both ends: k = 0 gives t = 0, k = 48 gives t = window /
        // 2, k = 96 gives t = window.
        var points = new List<Point>();
        const int steps = 96;
        for (int k = 0; k <= steps; k++)
        {
            double t = window * k / steps;
            double value = BrakeReleaseTrace.Intensity(t, settings);
            points.Add(new Point(tToX(t), valueToY(value)));
        }
        return points;
    }

    private void DrawDeadZones(DrawingContext context, Rect plot, double floor, double ceiling, Func<double, double> valueToY)
    {
        // Hatches the band from the plot top down to the ceiling's y; skipped at a ceiling of 1,
        // where that band would be empty.
        if (ceiling < 1.0)
        {
            double topY = valueToY(ceiling);
            DrawHatch(context, new Rect(plot.X, plot.Y, plot.Width, topY - plot.Y));
        }
        // Hatches the band from the floor's y down to the plot bottom; skipped at a floor of 0.
        if (floor > 0.0)
        {
            double floorY = valueToY(floor);
            DrawHatch(context, new Rect(plot.X, floorY, plot.Width, plot.Bottom - floorY));
        }
    }

    private void DrawTimeAxis(DrawingContext context, Rect plot, BrakeMotorSettings settings, double window, Func<double, double> tToX)
    {
        var zero = Label("0", 10.0);
        // A label or pen from the base helpers can be null; that piece is then just not drawn.
        if (zero != null) context.DrawText(zero, new Point(plot.X, plot.Bottom + 3.0));

        var end = Label(FormatMs(window), 10.0);
        // Right-aligned to the plot's right edge, but never starting left of the plot.
        if (end != null) context.DrawText(end, new Point(Math.Max(plot.X, plot.Right - end.Width), plot.Bottom + 3.0));

        if (settings.ReleaseCurve == GaldaVan.Core.Presets.BrakeReleaseCurve.Exponential)
        {
            double markerMs = BrakeReleaseTrace.MarkerMs(settings);
            // The marker is drawn only strictly inside the window, not on or past the plot
            // borders.
            if (markerMs > 0.0 && markerMs < window)
            {
                var guide = GuidePen();
                if (guide != null)
                {
                    double x = tToX(markerMs);
                    context.DrawLine(guide, new Point(x, plot.Y), new Point(x, plot.Bottom));
                    var label = Label("τ " + FormatMs(markerMs), 10.0);
                    if (label != null)
                    {
                        // Centred on the marker line, then clamped to keep the label within the
                        // plot's width; a label wider than the plot starts at its left edge.
                        double lx = Math.Clamp(x - label.Width / 2.0, plot.X, Math.Max(plot.X, plot.Right - label.Width));
                        context.DrawText(label, new Point(lx, plot.Y - 0.5));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Whole milliseconds in the current culture, for example 250.4 gives "250 ms".
    /// </summary>
    private static string FormatMs(double ms) => ms.ToString("0", CultureInfo.CurrentCulture) + " ms";
}
