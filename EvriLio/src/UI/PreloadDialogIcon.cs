namespace EvriLio.UI;

public enum PreloadDialogIcon
{
    Info,
    Warning,
    Error,
    Question
}
