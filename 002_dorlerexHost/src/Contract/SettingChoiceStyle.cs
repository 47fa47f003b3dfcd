namespace dorlerex.Host.Contract;

/// <summary>
/// Choice display styles for settings; List is zero, the default.
/// </summary>
public enum SettingChoiceStyle
{
    List = 0,
    Tiles = 1,
    ListBelow = 2,
}
