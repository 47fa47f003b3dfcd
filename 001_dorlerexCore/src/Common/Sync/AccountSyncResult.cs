/*
 * Reports one account's sync pass: success or error text, plus the new mail it brought, which may
 * be absent.
 */
namespace dorlerex.Core.Common.Sync;

public sealed record AccountSyncResult(
    string Account,
    bool Success,
    string? Error,
    NewMailSummary? NewMail = null
) {
    /// <summary>What arrived, <see cref="NewMailSummary.None"/> standing for a pass that brought nothing in.</summary>
    public NewMailSummary Arrivals => NewMail ?? NewMailSummary.None;
}
