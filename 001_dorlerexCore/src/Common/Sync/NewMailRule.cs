/*
 * Tells new mail apart from what a folder pass merely fetched: only an inbox rings, a rebuild
 * fetches everything again and so brings nothing new, and of the rest only unread messages above
 * the highest UID held before the pass are news.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>Which of a pass's arrivals are new mail.</summary>
public static class NewMailRule
{
    /// <summary>
    /// Example: an inbox pass that held UIDs up to 100 and fetched 99, 101 (read) and 102 gives
    /// 102 alone.
    /// </summary>
    public static NewMailSummary Arrivals(
        bool isInbox,
        bool rebuild,
        long highestUidBefore,
        int accountId,
        int folderId,
        IReadOnlyList<Arrival> arrivals)
    {
        ArgumentNullException.ThrowIfNull(arrivals);

        if (!isInbox || rebuild)
        {
            return NewMailSummary.None;
        }

        List<NewMailSummary.Message> news = [.. arrivals
            .Where(arrival => arrival.Uid > highestUidBefore && !arrival.Seen)
            .Select(arrival => new NewMailSummary.Message(accountId, folderId, arrival.Uid, arrival.Sender, arrival.Subject))];

        return news.Count == 0 ? NewMailSummary.None : new NewMailSummary(news);
    }
}
