/*
 * Sets process-wide Windows Forms defaults, which must be applied before the first form or control
 * is created.
 */
using System.Windows.Forms;

/// <summary>
/// Contains the Windows Forms application startup configuration.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Initializes the application's configuration settings.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // False makes controls that support both text engines draw with GDI (TextRenderer) rather
        // than GDI+.
        Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware DPI mode: net48 takes it from app.manifest (dpiAware); an App.config
        // section would stop Mono from reading any configuration, HTTPS included.

    }
}
