using dorlerex.Core.Common.Sync;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Mapping;

/// <summary>
/// Carries what one run of sync answered off core's records and onto the wire: a completed run with its accounts, and
/// anything else as superseded.
/// </summary>
public static class SyncRunMapper
{
    /// <summary>
    /// Projects one run's answer, summarising every account the run swept, in the order the engine ran them in.
    /// </summary>
    public static SyncRunAnswer ToAnswer(MailSyncOutcome outcome) => outcome switch
    {
        MailSyncOutcome.Completed completed => new SyncRunAnswer.Completed([.. completed.Results.Select(ToSummary)]),
        _ => new SyncRunAnswer.Superseded(),
    };

    /// <summary>
    /// Reads one account's outcome of the run down to the facts the list row needs: the account, whether it took, and its
    /// error.
    /// </summary>
    private static AccountSyncSummary ToSummary(AccountSyncResult result) =>
        new(result.Account, result.Success, result.Error);
}
