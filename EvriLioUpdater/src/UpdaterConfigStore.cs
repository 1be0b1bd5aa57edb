/*
 * Reads the theme and startup mode from a JSON settings file under the user's local application
 * data folder and never throws. A missing, blank, unreadable or malformed file, or a root that is
 * not a JSON object, yields the UpdaterConfig defaults "System" and "Normal". Nothing in this
 * class writes the file; UpdaterForm loads it once in its constructor.
 */
using System.Text.Json;

namespace EvriLioUpdater
{
    public static class UpdaterConfigStore
    {
        private const string FolderName = "EvriLio";
        private const string SettingsFileName = "evrilio_settings.json";

        /// <summary>
        /// The default config is created before the try, so every early return and the catch hand
        /// back a fully initialised object.
        /// </summary>
        public static UpdaterConfig LoadOrDefault()
        {
            var config = new UpdaterConfig();

            try
            {
                var filePath = GetSettingsFilePath();

                if (!File.Exists(filePath))
                    return config;

                var json = File.ReadAllText(filePath);

                if (string.IsNullOrWhiteSpace(json))
                    return config;

                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                // Also support camelCase just in case another component writes "theme".
                config.Theme = ReadString(root, "Theme", "theme", "System");
                config.StartupMode = ReadString(root, "StartupMode", "startupMode", "Normal");

                // A property present but set to "" or spaces still ends up as the default, for
                // example {"Theme":""} gives "System".
                if (string.IsNullOrWhiteSpace(config.Theme))
                    config.Theme = "System";

                if (string.IsNullOrWhiteSpace(config.StartupMode))
                    config.StartupMode = "Normal";

                return config;
            }
            catch
            {
                return config;
            }
        }

        /// <summary>
        /// Resolves to the EvriLio folder under local application data, joined with the settings
        /// file name.
        /// </summary>
        public static string GetSettingsFilePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                FolderName,
                SettingsFileName);
        }

        /// <summary>
        /// Checks the PascalCase key first and then the camelCase key, taking only string values;
        /// {"Theme":5,"theme":"Dark"} gives "Dark", and a non-object root makes TryGetProperty
        /// throw, which is caught and gives the fallback.
        /// </summary>
        private static string ReadString(JsonElement root, string pascalName, string camelName, string fallback)
        {
            try
            {
                if (root.TryGetProperty(pascalName, out var pascalValue) &&
                    pascalValue.ValueKind == JsonValueKind.String)
                {
                    return pascalValue.GetString() ?? fallback;
                }

                if (root.TryGetProperty(camelName, out var camelValue) &&
                    camelValue.ValueKind == JsonValueKind.String)
                {
                    return camelValue.GetString() ?? fallback;
                }
            }
            catch
            {
            }

            return fallback;
        }
    }
}
