using System.Windows;
using System.Windows.Media;

namespace ValnoTia;

/// <summary>Frozen geometries and brushes that the theme effects share.</summary>
internal static class VisualEffects
{
    /// <summary>A filled polyline through the points, closed back to the first point when asked.</summary>
    internal static Geometry Path(Point[] points, bool closed)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], true, closed);
            context.PolyLineTo(points[1..], true, true);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>A radial brush from the colour at its centre to transparent at its edge; fullness 0 fades
    /// linearly, 1 keeps the core full and softens only the rim (1 - r²), like an out-of-focus light.</summary>
    internal static Brush Glow(Color color, double fullness = 0)
    {
        var brush = new RadialGradientBrush();
        for (var step = 0; step <= 4; step++)
        {
            var offset = step / 4d;
            var alpha = color.A * (1 - Math.Pow(offset, 1 + fullness));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb((byte)Math.Round(alpha), color.R, color.G, color.B), offset));
        }
        brush.Freeze();
        return brush;
    }

    /// <summary>An open arc of the ellipse with radii (radius, radius × scale) about the origin, from start
    /// through sweep radians (clockwise on screen); a scale under 1 flattens it, like the rim of a drop.</summary>
    internal static Geometry Arc(double radius, double start, double sweep, double scale = 1)
    {
        Point At(double angle) => new(radius * Math.Cos(angle), radius * scale * Math.Sin(angle));
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(At(start), false, false);
            context.ArcTo(At(start + sweep), new Size(radius, radius * scale), 0, sweep > Math.PI,
                SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The fractional part of a value, in [0, 1) also for negative values.</summary>
    internal static double Fraction(double value)
    {
        var fraction = value - Math.Floor(value);
        return fraction < 1 ? fraction : 0;
    }
}
