/*
 * Holds the profile id that Basic mode uses, which starts as "default", the id of the profile
 * SettingsService seeds.
 */
namespace EvriLio.Models;

public class BasicSettings
{
    public string DefaultProfileId { get; set; } = "default";
}
