/*
 * Runs a search query against the IMAP servers on a pool thread and returns how many found
 * messages were stored. TargetsAsync reads the searchable folders from the database and builds
 * both a Gmail expression and a plain MailKit term for the query. For each account it asks the
 * server's capabilities, but only when a Gmail expression exists, and TargetsOf then picks either
 * the archive folder with X-GM-RAW or every folder with the plain term. SearchOnPoolAsync walks
 * those targets in order and hands each one to ImapSyncService.FetchMatchingAsync with what is
 * left of one shared budget. A folder that fails is logged and skipped, while cancellation always
 * ends the whole search.
 */
using Microsoft.EntityFrameworkCore;
using MailKit.Net.Imap;
using MailKit.Search;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
///   Searches the whole mailbox on the server.
///
///   <para>
///     This is what finds mail too old for the folder sync to have brought along. It asks the
///     server with <c>UID SEARCH</c> and does the writing through <see cref="ImapSyncService"/>,
///     the same path a folder sync takes, so a message shows up in the list exactly as one that
///     arrived.
///   </para>
///
///   <para>
///     Only Gmail has the raw <c>X-GM-RAW</c> grammar, everyone else gets plain MailKit search
///     terms joined with <c>And</c> and <c>Or</c>.
///   </para>
/// </summary>
public sealed class ImapSearchProvider : IServerSearch
{
  // The most messages one search stores: anything beyond that is reachable, it is merely slower.
  // Hitting the cap is logged, never cut silently.
  const int Budget = 400;

  /// <summary>
  /// Stands in when nothing is known of a server. It holds no capabilities at all, so TargetsOf
  /// takes the plain path.
  /// </summary>
  static readonly ImapCapabilities NoCapabilities = ImapCapabilities.None;
  readonly ImapSyncService m_sync;
  readonly ImapSessionProvider m_sessions;
  readonly IDbContextFactory<MailDbContext> m_dbFactory;
  readonly BackgroundWork m_background;
  readonly ILogger<ImapSearchProvider> m_logger;

  public ImapSearchProvider(
    ImapSyncService sync,
    ImapSessionProvider sessions,
    IDbContextFactory<MailDbContext> dbFactory,
    BackgroundWork background,
    ILogger<ImapSearchProvider> logger)
  {
    m_sync = sync;
    m_sessions = sessions;
    m_dbFactory = dbFactory;
    m_background = background;
    m_logger = logger;
  }

  /// <summary>
  /// Task.Run moves the database and network work off the caller's thread, and the task is handed
  /// to m_background.Track. The token also goes to Task.Run, so a search cancelled before it starts
  /// never runs.
  /// </summary>
  public Task<int> SearchAsync(MailSearchQuery query, CancellationToken cancellationToken = default) =>
    m_background.Track(Task.Run(() => SearchOnPoolAsync(query, cancellationToken), cancellationToken));

  async Task<int> SearchOnPoolAsync(MailSearchQuery query, CancellationToken cancellationToken)
  {
    // An empty query touches neither the database nor any server.
    if (query.IsEmpty)
      return 0;

    var targets = await TargetsAsync(query, cancellationToken);

    // This also happens when the folders exist but no term applies. For example, a query with only
    // the attachment chip has a Gmail expression but no plain term, so a server without Gmail's
    // extension gets nothing to search.
    if (targets.Count == 0)
    {
      m_logger.LogInformation(
        "No folder to search on the server for {Query} (pool thread {OnPool})",
        query.Describe(), Thread.CurrentThread.IsThreadPoolThread);
      return 0;
    }

    var stored = 0;
    // One budget is spent across all folders and accounts. If the first folder stores 150, the
    // second is offered 250.
    var remaining = Budget;
    for (var index = 0; index < targets.Count; index++)
    {
      cancellationToken.ThrowIfCancellationRequested();

      // The check comes before the folder is taken, so the warning counts the folders never asked.
      // With 5 targets and the budget used up at index 3, it reports 2.
      if (remaining <= 0)
      {
        m_logger.LogWarning(
          "Server search for {Query} stopped at {Budget} message(s); {Folders} folder(s) were not asked",
          query.Describe(), Budget, targets.Count - index);
        break;
      }

      var (folder, search) = targets[index];

      try
      {
        // remaining is passed as the cap for this folder, and what was actually saved is taken off
        // it.
        var saved = await m_sync.FetchMatchingAsync(folder, search, remaining, cancellationToken);
        stored += saved;
        remaining -= saved;
      }
      catch (OperationCanceledException)
      {
        // Cancellation is rethrown so it ends the whole loop instead of being logged as a failed
        // folder.
        throw;
      }
      catch (Exception e)
      {
        // Any other failure costs only this folder. The loop goes on, and stored keeps what
        // earlier folders saved.
        m_logger.LogError(e, "Could not search {Folder} on the server", folder.ServerId);
      }
    }

    m_logger.LogInformation(
      "Server search for {Query} over {Folders} folder(s) stored {Count} message(s) (pool thread {OnPool})",
      query.Describe(), targets.Count, stored, Thread.CurrentThread.IsThreadPoolThread);

    // The number stored across all folders, not the number of matches the servers hold.
    return stored;
  }

  /// <summary>
  ///   The folders to look in and the term to send to each.
  ///   As they differ per server, Gmail's one query against All Mail is kept apart so it is done
  ///   only there.
  /// </summary>
  async Task<List<(MailFolderEntity Folder, SearchQuery Search)>> TargetsAsync(
    MailSearchQuery query,
    CancellationToken cancellationToken)
  {
    // Each call gets its own context, disposed in the finally below even when a query throws.
    var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

    try
    {
      // No Trash and no Drafts, for the same reasons the folder sync leaves them out.
      var folders = await db
        .MailFolders
        .Include(f => f.Account)
        .Where(f => query.AccountId == null || f.AccountId == query.AccountId)
        .Where(f => !f.IsTrash && !f.IsDrafts)
        .OrderBy(f => f.AccountId)
        .ThenByDescending(f => f.IsInbox)
        .ThenBy(f => f.LocalName)
        .ToListAsync(cancellationToken);

      // Both forms are built once for the query and shared by every account.
      var gmail = ImapSearchTerms.Gmail(query);
      var plain = ImapSearchTerms.For(query);
      var targets = new List<(MailFolderEntity Folder, SearchQuery Search)>();

      // Grouping keeps the order of the query: accounts by id, and in each the inbox first, then
      // the rest by local name. So the budget reaches an account's inbox before its other folders.
      foreach (var account in folders.GroupBy(f => f.AccountId))
      {
        // The server is only asked when there is a Gmail expression to send. Account comes from
        // the Include above.
        var capabilities = gmail is null
          ? NoCapabilities
          : await CapabilitiesAsync(account.First().Account, cancellationToken);

        targets.AddRange(TargetsOf(account.ToList(), capabilities, gmail, plain));
      }

      return targets;
    }
    finally
    {
      await db.DisposeAsync();
    }
  }

  /// <summary>
  ///   What the server of an account says it speaks; nothing when it cannot be asked.
  /// </summary>
  async Task<ImapCapabilities> CapabilitiesAsync(
    MailAccountEntity account,
    CancellationToken cancellationToken)
  {
    try
    {
      // The callback only reads what the client of the session already holds.
      return await m_sessions.UseAsync(
        account,
        (client, _) => Task.FromResult(client.Capabilities),
        cancellationToken);
    }
    catch (OperationCanceledException)
    {
      throw;
    }
    catch (Exception e)
    {
      m_logger.LogWarning(e, "Could not read what the server of account {AccountId} speaks", account.Id);
      // Any failure short of cancellation still leaves the account its plain search.
      return NoCapabilities;
    }
  }

  /// <summary>
  ///   Which folders to look in and what to send to each, for one account.
  /// </summary>
  public static IEnumerable<(MailFolderEntity Folder, SearchQuery Search)> TargetsOf(
    IReadOnlyCollection<MailFolderEntity> accountFolders,
    ImapCapabilities capabilities,
    string? raw,
    SearchQuery? plain)
  {
    // Gmail's own grammar only where the server says it speaks it, and only against All Mail.
    if (capabilities.HasFlag(ImapCapabilities.GMailExt1) && raw is not null)
    {
      // All Mail is taken as the first folder marked as the archive.
      var allMail = accountFolders.FirstOrDefault(f => f.IsArchive);

      // Without an archive folder among these, the account falls through to the plain term on
      // every folder.
      if (allMail is not null)
        return [(allMail, SearchQuery.GMailRawSearch(raw))];
    }

    // Every folder of the account gets the same plain term. With no plain term, the account gets
    // no target at all.
    return plain is null
      ? []
      : accountFolders.Select(folder => (folder, plain));
  }
}
