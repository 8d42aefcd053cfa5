/*
 * Animates a storm: a gradient sky whose brightness follows the summed flash of live bolts, seven
 * drifting glow clouds, and bolts drawn as a wide glow under a thin core. Advance only moves the
 * clock. Draw creates every strike that has come due by the current time, drops bolts older than
 * .9 s and draws the rest. Strike builds each bolt as recursively forked polylines in unit
 * coordinates, and they are scaled to the canvas only when drawn.
 */
using System.Windows;
using System.Windows.Media;

namespace ValnoTia;

/// <summary>A stormy sky that always glows, with drifting clouds and branching bolts that strike and fade.</summary>
internal sealed class LightningEffect
{
    /// <summary>
    /// Branches hold unit-space points with the main channel first. Start is the scheduled strike
    /// time, so a late frame still ages the bolt from when it was due.
    /// </summary>
    private sealed record Bolt(Point[][] Branches, double Start);

    private const double BoltSeconds = .9;
    private readonly Random random = new();
    private readonly List<Bolt> bolts = [];
    private double time;
    private double nextStrike;

    internal void Activate()
    {
        time = 0;
        // The first strike comes .05 s after activation.
        nextStrike = .05;
        bolts.Clear();
    }

    internal void Advance(double seconds) => time += seconds;

    internal void Draw(DrawingContext context, Size size, double hue, double saturation, double density)
    {
        // Advance knows no density, so the strikes, more frequent with density, are timed here against its clock.
        while (time >= nextStrike)
        {
            bolts.Add(new Bolt(Strike(), nextStrike));
            // Gaps are .25 to 2.45 s divided by density, with density below .2 treated as .2, so
            // density 1 averages 1.35 s.
            nextStrike += (.25 + random.NextDouble() * 2.2) / Math.Max(density, .2);
        }
        bolts.RemoveAll(bolt => time - bolt.Start > BoltSeconds);
        // Flash values of overlapping bolts add, so the sum can exceed 1.
        var flash = bolts.Sum(bolt => Flicker(time - bolt.Start));

        context.DrawRectangle(new LinearGradientBrush(ThemePalette.Color(hue, saturation * .8, .08 + .25 * flash),
            ThemePalette.Color(hue, saturation * .6, .32 + .3 * flash), new Point(0, 0), new Point(0, 1)), null, new Rect(size));
        for (var cloud = 0; cloud < 7; cloud++)
        {
            // Clouds are spaced by .381966 and drift at their own speeds; the 1.4 span and -.2
            // shift map a 0..1 position to -20%..120% of the width.
            var x = VisualEffects.Fraction(cloud * .381966 + time * (.012 + cloud * .003)) * 1.4 - .2;
            var y = .12 + .1 * Math.Sin(cloud * 2.1 + time * .2);
            var glow = VisualEffects.Glow(ThemePalette.Color(hue + cloud * 6 - 18, saturation * .5, .55 + .4 * flash, .35), 1);
            context.DrawEllipse(glow, null, new Point(x * size.Width, y * size.Height), size.Width * .22, size.Height * .16);
        }

        var scale = new Vector(size.Width, size.Height);
        foreach (var bolt in bolts)
        {
            var light = Flicker(time - bolt.Start);
            // A bolt in a dark moment of its flicker is skipped.
            if (light <= .01) continue;
            var main = Math.Max(1.5, Math.Min(size.Width, size.Height) * .004);
            for (var branch = 0; branch < bolt.Branches.Length; branch++)
            {
                var points = bolt.Branches[branch].Select(p => new Point(p.X * scale.X, p.Y * scale.Y)).ToArray();
                var path = VisualEffects.Path(points, false);
                // Forks are drawn at 45% of the main channel's width.
                var width = branch == 0 ? main : main * .45;
                // Each branch is stroked twice: first a glow seven times as wide, then the core
                // with the saturation cut to a quarter.
                context.DrawGeometry(null, new Pen(ThemePalette.Brush(hue, saturation, 1, .25 * light), width * 7) { LineJoin = PenLineJoin.Round }, path);
                context.DrawGeometry(null, new Pen(ThemePalette.Brush(hue, saturation * .25, 1, light), width) { LineJoin = PenLineJoin.Round }, path);
            }
        }
    }

    /// <summary>The brightness of a bolt some seconds after it struck: a flash, a flicker, then a fade.</summary>
    private static double Flicker(double age) =>
        age < .06 ? 1 : Math.Max(0, 1 - age / BoltSeconds) * (.55 + .45 * Math.Cos(age * 38));

    /// <summary>A jagged bolt from above the sky to the ground, with forks, in unit coordinates.</summary>
    private Point[][] Strike()
    {
        List<Point[]> branches = [];
        // Grow walks down from a point in random steps, may fork at each step, and adds its
        // polyline only after all of its forks.
        void Grow(Point from, double drift, double length, int depth)
        {
            List<Point> points = [from];
            var point = from;
            // The walk stops after the requested vertical length or just past the bottom edge at
            // 1.02.
            while (point.Y < from.Y + length && point.Y < 1.02)
            {
                // Each step drops .015 to .045 and shifts sideways by the drift plus up to ±.025
                // of jitter.
                point += new Vector(drift + (random.NextDouble() - .5) * .05, .015 + random.NextDouble() * .03);
                points.Add(point);
                // The main channel forks with chance .12 per step and a first fork with chance
                // .07; forks of a fork never fork, so depth stays at most 2.
                if (depth < 2 && random.NextDouble() < .12 - depth * .05)
                    Grow(point, (random.NextDouble() - .5) * .08, length * .35, depth + 1);
            }
            // Children finish before their parent, so the main channel is inserted at index 0 to
            // stay first, where Draw gives it full width.
            branches.Insert(depth == 0 ? 0 : branches.Count, points.ToArray());
        }
        // The bolt starts just above the top, 10% to 90% of the way across, with a small drift and
        // a length of .75 to 1.05.
        Grow(new Point(.1 + random.NextDouble() * .8, -.02), (random.NextDouble() - .5) * .02, .75 + random.NextDouble() * .3, 0);
        return branches.ToArray();
    }
}
