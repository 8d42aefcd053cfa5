/*
 * Paints rain on glass: a cached background, thin falling streaks, then up to 360 droplets. The
 * background is drawn once into a frozen 960×540 image and rebuilt only when hue or saturation
 * changes. Each droplet is one shared unit lens shape, scaled and translated per drop and filled
 * with a flipped, magnified slice of that background so it appears to refract it. Time only
 * advances through Advance; Activate resets it, and Draw reads it to position streaks and drops.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ValnoTia;

internal sealed class RaindropEffect
{
    /// <summary>
    /// X, Y and Detail are fractions in 0–1; Speed is 0.025–0.165 of the screen height per time
    /// unit before scaling.
    /// </summary>
    private sealed record Drop(double X, double Y, double Detail, double Speed);

    private readonly Drop[] drops;
    private readonly Geometry lens;
    private DrawingImage? background;
    private double time;
    private double cachedHue = -1;
    private double cachedSaturation = -1;

    internal RaindropEffect()
    {
        var random = new Random();
        // Drops are created once per instance from an unseeded Random; Draw uses a
        // density-dependent prefix of them.
        drops = Enumerable.Range(0, 360).Select(_ => new Drop(random.NextDouble(), random.NextDouble(), random.NextDouble(), random.NextDouble() * 0.14 + 0.025)).ToArray();
        // The lens is in unit coordinates, roughly -1 to 1 on both axes, with its point at the top
        // and a rounded bottom; frozen so every drop can share it.
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(0, -1), true, true);
            context.BezierTo(new Point(.65, -.94), new Point(.96, -.15), new Point(.9, .42), true, false);
            context.BezierTo(new Point(.85, 1.15), new Point(-.85, 1.15), new Point(-.9, .42), true, false);
            context.BezierTo(new Point(-.96, -.15), new Point(-.65, -.94), new Point(0, -1), true, false);
        }
        geometry.Freeze();
        lens = geometry;
    }

    internal void Activate() => time = 0;
    internal void Advance(double seconds) => time += seconds;

    internal void Draw(DrawingContext context, Size size, double hue, double saturation, double density)
    {
        // The -1 sentinels force a build on the first Draw.
        if (background is null || cachedHue != hue || cachedSaturation != saturation)
            BuildBackground(hue, saturation);
        context.DrawImage(background!, new Rect(size));

        var wake = new Pen(ThemePalette.Brush(hue, saturation * .35, .9, .09), .65);
        // Streak count scales with density; each streak's vertical fraction grows by 0.55 per time
        // unit, so it crosses the screen in about 1.8 units.
        for (var i = 0; i < 95 * density; i++)
        {
            var start = new Point((VisualEffects.Fraction(i * .7548776662 - time * .02)) * size.Width,
                (VisualEffects.Fraction(i * .569840291 + time * .55)) * size.Height);
            context.DrawLine(wake, start, start + new Vector(-3, size.Height * .035));
        }

        // Example: density 1 draws 165 drops; the count is clamped to 25–360.
        var count = Math.Clamp((int)Math.Round(165 * density), 25, drops.Length);
        var shadow = new Pen(ThemePalette.Brush(hue, saturation, .025, .6), .14);
        var edge = new Pen(ThemePalette.Brush(hue, saturation * .12, 1, .65), .025);
        var highlight = ThemePalette.Brush(hue, saturation * .08, 1, .8);
        var surface = new LinearGradientBrush(
            ThemePalette.Color(hue, saturation * .5, 1, .035),
            ThemePalette.Color(hue, saturation * .25, .2, .22),
            new Point(.2, 0), new Point(.8, 1));

        for (var index = 0; index < count; index++)
        {
            var drop = drops[index];
            // Drops with Detail above .52 slide down at Speed × .38 and sway slightly; smaller
            // ones barely move (time × .001).
            var large = drop.Detail > .52;
            var position = VisualEffects.Fraction(drop.Y + (large ? time * drop.Speed * .38 : time * .001));
            var lateral = drop.X + (large ? Math.Sin(time * .7 + index) * .002 : 0);
            // Maps 0–1 onto -0.075 to 1.075 so drops enter and leave beyond the edges.
            var vertical = position * 1.15 - .075;
            // Example: on a 1920×1080 area, Detail 1 gives 1080 × .023 ≈ 24.8 px and Detail .5
            // gives 1080 × .008 ≈ 8.6 px.
            var baseSize = Math.Min(size.Width, size.Height) * (.003 + Math.Pow(drop.Detail, 2) * .02);
            var width = baseSize;
            var height = baseSize * (large ? 1.2 + drop.Detail * .45 : 1.05);
            var center = new Point(lateral * size.Width, vertical * size.Height);

            if (large)
            {
                // The trail reaches 2 to 7 drop heights above the centre.
                var trail = height * (2 + drop.Detail * 5);
                var tint = new LinearGradientBrush(ThemePalette.Color(hue, saturation * .3, 1, 0),
                    ThemePalette.Color(hue, saturation * .25, 1, .08), new Point(0, 0), new Point(0, 1));
                context.DrawLine(new Pen(tint, Math.Max(.7, width * .09)), center - new Vector(0, trail), center);
            }

            // Backgrounds are display-fixed, so each drop samples the corresponding
            // portion of the background instead of just fill/stroke-filtering itself.
            var viewboxWidth = width / size.Width * 4;
            // The sampled region is four drop sizes wide and tall, clamped inside the image; the
            // -1.35 scale about the centre inverts and enlarges it.
            var viewboxHeight = height / size.Height * 4;
            var refractedBackground = new ImageBrush(background!)
            {
                Viewbox = new Rect(Math.Clamp(lateral - viewboxWidth / 2, 0, 1 - viewboxWidth),
                    Math.Clamp(vertical - viewboxHeight / 2, 0, 1 - viewboxHeight), viewboxWidth, viewboxHeight),
                ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                Stretch = Stretch.Fill,
                RelativeTransform = new ScaleTransform(-1.35, -1.35, .5, .5)
            };

            // Maps lens unit coordinates onto the drop's pixel box; the two pushes are matched by
            // the two pops.
            context.PushTransform(new TranslateTransform(center.X, center.Y));
            context.PushTransform(new ScaleTransform(width, height));
            context.DrawGeometry(ThemePalette.Brush(hue, saturation * .3, .02, .5), shadow, lens);
            context.DrawGeometry(refractedBackground, null, lens);
            context.DrawGeometry(surface, null, lens);
            context.DrawGeometry(null, edge, VisualEffects.Arc(.82, .28, Math.PI * .72, .92));
            context.DrawEllipse(highlight, null, new Point(-.37, -.46), .12, .055);
            context.DrawGeometry(null, new Pen(ThemePalette.Brush(hue, saturation * .1, 1, .36), .025),
                VisualEffects.Arc(.78, Math.PI * 1.15, Math.PI * .35, 1));
            context.Pop();
            context.Pop();
        }
    }

    private void BuildBackground(double hue, double saturation)
    {
        // Drawn at a fixed 960×540 and stretched to the target size by DrawImage.
        var image = new DrawingGroup { ClipGeometry = new RectangleGeometry(new Rect(0, 0, 960, 540)) };
        using (var context = image.Open())
        {
            context.DrawRectangle(new LinearGradientBrush(ThemePalette.Color(hue, saturation * .75, .025, 1),
                ThemePalette.Color(hue, saturation * .55, .13, 1), new(0, 0), new(0, 1)), null, new Rect(0, 0, 960, 540));
            // A fixed seed keeps blob positions and sizes identical on every rebuild, so only the
            // colours change.
            var random = new Random(42691);
            for (var blob = 0; blob < 55; blob++)
            {
                var left = random.NextDouble() * 960;
                var top = 150 + random.NextDouble() * 390;
                var radius = 12 + random.NextDouble() * 65;
                // Every fifth blob's hue is shifted by 165 degrees; the rest vary within ±27.5
                // degrees.
                var glow = VisualEffects.Glow(ThemePalette.Color(hue + (blob % 5 == 0 ? 165 : (random.NextDouble() - .5) * 55),
                    saturation * .8, 1, .15 + random.NextDouble() * .35), 1);
                context.DrawEllipse(glow, null, new Point(left, top), radius * 1.6, radius * 1.6);
                if (blob % 3 == 0)
                    context.DrawEllipse(glow, null, new Point(left, 540 - (top - 400) * .3), radius * .4, radius * 2.5);
            }
            // Topped with a gradient that is darkest at the top and transparent at the bottom.
            context.DrawRectangle(new LinearGradientBrush(ThemePalette.Color(hue, saturation, .01, .2), Colors.Transparent,
                new Point(0, 0), new Point(0, 1)), null, new Rect(0, 0, 960, 540));
        }
        // Freezing makes the image immutable, so every drop's ImageBrush can reuse it.
        image.Freeze();
        background = new(image);
        background.Freeze();
        cachedHue = hue;
        cachedSaturation = saturation;
    }
}
