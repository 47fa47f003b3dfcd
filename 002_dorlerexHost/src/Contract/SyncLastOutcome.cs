namespace dorlerex.Host.Contract;

/// <summary>
/// Last sync outcomes; Completed is zero, so an unset value reads Completed.
/// </summary>
public enum SyncLastOutcome
{
    Completed = 0,
    Failed = 1,
    Superseded = 2,
}
