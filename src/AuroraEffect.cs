/*
 * Paints an aurora into a WPF DrawingContext as three layers: a vertical gradient sky, a fixed
 * field of twinkling stars, and up to eight bands of curtain quads. Advance moves a private clock
 * and Activate resets it. Draw reads that clock and rebuilds its frozen brushes only when hue or
 * saturation differ from the last build. For each star and each slice, Draw picks one of eight
 * pre-built brightness levels, so no brush is created per frame.
 */
using System.Windows;
using System.Windows.Media;

namespace ValnoTia;

/// <summary>Flowing curtains of light over a starry sky: each band is a row of vertical gradient slices
/// hanging from a sine-wave path, with brighter and dimmer rays along it.</summary>
internal sealed class AuroraEffect
{
    private const int Slices = 64;
    private const int Levels = 8;
    private const int MaxBands = 8;
    private readonly Point[] stars;
    /// <summary>
    /// Brushes are indexed by band and brightness level, and BuildBrushes fills all eight bands
    /// even when density draws fewer.
    /// </summary>
    private readonly Brush[,] curtains = new Brush[MaxBands, Levels];
    private readonly Brush[] starLights = new Brush[Levels];
    private Brush? sky;
    private double time;
    private double cachedHue = -1;
    private double cachedSaturation = -1;

    internal AuroraEffect()
    {
        // The fixed seed puts the 110 stars at the same unit positions on every run, with Y kept
        // within the top 85% of the height.
        var random = new Random(7331);
        stars = Enumerable.Range(0, 110).Select(_ => new Point(random.NextDouble(), random.NextDouble() * .85)).ToArray();
    }

    internal void Activate() => time = 0;
    internal void Advance(double seconds) => time += seconds;

    internal void Draw(DrawingContext context, Size size, double hue, double saturation, double density)
    {
        if (sky is null || cachedHue != hue || cachedSaturation != saturation) BuildBrushes(hue, saturation);
        context.DrawRectangle(sky, null, new Rect(size));
        var radius = Math.Max(.8, Math.Min(size.Width, size.Height) * .0014);
        for (var star = 0; star < stars.Length; star++)
        {
            // Each star twinkles at one of seven rates from 1.3 to 3.1 (star % 7 times .3), offset
            // in phase by its index; the 0..1 result picks a level, e.g. twinkle .5 gives
            // Math.Round(3.5) = 4.
            var twinkle = .5 + .5 * Math.Sin(time * (1.3 + star % 7 * .3) + star);
            context.DrawEllipse(starLights[(int)Math.Round(twinkle * (Levels - 1))], null,
                new Point(stars[star].X * size.Width, stars[star].Y * size.Height), radius, radius);
        }

        // Density 1 gives 4 bands, .1 still gives 1, and 2.5 or more caps at 8.
        var bands = Math.Clamp((int)Math.Round(4 * density), 1, MaxBands);
        for (var band = 0; band < bands; band++)
        {
            // The lower edge of the band at fraction x sits 4.5% of the height lower per band and
            // ripples under two sines that move with time.
            Point Bottom(double x) => new(x * size.Width, size.Height * (.42 + band * .045
                + .09 * Math.Sin(x * 7.3 + time * .31 + band * 1.7) + .04 * Math.Sin(x * 17.9 - time * .53 + band)));
            // Points upward (negative Y) by 12% to 32% of the height, so the curtain's top edge
            // waves independently of its bottom.
            Vector Hang(double x) => new(0, -size.Height * (.22 + .1 * Math.Sin(x * 11.1 + time * .47 + band * 2.3)));
            for (var slice = 0; slice < Slices; slice++)
            {
                // Right reaches one pixel (1/width) into the next slice so that neighbouring quads
                // overlap and leave no seam.
                double left = slice / (double)Slices, right = left + 1d / Slices + 1 / size.Width;
                // The 0..1 ray value selects a brightness level; the inner sine bends the pattern
                // so bright streaks drift unevenly along the band.
                var ray = .5 + .5 * Math.Sin(left * 57 + time * 1.1 + band * 3 + 1.8 * Math.Sin(left * 23 - time * .6));
                // Corners run top-left, top-right, bottom-right, bottom-left, and the curtain
                // brush's vertical gradient spans the quad's bounding box from top to bottom.
                Point[] quad = [Bottom(left) + Hang(left), Bottom(right) + Hang(right), Bottom(right), Bottom(left)];
                context.DrawGeometry(curtains[band, (int)Math.Round(ray * (Levels - 1))], null, VisualEffects.Path(quad, true));
            }
        }
    }

    private void BuildBrushes(double hue, double saturation)
    {
        var sky = new LinearGradientBrush(ThemePalette.Color(hue + 90, saturation * .7, .03),
            ThemePalette.Color(hue + 40, saturation * .6, .11), new Point(0, 0), new Point(0, 1));
        sky.Freeze();
        this.sky = sky;
        for (var level = 0; level < Levels; level++)
        {
            // Light rises from .25 at level 0 to 1 at level 7 in equal steps, and it scales the
            // stars and the curtain stops alike.
            var light = .25 + .75 * level / (Levels - 1);
            starLights[level] = ThemePalette.Brush(hue, saturation * .15, 1, light);
            for (var band = 0; band < MaxBands; band++)
            {
                // Bands cycle through hue offsets of -12, 0 and +12 by band % 3.
                var bandHue = hue + band % 3 * 12 - 12;
                var curtain = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
                curtain.GradientStops.Add(new GradientStop(ThemePalette.Color(bandHue + 150, saturation, .7, 0), 0));
                curtain.GradientStops.Add(new GradientStop(ThemePalette.Color(bandHue + 40, saturation, .8, .18 * light), .45));
                curtain.GradientStops.Add(new GradientStop(ThemePalette.Color(bandHue, saturation, 1, .55 * light), .9));
                curtain.GradientStops.Add(new GradientStop(ThemePalette.Color(bandHue, saturation * .6, 1, .2 * light), 1));
                // A frozen brush is read-only, so it can be reused every frame without change
                // tracking.
                curtain.Freeze();
                curtains[band, level] = curtain;
            }
        }
        cachedHue = hue;
        cachedSaturation = saturation;
    }
}
