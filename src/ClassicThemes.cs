/*
 * Draws three animations that share one clock. Ribbons are twisting bands traced from RibbonEffect
 * samples, Mystify is two six-cornered outlines trailing fading echoes, and Text3D draws metal
 * orbs with JalbevikText3D on top. Advance scales the elapsed seconds by speed before adding them
 * to the clock, and it moves the orbs only while Text3D is the theme. Draw dispatches on the
 * theme. Ribbon brushes and seam pens are cached per ribbon and segment, and they are rebuilt only
 * when hue or saturation change.
 */
using System.Windows;
using System.Windows.Media;

namespace ValnoTia;

/// <summary>Draws the classic themes: Ribbons, Mystify, and the 3D JALBEVIK logo among metal orbs.</summary>
internal sealed class ClassicThemes
{
    private const int Vertices = 6;
    private const int Segments = 48;
    private const double SegmentSeconds = .06;
    private const int MaxRibbons = 6;
    private readonly MetalOrbs orbs = new();
    /// <summary>
    /// Holds Segments + 1 points so that all 48 segments have both ends; it is refilled for each
    /// ribbon every frame.
    /// </summary>
    private readonly (Point Point, double Width)[] samples = new (Point, double)[Segments + 1];
    private readonly Point[] corners = new Point[Vertices];
    /// <summary>
    /// One brush and one seam pen per ribbon and segment, so the band loop creates neither.
    /// </summary>
    private readonly SolidColorBrush[,] bands = new SolidColorBrush[MaxRibbons, Segments];
    private readonly Pen[,] seams = new Pen[MaxRibbons, Segments];
    private JalbevikText3D? text;
    private double time;
    private double cachedHue = -1;
    private double cachedSaturation = -1;

    internal void Activate() => time = 0;

    internal void Advance(double seconds, double speed, double density, DisplayTheme theme)
    {
        time += seconds * speed;
        // Orbs are not reset by Activate and move only under Text3D, so they continue from their
        // last state when that theme returns.
        if (theme == DisplayTheme.Text3D) orbs.Advance(seconds * speed, density);
    }

    internal void Draw(DrawingContext context, Size size, DisplayTheme theme, double hue, double saturation, double density)
    {
        switch (theme)
        {
            case DisplayTheme.Ribbons: DrawRibbons(context, size, hue, saturation, density); break;
            case DisplayTheme.Mystify: DrawMystify(context, size, hue, saturation, density); break;
            case DisplayTheme.Text3D:
                orbs.Draw(context, size, hue, saturation, density);
                (text ??= new()).Draw(context, size, time, hue, saturation);
                break;
        }
    }

    /// <summary>A Mystify vertex: sums of sines that carry it a little past every screen edge.</summary>
    internal static Point MystifyPoint(Size size, double time, int shape, int vertex)
    {
        // k numbers the vertex across both shapes (0..11) and sets two rates: a steps from .11 by
        // .023 through k*7 % 12, and b from .13 by .025 through k*5 % 12. For k = 1 this gives a =
        // .271 and b = .255. Amplitudes .44 + .14 reach .58 from the centre, so a vertex ranges
        // from -8% to 108% of the size.
        var k = shape * Vertices + vertex;
        double a = .11 + .023 * (k * 7 % 12), b = .13 + .025 * (k * 5 % 12);
        return new Point(size.Width * (.5 + .44 * Math.Sin(time * a + k * 1.7) + .14 * Math.Sin(time * b * 2.3 + k)),
            size.Height * (.5 + .44 * Math.Sin(time * b + k * 2.9) + .14 * Math.Sin(time * a * 2.1 + k * .7)));
    }

    private void DrawMystify(DrawingContext context, Size size, double hue, double saturation, double density)
    {
        // Like the classic screen saver: each polygon trails echo copies of its earlier positions.
        var echoes = Math.Clamp((int)Math.Round(7 * density), 2, 14);
        for (var shape = 0; shape < 2; shape++)
        {
            var shapeHue = hue + shape * 60;
            // Echoes run oldest first, each .11 s further back, so the current outline (echo 0) is
            // drawn last and lies on top.
            for (var echo = echoes - 1; echo >= 0; echo--)
            {
                for (var vertex = 0; vertex < Vertices; vertex++)
                    corners[vertex] = MystifyPoint(size, time - echo * .11, shape, vertex);
                var polygon = VisualEffects.Path(corners, true);
                // Fade falls linearly with age: with 7 echoes, echo 0 gets 1 and echo 6 gets 1/7.
                var fade = 1 - echo / (double)echoes;
                // Only the current outline gets an extra 9-unit pen beneath its 2.5-unit line.
                if (echo == 0) context.DrawGeometry(null, new Pen(ThemePalette.Brush(shapeHue, saturation, 1, .2), 9), polygon);
                context.DrawGeometry(null, new Pen(ThemePalette.Brush(shapeHue, saturation, fade), echo == 0 ? 2.5 : 1.5), polygon);
            }
        }
    }

    private void DrawRibbons(DrawingContext context, Size size, double hue, double saturation, double density)
    {
        // The whole table of 288 brushes and pens (6 ribbons by 48 segments) is rebuilt only when
        // hue or saturation differ from the last build.
        if (cachedHue != hue || cachedSaturation != saturation)
        {
            for (var ribbon = 0; ribbon < MaxRibbons; ribbon++)
                for (var segment = 0; segment < Segments; segment++)
                {
                    var fade = 1 - segment / (double)Segments;
                    // Hue shifts 25 per ribbon around -25 and 1.5 per segment along it; the third
                    // value falls quadratically toward the tail, e.g. segment 24 has fade .5 and
                    // gets .1 + .9 * .25 = .325.
                    bands[ribbon, segment] = ThemePalette.Brush(hue + ribbon * 25 - 25 + segment * 1.5, saturation, .1 + .9 * fade * fade);
                    seams[ribbon, segment] = new Pen(bands[ribbon, segment], 1) { LineJoin = PenLineJoin.Round };
                    seams[ribbon, segment].Freeze();
                }
            cachedHue = hue;
            cachedSaturation = saturation;
        }
        var glowWidth = Math.Min(size.Width, size.Height) * .12;
        // Density 1 gives 3 ribbons, and the count is clamped between 1 and 6.
        var ribbons = Math.Clamp((int)Math.Round(3 * density), 1, MaxRibbons);
        for (var ribbon = 0; ribbon < ribbons; ribbon++)
        {
            for (var index = 0; index <= Segments; index++)
                samples[index] = RibbonEffect.Sample(size, time, ribbon, index * SegmentSeconds);

            // A soft glow under the front of the ribbon, fading in three steps.
            for (var part = 0; part < 3; part++)
            {
                // Three runs of 17 samples (0-16, 16-32 and 32-48) share their end points, so the
                // glow is continuous while its fourth value steps down .12, .085 and .05 toward
                // the tail.
                var points = samples[(part * 16)..(part * 16 + 17)].Select(s => s.Point).ToArray();
                var glow = new Pen(ThemePalette.Brush(hue + ribbon * 25 - 25, saturation, 1, .12 - part * .035), glowWidth)
                    { LineJoin = PenLineJoin.Round };
                context.DrawGeometry(null, glow, VisualEffects.Path(points, false));
            }

            // The twisting band itself, from the fading tail forward so the head lies on top.
            for (var segment = Segments - 1; segment >= 0; segment--)
            {
                // Each end of a segment uses its own normal, so adjacent quads share an edge; each
                // sample's Width sets the half-width there.
                var near = Normal(segment) * samples[segment].Width;
                var far = Normal(segment + 1) * samples[segment + 1].Width;
                Point[] quad = [samples[segment].Point + near, samples[segment + 1].Point + far,
                    samples[segment + 1].Point - far, samples[segment].Point - near];
                // Stroking each quad with a 1-unit pen of its own brush closes hairline gaps
                // between neighbouring quads.
                context.DrawGeometry(bands[ribbon, segment], seams[ribbon, segment], VisualEffects.Path(quad, true));
            }
        }
    }

    /// <summary>
    /// Gives the unit perpendicular at a sample from the chord between its neighbours, with indices
    /// clamped at both ends. A chord shorter than .001 falls back to (0, 1) instead of dividing by
    /// a near-zero length.
    /// </summary>
    private Vector Normal(int index)
    {
        var direction = samples[Math.Max(index - 1, 0)].Point - samples[Math.Min(index + 1, Segments)].Point;
        return direction.Length < .001 ? new Vector(0, 1) : new Vector(-direction.Y, direction.X) / direction.Length;
    }
}
