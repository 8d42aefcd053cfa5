namespace ValnoTia;

/// <summary>The animations in the order the controls list them; RainSurface hands every theme from Aurora on to NatureThemes.</summary>
internal enum DisplayTheme
{
    JalbevikRain,
    Ribbons,
    Mystify,
    Text3D,
    Aurora,
    Lightning,
    Raindrops,
    Fire
}
