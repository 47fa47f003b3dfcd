/*
 * Loads the visible message list from an IMailListSource in pages. FirstAsync and WindowAsync load
 * page zero together with the source's total count, and NextAsync loads later pages at an offset
 * without a total. Both go through LoadHeldAsync, which repeats the query until the held row reads
 * the same before and after it. Each page reports whether more rows may follow and whether older
 * mail should be fetched from the server first.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One page of the visible list: <c>take</c> rows, plus the membership total
/// when the source knows it.
/// </summary>
public sealed class MailPageLoader {
    /// <summary>
    /// The size of every NextAsync page and the smallest first page.
    /// </summary>
    public const int PageSize = 100;

    public Task<MailPage> FirstAsync(IMailListSource source, bool conversations,
        Func<MailHeldRow> held, MailWriteOverlay writes,
        CancellationToken cancellationToken = default) =>
        WindowAsync(source, conversations, PageSize, held, writes, cancellationToken);

    /// <summary>
    /// Page zero, but sized to the pane: a tall window still shows a full first
    /// screen. Never smaller than <see cref="PageSize"/>, so growing appends and
    /// shrinking only hides rows that are already loaded.
    /// </summary>
    public async Task<MailPage> WindowAsync(IMailListSource source, bool conversations,
        int rows, Func<MailHeldRow> held, MailWriteOverlay writes,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(source);
        // For example rows 40 gives take 100, and rows 250 gives take 250.
        var take = Math.Max(rows, PageSize);
        var total = await source.CountAsync(writes, cancellationToken);

        var visible = await LoadHeldAsync(source, conversations, 0, take, held, writes,
            cancellationToken);

        // HasMore is set only when the page came back full; for example 100 of 100 rows gives
        // true, and 60 gives false.
        return new MailPage(visible, total, visible.Count == take,
            MustFetchOlder(visible.Count, take, total, source.CanFetchOlder));
    }

    /// <summary>
    /// For example 60 of 100 rows, total 60 and CanFetchOlder give true; a total of 0 gives false,
    /// because an empty source has nothing older to show.
    /// </summary>
    private static bool MustFetchOlder(int fetched, int take, int total, bool canFetchOlder) =>
        fetched < take && total > 0 && canFetchOlder;

    public async Task<MailPage> NextAsync(IMailListSource source, bool conversations,
        int already, Func<MailHeldRow> held, MailWriteOverlay writes,
        int fetchedFromServer = 0, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(source);
        var page = await LoadHeldAsync(source, conversations, already, PageSize, held, writes,
            cancellationToken);

        // Total is left null here. A server fetch keeps HasMore set even when the page is short,
        // and it also stops FetchOlderFirst, so a short page right after a fetch does not ask for
        // another.
        return new MailPage(page, default, page.Count == PageSize || fetchedFromServer > 0,
            fetchedFromServer == 0 && page.Count < PageSize && source.CanFetchOlder);
    }

    private static async Task<List<MailListEntry>> LoadHeldAsync(IMailListSource source,
        bool conversations, int skip, int take, Func<MailHeldRow> held,
        MailWriteOverlay writes, CancellationToken cancellationToken) {
        // The hold is read on both sides of the query, so the page is built from
        // the same hold it was filtered by.
        MailHeldRow readWith;
        List<MailListEntry> page;
        // If the hold changed while the query was awaited, the page is loaded again with the new
        // hold.
        do {
            readWith = held();
            page = await source.LoadAsync(conversations, skip, take, readWith, writes,
                cancellationToken);
        } while (held() != readWith);
        return page;
    }
}
