namespace dorlerex.Host.Contract;

/// <summary>
/// Compose states; None is zero, the value an unset field holds.
/// </summary>
public enum ComposeState
{
    None = 0,
    Open = 1,
    Busy = 2,
}
