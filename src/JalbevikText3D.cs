/*
 * Renders the word JALBEVIK as extruded 3D lettering. The constructor outlines each letter once
 * into normalized polygons. Draw then rotates them by time-driven yaw, pitch and roll, projects
 * them in perspective and paints them back to front. Each letter yields one front cap plus one
 * quad per contour edge, and those quads form side walls between depths -0.04 and 0.04. The faces
 * are collected as Face records, sorted by average depth and drawn into a frozen DrawingGroup that
 * goes to the caller's context.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ValnoTia;

/// <summary>True 3D variant of the glyph treatment. Each glyph is vector outlined, thickened into side walls and projected by an internal transform.</summary>
sealed class JalbevikText3D
{
    /// <summary>
    /// Points are stored per letter, then per contour, in word-normalized units. X spans roughly
    /// -0.5 to 0.5 across the whole word, and y is centred on each letter's own bounds and divided
    /// by the same total width.
    /// </summary>
    readonly Point[][][] glyphs;

    public JalbevikText3D()
    {
        Typeface typeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal);
        FormattedText Measure(string value) => new(value, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 96, Brushes.White, 1);
        // The total is summed from single-letter widths, matching the per-letter cursor advance in
        // PathFor, so the normalized word stays centred on x = 0.
        double totalWidth = "JALBEVIK".Sum(letter => Measure(letter.ToString()).WidthIncludingTrailingWhitespace), cursor = 0;
        // PathFor reads and advances cursor, so it must run on the letters in order. The Select
        // below is enumerated exactly once, in sequence, by ToArray.
        Point[][] PathFor(char letter)
        {
            FormattedText text = Measure(letter.ToString());
            // Flattening with an absolute tolerance of 0.16 at size 96 turns every curve into
            // polylines, so only polyline and line segments need reading below.
            PathGeometry geometry = text.BuildGeometry(new Point(cursor, 0)).GetFlattenedPathGeometry(0.16, ToleranceType.Absolute);
            cursor += text.WidthIncludingTrailingWhitespace;
            Rect bounds = geometry.Bounds;
            return geometry.Figures.Select(figure =>
            {
                List<Point> points = [figure.StartPoint];
                foreach (PathSegment segment in figure.Segments)
                {
                    if (segment is PolyLineSegment line) points.AddRange(line.Points);
                    else if (segment is LineSegment end) points.Add(end.Point);
                }
                // Example: with totalWidth 600, a point at x 300 maps to 0 and one at x 0 maps to
                // -0.5. Contours left with fewer than three points are then dropped because they
                // enclose no area.
                return points.Select(p => new Point((p.X - totalWidth / 2) / totalWidth, (p.Y - bounds.Top - bounds.Height / 2) / totalWidth)).ToArray();
            }).Where(points => points.Length >= 3).ToArray();
        }
        glyphs = "JALBEVIK".Select(PathFor).ToArray();
    }

    /// <summary>
    /// Moves the word's screen centre along two summed sines per axis. The horizontal factor ranges
    /// from about -0.11 to 1.11 of the width, so the word can drift partly off screen.
    /// </summary>
    internal static Point Center(Size size, double time) => new(
        size.Width * (0.5 + 0.52 * Math.Sin(time * 0.047) + 0.09 * Math.Sin(time * 0.119)),
        size.Height * (0.5 + 0.44 * Math.Sin(time * 0.039 + 0.1) + 0.08 * Math.Sin(time * 0.127 - 0.8)));

    public void Draw(DrawingContext context, Size size, double time, double hue, double saturation)
    {
        // Yaw grows without bound so the word keeps spinning, while pitch and roll only sway
        // around small angles.
        double yaw = 0.30 + time * 0.34, pitch = -0.18 + 0.16 * Math.Sin(time * 0.27), roll = 0.07 * Math.Sin(time * 0.21);
        // Applies yaw about Y, then pitch about X, then roll about Z. A different order gives a
        // different orientation.
        Vector3D Rotate(double x, double y, double z)
        {
            double xa = x * Math.Cos(yaw) + z * Math.Sin(yaw), za = -x * Math.Sin(yaw) + z * Math.Cos(yaw);
            double ya = y * Math.Cos(pitch) - za * Math.Sin(pitch);
            za = y * Math.Sin(pitch) + za * Math.Cos(pitch);
            return new(xa * Math.Cos(roll) - ya * Math.Sin(roll), xa * Math.Sin(roll) + ya * Math.Cos(roll), za);
        }
        (Point Point, double Depth) Project(Point p, double z)
        {
            Vector3D v = Rotate(p.X, p.Y, z);
            const double focal = 1.7;
            // Perspective divide with focal length 1.7: a larger rotated Z shrinks the point
            // toward the origin, so a larger depth means farther away, which the back-to-front
            // sort relies on.
            return (new Point(v.X / (focal + v.Z), v.Y / (focal + v.Z)), v.Z);
        }
        Point origin = Center(size, time);
        // Example: for 1120 by 700, scale is min(1321.6, 1435) = 1321.6, so one normalized unit
        // spans about 1322 pixels before perspective.
        double scale = Math.Min(size.Width * 1.18, size.Height * 2.05);
        (Point Point, double Depth) Screen(Point p, double z)
        {
            (Point q, double depth) = Project(p, z);
            return (new Point(origin.X + q.X * scale, origin.Y + q.Y * scale), depth);
        }
        List<Face> faces = [];
        double sideHue = hue + 8;
        // Places the single drawn cap on whichever end face is toward the viewer. When local +Z
        // points away, the near face is at -0.04.
        double capDepth = Rotate(0, 0, 1).Z > 0 ? -0.04 : 0.04;
        (Point Point, double Depth) CapPoint(Point p) => Screen(p, capDepth);
        foreach (Point[][] contours in glyphs)
        {
            // Even-odd filling lets inner contours, such as the counters of A and B, cut holes in
            // the cap.
            StreamGeometry frontGeometry = new() { FillRule = FillRule.EvenOdd };
            List<double> depths = [];
            using (StreamGeometryContext stream = frontGeometry.Open())
            {
                foreach (Point[] contour in contours)
                {
                    (Point Point, double Depth)[] projected = contour.Select(CapPoint).ToArray();
                    stream.BeginFigure(projected[0].Point, true, true);
                    foreach ((Point point, _) in projected.Skip(1)) stream.LineTo(point, true, false);
                    depths.AddRange(projected.Select(p => p.Depth));
                }
            }
            frontGeometry.Freeze();
            // The cap's depth is the mean over all its projected points; its light value of 1.0 is
            // never used for fill.
            faces.Add(new Face(frontGeometry, depths.Average(), 1.0, true));
            foreach (Point[] contour in contours)
            {
                for (int i = 0; i < contour.Length; i++)
                {
                    Point a = contour[i], b = contour[(i + 1) % contour.Length];
                    Vector edge = b - a;
                    if (edge.Length < 0.00001) continue;
                    // This is the edge direction turned a quarter turn in the letter plane, then
                    // rotated with the word. Which side it faces depends on the contour's winding.
                    Vector3D sideNormal = Rotate(edge.Y / edge.Length, -edge.X / edge.Length, 0);
                    // Shades the wall by a dot product with a fixed light direction, clamped to
                    // 0.14 to 0.85 so no wall turns fully black or white.
                    double light = Math.Clamp(0.35 + (-sideNormal.X * 0.3 - sideNormal.Y * 0.55 - sideNormal.Z * 0.6) * 0.5, 0.14, 0.85);
                    (Point Point, double Depth)[] side = [Screen(a, -0.04), Screen(b, -0.04), Screen(b, 0.04), Screen(a, 0.04)];
                    faces.Add(new Face(VisualEffects.Path(side.Select(p => p.Point).ToArray(), true), side.Average(p => p.Depth), light, false));
                }
            }
        }
        LinearGradientBrush metal = new()
        {
            StartPoint = new Point(0.15, 0),
            EndPoint = new Point(0.85, 1)
        };
        foreach ((double offset, double value, double saturationFactor) in new[] { (0.0, 0.9, 0.4), (0.22, 0.85, 0.1), (0.43, 1.0, 0.8), (0.48, 0.28, 1.0), (0.68, 0.7, 0.65), (0.88, 1.0, 0.25), (1.0, 0.4, 0.9) })
        {
            metal.GradientStops.Add(new GradientStop(ThemePalette.Color(hue, saturation * saturationFactor, value), offset));
        }
        metal.Freeze();
        DrawingGroup drawing = new();
        using (DrawingContext dc = drawing.Open())
        {
            // This glow pass runs before the sorted faces, so the wide stroke around each cap ends
            // up beneath every face.
            foreach (Face face in faces.Where(f => f.Cap))
            {
                dc.DrawGeometry(null, new Pen(ThemePalette.Brush(hue, saturation, 1, 0.075), 9), face.Geometry);
            }
            // Painter's order: the largest depth, the farthest face, is drawn first.
            foreach (Face face in faces.OrderByDescending(f => f.Depth))
            {
                Brush fill = face.Cap
                    ? metal
                    : ThemePalette.Brush(sideHue, saturation * 0.75, face.Light);
                // Stroking each face with its own fill covers anti-aliased seams between
                // neighbouring wall quads and caps.
                dc.DrawGeometry(fill, new Pen(fill, 0.45), face.Geometry);
                if (face.Cap) dc.DrawGeometry(null, new Pen(ThemePalette.Brush(hue, saturation * 0.15, 1, 0.65), 0.65), face.Geometry);
            }
        }
        drawing.Freeze();
        context.DrawDrawing(drawing);
    }

    sealed record Face(Geometry Geometry, double Depth, double Light, bool Cap);
}
