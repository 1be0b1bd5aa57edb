/*
 * Holds the updater's single active theme and applies it to forms and their title bars. ApplyTheme
 * turns a theme name into CurrentKind, using the Windows app light or dark setting for "System" or
 * any unknown name, then colors the form. The color properties are computed from CurrentKind on
 * every read, so they are only meaningful after ApplyTheme has run. ApplyTitleBarTheme uses the
 * desktop window manager API and silently does nothing if the window has no handle yet or the call
 * fails, so callers apply it again once the handle exists.
 */
using System.Runtime.InteropServices;

namespace EvriLioUpdater
{
    public static class UpdaterThemeManager
    {
        /// <summary>
        /// Attribute ids for DwmSetWindowAttribute, as defined by the Windows desktop window
        /// manager API.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        /// <summary>
        /// Static state shared by every form; the last ApplyTheme call decides the colors all
        /// callers get.
        /// </summary>
        public static UpdaterThemeKind CurrentKind { get; private set; }

        /// <summary>
        /// Every theme other than Dark falls to the light color in these switches.
        /// </summary>
        public static Color BackColor =>
            CurrentKind switch
            {
                UpdaterThemeKind.Dark => Color.FromArgb(18, 18, 21),
                _ => Color.FromArgb(245, 245, 250)
            };

        public static Color SurfaceColor =>
            CurrentKind switch
            {
                UpdaterThemeKind.Dark => Color.FromArgb(24, 24, 28),
                _ => Color.White
            };

        public static Color TextColor =>
            CurrentKind switch
            {
                UpdaterThemeKind.Dark => Color.WhiteSmoke,
                _ => Color.FromArgb(30, 30, 30)
            };

        public static Color MutedTextColor =>
            CurrentKind switch
            {
                UpdaterThemeKind.Dark => Color.FromArgb(170, 174, 184),
                _ => Color.FromArgb(90, 90, 95)
            };

        /// <summary>
        /// The accent stays the same blue in both themes.
        /// </summary>
        public static Color AccentColor => Color.FromArgb(0, 120, 215);

        /// <summary>
        /// "Dark" and "Light" in any casing decide directly; anything else, including null, follows
        /// the Windows setting, so "System" on a machine set to dark gives true.
        /// </summary>
        public static bool IsDarkThemeActive(string theme)
        {
            var normalized = NormalizeTheme(theme);

            if (normalized.Equals("Dark", StringComparison.OrdinalIgnoreCase))
                return true;

            if (normalized.Equals("Light", StringComparison.OrdinalIgnoreCase))
                return false;

            return IsWindowsInDarkMode();
        }

        /// <summary>
        /// Null, empty or misspelled names all collapse to "System".
        /// </summary>
        public static string NormalizeTheme(string theme)
        {
            if (string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase))
                return "Light";

            if (string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase))
                return "Dark";

            return "System";
        }

        /// <summary>
        /// Sets CurrentKind before reading BackColor and TextColor, because both properties depend
        /// on it.
        /// </summary>
        public static void ApplyTheme(Form form, string theme)
        {
            CurrentKind = IsDarkThemeActive(theme) ? UpdaterThemeKind.Dark : UpdaterThemeKind.Light;

            form.BackColor = BackColor;
            form.ForeColor = TextColor;

            ApplyTitleBarTheme(form);
        }

        /// <summary>
        /// Returns early without a handle, which is always the case when a form's constructor calls
        /// this.
        /// </summary>
        public static void ApplyTitleBarTheme(Form? form)
        {
            try
            {
                if (form == null || form.IsDisposed || !form.IsHandleCreated)
                    return;

                var isDark = CurrentKind == UpdaterThemeKind.Dark;
                var mode = isDark ? 1 : 0;

                // The return code is ignored, and any exception from the native call is swallowed
                // by the catch below.
                DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref mode, Marshal.SizeOf<int>());

                if (isDark)
                {
                    // ToWin32 converts to the Windows color format the window attribute expects,
                    // so the caption matches the dark form background.
                    int captionColor = ColorTranslator.ToWin32(BackColor);
                    int textColor = ColorTranslator.ToWin32(Color.White);

                    DwmSetWindowAttribute(form.Handle, DWMWA_CAPTION_COLOR, ref captionColor, Marshal.SizeOf<int>());
                    DwmSetWindowAttribute(form.Handle, DWMWA_TEXT_COLOR, ref textColor, Marshal.SizeOf<int>());
                }
                else
                {
                    // The same value is written to both the caption and text color attributes.
                    int value = -1;

                    DwmSetWindowAttribute(form.Handle, DWMWA_CAPTION_COLOR, ref value, Marshal.SizeOf<int>());
                    DwmSetWindowAttribute(form.Handle, DWMWA_TEXT_COLOR, ref value, Marshal.SizeOf<int>());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads AppsUseLightTheme from the current user's personalization key; a value of 0 means
        /// dark, while a missing key, a non-integer value or any error gives light.
        /// </summary>
        private static bool IsWindowsInDarkMode()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");

                var value = key?.GetValue("AppsUseLightTheme");

                if (value is int intValue)
                    return intValue == 0;
            }
            catch
            {
            }

            return false;
        }
    }
}
