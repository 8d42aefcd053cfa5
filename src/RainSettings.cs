/*
 * Holds the display preferences, clamps every write and reports changes through events. Changed
 * fires for any visible change, and PreferencesChanged fires only for values that belong in the
 * saved file. Saturation exists only for the length of a controls preview owned by one object.
 * Capture and Restore move the persistent values to and from SavedPreferences, and Restore always
 * puts saturation back at 100.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValnoTia;

internal sealed class RainSettings
{
    private double speed = 1;
    private double density = 1;
    private double hue;
    private double saturation = 100;
    private DisplayTheme theme;
    private double idleMinutes = 10;
    /// <summary>
    /// The object that began the current preview, or null; only that object can end the preview
    /// through EndControlsPreview.
    /// </summary>
    private object? previewOwner;
    internal event Action? Changed;
    internal event Action? PreferencesChanged;
    internal event Action? ControlsPreviewChanged;
    internal event Action? ExitRequested;
    internal bool IsSaturationPreviewing => previewOwner is not null;
    /// <summary>
    /// Outside a preview the render saturation is always 1; during one, a saturation of 40 gives
    /// 0.4.
    /// </summary>
    internal double RenderSaturation => IsSaturationPreviewing ? saturation / 100 : 1;

    internal DisplayTheme Theme
    {
        get => theme;
        set
        {
            // Undefined enum values and assignments of the current theme are ignored, so no events
            // fire for them.
            if (!Enum.IsDefined(value) || theme == value) return;
            theme = value;
            // Switching theme replaces the hue with that theme's default, so a hue chosen under
            // the previous theme is not kept.
            hue = ThemeChoice.DefaultHue(value);
            Changed?.Invoke();
            PreferencesChanged?.Invoke();
        }
    }
    internal double Speed { get => speed; set => Set(ref speed, value, .25, 3, 1); }
    internal double Density { get => density; set => Set(ref density, value, .2, 2, 1); }
    internal double Hue { get => hue; set => Set(ref hue, value, 0, 360, 0); }
    internal double IdleMinutes { get => idleMinutes; set => Set(ref idleMinutes, Math.Round(value), 1, 120, 10); }
    /// <summary>
    /// The last argument false keeps saturation edits from raising PreferencesChanged.
    /// </summary>
    internal double Saturation { get => saturation; set => Set(ref saturation, Math.Round(value), 0, 100, 100, false); }

    internal SavedPreferences Capture() => new(1, theme, speed, density, hue, idleMinutes);

    internal void Restore(SavedPreferences preferences)
    {
        // Any other version leaves every value unchanged and raises no event.
        if (preferences.Version != 1) return;
        theme = Enum.IsDefined(preferences.Theme) ? preferences.Theme : DisplayTheme.JalbevikRain;
        speed = double.IsFinite(preferences.Speed) ? Math.Clamp(preferences.Speed, .25, 3) : 1;
        density = double.IsFinite(preferences.Density) ? Math.Clamp(preferences.Density, .2, 2) : 1;
        hue = double.IsFinite(preferences.Color) ? Math.Clamp(preferences.Color, 0, 360) : 0;
        idleMinutes = double.IsFinite(preferences.IdleMinutes) ? Math.Clamp(Math.Round(preferences.IdleMinutes), 1, 120) : 10;
        saturation = 100;
        previewOwner = null;
        // Only Changed fires, so restoring does not raise PreferencesChanged by itself.
        Changed?.Invoke();
    }

    internal void BeginControlsPreview(object owner)
    {
        saturation = 100;
        previewOwner = owner;
        Changed?.Invoke();
        ControlsPreviewChanged?.Invoke();
    }

    internal void EndControlsPreview(object owner, bool allowExit)
    {
        if (previewOwner != owner) return;
        // Saturation is read before it is reset below, and ExitRequested fires only after the
        // preview has ended and listeners have been told.
        bool exitRequested = allowExit && saturation == 69;
        saturation = 100;
        previewOwner = null;
        Changed?.Invoke();
        ControlsPreviewChanged?.Invoke();
        if (exitRequested) ExitRequested?.Invoke();
    }

    internal void CancelControlsPreview()
    {
        if (previewOwner is { } owner) EndControlsPreview(owner, false);
    }

    private void Set(ref double field, double value, double minimum, double maximum, double fallback, bool persistent = true)
    {
        // Non-finite input takes the fallback and other input is clamped; for Speed, 5 becomes 3
        // and NaN becomes 1.
        value = double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;
        if (field == value) return;
        field = value;
        Changed?.Invoke();
        if (persistent) PreferencesChanged?.Invoke();
    }
}

/// <summary>The preferences file's contents; saturation is never part of it.</summary>
internal sealed record SavedPreferences(
    int Version,
    [property: JsonConverter(typeof(JsonStringEnumConverter<DisplayTheme>))] DisplayTheme Theme,
    double Speed,
    double Density,
    double Color,
    double IdleMinutes = 10);
