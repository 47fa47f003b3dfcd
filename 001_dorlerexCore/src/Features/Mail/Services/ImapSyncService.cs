/*
 * Keeps the local cache of each IMAP account in line with the server. Every public entry point
 * hands its work to the thread pool through `background.Track`. An account pass lists the folders,
 * records each one, and opens only the folders whose listed status differs from the stored marks.
 * Each opened folder then goes through a survey, a chunked fetch of the UIDs that are not yet
 * held, a flag refresh, pruning and a recorded pass. Older-mail and filtered fetches search the
 * server and store the newest matches that are not held yet. They also record "nothing older"
 * answers so that the same question is skipped later. Folder passes and fetches for one folder
 * never overlap, because they all queue on that folder's semaphore in `m_folderGates`.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Sync;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Bring the cache up to date with each account's mailbox.
/// A refresh makes one pass over an account's folders, in order:
///
/// - Lists the account's folders with the status each one answered with.
/// - Opens only the folders whose status is not the one stored for them.
///   An opened folder is opened read-only.
///
/// Message bodies are not fetched here; that happens when the user asks
/// for a message.
///
/// Every pass runs on the thread pool, off the command that asked for it.
/// Work on a folder waits its turn in that folder's gate, so opening one
/// folder cannot hold up the next.
/// </summary>
public sealed class ImapSyncService(
    ImapSessionProvider sessions,
    MailCacheDepth depth,
    MailStoreWriter writer,
    MailStorePruner pruner,
    MailFolderBookkeeping folders,
    AccountHealth health,
    SyncStatus status,
    OlderMailAnswerStore answers,
    IDbContextFactory<MailDbContext> dbFactory,
    BackgroundWork background,
    ILogger<ImapSyncService> logger)
{
    /// <summary>
    /// The most messages fetched and written to the cache in one round.
    /// </summary>
    private const int FetchChunk = 100;

    /// <summary>
    /// Everything the list is built from: the envelope, the body structure,
    /// the flags, the internal date, the references, the UID and the
    /// preview text.
    /// </summary>
    private const MessageSummaryItems SummaryItems =
        MessageSummaryItems.Envelope
        | MessageSummaryItems.BodyStructure
        | MessageSummaryItems.Flags
        | MessageSummaryItems.InternalDate
        | MessageSummaryItems.References
        | MessageSummaryItems.UniqueId
        | MessageSummaryItems.PreviewText;

    /// <summary>
    /// What is asked back for a message whose flags may have changed:
    /// the flags themselves and the UID that names the message.
    /// </summary>
    private const MessageSummaryItems FlagItems =
        MessageSummaryItems.Flags | MessageSummaryItems.UniqueId;

    /// <summary>
    /// How long a fetch may have waited for its folder's gate before that
    /// is worth telling someone.
    /// </summary>
    private static readonly TimeSpan NotableGateWait = TimeSpan.FromSeconds(1);

    /// <summary>
    /// One EXAMINE: what `LIST` cannot tell us about a folder without
    /// opening it. <see cref="UidValidity"/> and <see cref="UidNext"/> are
    /// 0 when the server did not say; `HighestModSeq` is 0 when the
    /// folder's messages carry no mod-seq at all.
    /// <see cref="Window"/> is the UIDs of the folder's window on the
    /// server, and "still there" is judged against it.
    /// </summary>
    private sealed record FolderSurvey(
        long UidValidity,
        long UidNext,
        int Count,
        int Unread,
        int Flagged,
        bool SupportsModSeq,
        long HighestModSeq,
        IList<UniqueId> Window,
        MessageSummaryItems Items);

    /// <summary>
    /// One single-holder semaphore per folder database id, created on first use. Sync passes and
    /// matching fetches look it up by the same id, so any two pieces of work on one folder run one
    /// after the other whatever thread they start from.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> m_folderGates = new();

    /// <summary>
    /// Sync every account to its mailbox. The work runs on the thread
    /// pool, off the calling command's thread. Accounts are synced one
    /// after another. An account that cannot be synced is skipped without
    /// taking the rest with it.
    /// </summary>
    public Task<IReadOnlyList<AccountSyncResult>> SyncAllAsync(CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => SyncAllOnPoolAsync(cancellationToken), cancellationToken));

    /// <summary>
    /// Sync one account's folders to its mailbox. Folder discovery happens
    /// on the worker thread too. Runs on the thread pool, off the calling
    /// command's thread.
    /// </summary>
    public Task<NewMailSummary> SyncAccountAsync(MailAccountEntity account, CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => SyncAccountOnPoolAsync(account, cancellationToken), cancellationToken));

    /// <summary>
    /// Sync the account with this id, if there is one. Same as the
    /// <see cref="MailAccountEntity"/> overload otherwise. Runs on the
    /// thread pool, off the calling command's thread.
    /// </summary>
    public Task<NewMailSummary> SyncAccountAsync(int accountId, CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => SyncAccountOnPoolAsync(accountId, cancellationToken), cancellationToken));

    /// <summary>
    /// Refresh the account's own copy of the folder with this role.
    /// With <see cref="SyncSkipping.Allowed"/>, a folder whose status
    /// matches what is stored for it is not opened.
    ///
    /// Accounts that do not advertise the folder (Microsoft 365 with
    /// IMAP disabled, a Gmail label removed, ...) resolve to nothing,
    /// and the caller stays on what the cache already has. Runs on the
    /// thread pool, off the calling command's thread.
    /// </summary>
    public Task<NewMailSummary> SyncFolderAsync(int accountId, MailFolderRole role, SyncSkipping skipping, CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => SyncOneOnPoolAsync(
            accountId,
            folders => folders.FirstOrDefault(f => f.Role == role),
            role.ToString(),
            skipping,
            cancellationToken), cancellationToken));

    /// <summary>
    /// Refresh the one folder with this database id. A stale id means the
    /// folder has disappeared, and nothing is done about it. Runs on the
    /// thread pool, off the calling command's thread.
    /// </summary>
    public Task<NewMailSummary> SyncFolderAsync(int accountId, int folderId, SyncSkipping skipping, CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => SyncFolderOnPoolAsync(accountId, folderId, skipping, cancellationToken), cancellationToken));

    /// <summary>
    /// Ask the server, once per folder, for what <paramref name="scope"/>
    /// holds beyond what is stored, skipping the folders that already
    /// answered they had nothing older. Runs on the thread pool, off the
    /// calling command's thread.
    /// </summary>
    public Task<int> FetchOlderAsync(MailListScope scope, MailFilter filter, int wanted, CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => FetchOlderOnPoolAsync(scope, filter, wanted, cancellationToken), cancellationToken));

    /// <summary>
    /// Whether anything of <paramref name="scope"/> and
    /// <paramref name="filter"/> is still worth asking the server for
    /// beyond what is stored, which it is while any folder of the scope
    /// has not answered that it had nothing older at the oldest message
    /// stored in it. Runs on the thread pool, off the calling command's
    /// thread.
    /// </summary>
    public Task<bool> MayHaveOlderAsync(MailListScope scope, MailFilter filter, CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => MayHaveOlderOnPoolAsync(scope, filter, cancellationToken), cancellationToken));

    /// <summary>
    /// Fetch whatever of <paramref name="matching"/> the folder has that
    /// is not in the cache yet, up to <paramref name="wanted"/> of them,
    /// the newest first. Runs on the thread pool, off the calling
    /// command's thread.
    /// </summary>
    public Task<int> FetchMatchingAsync(MailFolderEntity folder, SearchQuery matching, int wanted, CancellationToken cancellationToken = default)
        => background.Track(Task.Run(() => FetchMatchingOnPoolAsync(folder.Id, matching, wanted, filter: null, cancellationToken), cancellationToken));

    /// <summary>
    /// Syncs accounts strictly one after another in the order the query returns them. The result
    /// list has one entry per account attempted. A cancellation ends the whole run, so the
    /// remaining accounts get no entry and the counts are not flagged as changed.
    /// </summary>
    private async Task<IReadOnlyList<AccountSyncResult>> SyncAllOnPoolAsync(CancellationToken cancellationToken)
    {
        // The context stays open until every account has been synced, because it is disposed only
        // when the method returns.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        // The account entities are untracked, so handing them to the per-account sync ties them to
        // no change tracker.
        var accounts = await db.MailAccounts.AsNoTracking().ToListAsync(cancellationToken);
        logger.LogInformation("Syncing {AccountCount} account(s)", accounts.Count);

        var results = new List<AccountSyncResult>();
        foreach (var account in accounts)
        {
            // An account without an `EmailHint` is named by its id, for example "account #7".
            var name = account.EmailHint ?? $"account #{account.Id}";
            try
            {
                results.Add(new AccountSyncResult(name, true, null, await SyncAccountOnPoolAsync(account, cancellationToken)));
                // The account is noted as reached only after its sync returned without throwing.
                health.Note(account.Id, AccountReachState.Reached);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Sync cancelled while working on {Account}", name);
                // Rethrown so the general catch below cannot turn a cancellation into an ordinary
                // failed account.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Sync failed for account {Account} (id {AccountId})", name, account.Id);
                // A failed account still gets a result, carrying the exception message and no
                // summary, and the loop goes on to the next account.
                results.Add(new AccountSyncResult(name, false, ex.Message, null));
                health.Note(account.Id, AccountReachState.Failed(ex.Message));
            }
        }

        // Signalled once for the whole run rather than once per account.
        folders.NoteCountsChanged();
        logger.LogInformation("Synced {AccountCount} account(s) (pool thread {OnPool})", accounts.Count, Thread.CurrentThread.IsThreadPoolThread);
        return results;
    }

    /// <summary>
    /// Looks the account up by id with its own context. An unknown id yields `NewMailSummary.None`
    /// instead of an error, so asking about a deleted account does nothing.
    /// </summary>
    private async Task<NewMailSummary> SyncAccountOnPoolAsync(int accountId, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var account = await db.MailAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);
        if (account == null)
        {
            logger.LogDebug("No account {AccountId}; nothing to sync (pool thread {OnPool})", accountId, Thread.CurrentThread.IsThreadPoolThread);
            return NewMailSummary.None;
        }

        return await SyncAccountOnPoolAsync(account, cancellationToken);
    }

    /// <summary>
    /// The pass for one account works in this order: resolve the folders, prune folders that
    /// vanished (only when the listing was complete), open each changed folder, then prune orphans
    /// and stored raw data outside the window. Each opened folder's new-mail summary is folded into
    /// `arrived` with `Plus`.
    /// </summary>
    private async Task<NewMailSummary> SyncAccountOnPoolAsync(MailAccountEntity account, CancellationToken cancellationToken)
    {
        // Connects and lists the account's folders.
        var resolved = await sessions.UseAsync(account, MailFolderResolver.ResolveAsync, cancellationToken);
        // An incomplete listing skips both the folder pruning and the namespace recording. The
        // folder loop below still runs over whatever was listed.
        if (resolved.Complete)
        {
            // Folders are only removed when the listing covered every
            // namespace: one that did not answer might still hold them.
            await pruner.PruneVanishedFoldersAsync(account.Id, resolved.Folders.Select(f => f.Name).ToList(), cancellationToken);

            // A listing that reported no namespace leaves the stored one as it was.
            if (resolved.Namespace is { } ns)
            {
                await folders.RecordNamespaceAsync(account.Id, ns, cancellationToken);
            }
        }
        else
        {
            logger.LogWarning("Could not list every namespace of account {AccountId}; no folder was removed", account.Id);
        }

        // Judged once across every folder's status.
        var modSeq = FolderChangeRule.KindOf(resolved.Folders.Select(f => f.Status));

        // `skipped` and `reasons` only feed the log line after the loop.
        var skipped = 0;
        var reasons = new Dictionary<FolderChange, int>();

        // Everything this pass has put in front of the user, so the caller
        // decides what is news to ring for once.
        var arrived = NewMailSummary.None;

        foreach (var folder in resolved.Folders)
        {
            // Checked between folders. A cancellation that arrives while a folder is being worked
            // on surfaces from the awaited calls inside the try instead.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The folder is recorded whatever its status says, so its
                // counts are there from the first pass.
                var stored = await folders.RecordAsync(account.Id, folder, cancellationToken);

                // A folder only gets opened when it has changed.
                var change = FolderChangeRule.Compare(folder.Status, stored.Marks, modSeq);
                // An unchanged folder is recorded but never opened, and it adds nothing to
                // `arrived`.
                if (change == FolderChange.Unchanged)
                {
                    skipped++;
                    continue;
                }

                // Counts opened folders per change kind. `GetValueOrDefault` starts a kind at 0,
                // so two folders opened for the same kind leave 2 under it.
                reasons[change] = reasons.GetValueOrDefault(change) + 1;
                var before = arrived;
                // `arrived` is reassigned only after the folder pass returned. A folder whose pass
                // throws therefore leaves the running summary as it was.
                arrived = before.Plus(await SyncFolderAsync(account, folder, stored.Id, cancellationToken));
            }
            catch (OperationCanceledException)
            {
                // Lets cancellation escape the loop instead of being logged as a skipped folder.
                throw;
            }
            catch (Exception ex)
            {
                // One failing folder is logged and passed over. The later folders and the pruning
                // after the loop still run.
                logger.LogWarning(ex, "Skipping folder {Folder} for account {AccountId}", folder.Name, account.Id);
            }
        }

        // Reasons are listed with the most frequent first, as "Kind=2, Other=1", or as "nothing"
        // when no folder was opened. The `:l` specifier writes the strings without quotes.
        logger.LogInformation(
            "Account {AccountId}: {Skipped} of {Total} folders unchanged and not opened, MODSEQ {ModSeq:l}, opened for {Reasons:l} (pool thread {OnPool})",
            account.Id,
            skipped,
            resolved.Folders.Count,
            modSeq.ToString(),
            reasons.Count == 0 ? "nothing" : string.Join(", ", reasons.OrderByDescending(r => r.Value).Select(r => $"{r.Key}={r.Value}")),
            Thread.CurrentThread.IsThreadPoolThread);

        // Runs after every folder has been tried, including when some folders failed. It is
        // skipped only when an exception escapes the loop.
        await pruner.PruneOrphansAsync(account.Id, cancellationToken);
        await pruner.PruneRawOutsideWindowAsync(account.Id, cancellationToken);

        return arrived;
    }

    /// <summary>
    /// Looks up the folder's `ServerId` by both folder id and account id. The listed folder whose
    /// `Name` equals that `ServerId` is then the one synced.
    /// </summary>
    private async Task<NewMailSummary> SyncFolderOnPoolAsync(int accountId, int folderId, SyncSkipping skipping, CancellationToken cancellationToken)
    {
        // The folder that has to be looked into, named by its database id.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var serverId = await db.MailFolders
            .AsNoTracking()
            .Where(f => f.Id == folderId && f.AccountId == accountId)
            .Select(f => f.ServerId)
            .FirstOrDefaultAsync(cancellationToken);

        // Null covers an unknown folder id and a folder that belongs to another account alike.
        if (serverId == null)
        {
            logger.LogDebug("No folder {FolderId} in account {AccountId}; nothing to refresh (pool thread {OnPool})", folderId, accountId, Thread.CurrentThread.IsThreadPoolThread);
            return NewMailSummary.None;
        }

        // The server name doubles as the label that the log reports when the account no longer
        // lists the folder.
        return await SyncOneOnPoolAsync(accountId, folders => folders.FirstOrDefault(f => f.Name == serverId), serverId, skipping, cancellationToken);
    }

    /// <summary>
    /// Walks every folder of the scope and asks the server only for folders without a settled
    /// "nothing older" answer for this filter. `wanted` is applied per folder, so three unsettled
    /// folders with `wanted` = 50 can store up to 150 messages in total.
    /// </summary>
    private async Task<int> FetchOlderOnPoolAsync(MailListScope scope, MailFilter filter, int wanted, CancellationToken cancellationToken)
    {
        // The folders the scope stands on, each with the oldest UID stored
        // in it.
        var folders = await ReadFolderEndsAsync(scope, cancellationToken);

        // Filters that have no single search yield null. The matching fetch then searches for
        // every message in the folder.
        var matching = SearchFor(filter);
        var fetched = 0;
        var settled = 0;
        foreach (var (folder, oldest) in folders)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The answer is looked up by the folder's current UIDVALIDITY and oldest stored UID.
            // These are the same values `FetchInGateAsync` records it with.
            if (answers.IsSettled(folder.Id, filter, folder.UidValidity, oldest))
            {
                // The server already answered that this folder had nothing
                // older of this filter at the oldest message stored then.
                settled++;
                continue;
            }

            try
            {
                // A folder that throws adds nothing to `fetched` and does not stop the other
                // folders.
                fetched += await FetchMatchingOnPoolAsync(folder.Id, matching, wanted, filter, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not fetch older messages from {Folder}", folder.ServerId);
            }
        }

        if (settled > 0)
        {
            logger.LogInformation(
                "Not asking the server for older mail in {Settled} of {Folders} folder(s) of {Scope} ({Filter}): it had nothing older at their oldest stored message (pool thread {OnPool})",
                settled, folders.Count, scope, filter, Thread.CurrentThread.IsThreadPoolThread);
        }

        if (fetched > 0)
        {
            logger.LogInformation("Fetched {Count} older message(s) for {Scope} (pool thread {OnPool})", fetched, scope, Thread.CurrentThread.IsThreadPoolThread);
        }

        return fetched;
    }

    /// <summary>
    /// Refreshes a single folder chosen by `pick` from a fresh listing. `wanted` only labels the
    /// log line. With `SyncSkipping.Allowed` the same change rule as the account pass decides
    /// whether the folder is opened; any other value always opens it.
    /// </summary>
    private async Task<NewMailSummary> SyncOneOnPoolAsync(int accountId, Func<IReadOnlyList<MailFolderRef>, MailFolderRef?> pick, string wanted, SyncSkipping skipping, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);

        var account = await db.MailAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken);
        if (account == null)
        {
            logger.LogDebug("No account {AccountId}; nothing to refresh (pool thread {OnPool})", accountId, Thread.CurrentThread.IsThreadPoolThread);
            return NewMailSummary.None;
        }

        // Discovered the same way the background sync does it, so the
        // folder we look into is the account's own.
        var resolved = await sessions.UseAsync(account, MailFolderResolver.ResolveAsync, cancellationToken);
        // `pick` returns null when the listing has no folder with the wanted role or name.
        var folder = pick(resolved.Folders);
        if (folder == null)
        {
            logger.LogInformation("Account {AccountId} advertises no folder for {Wanted}; nothing to refresh (pool thread {OnPool})", accountId, wanted, Thread.CurrentThread.IsThreadPoolThread);
            return NewMailSummary.None;
        }

        // The folder is recorded whether or not the rest of this ends up
        // opening it.
        var stored = await folders.RecordAsync(accountId, folder, cancellationToken);

        // A folder whose status matches what is stored is left closed
        // when the caller asked for that.
        if (skipping == SyncSkipping.Allowed)
        {
            // The mod-seq kind is judged over every listed folder, not just this one, so the
            // decision matches the one the account pass would make.
            var modSeq = FolderChangeRule.KindOf(resolved.Folders.Select(f => f.Status));
            if (FolderChangeRule.Compare(folder.Status, stored.Marks, modSeq) == FolderChange.Unchanged)
            {
                logger.LogInformation("Folder {Folder} of account {AccountId} is unchanged; not opening it (pool thread {OnPool})", folder.Name, accountId, Thread.CurrentThread.IsThreadPoolThread);
                return NewMailSummary.None;
            }
        }

        // Goes through the folder's gate like the account pass, so it waits for any pass already
        // at work on this folder.
        return await SyncFolderAsync(account, folder, stored.Id, cancellationToken);
    }

    /// <summary>
    /// Refreshes the messages this folder holds and keeps what is there now
    /// in <paramref name="folderId"/>. Waits its turn in the folder's gate,
    /// so two passes over the same folder cannot write to it at once.
    /// </summary>
    private Task<NewMailSummary> SyncFolderAsync(MailAccountEntity account, MailFolderRef folder, int folderId, CancellationToken cancellationToken)
        => InFolderGateAsync(folderId, () => RunFolderPassAsync(account, folder, folderId, cancellationToken), cancellationToken);

    /// <summary>
    /// The pass itself, in the folder's gate: nothing else is writing to
    /// the folder while it runs.
    /// </summary>
    private async Task<NewMailSummary> RunFolderPassAsync(MailAccountEntity account, MailFolderRef folder, int folderId, CancellationToken cancellationToken)
    {
        // Read again inside the gate, since the folder may have been removed while this pass
        // waited its turn.
        var stored = await folders.ReadAsync(folderId, cancellationToken);
        if (stored == null)
        {
            logger.LogDebug("Folder {Folder} of account {AccountId} was removed; nothing to sync (pool thread {OnPool})", folder.Name, account.Id, Thread.CurrentThread.IsThreadPoolThread);
            return NewMailSummary.None;
        }

        // Each session call here opens the folder read-only again. That applies to the survey,
        // every chunk fetch and the flag fetch.
        var survey = await SurveyAsync(account, folder.Name, cancellationToken);
        // `state` is read before this pass writes anything. Its `HighestUid` is therefore the
        // value from before this pass.
        var state = await folders.HeldUidsAsync(stored, cancellationToken);
        // The plan decides between a rebuild and an incremental pass. Its `ChangedSince` and
        // `KnownRange` later choose how flags are asked for.
        var plan = FolderSyncPlanner.Plan(
            state.UidValidity,
            survey.UidValidity,
            state.HighestUid,
            state.LowestUid,
            state.ModSeq,
            survey.SupportsModSeq);

        // The UIDs held for the folder, aligned with its current
        // UIDVALIDITY.
        var held = await folders.AlignUidValidityAsync(state, survey.UidValidity, cancellationToken);

        // The window's UIDs, taken as the set that is on the server. For example, window {101,
        // 102, 105} with held {101, 105} leaves 102 missing.
        var listed = survey.Window.Select(uid => (long)uid.Id).ToHashSet();
        // Sorted ascending, so chunks go oldest UID first. Each chunk's maximum is then higher
        // than the last one raised.
        var missingUids = listed
            .Where(uid => !held.Contains(uid))
            .Order()
            .ToList();

        // Reports the total up front. Progress then counts chunk sizes as they finish.
        status.Found(missingUids.Count);

        var fetched = 0;
        var arrivals = new List<Arrival>();
        // 250 missing UIDs become chunks of 100, 100 and 50.
        foreach (var chunk in missingUids.Chunk(FetchChunk))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var summaries = await FetchAsync(account, folder.Name, chunk, survey.Items, cancellationToken);
            // The writer gets the whole window to judge "still there", not just this chunk.
            await writer.WriteChunkAsync(account.Id, state.Id, survey.UidValidity, listed, summaries, cancellationToken);

            // What is now held here, for the next pass over this folder to
            // start from.
            if (summaries.Count > 0)
            {
                // Raised only after the chunk was written. A pass cancelled between chunks resumes
                // above the last chunk that was stored.
                await folders.RaiseHighestUidAsync(state.Id, summaries.Max(s => (long)s.UniqueId.Id), cancellationToken);
            }

            fetched += summaries.Count;
            // Progress counts the UIDs asked for, while `fetched` counts the summaries returned. A
            // chunk of 100 that returns 98 adds 100 and 98.
            status.Handled(chunk.Length);

            // An arrival counts as seen only when flags came back and include `Seen`. The sender
            // is the first From mailbox's display name, else its address, and null when there is
            // no envelope.
            arrivals.AddRange(summaries.Select(summary => new Arrival(
                (long)summary.UniqueId.Id,
                summary.Flags?.HasFlag(MessageFlags.Seen) == true,
                summary.Envelope?.From?.Mailboxes?.FirstOrDefault()?.Name
                    ?? summary.Envelope?.From?.Mailboxes?.FirstOrDefault()?.Address,
                summary.Envelope?.Subject)));
        }

        // A changed folder's stored messages get their flags refreshed too.
        //
        // A rebuild fetched everything, so there is nothing to describe
        // twice here.
        IList<IMessageSummary> changed = plan.Rebuild
            ? new List<IMessageSummary>()
            : await FetchChangedFlagsAsync(account, folder.Name, plan, cancellationToken);

        // Applies the flag changes, prunes against the window, then records the survey's numbers
        // as this pass's result.
        await FinishAsync(stored, survey, listed, changed, cancellationToken);

        logger.LogInformation(
            "Synced {Folder}: {Fetched} fetched, {Changed} changed, {Total} in the window (pool thread {OnPool})",
            folder.Name,
            fetched,
            changed.Count,
            survey.Window.Count,
            Thread.CurrentThread.IsThreadPoolThread);

        // Receives the highest UID from before this pass together with whether this was a rebuild,
        // so that new mail can be told apart from what was already there.
        return NewMailRule.Arrivals(folder.Role == MailFolderRole.Inbox, plan.Rebuild, state.HighestUid, account.Id, stored.Id, arrivals);
    }

    /// <summary>
    /// Takes the same gate as a sync pass, so a fetch and a pass on one folder never write at the
    /// same time.
    /// </summary>
    private async Task<int> FetchMatchingOnPoolAsync(int folderId, SearchQuery matching, int wanted, MailFilter? filter, CancellationToken cancellationToken)
        => await InFolderGateAsync(folderId, () => FetchInGateAsync(folderId, matching, wanted, filter, cancellationToken), cancellationToken);

    /// <summary>
    /// The fetch itself, in the folder's gate. The folder is read back here
    /// rather than being passed in, because waiting in the gate can take a
    /// while.
    /// </summary>
    private async Task<int> FetchInGateAsync(int folderId, SearchQuery matching, int wanted, MailFilter? filter, CancellationToken cancellationToken)
    {
        // Returns the folder together with its oldest stored UID, as they are once the gate is
        // held.
        var end = await ReadFolderEndAsync(folderId, cancellationToken);
        if (end is not { } found)
        {
            logger.LogDebug("Folder {FolderId} was removed; nothing to fetch (pool thread {OnPool})", folderId, Thread.CurrentThread.IsThreadPoolThread);
            return 0;
        }

        // Counts the summaries this call stored, at most `wanted` of them.
        var fetched = await RunMatchingFetchAsync(found.Folder, matching, wanted, cancellationToken);

        // The server was asked about this filter in this folder and had
        // nothing older. A fetch not asked for on behalf of a filter
        // records nothing.
        if (fetched == 0 && filter is { } answered)
        {
            // Recorded with the UIDVALIDITY and oldest UID read before this fetch. That pair is
            // what `IsSettled` is later asked with.
            answers.RecordNothingOlder(folderId, answered, found.Folder.UidValidity, found.Oldest);
        }

        return fetched;
    }

    /// <summary>
    /// Searches inside one session, then compares the result with the cache outside it. The newest
    /// unheld matches, up to `wanted`, are then fetched in chunks.
    /// </summary>
    private async Task<int> RunMatchingFetchAsync(MailFolderEntity folder, SearchQuery matching, int wanted, CancellationToken cancellationToken)
    {
        var (answer, all, live, items) = await sessions.UseAsync<(IList<UniqueId> Answer, IList<UniqueId> All, long Live, MessageSummaryItems Items)>(folder.Account, async (client, token) =>
        {
            var imapFolder = await client.GetFolderAsync(folder.ServerId, token);
            await imapFolder.OpenAsync(FolderAccess.ReadOnly, token);

            // Read right after opening the folder, so it is the validity that the searches below
            // run under.
            long liveValidity = imapFolder.UidValidity;
            // A stored 0 means no validity was recorded yet, and any live value is accepted.
            if (folder.UidValidity != 0 && folder.UidValidity != liveValidity)
            {
                // On a mismatch nothing is searched. Only the live validity is carried out, for
                // the check below.
                return ([], [], liveValidity, ItemsFor(client));
            }

            // What the filter matches, and everything the folder holds on
            // the server; one search when there is no filter.
            var answer = await imapFolder.SearchAsync(matching ?? SearchQuery.All, token);
            // With no filter the first search already covers everything, and it is reused. That
            // saves a second SEARCH.
            var all = matching == null ? answer : await imapFolder.SearchAsync(SearchQuery.All, token);
            return (answer, all, liveValidity, ItemsFor(client));
        }, cancellationToken);

        // Repeated outside the session because the lambda's early return only hands back the live
        // value.
        if (folder.UidValidity != 0 && folder.UidValidity != live)
        {
            logger.LogWarning(
                "Folder {Folder} changed UIDVALIDITY from {Stored} to {Actual}; not fetching older mail until the next sync has rebuilt it",
                folder.ServerId,
                folder.UidValidity,
                live);
            return 0;
        }

        HashSet<long> held;
        await using (var db = await dbFactory.CreateDbContextAsync(cancellationToken))
        {
            // Every UID stored for this folder, whether or not it lies in the sync window.
            held = (await db.MailFolderMessages
                    .Where(p => p.FolderId == folder.Id)
                    .Select(p => p.ImapUid)
                    .ToListAsync(cancellationToken))
                .ToHashSet();
        }

        // The newest of the matches not held yet, up to the number wanted,
        // fetched oldest first.
        var missing = answer
            .Select(uid => (long)uid.Id)
            .Where(uid => !held.Contains(uid))
            .OrderDescending()
            .Take(wanted)
            .Order()
            .ToList();

        // Everything the folder holds on the server, which the writer
        // judges "still there" against.
        var listed = all.Select(uid => (long)uid.Id).ToHashSet();

        var fetched = 0;
        // Example: matches {10, 20, 30, 40, 50}, held {30} and `wanted` = 2 give 50 and 40 as the
        // newest unheld matches. They are then fetched as 40, 50.
        foreach (var chunk in missing.Chunk(FetchChunk))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var summaries = await FetchAsync(folder.Account, folder.ServerId, chunk, items, cancellationToken);

            // The writer judges "still there" against every UID in the folder, not only the
            // matches.
            await writer.WriteChunkAsync(folder.AccountId, folder.Id, folder.UidValidity, listed, summaries, cancellationToken);

            // Unlike a sync pass, the stored highest UID is not raised here.
            fetched += summaries.Count;
        }

        logger.LogInformation("Stored {Count} of {Missing} missing message(s) from {Folder} (pool thread {OnPool})", fetched, missing.Count, folder.ServerId, Thread.CurrentThread.IsThreadPoolThread);

        return fetched;
    }

    /// <summary>
    /// True while at least one folder of the scope has no settled answer for this filter. A scope
    /// with no folders gives false.
    /// </summary>
    private async Task<bool> MayHaveOlderOnPoolAsync(MailListScope scope, MailFilter filter, CancellationToken cancellationToken)
    {
        var folders = await ReadFolderEndsAsync(scope, cancellationToken);
        // For example, three folders with two settled give a count of 1 and so true.
        var worthIt = folders.Count(end => !answers.IsSettled(end.Folder.Id, filter, end.Folder.UidValidity, end.Oldest)) > 0;

        if (!worthIt)
        {
            logger.LogInformation(
                "Not asking the server for older mail in {Scope} ({Filter}): it had nothing older at the oldest stored message of each of its {Folders} folder(s) (pool thread {OnPool})",
                scope, filter, folders.Count, Thread.CurrentThread.IsThreadPoolThread);
        }

        return worthIt;
    }

    /// <summary>
    /// Every folder <paramref name="scope"/> stands on, each with the
    /// oldest UID the cache holds in it, or nothing when it holds none.
    /// </summary>
    private Task<List<(MailFolderEntity Folder, long? Oldest)>> ReadFolderEndsAsync(MailListScope scope, CancellationToken cancellationToken)
        => ReadEndsAsync(db => MailFolderRoles.Folders(db, scope), cancellationToken);

    /// <summary>
    /// <paramref name="folderId"/> and the oldest UID the cache holds in
    /// it, or nothing if it is gone.
    /// </summary>
    private async Task<(MailFolderEntity Folder, long? Oldest)?> ReadFolderEndAsync(int folderId, CancellationToken cancellationToken)
    {
        // Reuses the scope query path with a single-folder query.
        var folders = await ReadEndsAsync(db => db.MailFolders.Where(f => f.Id == folderId), cancellationToken);
        // The pattern matches exactly one row. No row, meaning the folder is gone, yields null.
        return folders is [var folder] ? folder : null;
    }

    /// <summary>
    /// Loads the folders, then finds the lowest stored UID of each in one grouped query. A folder
    /// with no stored messages gets null.
    /// </summary>
    private async Task<List<(MailFolderEntity Folder, long? Oldest)>> ReadEndsAsync(Func<MailDbContext, IQueryable<MailFolderEntity>> pick, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);

        // `Account` is included because the matching fetch opens a session from `folder.Account`.
        var folders = await pick(db).AsNoTracking().Include(f => f.Account).ToListAsync(cancellationToken);

        var ids = folders.Select(f => f.Id).ToList();
        // EF Core turns `ids.Contains` into an IN over the loaded folder ids, which gives one
        // query for all folders.
        var oldest = await db.MailFolderMessages
            .Where(p => ids.Contains(p.FolderId))
            .GroupBy(p => p.FolderId)
            .Select(group => new { FolderId = group.Key, Uid = group.Min(p => p.ImapUid) })
            .ToDictionaryAsync(row => row.FolderId, row => row.Uid, cancellationToken);

        return folders.Select(f => (f, oldest.TryGetValue(f.Id, out var uid) ? uid : (long?)null)).ToList();
    }

    /// <summary>
    /// Run the folder's work after everything already waiting for it:
    /// the key and the background pass reach for the same folder from
    /// threads of their own.
    /// </summary>
    private async Task<T> InFolderGateAsync<T>(int folderId, Func<Task<T>> pass, CancellationToken cancellationToken)
    {
        // `ConcurrentDictionary.GetOrAdd` stores only one semaphore per id even when two threads
        // race to create it.
        var gate = m_folderGates.GetOrAdd(folderId, _ => new SemaphoreSlim(1, 1));
        var asked = Stopwatch.GetTimestamp();
        // A cancelled wait throws before the gate is held. The try below is not yet entered, so
        // nothing is released.
        await gate.WaitAsync(cancellationToken);

        var waited = Stopwatch.GetElapsedTime(asked);
        // A 1.5 s wait logs 1500 ms. Waits under one second are not logged.
        if (waited >= NotableGateWait)
        {
            logger.LogInformation("Folder {FolderId} waited {Waited} ms for the pass before it", folderId, (long)waited.TotalMilliseconds);
        }

        try
        {
            return await pass();
        }
        finally
        {
            // Released in `finally`, so a pass that throws still lets the next waiter in.
            gate.Release();
        }
    }

    /// <summary>
    /// What the server is asked, for the filters that can be said as one.
    /// <c>null</c> is every message of the folder, stored or not.
    /// </summary>
    private static SearchQuery? SearchFor(MailFilter filter) => filter switch
    {
        MailFilter.Unread => SearchQuery.NotSeen,
        MailFilter.Flagged => SearchQuery.Flagged,
        _ => null,
    };

    /// <summary>
    /// Opens the folder read-only and reads its numbers, its unread and
    /// flagged counts and its window.
    /// </summary>
    private Task<FolderSurvey> SurveyAsync(MailAccountEntity account, string folderName, CancellationToken cancellationToken)
        => sessions.UseAsync(account, async (client, token) =>
        {
            var folder = await client.GetFolderAsync(folderName, token);
            // Read-only, so opening the folder for the survey changes nothing on the server.
            await folder.OpenAsync(FolderAccess.ReadOnly, token);

            // Both counts cover the whole folder, not just the window.
            var unread = await folder.SearchAsync(SearchQuery.NotSeen, token);
            var flagged = await folder.SearchAsync(SearchQuery.Flagged, token);

            // A server that gave no UIDNEXT is stored as 0. `HighestModSeq` is cast from MailKit's
            // unsigned value.
            return new FolderSurvey(
                UidValidity: folder.UidValidity,
                UidNext: folder.UidNext?.Id ?? 0,
                Count: folder.Count,
                Unread: unread.Count,
                Flagged: flagged.Count,
                SupportsModSeq: folder.Supports(FolderFeature.ModSequences),
                HighestModSeq: (long)folder.HighestModSeq,
                Window: await SearchWindowAsync(folder, token),
                Items: ItemsFor(client));
        }, cancellationToken);

    /// <summary>
    /// Fetches the summaries of these UIDs, with the given items and the
    /// headers the delivery rules read.
    /// </summary>
    private Task<IList<IMessageSummary>> FetchAsync(MailAccountEntity account, string folderName, long[] uids, MessageSummaryItems items, CancellationToken cancellationToken)
        => sessions.UseAsync(account, async (client, token) =>
        {
            var folder = await client.GetFolderAsync(folderName, token);
            await folder.OpenAsync(FolderAccess.ReadOnly, token);

            // Stored UIDs are longs, while IMAP UIDs are 32-bit, hence the cast back to `uint`.
            var unique = uids.Select(uid => new UniqueId((uint)uid)).ToList();
            // Asks for the message-delivery header fields alongside the summary items.
            var request = new FetchRequest(items, MessageDelivery.Fields);
            return await folder.FetchAsync(unique, request, token);
        }, cancellationToken);

    /// <summary>
    /// Which of the folder's stored messages have changed since the
    /// mod-seq the cache has them at; only their flags and UIDs are asked
    /// for.
    ///
    /// A folder the server does not keep mod-seqs for is asked about by
    /// the range of UIDs held instead.
    /// </summary>
    private Task<IList<IMessageSummary>> FetchChangedFlagsAsync(MailAccountEntity account, string folderName, FolderSyncPlan plan, CancellationToken cancellationToken)
    {
        // With neither a mod-seq nor a held range there is nothing to refresh. An empty list is
        // returned without connecting.
        if (plan.ChangedSince is null && plan.KnownRange is null)
        {
            // Nothing stored to be out of date about.
            return Task.FromResult<IList<IMessageSummary>>(new List<IMessageSummary>());
        }

        return sessions.UseAsync(account, async (client, token) =>
        {
            var folder = await client.GetFolderAsync(folderName, token);
            await folder.OpenAsync(FolderAccess.ReadOnly, token);

            // With a `ChangedSince` the server answers only for messages changed after it, across
            // all UIDs. Otherwise the held range is fetched in full. For example, `KnownRange`
            // (200, 350) asks for UIDs 200:350.
            var request = plan.ChangedSince is { } since
                ? new FetchRequest(FlagItems) { ChangedSince = since }
                : new FetchRequest(FlagItems);

            // A CHANGEDSINCE fetch spans every UID and answers only for
            // what changed; otherwise the held range is asked about.
            var range = plan.ChangedSince is not null
            || plan.KnownRange is not { } known
                ? UniqueIdRange.All
                : new UniqueIdRange(new UniqueId((uint)known.Item1), new UniqueId((uint)known.Item2));

            return await folder.FetchAsync(range, request, token);
        }, cancellationToken);
    }

    /// <summary>
    /// The UIDs of the folder the cache mirrors: what was delivered since
    /// the cache depth's date, or the whole folder when no depth is set.
    /// </summary>
    private async Task<IList<UniqueId>> SearchWindowAsync(IMailFolder folder, CancellationToken cancellationToken)
    {
        // Only the date part of the depth is used, so the window starts at midnight of that day.
        if (depth.Since is { } since)
        {
            return await folder.SearchAsync(SearchQuery.DeliveredAfter(since.Date), cancellationToken);
        }

        return await folder.SearchAsync(SearchQuery.All, cancellationToken);
    }

    /// <summary>
    /// What is asked for with each summary: the list's items, plus Gmail's
    /// message and thread ids on servers that advertise that extension.
    /// </summary>
    private static MessageSummaryItems ItemsFor(ImapClient client)
        => client.Capabilities.HasFlag(ImapCapabilities.GMailExt1)
            ? SummaryItems | MessageSummaryItems.GMailMessageId | MessageSummaryItems.GMailThreadId
            : SummaryItems;

    /// <summary>
    /// Applies the flag updates first, then prunes stored messages missing from `listed`, using the
    /// survey's message count. Last it records the pass. The highest mod-seq is recorded only when
    /// the folder supports mod-sequences, and null otherwise.
    /// </summary>
    private async Task FinishAsync(StoredFolder stored, FolderSurvey survey, IReadOnlySet<long> listed, IList<IMessageSummary> flagUpdates, CancellationToken cancellationToken)
    {
        await writer.ApplyFlagsAsync(stored.Id, flagUpdates, cancellationToken);

        await pruner.PruneVanishedAsync(stored.Id, stored.ServerId, listed, survey.Count, cancellationToken);

        await folders.RecordPassAsync(
            stored.Id,
            new FolderPass(
                survey.Count,
                survey.Unread,
                survey.Flagged,
                survey.UidNext,
                survey.SupportsModSeq ? survey.HighestModSeq : null),
            cancellationToken);
    }
}
