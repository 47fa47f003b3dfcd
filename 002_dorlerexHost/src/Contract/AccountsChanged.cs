namespace dorlerex.Host.Contract;

/// <summary>
/// The accounts message: the list changed, so a reader re-issues it.
/// </summary>
/// <param name="Reason">What changed.</param>
public sealed record AccountsChanged(AccountsChangeReason Reason);
