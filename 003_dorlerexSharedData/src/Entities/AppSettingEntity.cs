/*
 * One stored setting: a name and its value as text.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A setting row.</summary>
public class AppSettingEntity
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
