/*
 * Simulates a fire on a coarse heat grid and draws it as a bitmap anchored to the bottom of the
 * canvas. Advance runs whole steps at 40 per second from accumulated time. When the canvas size
 * changes, Draw resizes the grid and warms it with one step per row. Draw also rebuilds the
 * 256-entry palette when hue or saturation change, then maps each heat value through the palette
 * into the bitmap. The density that Draw records sets how many seed cells each Step lights.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValnoTia;

/// <summary>The classic heat-grid fire: random heat is seeded along the bottom row and rises, averaged and
/// cooled, one row per fixed step; a palette from ThemePalette colours each cell of a canvas-sized grid.</summary>
internal sealed class FireEffect
{
    private const double StepSeconds = 1d / 40;
    private const double Cooling = 1.5;
    private readonly Random random = new();
    private readonly int[] palette = new int[256];
    private float[] heat = [];
    private int[] pixels = [];
    private WriteableBitmap? bitmap;
    private int columns, rows;
    private double pending;
    private double density = 1;
    private double cachedHue = -1;
    private double cachedSaturation = -1;

    /// <summary>Lights a fresh fire on the next draw.</summary>
    internal void Activate() => columns = 0;

    internal void Advance(double seconds)
    {
        // The backlog is capped at .25 s, so after a stall at most 10 steps run at once.
        pending = Math.Min(pending + seconds, .25);
        for (; pending >= StepSeconds; pending -= StepSeconds) Step();
    }

    internal void Draw(DrawingContext context, Size size, double hue, double saturation, double density)
    {
        this.density = density;
        // Cells are at least 3 pixels and about 1/135 of the shorter side; a 1920x1080 canvas gets
        // 8-pixel cells and a 240x135 grid.
        var cell = Math.Max(3, Math.Min(size.Width, size.Height) / 135);
        int wantColumns = (int)Math.Ceiling(size.Width / cell), wantRows = (int)Math.Ceiling(size.Height / cell);
        if (wantColumns != columns || wantRows != rows)
        {
            (columns, rows) = (wantColumns, wantRows);
            // Two hidden rows lie under the visible ones: the seed row at rows + 1, and row rows,
            // which Step averages like any other row.
            heat = new float[columns * (rows + 2)];
            pixels = new int[columns * rows];
            bitmap = new WriteableBitmap(columns, rows, 96, 96, PixelFormats.Bgr32, null);
            // One step per row lets the flames reach the top before the first frame is drawn, so
            // the fire does not rise from an empty grid.
            for (var warm = 0; warm < rows; warm++) Step();
        }
        if (cachedHue != hue || cachedSaturation != saturation)
        {
            for (var level = 0; level < palette.Length; level++)
            {
                var value = level / 255d;
                // Palette hue rises by 40 from hue - 20. Saturation drops by up to 85% above level
                // .45. The third value reaches its cap of 1 from about level 107 (255 / 2.4).
                var color = ThemePalette.Color(hue - 20 + 40 * value, saturation * (1 - Math.Clamp((value - .45) * 1.8, 0, .85)),
                    Math.Min(1, value * 2.4));
                // Packed as 0xRRGGBB, which Bgr32 reads in little-endian order as blue, green, red
                // and an unused byte.
                palette[level] = color.R << 16 | color.G << 8 | color.B;
            }
            (cachedHue, cachedSaturation) = (hue, saturation);
        }
        for (var index = 0; index < pixels.Length; index++)
            pixels[index] = palette[(int)(Math.Clamp(heat[index], 0, 1) * 255)];
        bitmap!.WritePixels(new Int32Rect(0, 0, columns, rows), pixels, columns * 4, 0);
        // Ceiling can make the grid slightly larger than the canvas; anchoring it at the bottom
        // lets any overflow fall off the top.
        context.DrawImage(bitmap, new Rect(0, size.Height - rows * cell, columns * cell, rows * cell));
    }

    /// <summary>Seeds the hidden bottom row, then lets every cell take the cooled average of the cells below it.</summary>
    private void Step()
    {
        if (columns == 0) return;
        var bottom = (rows + 1) * columns;
        // This is the chance that a seed cell ignites: .55 at density 1, never below .2 or above
        // .95.
        var sources = Math.Clamp(.2 + .35 * density, .2, .95);
        for (var x = 0; x < columns; x++) heat[bottom + x] = random.NextDouble() < sources ? 1 : 0;
        // Each cell loses a random share of 2 * Cooling / rows, up to about .022 on 135 rows, so
        // taller grids cool less per row.
        var cooling = 2 * Cooling / rows;
        for (var y = 0; y <= rows; y++)
        {
            // Rows are computed top-down, so the rows below still hold the previous step's values.
            // For the last computed row, further is clamped to the seed row.
            int below = (y + 1) * columns, further = Math.Min(y + 2, rows + 1) * columns;
            for (var x = 0; x < columns; x++)
            {
                var sum = heat[below + Math.Max(x - 1, 0)] + heat[below + x] + heat[below + Math.Min(x + 1, columns - 1)] + heat[further + x];
                heat[y * columns + x] = (float)Math.Max(0, sum * .25 - cooling * random.NextDouble());
            }
        }
    }
}
