/*
 * Holds a single setting as a text key and text value, both defaulting to empty strings.
 */
namespace NorroNia.Domain.Entities;

public class AppSetting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
