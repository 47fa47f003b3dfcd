/*
 * Three display styles; List is the zero value, and ListBelow is a variant of it.
 */
namespace dorlerex.Core.Features.Settings;

/// <summary>How a setting's options are shown.</summary>
public enum SettingChoiceStyle
{
	List,

	/// <summary>A tile per option.</summary>
	Tiles,

	/// <summary>
	/// <see cref="List"/>, but with one row per option below the setting.
	/// </summary>
	ListBelow,
}
