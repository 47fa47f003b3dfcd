/*
 * Answers a search query from the local SQLite store. ScopeAsync builds one query over folder
 * placements, narrowed by an FTS5 match on the text, by where the query looks and by message date.
 * It lists only the folder ids it needs on the way. SearchAsync hands that scope to
 * ConversationQuery to build one page, either folded into threads or as distinct messages.
 * CountAsync counts the distinct messages of the same scope under the chip. Both run on a pool
 * thread, each with its own context, disposed before it returns.
 */
using Microsoft.EntityFrameworkCore;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
///   Searches the mail already on the disk, the first thing a query does.
///
///   <para>
///     The text of a query is matched through the FTS5 index of the stored messages.
///   </para>
///
///   <para>
///     The scope of a query, an account, a role or named folders and the dates beside the text,
///     narrows the placements the list is then folded from.
///   </para>
/// </summary>
public sealed class LocalSearchProvider
{
  /// <summary>
  ///   The one statement an FTS5 search is written in: there is no Linq for MATCH, and the search
  ///   term is the single argument so that it stays a parameter.
  /// </summary>
  const string MatchingMessages =
    "SELECT m.* FROM MailMessages AS m JOIN MailSearch ON MailSearch.rowid = m.Id WHERE MailSearch MATCH {0}";

  readonly IDbContextFactory<MailDbContext> m_dbFactory;
  readonly BackgroundWork m_background;
  readonly ILogger<LocalSearchProvider> m_logger;

  public LocalSearchProvider(
    IDbContextFactory<MailDbContext> dbFactory,
    BackgroundWork background,
    ILogger<LocalSearchProvider> logger)
  {
    m_dbFactory = dbFactory;
    m_background = background;
    m_logger = logger;
  }

  /// <summary>
  ///   One page of what the local mail already holds. Empty when there is nothing to look for.
  /// </summary>
  public Task<List<MailListEntry>> SearchAsync(
    MailSearchQuery query,
    bool conversations,
    MailHeldRow held,
    MailWriteOverlay writes,
    int skip,
    int take,
    CancellationToken cancellationToken = default)
  {
    // The FTS5 MATCH and the scope subquery of the fold both run SQL, and the sqlite3 behind the
    // connection provider releases no thread while it works, so running either on the UI thread
    // waits for the disk.
    return m_background.Track(Task.Run(
      () => SearchOnPoolAsync(query, conversations, held, writes, skip, take, cancellationToken),
      cancellationToken));
  }

  async Task<List<MailListEntry>> SearchOnPoolAsync(
    MailSearchQuery query,
    bool conversations,
    MailHeldRow held,
    MailWriteOverlay writes,
    int skip,
    int take,
    CancellationToken cancellationToken)
  {
    // An empty query returns before any context is created.
    if (query.IsEmpty)
      return [];

    var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

    try
    {
      // The scope is still an unexecuted query at this point. Only the folder id lookups inside
      // ScopeAsync have run.
      var scope = await ScopeAsync(db, query, writes, cancellationToken);

      // Every page asks the folders again rather than carrying them around: a page is a skip, not a
      // cursor someone could have left stale in a field.
      var allowed = MailQueryService.FolderIds(db, query.Scope);

      // Both paths take the same scope, folders, chip and held row. skip and take cut the page
      // after the fold, so a page counts shown rows, not placements.
      var entries = conversations
        ? await ConversationQuery.FoldAsync(db, scope, allowed, writes, query.Chip, held, skip, take, cancellationToken)
        : await ConversationQuery.DistinctMessagesAsync(db, scope, allowed, writes, query.Chip, held, skip, take, cancellationToken);

      m_logger.LogDebug(
        "Found {Count} row(s) for {Query} from {Skip} (pool thread {OnPool})",
        entries.Count, query.Describe(), skip, Thread.CurrentThread.IsThreadPoolThread);

      return entries;
    }
    finally
    {
      await db.DisposeAsync();
    }
  }

  /// <summary>
  ///   How many messages the whole search holds, which is what the title reports.
  /// </summary>
  public Task<int> CountAsync(MailSearchQuery query, MailWriteOverlay writes, CancellationToken cancellationToken = default)
  {
    // Like the page, a surface over the whole store, only cheaper: no thread rebuilt, the count is
    // the scope's distinct messages and that is the hit number the title means.
    return m_background.Track(Task.Run(
      () => CountOnPoolAsync(query, writes, cancellationToken),
      cancellationToken));
  }

  async Task<int> CountOnPoolAsync(MailSearchQuery query, MailWriteOverlay writes, CancellationToken cancellationToken)
  {
    // An empty query counts as zero without touching the database.
    if (query.IsEmpty)
      return 0;

    var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

    try
    {
      var scope = await ScopeAsync(db, query, writes, cancellationToken);

      // The chip goes inside the scope: the title counts what the list of the same chip can hold.
      var count = await scope
        .Where(MailFilterRule.Predicate(query.Chip, null))
        .Select(p => p.MessageId)
        .Distinct()
        .CountAsync(cancellationToken);

      m_logger.LogDebug(
        "Counted {Count} hit(s) for {Query} (pool thread {OnPool})",
        count, query.Describe(), Thread.CurrentThread.IsThreadPoolThread);

      return count;
    }
    finally
    {
      await db.DisposeAsync();
    }
  }

  /// <summary>
  ///   The placements a query reaches: the messages its text matches through FTS5 and its scope.
  ///
  ///   <para>
  ///     These are still appearances rather than messages, the fold in
  ///     <see cref="ConversationQuery"/> is the one that picks the one to show.
  ///   </para>
  /// </summary>
  static async Task<IQueryable<MailFolderMessageEntity>> ScopeAsync(
    MailDbContext db,
    MailSearchQuery query,
    MailWriteOverlay writes,
    CancellationToken cancellationToken)
  {
    // The scope starts from every placement in every folder and is only ever narrowed.
    var scope = db.MailFolderMessages.AsQueryable();

    if (query.Match() is { } match)
    {
      // The matching ids come from the raw FTS statement and the placements are kept by them.
      // The fold dedups by message anyway, so an id is enough.
      var matching = db.MailMessages
        .FromSqlRaw(MatchingMessages, match)
        .Select(m => m.Id);

      // Contains over a query becomes an IN subquery, so the FTS match and the scope stay one
      // statement.
      scope = scope.Where(p => matching.Contains(p.MessageId));
    }

    // Where the query looks: a role, named folders, or a whole account.
    switch (query.Folder)
    {
      case MailSearchFolder.Role role:
      {
        // The folders the role stands for in the account, or in all of them.
        var folders = await MailQueryService.FolderIds(db, MailListScope.For(query.AccountId, role.Value))
          .ToListAsync(cancellationToken);

        scope = scope.Where(writes.StandsIn(folders));
        break;
      }

      case MailSearchFolder.Named named:
      {
        // A named folder is not a role: what is in it is what it alone holds.
        var folders = named.Folders.Select(f => f.FolderId).ToList();
        scope = scope.Where(writes.StandsIn(folders));
        break;
      }

      default:
      {
        // The whole account, or all of them.
        if (query.AccountId is { } accountId)
        {
          // The account's folder ids are listed here, trash and drafts included, unlike the server
          // search.
          var ids = await db.MailFolders
            .Where(f => f.AccountId == accountId)
            .Select(f => f.Id)
            .ToListAsync(cancellationToken);

          scope = scope.Where(writes.StandsIn(ids));
        }
        else
        {
          // With no account given, the overlay's own predicate for all folders is used instead of
          // a folder list.
          scope = scope.Where(writes.StandsAnywhere());
        }

        break;
      }
    }

    // By the message's own date, the until bound exclusive.
    if (query.Since is { } since)
      scope = scope.Where(p => p.Message.Date >= since);

    // A Since at midnight and an Until at the next midnight cover exactly that one day.
    if (query.Until is { } until)
      scope = scope.Where(p => p.Message.Date < until);

    // The scope still holds placements, not messages. A message found in three folders is here
    // three times until the fold or the distinct count collapses it.
    return scope;
  }
}
