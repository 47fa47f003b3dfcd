/*
 * Words the accounts a completed pass could not sync, one sentence an account, each quoting the
 * account's own error; null when every account came through.
 */
using dorlerex.Core.Common.Notifications;

namespace dorlerex.Core.Common.Sync;

/// <summary>The failure text a completed pass records in <see cref="SyncStatus"/>.</summary>
public static class SyncFailureText
{
    /// <summary>
    /// Example: accounts "a" (failed with "Timeout.") and "b" (synced) give
    /// "a konnte nicht synchronisiert werden: Timeout."; two synced accounts give null.
    /// </summary>
    public static string? ForAccounts(IReadOnlyList<AccountSyncResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);

        var said = string.Join(" ", results
            .Where(result => !result.Success)
            .Select(result => FailureText.Quoting($"{result.Account} konnte nicht synchronisiert werden", result.Error)));

        return said.Length == 0 ? null : said;
    }
}
