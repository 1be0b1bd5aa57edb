namespace EvriLioUpdater
{
    public enum UpdaterThemeKind
    {
        Light,
        Dark
    }
}
