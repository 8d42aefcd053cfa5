using System.Windows;

namespace ValnoTia;

/// <summary>The paths of the Ribbons theme: each ribbon's head follows sums of sines with incommensurate
/// frequencies that reach a little past every screen edge, so the ribbons roam the whole display.</summary>
internal static class RibbonEffect
{
    /// <summary>The point of a ribbon <paramref name="offset"/> seconds behind its head, and the signed
    /// half-width of the twisting band there.</summary>
    internal static (Point Point, double Width) Sample(Size size, double time, int ribbon, double offset)
    {
        var t = time - offset;
        var phase = ribbon * 2.39996;
        var x = .5 + .42 * Math.Sin(t * (.23 + .043 * ribbon) + phase) + .2 * Math.Sin(t * (.59 + .061 * ribbon) + 2 * phase + 1);
        var y = .5 + .42 * Math.Sin(t * (.27 + .029 * ribbon) + 3 * phase + .5) + .2 * Math.Sin(t * (.51 + .053 * ribbon) + phase + 2);
        var width = Math.Min(size.Width, size.Height) * .028 * Math.Cos(t * (1.1 + .17 * ribbon) + phase);
        return (new Point(x * size.Width, y * size.Height), width);
    }
}
