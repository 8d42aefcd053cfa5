/*
 * Turns a hue, saturation, brightness and opacity into a WPF color by taking RainSurface's color
 * for the wrapped hue, blending each channel toward white as saturation falls, scaling by
 * brightness and clamping; Brush freezes the result.
 */
using System.Windows;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;

namespace ValnoTia;

/// <summary>Provides hue wheel colors and frozen brushes.</summary>
internal static class ThemePalette
{
    internal static MediaColor Color(double hue, double saturation, double brightness = 1,
        double opacity = 1)
    {
        // Saturation 0.5 on a channel of 0 gives 255 - 127.5 = 127.5, rounded to 128, then
        // multiplied by brightness.
        static byte Channel(byte value, double saturationValue, double brightnessValue)
            => (byte)Math.Clamp(Math.Round((255 + (value - 255) * saturationValue) * brightnessValue), 0, 255);
        var source = RainSurface.HueColor((hue % 360 + 360) % 360);
        return MediaColor.FromArgb((byte)Math.Clamp(Math.Round(opacity * 255), 0, 255),
            Channel(source.R, saturation, brightness), Channel(source.G, saturation, brightness),
            Channel(source.B, saturation, brightness));
    }

    internal static SolidColorBrush Brush(double hue, double saturation, double brightness = 1,
        double opacity = 1)
    {
        var brush = new SolidColorBrush(Color(hue, saturation, brightness, opacity));
        brush.Freeze();
        return brush;
    }
}
