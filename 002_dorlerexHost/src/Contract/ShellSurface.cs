namespace dorlerex.Host.Contract;

/// <summary>
/// Shell surfaces; Other is zero, so an unset value means Other.
/// </summary>
public enum ShellSurface
{
    Other = 0,
    Mail = 1,
    Calendar = 2,
}
