namespace ValnoTia;

/// <summary>A theme with the readable name that the controls show.</summary>
internal sealed record ThemeChoice(DisplayTheme Theme, string Name)
{
    internal static IReadOnlyList<ThemeChoice> Choices { get; } =
    [
        new(DisplayTheme.JalbevikRain, "Jalbevik Matrix"),
        new(DisplayTheme.Ribbons, "Ribbons"),
        new(DisplayTheme.Mystify, "Mystify"),
        new(DisplayTheme.Text3D, "3D Text"),
        new(DisplayTheme.Aurora, "Aurora"),
        new(DisplayTheme.Lightning, "Lightning"),
        new(DisplayTheme.Raindrops, "Raindrops"),
        new(DisplayTheme.Fire, "Fire")
    ];

    /// <summary>The colour a theme starts with when it is chosen; Jalbevik Matrix is red.</summary>
    internal static double DefaultHue(DisplayTheme theme) => theme switch
    {
        DisplayTheme.Ribbons => 200,
        DisplayTheme.Mystify => 180,
        DisplayTheme.Text3D => 210,
        DisplayTheme.Aurora => 140,
        DisplayTheme.Lightning => 230,
        DisplayTheme.Raindrops => 195,
        DisplayTheme.Fire => 25,
        _ => 0
    };
}
