/*
 * Draws the animated rain on a WPF element. A render-priority timer ticking about 30 times a
 * second advances either the RainScene streams or the classic or nature theme helper, then
 * invalidates so OnRender paints black and the current frame. For JalbevikRain each character is
 * pre-rendered in 32 brightness shades tinted by hue and saturation, and OnRender draws the
 * brightest letter landing in each grid cell. Hue and saturation changes mark those images dirty,
 * and a one-shot 80 ms timer rebuilds them; a static cache keeps up to eight builds keyed by hue,
 * saturation and DPI. Loading, unloading and minimising start or stop the animation clock.
 */
using System.Diagnostics;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValnoTia;

internal sealed class RainSurface : FrameworkElement
{
    private const int Shades = 32;
    private const string Alphabet = RainScene.Alphabet;
    private const double ColumnWidth = RainScene.CellWidth;
    private const double RowHeight = RainScene.CellHeight;
    private readonly DispatcherTimer timer;
    private readonly DispatcherTimer colorTimer;
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Indexed [character, shade]; entries stay null until BuildGlyphs runs, which OnRender checks
    /// through [0, 0].
    /// </summary>
    private ImageSource?[,] glyphs = new ImageSource[Alphabet.Length, Shades];
    private double lastTime;
    private double hue;
    private double saturation = 1;
    /// <summary>
    /// True while the images do not match the current hue, saturation or DPI; it starts true so the
    /// first load builds them.
    /// </summary>
    private bool glyphsDirty = true;
    private DisplayTheme theme;
    private readonly ClassicThemes classic = new();
    private readonly NatureThemes nature = new();
    /// <summary>
    /// Per-cell scratch buffers kept between frames in column-major order and reallocated only when
    /// the cell count changes.
    /// </summary>
    private int[] visibleGlyphs = [];
    private int[] visibleShades = [];
    internal DisplayTheme Theme
    {
        get => theme;
        set
        {
            if (theme == value) return;
            theme = value;
            classic.Activate();
            nature.Activate(value);
            // Rebuilds at once when switching back to JalbevikRain after colour changes made under
            // another theme, because RefreshPalette starts colorTimer only while the rain theme is
            // active.
            if (IsLoaded && theme == DisplayTheme.JalbevikRain && glyphsDirty) BuildGlyphs();
            InvalidateVisual();
        }
    }
    internal double Saturation
    {
        get => saturation;
        set
        {
            // Saturation here is a 0..1 fraction; NaN or infinity resets it to full.
            double adjustment = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1;
            if (saturation == adjustment) return;
            saturation = adjustment;
            RefreshPalette();
        }
    }
    internal double Hue
    {
        get => hue;
        set
        {
            double adjustment = double.IsFinite(value) ? Math.Clamp(value, 0, 360) : 0;
            if (hue == adjustment) return;
            hue = adjustment;
            RefreshPalette();
        }
    }
    internal RainScene Scene { get; } = new();
    internal long Frames { get; private set; }
    internal bool IsAnimating => timer.IsEnabled;

    internal RainSurface()
    {
        ClipToBounds = true;
        IsHitTestVisible = false;
        colorTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        // RefreshPalette starts this timer only while it is stopped, so several colour changes
        // within 80 ms lead to a single rebuild.
        colorTimer.Tick += (_, _) =>
        {
            colorTimer.Stop();
            if (Theme == DisplayTheme.JalbevikRain && glyphsDirty) BuildGlyphs();
            InvalidateVisual();
        };
        timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1d / 30) };
        timer.Tick += (_, _) =>
        {
            double now = clock.Elapsed.TotalSeconds;
            // Clamping to 0.1 s keeps a stalled dispatcher from jumping the animation forward;
            // after SetAnimating(true) both lastTime and the clock start again from zero.
            double delta = Math.Clamp(now - lastTime, 0, .1);
            // This relies on enum order: themes from Aurora onward go to the nature helper, and
            // every other theme except JalbevikRain goes to the classic one.
            if (Theme == DisplayTheme.JalbevikRain) Scene.Advance(delta);
            else if (Theme >= DisplayTheme.Aurora) nature.Advance(delta * Scene.Speed, Theme);
            else classic.Advance(delta, Scene.Speed, Scene.Density, Theme);
            lastTime = now;
            InvalidateVisual();
        };
        Loaded += (_, _) =>
        {
            if (Theme == DisplayTheme.JalbevikRain) BuildGlyphs();
            SetAnimating(true);
        };
        Unloaded += (_, _) =>
        {
            colorTimer.Stop();
            SetAnimating(false);
        };
        SizeChanged += (_, _) =>
        {
            // The scene learns the new size here, and OnRender still skips any stream whose column
            // lies past the visible grid.
            Scene.Resize(ActualWidth, ActualHeight);
            InvalidateVisual();
        };
    }

    internal void SetAnimating(bool enabled)
    {
        if (enabled)
        {
            clock.Restart();
            lastTime = 0;
            timer.Start();
        }
        else
        {
            timer.Stop();
            clock.Stop();
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Glyph text is laid out at the monitor's pixels per dip, so a DPI change makes the images
        // stale.
        glyphsDirty = true;
        if (Theme == DisplayTheme.JalbevikRain) BuildGlyphs();
        InvalidateVisual();
    }

    private void RefreshPalette()
    {
        glyphsDirty = true;
        // Only the rain theme uses the glyph images; the other themes receive hue and saturation
        // directly in Draw.
        if (IsLoaded && Theme == DisplayTheme.JalbevikRain && !colorTimer.IsEnabled) colorTimer.Start();
        InvalidateVisual();
    }

    /// <summary>
    /// Static, so all surfaces share it; it holds at most eight entries, and GlyphCacheOrder evicts
    /// the oldest first.
    /// </summary>
    private static readonly Dictionary<(double Hue, double Saturation, double PixelsPerDip), ImageSource?[,]> GlyphCache = [];
    private static readonly Queue<(double Hue, double Saturation, double PixelsPerDip)> GlyphCacheOrder = [];

    private void BuildGlyphs()
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        var key = (hue, saturation, dpi.PixelsPerDip);
        if (GlyphCache.TryGetValue(key, out ImageSource?[,]? cachedGlyphs))
        {
            glyphs = cachedGlyphs;
            glyphsDirty = false;
            return;
        }
        var generated = new ImageSource?[Alphabet.Length, Shades];
        Color hueColor = ThemePalette.Color(hue, saturation);
        const double EmSize = 20;
        var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal,
            FontWeights.Bold, FontStretches.Normal);
        for (int glyph = 0; glyph < Alphabet.Length; glyph++)
        {
            for (int shade = 0; shade < Shades; shade++)
            {
            // Intensity runs from 1/32 to 1 across the shades, and the highlight adds a pull
            // toward white only near the top. At shade 31 a channel of 0 becomes 40 and 255 stays
            // 255.
            double intensity = (shade + 1) / (double)Shades;
            double highlight = .16 * Math.Pow(intensity, 4);
            byte Channel(byte channel) => (byte)(channel * intensity + (255 - channel) * highlight);
            var brush = new SolidColorBrush(Color.FromRgb(Channel(hueColor.R),
                Channel(hueColor.G), Channel(hueColor.B)));
            brush.Freeze();
            var text = new FormattedText(Alphabet[glyph].ToString(),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface,
                EmSize, brush, dpi.PixelsPerDip);
            var drawing = new DrawingGroup();
            using (DrawingContext drawingContext = drawing.Open())
            {
                // The transparent rectangle gives every drawing the full cell bounds, so drawing
                // it into a cell-sized rectangle keeps the character unscaled and centred.
                drawingContext.DrawRectangle(Brushes.Transparent, null,
                    new Rect(0, 0, ColumnWidth, RowHeight));
                drawingContext.DrawText(text, new Point((ColumnWidth - text.Width) / 2, 0));
            }
            drawing.ClipGeometry = new RectangleGeometry(
                new Rect(0, 0, ColumnWidth, RowHeight));
            var image = new DrawingImage(drawing);
            image.Freeze();
            generated[glyph, shade] = image;
            }
        }
        glyphs = generated;
        // An entry is evicted before the new one is added, which keeps the count at eight.
        if (GlyphCache.Count >= 8) GlyphCache.Remove(GlyphCacheOrder.Dequeue());
        GlyphCache.Add(key, generated);
        GlyphCacheOrder.Enqueue(key);
        glyphsDirty = false;
    }

    internal static Color HueColor(double hue)
    {
        // x holds the 60-degree sector and the position within it, and f rises or falls across
        // that sector. For hue 90, x is 1.5 and f is round(127.5) = 128, giving sector 1 and the
        // colour (128, 255, 0).
        double x = hue % 360 / 60;
        byte f = (byte)Math.Round(255 * (1 - Math.Abs(x % 2 - 1)));
        return (int)x switch
        {
            0 => Color.FromRgb(255, f, 0),
            1 => Color.FromRgb(f, 255, 0),
            2 => Color.FromRgb(0, 255, f),
            3 => Color.FromRgb(0, f, 255),
            4 => Color.FromRgb(f, 0, 255),
            _ => Color.FromRgb(255, 0, f)
        };
    }

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        if (RenderSize.Width <= 0 || RenderSize.Height <= 0) return;
        context.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
        if (Theme != DisplayTheme.JalbevikRain)
        {
            if (Theme >= DisplayTheme.Aurora) nature.Draw(context, RenderSize, Theme, hue, saturation, Scene.Density);
            else classic.Draw(context, RenderSize, Theme, hue, saturation, Scene.Density);
            Frames++;
            return;
        }
        if (glyphs[0, 0] is null) return;
        // Ceiling also counts a partly visible last row and column.
        int rows = (int)Math.Ceiling(ActualHeight / RowHeight);
        int columns = (int)Math.Ceiling(ActualWidth / ColumnWidth);
        if (rows == 0 || columns == 0) return;
        if (visibleShades.Length != rows * columns)
        {
            visibleGlyphs = new int[rows * columns];
            visibleShades = new int[rows * columns];
        }
        // -1 marks an empty cell, so even shade 0 can claim it.
        Array.Fill(visibleShades, -1);
        foreach (RainStream stream in Scene.Streams)
        {
            if (stream.Column >= columns) continue;
            int headRow = (int)Math.Floor(stream.Head / RowHeight);
            for (int letter = stream.Glyphs.Length - 1; letter >= 0; letter--)
            {
                int row = headRow - letter;
                if (row < 0 || row >= rows) continue;
                double fade = 1 - letter / (double)stream.Glyphs.Length;
                // Brightness falls with distance from the head as fade to the power 1.65, and
                // trailing letters lose a further 22%. With brightness 1, the head gives 32,
                // clamped to 31; letter 5 of 10 gives 0.5^1.65 × 0.78 × 32 ≈ 7.9, so shade 7.
                int shade = Math.Clamp((int)(stream.Brightness * Math.Pow(fade, 1.65) *
                    (letter == 0 ? 1 : .78) * Shades), 0, Shades - 1);
                int index = stream.Column * rows + row;
                // Where streams overlap, the brighter letter keeps the cell.
                if (shade <= visibleShades[index]) continue;
                visibleShades[index] = shade;
                visibleGlyphs[index] = stream.Glyphs[letter];
            }
        }
        for (int column = 0; column < columns; column++)
            for (int row = 0; row < rows; row++)
            {
                int index = column * rows + row;
                if (visibleShades[index] < 0) continue;
                context.DrawImage(glyphs[visibleGlyphs[index], visibleShades[index]],
                    new Rect(column * ColumnWidth,
                        row * RowHeight,
                        ColumnWidth, RowHeight));
            }
        // Frames counts only paints that reached drawing, not the early returns.
        Frames++;
    }
}
