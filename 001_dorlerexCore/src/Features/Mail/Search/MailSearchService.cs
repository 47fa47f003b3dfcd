/*
 * Searches the local mirror and reports its matches. An empty query stops here: it gives an empty
 * page or a zero count without touching LocalSearchProvider. A non-empty query goes to
 * LocalSearchProvider with the caller's paging, held row and write overlay, and the size of the
 * page is logged. Asking the server is a separate call passed straight to IServerSearch, so local
 * pages and server results never mix in this class.
 */
using dorlerex.Core.Features.Mail.Services;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// Runs a search against the local mirror, counts its matches, and asks
/// the server for more.
/// </summary>
public sealed class MailSearchService
{
    private readonly LocalSearchProvider m_local;
    private readonly IServerSearch m_server;
    private readonly ILogger<MailSearchService> m_logger;

    public MailSearchService(
        LocalSearchProvider local,
        IServerSearch server,
        ILogger<MailSearchService> logger)
    {
        m_local = local;
        m_server = server;
        m_logger = logger;
    }

    /// <summary>
    /// The query's page.
    /// </summary>
    public async Task<List<MailListEntry>> SearchAsync(
        MailSearchQuery query,
        bool conversations,
        MailHeldRow? held,
        MailWriteOverlay? writes,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // An empty query returns a fresh empty list before the log call, so no log entry is
        // written for it.
        if (query.IsEmpty)
            return [];

        // The held row and write overlay pass through unchanged, and only LocalSearchProvider
        // interprets them.
        var page = await m_local.SearchAsync(
            query, conversations, held, writes, skip, take, cancellationToken);

        m_logger.LogInformation(
            "Search for {Query} returned {Count} row(s) from {Skip}",
            query.Describe(), page.Count, skip);

        return page;
    }

    /// <summary>
    /// How many messages the query matches, for the count line.
    /// </summary>
    public async Task<int> CountAsync(
        MailSearchQuery query,
        MailWriteOverlay? writes,
        CancellationToken cancellationToken = default) =>
        query.IsEmpty
            ? 0
            : await m_local.CountAsync(query, writes, cancellationToken);

    /// <summary>
    /// Asks the server for matches beyond the local mirror.
    /// </summary>
    public Task<int> SearchServerAsync(
        MailSearchQuery query, CancellationToken cancellationToken = default) =>
        m_server.SearchAsync(query, cancellationToken);
}
