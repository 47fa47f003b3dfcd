/*
 * Adapts one fixed MailSearchQuery to IMailListSource. Loading, counting and asking the server all
 * forward to MailSearchService with the stored query, so the list pages search results through the
 * same contract it uses for other sources.
 */
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// What the list asks of itself when it shows a search: its page, its
/// count, and the server.
/// </summary>
public sealed class SearchListSource : IMailListSource
{
    private readonly MailSearchService m_search;

    public SearchListSource(MailSearchService search, MailSearchQuery query)
    {
        m_search = search;
        Query = query;
    }

    /// <summary>
    /// What the search matches.
    /// </summary>
    public MailSearchQuery Query { get; }

    public string Title => "Suche";
    /// <summary>
    /// The scope is read from the query, so it cannot differ from what is actually searched.
    /// </summary>
    public MailListScope Scope => Query.Scope;
    public bool IsFolder => false;

    /// <summary>
    /// A search has no older mail to fetch; more results come only through AskServerAsync.
    /// </summary>
    public bool CanFetchOlder => false;

    public bool CanAskServer => true;

    public Task<int> AskServerAsync(CancellationToken cancellationToken = default) =>
        m_search.SearchServerAsync(Query, cancellationToken);

    public Task<List<MailListEntry>> LoadAsync(
        bool conversations,
        int skip,
        int take,
        MailHeldRow? held,
        MailWriteOverlay? writes,
        CancellationToken cancellationToken = default) =>
        m_search.SearchAsync(Query, conversations, held, writes, skip, take, cancellationToken);

    public Task<int> CountAsync(
        MailWriteOverlay? writes, CancellationToken cancellationToken = default) =>
        m_search.CountAsync(Query, writes, cancellationToken);

    /// <summary>
    /// The noun ignores the count, since "Treffer" is the same word in singular and plural.
    /// </summary>
    public string CountNoun(int count) => "Treffer";
}
