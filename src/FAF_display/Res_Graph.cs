/*
 * Describes line charts and draws them in a Grasshopper viewport preview. LineChartSeries and
 * LineChartDefinition hold the data with default names and widths, and Res_Graph draws a
 * definition using LineChartSettings. Draw picks a plane: a fixed plane, a camera-facing plane at
 * the anchor, or one pinned near the viewport's lower-left corner. It converts pixel sizes to
 * world units by the viewport scale, then draws background, grid, series, frame and ticks, labels
 * and legend in that order. Sample i sits at i/Iterations of the width, and MapY places values on
 * the height. TryGetAutomaticRange and GetAutomaticIterations supply rounded bounds for a
 * definition.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Grasshopper.Kernel;

using Rhino.DocObjects;
using Rhino.Geometry;

namespace FAF_display;

/// <summary>
/// One plotted line: the values are copied into a new list, so later changes to the source do not
/// reach the chart, and a blank name becomes "Series".
/// </summary>
public sealed class LineChartSeries
{
    public LineChartSeries(IEnumerable<double>? values, string name, Color color, double width)
    {
        Values = values is null ? [] : [.. values];
        Name = string.IsNullOrWhiteSpace(name) ? "Series" : name.Trim();
        Color = color;
        // Zero or negative widths fall back to the default line width.
        Width = IsFinite(width) && width > 0.0 ? width : 2.0;
    }

    public List<double> Values { get; }

    public string Name { get; }

    public Color Color { get; }

    public double Width { get; }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

/// <summary>
/// Everything Draw needs for one chart. Blank text becomes a default label; the Y range and
/// iteration count are stored as given and later serve as divisors when points are mapped.
/// </summary>
public sealed class LineChartDefinition
{
    public LineChartDefinition(
        IEnumerable<LineChartSeries>? series,
        Point3d anchor,
        Plane? fixedPlane,
        bool screenAnchored,
        string title,
        string xUnit,
        string yUnit,
        double yMinimum,
        double yMaximum,
        int iterations)
    {
        Series = series is null ? [] : [.. series];
        Anchor = anchor;
        // A FixedPlane that is null or invalid makes Draw use a camera-facing plane at Anchor
        // instead.
        FixedPlane = fixedPlane;
        ScreenAnchored = screenAnchored;
        Title = string.IsNullOrWhiteSpace(title) ? "Line Chart" : title.Trim();
        XUnit = string.IsNullOrWhiteSpace(xUnit) ? "Iteration" : xUnit.Trim();
        YUnit = string.IsNullOrWhiteSpace(yUnit) ? "Value" : yUnit.Trim();
        YMinimum = yMinimum;
        YMaximum = yMaximum;
        Iterations = iterations;
    }

    public List<LineChartSeries> Series { get; }

    public Point3d Anchor { get; }

    public Plane? FixedPlane { get; }

    public bool ScreenAnchored { get; }

    public string Title { get; }

    public string XUnit { get; }

    public string YUnit { get; }

    public double YMinimum { get; }

    public double YMaximum { get; }

    public int Iterations { get; }
}

/// <summary>
/// Stateless drawing helpers; every call recomputes the layout from the chart and settings passed
/// in.
/// </summary>
public static class Res_Graph
{
    private const string FontFace = "Times New Roman";

    // Pixel inset of a screen-anchored chart from the viewport's lower-left corner.
    private const int ScreenAnchorMargin = 24;

    // Computes a Y range from all finite values, padded when flat and rounded
    // outward to a power of ten.
    public static bool TryGetAutomaticRange(
        IEnumerable<LineChartSeries> series,
        int? roundingExponent,
        out double minimum,
        out double maximum)
    {
        // NaN and infinite samples are ignored, so a series of only NaN counts as empty; with no
        // finite value at all the method returns false with the default range 0..1.
        List<double> values = [.. series.SelectMany(item => item.Values).Where(IsFinite)];
        if (values.Count == 0)
        {
            minimum = 0.0;
            maximum = 1.0;
            return false;
        }

        minimum = values.Min();
        maximum = values.Max();
        // A flat series is widened by 10 percent of its magnitude, at least 1: all values 5 give
        // 4..6.
        if (Math.Abs(maximum - minimum) <= 1.0E-12)
        {
            double padding = Math.Max(1.0, Math.Abs(maximum) * 0.1);
            minimum -= padding;
            maximum += padding;
        }

        // Bounds are rounded outward to a multiple of 10^exponent. Samples 3.2..47.8 have span
        // 44.6, which gives exponent 0, interval 1 and the range 3..48; the flat 4..6 case gives
        // interval 0.1 and stays 4..6.
        int exponent = roundingExponent ?? AutomaticRoundingExponent(maximum - minimum);
        double interval = SafePowerOfTen(exponent);
        minimum = Math.Floor(minimum / interval) * interval;
        maximum = Math.Ceiling(maximum / interval) * interval;
        if (maximum <= minimum)
        {
            maximum = minimum + interval;
        }

        return true;
    }

    /// <summary>
    /// Rounds a sample count up to a tidy X extent. For 137 samples the exponent is 1, so the
    /// interval is 10 and the result 140; a negative exponent still rounds to whole numbers because
    /// the interval is at least 1.
    /// </summary>
    public static int GetAutomaticIterations(int sampleCount, int? roundingExponent)
    {
        int exact = Math.Max(1, sampleCount);
        int exponent = roundingExponent ?? AutomaticRoundingExponent(exact);
        double interval = Math.Max(1.0, SafePowerOfTen(exponent));
        double rounded = Math.Ceiling(exact / interval) * interval;
        // The result is never below sampleCount - 1, the index of the last sample, so DrawSeries,
        // which draws up to Iterations + 1 values, reaches every sample; zero samples give 1.
        return (int)Math.Max(exact - 1, Math.Min(int.MaxValue, rounded));
    }

    public static void Draw(
        LineChartDefinition? chart,
        LineChartSettings? settings,
        IGH_PreviewArgs? args)
    {
        // An empty series list draws nothing; series with fewer than two values pass this check
        // and simply draw no segments.
        if (chart is null || settings is null || args is null || chart.Series.Count == 0)
        {
            return;
        }

        Plane display;
        double pixelsPerUnit;
        if (chart.ScreenAnchored)
        {
            // When no screen position can be found, such as for a zero-size viewport, nothing is
            // drawn.
            if (!TryGetScreenAnchoredDisplay(chart, settings, args, out display, out pixelsPerUnit))
            {
                return;
            }
        }
        else
        {
            display = GetDisplayPlane(chart, args);
            if (!display.IsValid)
            {
                return;
            }

            // The scale is measured at the anchor; with the fallback of 1.0 the pixel font size is
            // used directly as world units.
            if (!args.Viewport.GetWorldToScreenScale(chart.Anchor, out pixelsPerUnit) ||
                !IsFinite(pixelsPerUnit) || pixelsPerUnit <= 1.0E-9)
            {
                // Fall back to a unit scale when no usable scale is available.
                pixelsPerUnit = 1.0;
            }
        }
        // FontSize is in pixels; dividing by pixels per unit gives world units. At 20 pixels per
        // unit a 12-pixel font is 0.6 units high.
        double fontHeight = Math.Max(1.0E-6, settings.FontSize / pixelsPerUnit);

        // ChartWidth and ChartHeight are pixels for screen-anchored charts and world units
        // otherwise.
        double chartWidth = chart.ScreenAnchored ? settings.ChartWidth / pixelsPerUnit : settings.ChartWidth;
        double chartHeight = chart.ScreenAnchored ? settings.ChartHeight / pixelsPerUnit : settings.ChartHeight;
        // The left margin grows with the widest Y range label, so right-aligned tick labels fit
        // inside the background.
        double leftMargin = GetLeftMargin(chart, fontHeight);
        double rightMargin = fontHeight * 1.2;
        // Label bands around the chart body: the title above, tick labels and
        // the X unit below.
        double topMargin = fontHeight * 2.2;
        double bottomMargin = fontHeight * 3.4;

        if (chart.ScreenAnchored)
        {
            // Screen-anchored charts are drawn on top of the scene.
            args.Display.PushDepthTesting(false);
            args.Display.PushDepthWriting(false);
        }

        // The finally block pops the two depth states in reverse order of the pushes, keeping the
        // display pipeline's stacks balanced even if drawing throws.
        try
        {
            DrawBackground(
                args,
                display,
                -leftMargin,
                -bottomMargin,
                chartWidth + rightMargin,
                chartHeight + topMargin,
                chart.ScreenAnchored ? ScreenBackgroundColor : BackgroundColor);

            // The tick lists are built once and shared by the grid and the frame, so lines and
            // labels fall on the same values.
            List<double> xTicks = GetNiceTicks(0.0, chart.Iterations, 8);
            List<double> yTicks = GetNiceTicks(chart.YMinimum, chart.YMaximum, 5);
            if (settings.ShowGrid)
            {
                DrawGrid(args, display, chartWidth, chartHeight, chart, settings, xTicks, yTicks);
            }

            // With depth testing off for screen-anchored charts, later calls paint over earlier
            // ones, so series cover the grid and the frame and labels cover the series.
            DrawSeries(args, display, chartWidth, chartHeight, chart, settings);
            DrawFrameAndTicks(args, display, chartWidth, chartHeight, chart, settings, xTicks, yTicks, fontHeight);
            DrawLabels(args, display, chartWidth, chartHeight, chart, fontHeight, topMargin);
            if (settings.ShowLegend)
            {
                DrawLegend(args, display, chartWidth, chartHeight, chart, fontHeight);
            }
        }
        finally
        {
            if (chart.ScreenAnchored)
            {
                args.Display.PopDepthWriting();
                args.Display.PopDepthTesting();
            }
        }
    }

    public static BoundingBox GetClippingBox(LineChartDefinition chart, LineChartSettings settings)
    {
        // Screen-anchored charts or an invalid anchor return an empty box, which adds nothing to
        // the culling box.
        if (chart is null || chart.ScreenAnchored || !chart.Anchor.IsValid)
        {
            return BoundingBox.Empty;
        }

        // The useful geometry is only a small chart, but Rhino culls display
        // conduits from their clipping box. Use a generous local allowance for
        // labels and rotation so moving a large model cannot hide the chart.
        double allowance = Math.Max(settings.ChartWidth, settings.ChartHeight) * 1.75;
        // For a fixed plane the chart rectangle is padded by 0.35 times the allowance on every
        // side: a 10 by 6 chart gets an allowance of 17.5 and a padding of 6.125.
        if (chart.FixedPlane is { IsValid: true } fixedPlane)
        {
            Point3d[] corners =
            [
                fixedPlane.PointAt(-allowance * 0.35, -allowance * 0.35),
                fixedPlane.PointAt(settings.ChartWidth + allowance * 0.35, -allowance * 0.35),
                fixedPlane.PointAt(settings.ChartWidth + allowance * 0.35, settings.ChartHeight + allowance * 0.35),
                fixedPlane.PointAt(-allowance * 0.35, settings.ChartHeight + allowance * 0.35)
            ];
            return new BoundingBox(corners);
        }

        // Otherwise the plane turns with the camera, so the box is a cube of half-size allowance
        // centered on the anchor.
        Vector3d vector = new(allowance, allowance, allowance);
        return new BoundingBox(chart.Anchor - vector, chart.Anchor + vector);
    }

    private static void DrawBackground(
        IGH_PreviewArgs args,
        Plane plane,
        double left,
        double bottom,
        double right,
        double top,
        Color color)
    {
        // The fill is shifted along the negative plane normal by a tiny distance scaled to its
        // size, 2e-6 for a 20-unit panel, so it does not share a plane with the lines and text
        // drawn on the plane.
        double epsilon = Math.Max(right - left, top - bottom) * 1.0E-7;
        Vector3d towardEye = -plane.Normal * epsilon;
        Point3d[] points =
        [
            plane.PointAt(left, bottom) + towardEye,
            plane.PointAt(right, bottom) + towardEye,
            plane.PointAt(right, top) + towardEye,
            plane.PointAt(left, top) + towardEye
        ];
        args.Display.DrawPolygon(points, color, filled: true);
    }

    private static void DrawGrid(
        IGH_PreviewArgs args,
        Plane plane,
        double width,
        double height,
        LineChartDefinition chart,
        LineChartSettings settings,
        IEnumerable<double> xTicks,
        IEnumerable<double> yTicks)
    {
        foreach (double value in xTicks)
        {
            // Tick values are in iteration units; dividing by Iterations maps them onto the width.
            double x = width * value / chart.Iterations;
            args.Display.DrawLine(new Line(plane.PointAt(x, 0.0), plane.PointAt(x, height)), GridColor, 1);
        }

        foreach (double value in yTicks)
        {
            // Y grid lines go through MapY, so they follow the log scale when it is on.
            double y = height * MapY(value, chart, settings);
            args.Display.DrawLine(new Line(plane.PointAt(0.0, y), plane.PointAt(width, y)), GridColor, 1);
        }
    }

    private static void DrawSeries(
        IGH_PreviewArgs args,
        Plane plane,
        double width,
        double height,
        LineChartDefinition chart,
        LineChartSettings settings)
    {
        foreach (LineChartSeries series in chart.Series)
        {
            // Widths are rounded to whole pixels, with 1 as the least.
            int thickness = Math.Max(1, (int)Math.Round(series.Width));
            // Samples past index Iterations lie beyond the X range and are not drawn.
            int count = Math.Min(series.Values.Count, chart.Iterations + 1);
            for (int i = 1; i < count; i++)
            {
                double y0 = series.Values[i - 1];
                double y1 = series.Values[i];
                // A NaN or infinite value breaks the line: both segments touching it are skipped.
                if (!IsFinite(y0) || !IsFinite(y1))
                {
                    continue;
                }

                double x0 = width * (i - 1.0) / chart.Iterations;
                double x1 = width * i / chart.Iterations;
                double t0 = MapY(y0, chart, settings);
                double t1 = MapY(y1, chart, settings);
                // Segments are clipped to 0..1 in mapped height only, and segments wholly above or
                // below are dropped; X needs no clipping because count already stops at
                // Iterations.
                if (!ClipVertical(ref x0, ref t0, ref x1, ref t1))
                {
                    continue;
                }

                args.Display.DrawLine(
                    new Line(plane.PointAt(x0, height * t0), plane.PointAt(x1, height * t1)),
                    series.Color,
                    thickness);
            }
        }
    }

    private static void DrawFrameAndTicks(
        IGH_PreviewArgs args,
        Plane plane,
        double width,
        double height,
        LineChartDefinition chart,
        LineChartSettings settings,
        IEnumerable<double> xTicks,
        IEnumerable<double> yTicks,
        double fontHeight)
    {
        Point3d bottomLeft = plane.PointAt(0.0, 0.0);
        Point3d bottomRight = plane.PointAt(width, 0.0);
        Point3d topRight = plane.PointAt(width, height);
        Point3d topLeft = plane.PointAt(0.0, height);
        args.Display.DrawLines(
        [
            new Line(bottomLeft, bottomRight),
            new Line(bottomRight, topRight),
            new Line(topRight, topLeft),
            new Line(topLeft, bottomLeft)
        ], FrameColor, 2);

        // Tick marks point inward from both opposite edges of the frame.
        double tick = fontHeight * 0.55;
        // These steps match the ones GetNiceTicks used for 8 X and 5 Y ticks, so label decimals
        // follow the tick spacing.
        double xStep = GetNiceStep(chart.Iterations, 8);
        foreach (double value in xTicks)
        {
            double x = width * value / chart.Iterations;
            args.Display.DrawLines(
            [
                new Line(plane.PointAt(x, 0.0), plane.PointAt(x, tick)),
                new Line(plane.PointAt(x, height), plane.PointAt(x, height - tick))
            ], FrameColor, 1);
            // X labels sit 0.85 font heights below the body, centered on their tick.
            DrawText(args, FormatTick(value, xStep), plane, x, -fontHeight * 0.85, fontHeight,
                TextHorizontalAlignment.Center, TextVerticalAlignment.Middle);
        }

        double yStep = GetNiceStep(chart.YMaximum - chart.YMinimum, 5);
        foreach (double value in yTicks)
        {
            double y = height * MapY(value, chart, settings);
            args.Display.DrawLines(
            [
                new Line(plane.PointAt(0.0, y), plane.PointAt(tick, y)),
                new Line(plane.PointAt(width, y), plane.PointAt(width - tick, y))
            ], FrameColor, 1);
            // Y labels are right-aligned 0.75 font heights left of the body, within the space
            // GetLeftMargin reserves.
            DrawText(args, FormatTick(value, yStep), plane, -fontHeight * 0.75, y, fontHeight,
                TextHorizontalAlignment.Right, TextVerticalAlignment.Middle);
        }
    }

    private static void DrawLabels(
        IGH_PreviewArgs args,
        Plane plane,
        double width,
        double height,
        LineChartDefinition chart,
        double fontHeight,
        double topMargin)
    {
        // The title is centered in the top margin band, 0.55 of the way up it.
        DrawText(args, chart.Title, plane, width * 0.5, height + topMargin * 0.55, fontHeight * 1.2,
            TextHorizontalAlignment.Center, TextVerticalAlignment.Middle);
        DrawText(args, chart.XUnit, plane, width * 0.5, -fontHeight * 2.3, fontHeight * 1.15,
            TextHorizontalAlignment.Center, TextVerticalAlignment.Middle);

        // The Y unit plane's X axis runs along the chart's Y axis and its Y axis along the
        // negative X axis, so the text reads upward along the left edge, 3.4 font heights out.
        Plane rotated = new(plane.PointAt(-fontHeight * 3.4, height * 0.5), plane.YAxis, -plane.XAxis);
        args.Display.Draw3dText(chart.YUnit, FrameColor, rotated, fontHeight * 1.15, FontFace,
            false, false, TextHorizontalAlignment.Center, TextVerticalAlignment.Middle);
    }

    private static void DrawLegend(
        IGH_PreviewArgs args,
        Plane plane,
        double width,
        double height,
        LineChartDefinition chart,
        double fontHeight)
    {
        // Legend entries start in the top-left corner inside the chart body and flow right in
        // rows.
        double rowHeight = fontHeight * 1.45;
        double y = height - rowHeight * 0.85;
        double x = fontHeight * 0.8;
        foreach (LineChartSeries series in chart.Series)
        {
            // Width is estimated from character count: 4 font heights for the sample line and gap
            // plus 0.58 per character, at least 4; a name like "Loss" takes 8 font heights.
            double itemWidth = fontHeight * (4.0 + Math.Max(4.0, series.Name.Length * 0.58));
            // x > fontHeight holds only after the first entry of a row, so the first entry is
            // never moved down, even when it is wider than the chart.
            if (x > fontHeight && x + itemWidth > width)
            {
                x = fontHeight * 0.8;
                y -= rowHeight;
            }

            double lineLength = fontHeight * 2.3;
            args.Display.DrawLine(new Line(plane.PointAt(x, y), plane.PointAt(x + lineLength, y)),
                series.Color, Math.Max(1, (int)Math.Round(series.Width)));
            DrawText(args, series.Name, plane, x + lineLength + fontHeight * 0.55, y, fontHeight * 1.08,
                TextHorizontalAlignment.Left, TextVerticalAlignment.Middle);
            x += itemWidth;
        }
    }

    private static void DrawText(
        IGH_PreviewArgs args,
        string text,
        Plane plane,
        double x,
        double y,
        double height,
        TextHorizontalAlignment horizontal,
        TextVerticalAlignment vertical)
    {
        // Plane is a value type, so moving the copy's origin leaves the caller's plane unchanged.
        Plane local = plane;
        local.Origin = plane.PointAt(x, y);
        args.Display.Draw3dText(text, FrameColor, local, height, FontFace, false, false, horizontal, vertical);
    }

    private static Plane GetDisplayPlane(LineChartDefinition chart, IGH_PreviewArgs args)
    {
        if (chart.FixedPlane is { IsValid: true } fixedPlane)
        {
            return fixedPlane;
        }

        // The plane takes the camera's X and Y axes, so the chart faces the viewer wherever the
        // anchor is.
        Vector3d right = args.Viewport.CameraX;
        Vector3d up = args.Viewport.CameraY;
        return new Plane(chart.Anchor, right, up);
    }

    private static bool TryGetScreenAnchoredDisplay(
        LineChartDefinition chart,
        LineChartSettings settings,
        IGH_PreviewArgs args,
        out Plane plane,
        out double pixelsPerUnit)
    {
        plane = Plane.Unset;
        pixelsPerUnit = 1.0;

        Rectangle bounds = args.Viewport.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        // Start from the inset lower-left viewport corner, then shift by the
        // label margins so the chart body and its labels stay on screen.
        double originX = bounds.Left + ScreenAnchorMargin;
        // Screen Y grows downward, so the lower-left inset is Bottom minus the margin.
        double originY = bounds.Bottom - ScreenAnchorMargin;

        if (!args.Viewport.GetFrustumLine(originX, originY, out Line initialRay))
        {
            return false;
        }

        // The anchor is taken 1 percent of the way along the frustum line from its start, and the
        // scale there turns pixel margins into world units.
        Point3d initialAnchor = initialRay.PointAt(0.01);
        if (!args.Viewport.GetWorldToScreenScale(initialAnchor, out pixelsPerUnit) ||
            !IsFinite(pixelsPerUnit) || pixelsPerUnit <= 1.0E-9)
        {
            return false;
        }

        // This first scale sizes the label margins, which then move the origin right and up in
        // pixels; a second ray and scale at the moved point give the final plane, so the body's
        // corner sits there and its labels stay inside the inset.
        double fontHeight = Math.Max(1.0E-6, settings.FontSize / pixelsPerUnit);
        double leftMargin = GetLeftMargin(chart, fontHeight);
        double bottomMargin = fontHeight * 3.4;
        originX += leftMargin * pixelsPerUnit;
        originY -= bottomMargin * pixelsPerUnit;

        if (!args.Viewport.GetFrustumLine(originX, originY, out Line ray))
        {
            return false;
        }

        Point3d anchor = ray.PointAt(0.01);
        if (!args.Viewport.GetWorldToScreenScale(anchor, out pixelsPerUnit) ||
            !IsFinite(pixelsPerUnit) || pixelsPerUnit <= 1.0E-9)
        {
            return false;
        }

        // Built from the camera axes, so the plane faces the viewer as in the world-anchored case.
        plane = new Plane(anchor, args.Viewport.CameraX, args.Viewport.CameraY);
        return plane.IsValid;
    }

    private static double GetLeftMargin(LineChartDefinition chart, double fontHeight)
    {
        // Only the labels of the range ends are measured. For 0..48 the step is 10, the labels are
        // "0" and "48", and 1.8 + 2 × 0.58 = 2.96 is raised to the floor of 4.2 font heights.
        string lowest = FormatTick(chart.YMinimum, GetNiceStep(chart.YMaximum - chart.YMinimum, 5));
        string highest = FormatTick(chart.YMaximum, GetNiceStep(chart.YMaximum - chart.YMinimum, 5));
        int maxCharacters = Math.Max(lowest.Length, highest.Length);
        return fontHeight * Math.Max(4.2, 1.8 + maxCharacters * 0.58);
    }

    private static double MapY(double value, LineChartDefinition chart, LineChartSettings settings)
    {
        // The log branch needs settings and a positive strength; otherwise values map linearly.
        bool log = settings is not null && settings.UseLogScale && settings.LogStrength > 1.0E-9;
        double lowest = log ? LogTransform(chart.YMinimum, settings!.LogStrength) : chart.YMinimum;
        double highest = log ? LogTransform(chart.YMaximum, settings!.LogStrength) : chart.YMaximum;
        double transformed = log ? LogTransform(value, settings!.LogStrength) : value;
        // Returns the value's fraction of the range, unclamped: with strength 1 and range 0..99 a
        // value of 9 gives ln 10 / ln 100 = 0.5. The divisor is held above 1e-12 for an empty
        // range.
        return (transformed - lowest) / Math.Max(1.0E-12, highest - lowest);
    }

    private static double LogTransform(double value, double strength)
    {
        // Signed ln(1 + s|v|) keeps zero at zero and mirrors negatives, so ranges that cross zero
        // still map in order.
        return Math.Sign(value) * Math.Log(1.0 + strength * Math.Abs(value));
    }

    private static List<double> GetNiceTicks(double minimum, double maximum, int targetCount)
    {
        List<double> result = [];
        // Example: 0..140 with 8 targets gives raw step 17.5, nice step 20, and ticks 0, 20, ...
        // 140.
        double step = GetNiceStep(maximum - minimum, targetCount);
        double first = Math.Ceiling(minimum / step) * step;
        // The small tolerance keeps the maximum as a tick despite rounding drift from repeated
        // addition.
        for (double value = first; value <= maximum + step * 1.0E-8; value += step)
        {
            // Values within a tiny fraction of a step of zero become exactly 0, so that label
            // reads as plain zero; the list stops after 101 entries.
            result.Add(Math.Abs(value) < step * 1.0E-10 ? 0.0 : value);
            if (result.Count > 100)
            {
                break;
            }
        }

        return result;
    }

    private static double GetNiceStep(double span, int targetCount)
    {
        // Chooses 1, 2, 2.5, 5 or 10 times a power of ten, at or above span/targetCount; a zero,
        // NaN or infinite span gives 1.
        double raw = Math.Abs(span) / Math.Max(1, targetCount);
        if (!IsFinite(raw) || raw <= 1.0E-12)
        {
            return 1.0;
        }

        double exponent = Math.Floor(Math.Log10(raw));
        double scale = Math.Pow(10.0, exponent);
        double fraction = raw / scale;
        // Example: raw 17.5 has scale 10 and fraction 1.75, which rounds up to 2, giving 20.
        double nice = fraction <= 1.0 ? 1.0 : fraction <= 2.0 ? 2.0 : fraction <= 2.5 ? 2.5 : fraction <= 5.0 ? 5.0 : 10.0;
        return nice * scale;
    }

    private static string FormatTick(double value, double step)
    {
        // 250000 formats as "2.5E+5" and 0.0002 as "2E-4"; zero uses the fixed form.
        if (Math.Abs(value) >= 100000.0 || (Math.Abs(value) > 0.0 && Math.Abs(value) < 0.001))
        {
            return value.ToString("0.###E+0", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Uses one more decimal than the step's decade. For example, step 0.2 gives 2 decimals,
        // and 0.40 is trimmed to "0.4"; step 2.5 gives 1, and a whole step none. Very large or
        // tiny values switch to exponent form instead.
        int decimals = step >= 1.0 && step == Math.Floor(step) ? 0 : Math.Min(8, Math.Max(0, (int)Math.Ceiling(-Math.Log10(step)) + 1));
        string formatted = value.ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture);
        return decimals == 0 ? formatted : formatted.TrimEnd('0').TrimEnd('.');
    }

    private static int AutomaticRoundingExponent(double value)
    {
        double magnitude = Math.Abs(value);
        if (!IsFinite(magnitude) || magnitude <= 1.0E-12)
        {
            return 0;
        }

        // One decade below the value's magnitude, held to -12..12: 44.6 gives 0 and 137 gives 1;
        // zero or non-finite input gives 0.
        return Math.Max(-12, Math.Min(12, (int)Math.Floor(Math.Log10(magnitude)) - 1));
    }

    private static double SafePowerOfTen(int exponent)
    {
        // Clamps like AutomaticRoundingExponent, so a caller's exponent cannot push the interval
        // past 1e12 or below 1e-12.
        return Math.Pow(10.0, Math.Max(-12, Math.Min(12, exponent)));
    }

    /// <summary>
    /// Works on mapped heights, where the chart body spans 0..1.
    /// </summary>
    private static bool ClipVertical(ref double x0, ref double y0, ref double x1, ref double y1)
    {
        // Both ends beyond the same bound means the segment misses the body entirely.
        if ((y0 < 0.0 && y1 < 0.0) || (y0 > 1.0 && y1 > 1.0))
        {
            return false;
        }

        // A flat segment has no crossing to solve for, so it is kept only if it lies inside.
        if (Math.Abs(y1 - y0) <= 1.0E-14)
        {
            return y0 >= 0.0 && y0 <= 1.0;
        }

        // An outside start moves to where the segment crosses the bound: (0, -0.5) to (1, 0.5)
        // starts again at (0.5, 0).
        if (y0 < 0.0 || y0 > 1.0)
        {
            double ny = y0 < 0.0 ? 0.0 : 1.0;
            double t = (ny - y0) / (y1 - y0);
            x0 += t * (x1 - x0);
            y0 = ny;
        }

        if (y1 < 0.0 || y1 > 1.0)
        {
            double ny = y1 < 0.0 ? 0.0 : 1.0;
            // t is measured on the already shortened segment, which lies on the same line, so the
            // end lands on the crossing; a segment from below to above gets both ends moved.
            double t = (ny - y0) / (y1 - y0);
            x1 = x0 + t * (x1 - x0);
            y1 = ny;
        }

        return true;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static readonly Color GridColor = Color.FromArgb(210, 210, 210);
    private static readonly Color FrameColor = Color.FromArgb(18, 12, 12);
    private static readonly Color BackgroundColor = Color.White;

    // Mostly transparent white panel behind screen-anchored charts.
    private static readonly Color ScreenBackgroundColor = Color.FromArgb(38, 255, 255, 255);
}
