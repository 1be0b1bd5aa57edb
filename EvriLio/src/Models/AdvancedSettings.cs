/*
 * Holds the profile id remembered in Advanced mode, which starts as "default" to match the profile
 * SettingsService seeds.
 */
namespace EvriLio.Models;

public class AdvancedSettings
{
    public string LastSelectedProfileId { get; set; } = "default";
}
