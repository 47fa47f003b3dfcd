/*
 * Answers the shell's list calls. lists/open builds a live session for a folder, a search or an
 * outbox. The other lists/ methods look that session up in MailListSessions by its listId and map
 * the resulting state back with that id. mail/page keeps no session at all: it rebuilds a folder
 * source on every call and pages it from a count the caller supplies.
 */
using System.Diagnostics;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Search;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>The methods that open a list, page it and work it. Every other list method is <see cref="MailRpc"/>'s.</summary>
public sealed class ListsRpc
{
    private readonly MailFolderQuery m_folders;
    private readonly MailQueryService m_query;
    private readonly MailPageLoader m_pages;
    private readonly MailWriteOverlayReader m_writes;

    private readonly MailListSessions m_lists;
    private readonly ISettingsStore m_settings;
    private readonly ILogger<ListsRpc> m_logger;

    public ListsRpc(
        MailFolderQuery folders,
        MailQueryService query,
        MailPageLoader pages,
        MailWriteOverlayReader writes,
        MailListSessions lists,
        ISettingsStore settings,
        ILogger<ListsRpc> logger)
    {
        m_folders = folders;
        m_query = query;
        m_pages = pages;
        m_writes = writes;
        m_lists = lists;
        m_settings = settings;
        m_logger = logger;
    }

    /// <summary>
    /// Open a folder, a search or the outbox and take its first page.
    /// </summary>
    [JsonRpcMethod("lists/open")]
    public Task<ListOpenAnswer> OpenAsync(
        ListSource source,
        string? filter,
        bool? conversations,
        CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "lists/open", async () =>
        {
            // The filter string becomes the chip before the source is inspected, so every kind of
            // list opens under the same filter.
            MailFilter chip = MailPageMapper.ToFilter(filter);
            // The caller's conversations flag is settled against the stored settings; what a null
            // flag falls back to is decided by ConversationPreference.
            bool folded = ConversationPreference.Resolve(conversations, m_settings);

            if (source is ListSource.Search search)
                return await OpenSearchAsync(search, chip, folded, cancellationToken);

            if (source is ListSource.Outbox outbox)
            {
                (MailListSession Session, MailListState State) opened = await m_lists.OpenOutboxAsync(
                    outbox.AccountId, chip, cancellationToken);
                return ListMapper.ToOpened(opened.Session, opened.State);
            }

            // The current folder list is fetched on each open so that ListMapper.ToScope can turn
            // the folder source into a scope.
            List<MailFolderInfo> folders = await m_folders.GetFoldersAsync(cancellationToken);
            MailListScope scope = ListMapper.ToScope(source, folders);
            (MailListSession session, MailListState state) = await m_lists.OpenAsync(
                scope, chip, folded, cancellationToken);
            return ListMapper.ToOpened(session, state);
        });

    /// <summary>Fetch the next page of an open list.</summary>
    [JsonRpcMethod("lists/more")]
    public Task<ListMoreAnswer> MoreAsync(int listId, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "lists/more", async () =>
        {
            // Every call here finds its session through m_lists.Get, so a listId that is closed or
            // was never opened fails in that lookup.
            MailListSession session = m_lists.Get(listId);
            MailListMore more = await session.MoreAsync(cancellationToken);
            return ListMapper.ToMore(session, more);
        });

    [JsonRpcMethod("lists/hold")]
    public Task<ListState> HoldAsync(int listId, string key, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "lists/hold", async () =>
        {
            MailListState state = await m_lists.Get(listId).HoldAsync(key, cancellationToken);
            return ListMapper.ToState(listId, state);
        });

    [JsonRpcMethod("lists/expand")]
    public Task<ListState> ExpandAsync(int listId, int threadId, bool open, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "lists/expand", async () =>
        {
            MailListState state = await m_lists.Get(listId).ExpandAsync(threadId, open, cancellationToken);
            return ListMapper.ToState(listId, state);
        });

    [JsonRpcMethod("lists/filter")]
    public Task<ListState> FilterAsync(int listId, string filter, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "lists/filter", async () =>
        {
            MailListState state = await m_lists.Get(listId).FilterAsync(
                MailPageMapper.ToFilter(filter), cancellationToken);
            return ListMapper.ToState(listId, state);
        });

    [JsonRpcMethod("lists/askServer")]
    public Task<ServerSearchAnswer> AskServerAsync(int listId, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "lists/askServer", async () =>
        {
            MailServerSearchAnswer answer = await m_lists.Get(listId).AskServerAsync(cancellationToken);

            // A server search error is only logged as a warning. The answer, error included, is
            // still mapped and returned, so the call itself does not fail.
            if (answer.Error is { } error)
            {
                m_logger.LogWarning(
                    error,
                    "lists/askServer could not ask the servers");
            }

            return ListMapper.ToServerAnswer(listId, answer);
        });

    [JsonRpcMethod("lists/close")]
    public Task<bool> CloseAsync(int listId)
        => RpcAnswers.AnswerAsync(m_logger, "lists/close", () => m_lists.CloseAsync(listId));

    /// <summary>
    /// Stateless fetch of one page of a folder, counted from the rows the caller already has.
    /// </summary>
    [JsonRpcMethod("mail/page", UseSingleObjectParameterDeserialization = true)]
    public Task<MailPageAnswer> PageAsync(MailPageRequest request, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "mail/page", async () =>
        {
            // Nothing survives between calls: the folder list, the source and the write overlay
            // are all fetched again for each page.
            List<MailFolderInfo> folders = await m_folders.GetFoldersAsync(cancellationToken);
            var source = new FolderListSource(m_query,
                ListMapper.ToScope(new ListSource.Folder(request.FolderId), folders),
                MailPageMapper.ToFilter(request.Filter), leftOut: DraftCopies.None);

            // The held row is parsed once. The loader gets a lambda that returns that same row
            // each time it is called.
            MailHeldRow? held = MailPageMapper.ToHeldRow(request.Held);
            MailWriteOverlay writes = await m_writes.ReadAsync(cancellationToken);

            // Already counts the rows the caller already has. For example, Already 0 takes the
            // first page through FirstAsync. Already 50 asks NextAsync for the page that follows
            // those 50 rows, with the held count passed as 0.
            MailPage page = request.Already == 0
                ? await m_pages.FirstAsync(source, request.Conversations, () => held, writes, cancellationToken)
                : await m_pages.NextAsync(
                    source, request.Conversations, request.Already, () => held, writes, fetchedFromServer: 0, cancellationToken);

            return MailPageMapper.ToAnswer(page);
        });

    /// <summary>Plan and open a search list.</summary>
    private async Task<ListOpenAnswer> OpenSearchAsync(
        ListSource.Search search,
        MailFilter chip,
        bool folded,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<MailFolderInfo> folders = await m_folders.GetFoldersAsync(cancellationToken);

        // A plain text line goes to the planner as typed. Structured values are first converted to
        // core arguments and read into chips by MailSearchChipReader. Any other query kind throws.
        MailSearchPlan plan = search.Query switch
        {
            SearchQuery.Line line => MailSearchPlan.For(line.Text, folders, search.AccountId, chip),
            SearchQuery.Values values => MailSearchPlan.For(
                MailSearchChipReader.Read(CommandLineMapper.ToCore(values.Arguments)),
                folders,
                search.AccountId,
                chip),
            _ => throw new UnreachableException($"Unknown search query {search.Query}"),
        };

        switch (plan)
        {
            // A refused plan becomes a Refused answer carrying the planner's sentence, and no list
            // is opened.
            case MailSearchPlan.Refused refused:
                return new ListOpenAnswer.Refused(refused.Sentence);

            case MailSearchPlan.Run run:
                (MailListSession session, MailListState state) = await m_lists.OpenSearchAsync(
                    run, folded, cancellationToken);
                // The opened answer carries the plan's own line as its query.
                return ListMapper.ToOpened(session, state, searchLine: run.Line);

            default:
                // Any plan other than Refused or Run opens nothing and returns NoSearch.
                return new ListOpenAnswer.NoSearch();
        }
    }
}
