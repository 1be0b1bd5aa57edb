namespace EvriLio.UI;

public enum PreloadThemeKind
{
    Light,
    Dark
}
