namespace dorlerex.Host.Contract;

/// <summary>
/// The scope the UI shows: the global defaults, or one account.
/// AccountId is null for the defaults.
/// </summary>
public sealed record ScopeState(int? AccountId);
