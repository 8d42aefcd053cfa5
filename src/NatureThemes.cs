/*
 * Routes activation, time advance and drawing to one of four nature effects chosen by the display
 * theme. Each effect instance lives as long as this object, so its state persists while another
 * theme is shown. Any other theme value makes all three calls do nothing.
 */
using System.Windows;
using System.Windows.Media;

namespace ValnoTia;

sealed class NatureThemes
{
    readonly AuroraEffect aurora = new();
    readonly LightningEffect lightning = new();
    readonly RaindropEffect raindrops = new();
    readonly FireEffect fire = new();

    internal void Activate(DisplayTheme theme)
    {
        switch (theme)
        {
            case DisplayTheme.Aurora: aurora.Activate(); break;
            case DisplayTheme.Lightning: lightning.Activate(); break;
            case DisplayTheme.Raindrops: raindrops.Activate(); break;
            case DisplayTheme.Fire: fire.Activate(); break;
        }
    }

    internal void Advance(double seconds, DisplayTheme theme)
    {
        switch (theme)
        {
            // Only the selected effect advances; the other effects stay paused in time until they
            // are selected again.
            case DisplayTheme.Aurora: aurora.Advance(seconds); break;
            case DisplayTheme.Lightning: lightning.Advance(seconds); break;
            case DisplayTheme.Raindrops: raindrops.Advance(seconds); break;
            case DisplayTheme.Fire: fire.Advance(seconds); break;
        }
    }

    internal void Draw(DrawingContext context, Size size, DisplayTheme theme, double hue, double saturation, double density)
    {
        switch (theme)
        {
            // Size, hue, saturation and density pass through unchanged to whichever effect is
            // drawn.
            case DisplayTheme.Aurora: aurora.Draw(context, size, hue, saturation, density); break;
            case DisplayTheme.Lightning: lightning.Draw(context, size, hue, saturation, density); break;
            case DisplayTheme.Raindrops: raindrops.Draw(context, size, hue, saturation, density); break;
            case DisplayTheme.Fire: fire.Draw(context, size, hue, saturation, density); break;
        }
    }
}
