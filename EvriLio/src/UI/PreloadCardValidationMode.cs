namespace EvriLio.UI;

public enum PreloadCardValidationMode
{
    Apply,
    Launch,
    Test
}
