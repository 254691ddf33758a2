using System;
using Avalonia.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace GaldaVan.App.Controls;

/// <summary>
/// A bar that fills left-to-right over a <see cref="TrackBrush"/> track, the fill growing from
/// <see cref="Minimum"/> toward <see cref="Maximum"/> as <see cref="Value"/> rises. Every property
/// affects rendering, so the fill tracks a live binding.
///
/// When <c>OnBrush</c>, <c>MidBrush</c> and <c>HotBrush</c> are all solid colours the fill shows a
/// <see cref="MeterGradient"/> laid across the whole track, with <c>WarnStop</c> and <c>DangerStop</c>
/// as its stops.
///
/// Otherwise the fill is a flat <see cref="OnBrush"/> from the left edge.
/// </summary>
public class GradientTrackFill : TemplatedControl
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<GradientTrackFill, double>(nameof(Value));

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<GradientTrackFill, double>(nameof(Minimum));

    /// <summary>
    /// With the default range of 0..1, Value reads directly as a fraction of the track.
    /// </summary>
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<GradientTrackFill, double>(nameof(Maximum), 1d);

    public static readonly StyledProperty<IBrush?> OnBrushProperty =
        AvaloniaProperty.Register<GradientTrackFill, IBrush?>(nameof(OnBrush));

    public static readonly StyledProperty<IBrush?> MidBrushProperty =
        AvaloniaProperty.Register<GradientTrackFill, IBrush?>(nameof(MidBrush));

    public static readonly StyledProperty<IBrush?> HotBrushProperty =
        AvaloniaProperty.Register<GradientTrackFill, IBrush?>(nameof(HotBrush));

    public static readonly StyledProperty<double> WarnStopProperty =
        AvaloniaProperty.Register<GradientTrackFill, double>(nameof(WarnStop), 0.45d);

    public static readonly StyledProperty<double> DangerStopProperty =
        AvaloniaProperty.Register<GradientTrackFill, double>(nameof(DangerStop), 0.75d);

    public static readonly StyledProperty<IBrush?> TrackBrushProperty =
        AvaloniaProperty.Register<GradientTrackFill, IBrush?>(nameof(TrackBrush));

    public static readonly StyledProperty<IBrush?> TrackBorderBrushProperty =
        AvaloniaProperty.Register<GradientTrackFill, IBrush?>(nameof(TrackBorderBrush));

    public static readonly StyledProperty<double> TrackCornerRadiusProperty =
        AvaloniaProperty.Register<GradientTrackFill, double>(nameof(TrackCornerRadius), 3d);

    static GradientTrackFill()
    {
        // Every property is listed so that a binding update invalidates the visual and Render runs
        // again; a property left out of this list would change without redrawing.
        AffectsRender<GradientTrackFill>(
            ValueProperty,
            MinimumProperty,
            MaximumProperty,
            OnBrushProperty,
            MidBrushProperty,
            HotBrushProperty,
            WarnStopProperty,
            DangerStopProperty,
            TrackBrushProperty,
            TrackBorderBrushProperty,
            TrackCornerRadiusProperty);
    }

    /// <summary>Current reading; the fill width is proportional across <see cref="Minimum"/>–<see cref="Maximum"/>.</summary>
    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

    public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

    /// <summary>
    /// The fill colour. Together with <c>MidBrush</c> and <c>HotBrush</c> it gives the safe, mid and
    /// danger colours of the gradient when all three are solid colour brushes; otherwise the fill
    /// is this brush all the way across, and <c>MidBrush</c>/<c>HotBrush</c>/<c>WarnStop</c>
    /// are ignored.
    /// </summary>
    public IBrush? OnBrush { get => GetValue(OnBrushProperty); set => SetValue(OnBrushProperty, value); }

    public IBrush? MidBrush { get => GetValue(MidBrushProperty); set => SetValue(MidBrushProperty, value); }

    public IBrush? HotBrush { get => GetValue(HotBrushProperty); set => SetValue(HotBrushProperty, value); }

    /// <summary>
    /// Clamped to 0..1 at render time. The order relative to DangerStop is not enforced here.
    /// </summary>
    public double WarnStop { get => GetValue(WarnStopProperty); set => SetValue(WarnStopProperty, value); }

    public double DangerStop { get => GetValue(DangerStopProperty); set => SetValue(DangerStopProperty, value); }

    public IBrush? TrackBrush { get => GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

    /// <summary>
    /// With no border brush the track is drawn without an outline.
    /// </summary>
    public IBrush? TrackBorderBrush { get => GetValue(TrackBorderBrushProperty); set => SetValue(TrackBorderBrushProperty, value); }

    /// <summary>
    /// Used both for the track outline and for the clip that shapes the fill.
    /// </summary>
    public double TrackCornerRadius { get => GetValue(TrackCornerRadiusProperty); set => SetValue(TrackCornerRadiusProperty, value); }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var size = Bounds.Size;
        // A control with zero size has nothing to draw, so this returns before any geometry is
        // built.
        if (size.Width <= 0 || size.Height <= 0) return;

        // The 1-px pen is centred on the rectangle's edge, so a half-pixel inset keeps the whole
        // stroke inside the bounds. For example, 100x20 bounds give an outer rect at 0.5,0.5 that
        // is 99x19.
        var outer = new Rect(size).Deflate(0.5);
        var border = TrackBorderBrush;
        var pen = border is null ? null : new Pen(border, 1);
        var outerShape = new RoundedRect(outer, TrackCornerRadius);

        // The track is drawn before the fill so that the fill paints over it.
        context.DrawRectangle(TrackBrush, pen, outerShape);

        var range = Maximum - Minimum;
        // When Maximum is at or below Minimum the fraction is 0, which avoids a division by zero.
        // Readings outside the range are pinned to its ends. For example, Minimum 0, Maximum 8000
        // and Value 6000 give 0.75, which on a 99-px track is a 74.25-px fill.
        var fraction = range > 0 ? Math.Clamp((Value - Minimum) / range, 0, 1) : 0d;
        var fillWidth = outer.Width * fraction;
        // At or below Minimum only the empty track shows.
        if (fillWidth <= 0) return;

        var fill = new Rect(outer.X, outer.Y, fillWidth, outer.Height);

        // Clipping the fill rectangle to the same rounded shape as the track keeps its corners
        // matching the track instead of standing square.
        if (OnBrush is ISolidColorBrush safe &&
            MidBrush is ISolidColorBrush mid &&
            HotBrush is ISolidColorBrush hot)
        {
            var gradient = new MeterGradient(
                safe.Color,
                mid.Color,
                hot.Color,
                Math.Clamp(WarnStop, 0d, 1d),
                Math.Clamp(DangerStop, 0d, 1d));

            // The gradient is sampled at evenly spaced stops across the track.
            var stops = new GradientStops();
            // This gives 24 intervals and therefore 25 stops at 0, 1/24, …, 1; stop 6 sits at
            // 0.25. The brush interpolates linearly between these sampled ColorAt values.
            const int Samples = 24;
            for (var i = 0; i <= Samples; i++)
            {
                var position = i / (double)Samples;
                stops.Add(new GradientStop(gradient.ColorAt(position), position));
            }

            // The gradient spans the whole track, not just the fill: the colour at a given
            // fraction is part of the scale, and stretching it to the current width would move
            // the red segment with every change of value.
            var brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(outer.X, outer.Y + outer.Height / 2, RelativeUnit.Absolute),
                EndPoint = new RelativePoint(outer.X + outer.Width, outer.Y + outer.Height / 2, RelativeUnit.Absolute),
                GradientStops = stops,
            };

            // The fill is clipped to the track's rounded shape, as in the flat path below.
            using (context.PushClip(outerShape))
            {
                context.DrawRectangle(brush, null, fill);
            }

            // This return keeps the flat path from drawing a second fill over the gradient.
            return;
        }

        // Anything else draws a flat fill in OnBrush.
        if (OnBrush is null) return;

        // The square corners of the fill (between the rounded left end and the flat right
        // end) are clipped to the track, so the whole fill reads as one shape.
        using (context.PushClip(outerShape))
        {
            context.DrawRectangle(OnBrush, null, fill);
        }
    }
}
