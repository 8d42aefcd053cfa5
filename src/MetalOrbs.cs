/*
 * Simulates and draws bouncing chrome spheres. Advance moves them with sub-stepped motion, wall
 * reflections and pairwise elastic collisions. Draw rescales them to the current surface and
 * stamps one cached unit-radius drawing per orb. Both calls bring the orb count in line with
 * density first. The area starts at 1120 by 700 and changes only when Draw receives a new
 * non-empty size, so Advance works in the last drawn size.
 */
using System.Windows;
using System.Windows.Media;

namespace ValnoTia;

sealed class MetalOrbs
{
    readonly Random random = new();
    readonly List<Orb> orbs = [];
    Size size = new(1120, 700);
    DrawingGroup? chrome;
    /// <summary>
    /// These record the palette the cached chrome was built for; the null check on chrome forces
    /// the first build.
    /// </summary>
    double paletteHue = -1, paletteSaturation = -1;

    public int Count => orbs.Count;
    /// <summary>
    /// Builds a new array of positions on every read.
    /// </summary>
    public IReadOnlyList<Point> Centers => orbs.Select(o => o.Position).ToArray();

    void SetCount(double density)
    {
        // Example: density 1.5 gives 12 orbs, and any density at or below 0.0625 still yields one,
        // up to a cap of 20. Extra orbs are removed from the end of the list, so the oldest ones
        // are kept.
        int target = Math.Clamp((int)Math.Round(density * 8), 1, 20);
        while (orbs.Count > target) orbs.RemoveAt(orbs.Count - 1);
        while (orbs.Count < target)
        {
            // Radius is 1.8 to 3.6 percent of the smaller side, and speed is 7 to 14 percent of it
            // per second. Each new orb starts fully inside the walls.
            double radius = Math.Min(size.Width, size.Height) * (0.018 + random.NextDouble() * 0.018);
            double angle = random.NextDouble() * Math.PI * 2;
            double speed = Math.Min(size.Width, size.Height) * (0.07 + random.NextDouble() * 0.07);
            orbs.Add(new Orb(
                new Point(radius + random.NextDouble() * (size.Width - radius * 2), radius + random.NextDouble() * (size.Height - radius * 2)),
                new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed), radius));
        }
    }

    public void Advance(double seconds, double density)
    {
        SetCount(density);
        const double maxStep = 1.0 / 50.0;
        // Example: 0.05 s becomes ceil(2.5) = 3 substeps of about 0.0167 s. Zero seconds still
        // runs one zero-length step, which still separates overlapping orbs.
        int substeps = Math.Max(1, (int)Math.Ceiling(seconds / maxStep));
        double d = seconds / substeps;
        for (int s = 0; s < substeps; s++)
        {
            foreach (Orb o in orbs)
            {
                o.Position += o.Velocity * d;
                // The orb is clamped back inside and that velocity component is flipped.
                if (o.Position.X < o.Radius || o.Position.X > size.Width - o.Radius)
                {
                    o.Position = new Point(Math.Clamp(o.Position.X, o.Radius, size.Width - o.Radius), o.Position.Y);
                    o.Velocity = new Vector(-o.Velocity.X, o.Velocity.Y);
                }
                if (o.Position.Y < o.Radius || o.Position.Y > size.Height - o.Radius)
                {
                    o.Position = new Point(o.Position.X, Math.Clamp(o.Position.Y, o.Radius, size.Height - o.Radius));
                    o.Velocity = new Vector(o.Velocity.X, -o.Velocity.Y);
                }
            }
            // Circle-circle elastic collisions.
            for (int i = 0; i < orbs.Count; i++)
            {
                for (int j = i + 1; j < orbs.Count; j++)
                {
                    Orb a = orbs[i], b = orbs[j];
                    Vector delta = b.Position - a.Position;
                    double distance = delta.Length;
                    double minimum = a.Radius + b.Radius;
                    // Coincident centres are skipped because the normal would need a division by a
                    // near-zero distance.
                    if (distance >= minimum || distance < 0.001) continue;
                    Vector normal = delta / distance;
                    // Each orb of the pair moves half the overlap along the normal.
                    double separate = (minimum - distance) * 0.5;
                    a.Position -= normal * separate; b.Position += normal * separate;
                    double approaching = Vector.Multiply(b.Velocity - a.Velocity, normal);
                    // A pair that is already separating keeps its velocities.
                    if (approaching >= 0) continue;
                    // Mass is taken as radius squared. Example: equal radii make the impulse equal
                    // the approaching speed, so the two orbs swap their normal velocity
                    // components.
                    double ra = a.Radius * a.Radius, rb = b.Radius * b.Radius;
                    double impulse = 2 * approaching / (ra + rb);
                    a.Velocity += normal * (impulse * rb);
                    b.Velocity -= normal * (impulse * ra);
                }
            }
            // Re-verify every wall after collisions (a pair nudge can push an orb back through one).
            foreach (Orb o in orbs)
            {
                if (o.Position.X < o.Radius) o.Velocity = new Vector(Math.Abs(o.Velocity.X), o.Velocity.Y);
                if (o.Position.X > size.Width - o.Radius) o.Velocity = new Vector(-Math.Abs(o.Velocity.X), o.Velocity.Y);
                if (o.Position.Y < o.Radius) o.Velocity = new Vector(o.Velocity.X, Math.Abs(o.Velocity.Y));
                if (o.Position.Y > size.Height - o.Radius) o.Velocity = new Vector(o.Velocity.X, -Math.Abs(o.Velocity.Y));
                o.Position = new Point(Math.Clamp(o.Position.X, o.Radius, size.Width - o.Radius), Math.Clamp(o.Position.Y, o.Radius, size.Height - o.Radius));
            }
        }
    }

    public void Draw(DrawingContext context, Size newSize, double hue, double saturation, double density)
    {
        if (this.size != newSize && newSize.Width > 0 && newSize.Height > 0)
        {
            // Positions stretch per axis, but radius and speed scale by the ratio of the smaller
            // sides, so orbs stay round. Going from 1120 by 700 to 560 by 350 halves both.
            double ratio = Math.Min(newSize.Width, newSize.Height) / Math.Min(this.size.Width, this.size.Height);
            foreach (Orb o in orbs)
            {
                o.Position = new Point(o.Position.X * newSize.Width / this.size.Width, o.Position.Y * newSize.Height / this.size.Height);
                o.Radius *= ratio; o.Velocity *= ratio;
            }
            this.size = newSize;
        }
        SetCount(density);
        if (chrome is null || paletteHue != hue || paletteSaturation != saturation)
        {
            chrome = CreateChrome(hue, saturation); paletteHue = hue; paletteSaturation = saturation;
        }
        // Smallest orbs are drawn first so larger ones paint over them.
        foreach (Orb o in orbs.OrderBy(o => o.Radius))
        {
            // The translate is pushed before the scale, so the unit drawing is scaled first and
            // then moved. The two pops restore the context.
            context.PushTransform(new TranslateTransform(o.Position.X, o.Position.Y));
            context.PushTransform(new ScaleTransform(o.Radius, o.Radius));
            context.DrawDrawing(chrome);
            context.Pop(); context.Pop();
        }
    }

    static DrawingGroup CreateChrome(double hue, double saturation)
    {
        DrawingGroup group = new();
        using (DrawingContext context = group.Open())
        {
            // One shared, unit-space orb: coloured glow, chrome fill, specular
            // highlight and a subtle rim - drawn once and scaled per orb.
            context.DrawEllipse(VisualEffects.Glow(ThemePalette.Color(hue, saturation * 0.45, 1, 0.12)), null, new Point(), 1.3, 1.3);
            LinearGradientBrush chromeFill = new()
            {
                StartPoint = new Point(0.2, 0),
                EndPoint = new Point(0.8, 1)
            };
            // The drop from 0.95 to 0.1 between offsets 0.4 and 0.46 makes a hard dark band across
            // the sphere.
            foreach ((double offset, double value) in new[] { (0.0, 0.9), (0.2, 0.55), (0.4, 0.95), (0.46, 0.1), (0.55, 0.2), (0.8, 0.72), (1.0, 0.18) })
            {
                chromeFill.GradientStops.Add(new GradientStop(ThemePalette.Color(hue, saturation * 0.15, value), offset));
            }
            context.DrawEllipse(chromeFill, new Pen(ThemePalette.Brush(hue, saturation * 0.2, 0.75), 0.025), new Point(), 1, 1);
            context.DrawEllipse(VisualEffects.Glow(ThemePalette.Color(hue, saturation * 0.08, 1, 0.8)), null, new Point(-0.3, -0.4), 0.5, 0.33);
            context.DrawEllipse(ThemePalette.Brush(hue, saturation * 0.02, 1, 0.85), null, new Point(-0.35, -0.5), 0.18, 0.07);
            context.DrawGeometry(null, new Pen(ThemePalette.Brush(hue, saturation * 0.25, 1, 0.7), 0.022), VisualEffects.Arc(0.9, 0.25, 1.2));
        }
        // Freezing lets the one shared drawing be reused by every orb on every frame without
        // changing.
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Because Orb is a class, the foreach loops and the pair loop update each orb in place through
    /// the shared reference.
    /// </summary>
    sealed class Orb
    {
        public Point Position;
        public Vector Velocity;
        public double Radius;

        public Orb(Point position, Vector velocity, double radius) { Position = position; Velocity = velocity; Radius = radius; }
    }
}
