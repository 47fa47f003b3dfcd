namespace dorlerex.Core.Common.Writes;

/// <summary>
/// The subject a pending write landed under, together with the account it was aimed at.
/// </summary>
/// <param name="AccountId">The account the write was aimed at.</param>
/// <param name="Subject">The subject it landed under.</param>
public sealed record LandedSubject(int AccountId, string Subject);
