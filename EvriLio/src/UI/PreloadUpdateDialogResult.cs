namespace EvriLio.UI;

public enum PreloadUpdateDialogResult
{
    None,
    UpdateNow,
    Later
}
