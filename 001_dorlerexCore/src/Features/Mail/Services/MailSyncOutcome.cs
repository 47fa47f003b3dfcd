/*
 * Declares the two ways a sync pass can end, which MailSyncRun returns and MailSyncPass records.
 */
namespace dorlerex.Core.Features.Mail.Services;

using dorlerex.Core.Common.Sync;

// What one sync pass ended as: completed with its results, or superseded by a later pass.
public abstract record MailSyncOutcome
{
    // The per-account results of the pass.
    public sealed record Completed(IReadOnlyList<AccountSyncResult> Results) : MailSyncOutcome;

    public sealed record Superseded : MailSyncOutcome;
}
