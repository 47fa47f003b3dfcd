/*
 * Serves a folder's messages from the local store through MailQueryService, with the scope, filter
 * and left-out draft copies fixed at construction. LoadAsync returns conversations or single
 * messages for one page. CountAsync counts with the same scope, filter and exclusions, and asking
 * the server always answers 0.
 */
using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services;

/// The messages of a mail folder, as the store holds them. They fetch older pages and have
/// nothing to ask a server about.
public sealed class FolderListSource : IMailListSource
{
    private readonly MailQueryService m_query;
    private readonly MailListScope m_scope;
    private readonly MailFilter m_filter;
    private readonly string m_title;
    private readonly DraftCopies m_leftOut;

    public string Title => m_title;

    public MailListScope Scope => m_scope;

    public bool IsFolder => true;

    public bool CanFetchOlder => true;

    public bool CanAskServer => false;

    /// leftOut names which draft copies the list leaves out.
    public FolderListSource(
        MailQueryService query,
        MailListScope scope,
        MailFilter filter,
        DraftCopies leftOut,
        string? title = null)
    {
        m_query = query;
        m_scope = scope;
        m_filter = filter;
        m_leftOut = leftOut;
        // With no title given, the scope's own title is used.
        m_title = title ?? scope.Title;
    }

    /// <summary>
    /// Nothing is fetched; the task is already complete with 0.
    /// </summary>
    public Task<int> AskServerAsync(CancellationToken cancellationToken = default) => Task.FromResult(0);

    public Task<List<MailListEntry>> LoadAsync(
        bool conversations,
        int skip,
        int take,
        MailHeldRow? held,
        MailWriteOverlay? writes,
        CancellationToken cancellationToken = default)
    {
        // Both queries get the same scope, filter, held row, writes overlay, page window and
        // exclusions. Only the grouping differs.
        return conversations
            ? m_query.GetConversationsAsync(
                m_scope, m_filter, held, writes, skip, take, m_leftOut, cancellationToken)
            : m_query.GetMessagesAsync(
                m_scope, m_filter, held, writes, skip, take, m_leftOut, cancellationToken);
    }

    /// <summary>
    /// The count takes no held row, unlike LoadAsync; the writes overlay and left-out copies still
    /// apply.
    /// </summary>
    public Task<int> CountAsync(MailWriteOverlay? writes, CancellationToken cancellationToken = default)
        => m_query.CountMessagesAsync(m_scope, m_filter, writes, m_leftOut, cancellationToken);

    public string CountNoun(int count) => MailListWords.MessagesNoun(count);
}
