/*
 * Reads and writes the mail list's account scope in the settings, checking it against the account
 * ids in the database on every call. Both public methods run their work on the thread pool and
 * pass that task to BackgroundWork.Track. Each read and each write loads the id list afresh
 * through a short-lived context. A write raises Changed only when the resolved scope moves, and it
 * passes the new resolved value.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Settings;

using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

// The account the mail list is scoped to, as stored in the settings. A stored choice naming an account that has since
// gone is read as no choice rather than filtering on a number that matches no row; the rule for that lives in
// AccountScopeRule so every reader resolves it the same way.
public sealed class AccountScope(
    ISettingsStore settings,
    IDbContextFactory<dorlerex.Shared.Data.MailDbContext> dbFactory,
    BackgroundWork background)
{
    /// <summary>
    /// Raised from the background task that runs the write, so handlers may run off the caller's
    /// thread.
    /// </summary>
    public event Action<int?>? Changed;

    public Task<int?> GetAsync(CancellationToken cancellationToken = default) =>
        background.Track(Task.Run(() => ReadAsync(cancellationToken), cancellationToken));

    public Task SetAsync(int? accountId, CancellationToken cancellationToken = default) =>
        background.Track(Task.Run(() => WriteAsync(accountId, cancellationToken), cancellationToken));

    private async Task<int?> ReadAsync(CancellationToken cancellationToken)
    {
        int? stored = MailListAccountSetting.Read(settings);
        List<int> ids = await AccountIdsAsync(cancellationToken);
        return AccountScopeRule.Resolve(stored, ids);
    }

    private async Task WriteAsync(int? accountId, CancellationToken cancellationToken)
    {
        List<int> ids = await AccountIdsAsync(cancellationToken);
        // A null id clears the choice and is always accepted. A non-null id must name an existing
        // account, or nothing is written.
        if (accountId is { } stored && !ids.Contains(stored))
        {
            throw new InvalidOperationException("Dieses Konto ist nicht bekannt.");
        }

        // Read through the rule rather than the file: a stored choice naming an account that has since gone leaves
        // the file holding that id while everyone reads no choice, so comparing raw values would report every save
        // that newly names a live account as unchanged.
        int? before = AccountScopeRule.Resolve(MailListAccountSetting.Read(settings), ids);
        MailListAccountSetting.Write(settings, accountId);
        int? after = AccountScopeRule.Resolve(MailListAccountSetting.Read(settings), ids);
        if (before != after)
        {
            Changed?.Invoke(after);
        }
    }

    private async Task<List<int>> AccountIdsAsync(CancellationToken cancellationToken)
    {
        await using dorlerex.Shared.Data.MailDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // Only the ids are loaded, since the rule needs nothing else.
        return await db.MailAccounts.Select(account => account.Id).ToListAsync(cancellationToken);
    }
}
