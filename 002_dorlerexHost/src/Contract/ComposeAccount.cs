namespace dorlerex.Host.Contract;

/// <summary>
/// A configured account offered as a potential draft sender before any message exists.
/// </summary>
/// <param name="AccountId">Configured account identity.</param>
/// <param name="Address">Primary email address.</param>
/// <param name="Signature">Account signature plumbed as draft-composition data.</param>
public sealed record ComposeAccount(int AccountId, string Address, string Signature);
