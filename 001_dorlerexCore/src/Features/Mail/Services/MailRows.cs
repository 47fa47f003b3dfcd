/*
 * Turns the mail list into an ordered sequence of row placements: date headings, entries, children
 * of opened conversations and local drafts. Rebuild walks the entries in their given order and
 * inserts each local draft before the first entry that is not newer than it, so the merge only
 * lines up when entries are newest first. A heading is added only when the date section changes,
 * which m_lastBucket tracks across the Place methods, so Rebuild resets it first.
 */
namespace dorlerex.Core.Features.Mail.Services;

public sealed record MailDateHeading(int Order, string Title);

public abstract record MailRowPlace
{
    public sealed record Heading(MailDateHeading Value, DateOnly Day) : MailRowPlace;
    public sealed record Entry(int Index, bool Open) : MailRowPlace;
    public sealed record Child(int Index, int ChildIndex) : MailRowPlace;
    public sealed record LocalDraft(int Index) : MailRowPlace;
}

public sealed class MailRows
{
    private int? m_lastBucket;

    public List<MailRowPlace> Rebuild(IReadOnlyList<MailListEntry> entries, IReadOnlySet<int> expanded,
        DateTime today, IReadOnlyList<DateTimeOffset> localDrafts, bool hasMore)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(expanded);
        ArgumentNullException.ThrowIfNull(localDrafts);

        m_lastBucket = null;
        List<MailRowPlace> placed = [];
        // Holds draft indices sorted newest first, so the head of the queue is always the next
        // draft to place.
        Queue<int> pending = new(Enumerable.Range(0, localDrafts.Count)
            .OrderByDescending(index => localDrafts[index]));

        for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            while (pending.TryPeek(out int drafted) && localDrafts[drafted] >= entries[entryIndex].Date)
            {
                PlaceLocalDraft(placed, pending.Dequeue(), localDrafts[drafted], today);
            }

            PlaceEntry(placed, entries, entryIndex, expanded, today);
        }

        // When hasMore is true, drafts older than the last entry are left out of this result.
        while (!hasMore && pending.TryDequeue(out int leftover))
        {
            PlaceLocalDraft(placed, leftover, localDrafts[leftover], today);
        }

        return placed;
    }

    /// <summary>
    /// Order runs 0 today, 1 yesterday, 2 rest of the current week, 3 older; today must be a local
    /// date with no time part, because it is compared with a midnight value.
    /// </summary>
    public static MailDateHeading DateBucket(DateTimeOffset date, DateTime today)
    {
        DateTime day = date.LocalDateTime.Date;
        if (day == today)
        {
            return new MailDateHeading(0, "HEUTE");
        }

        if (day == today.AddDays(-1))
        {
            return new MailDateHeading(1, "GESTERN");
        }

        return day >= WeekStart(today) ? new MailDateHeading(2, "DIESE WOCHE") : new MailDateHeading(3, "ÄLTER");
    }

    public static string TimeText(DateTimeOffset date, DateTime today)
    {
        DateTimeOffset local = date.ToLocalTime();
        DateTime day = local.Date;
        if (day == today)
        {
            return local.ToString("HH:mm");
        }

        if (day == today.AddDays(-1))
        {
            return local.ToString("'Gestern' HH:mm");
        }

        return day >= WeekStart(today) ? local.ToString("ddd HH:mm") : local.ToString("dd.MM.yy HH:mm");
    }

    public static DateTime WeekStart(DateTime today)
    {
        // Weeks start on Monday: Sunday (0) gives (0+6)%7 = 6 days back, Wednesday (3) gives 2
        // days back.
        return today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
    }

    private void PlaceEntry(List<MailRowPlace> placed, IReadOnlyList<MailListEntry> entries, int index,
        IReadOnlySet<int> expanded, DateTime today)
    {
        MailListEntry entry = entries[index];
        PlaceHeading(placed, entry.Date, today);
        // Only conversations with more than one message open, even when their thread id is in the
        // expanded set.
        bool open = expanded.Contains(entry.ThreadId) && entry.MessageCount > 1;
        placed.Add(new MailRowPlace.Entry(index, open));
        if (open)
        {
            for (int childIndex = 0; childIndex < entry.Children.Count; childIndex++)
            {
                placed.Add(new MailRowPlace.Child(index, childIndex));
            }
        }
    }

    private void PlaceLocalDraft(List<MailRowPlace> placed, int index, DateTimeOffset heldAt, DateTime today)
    {
        PlaceHeading(placed, heldAt, today);
        placed.Add(new MailRowPlace.LocalDraft(index));
    }

    private void PlaceHeading(List<MailRowPlace> placed, DateTimeOffset date, DateTime today)
    {
        MailDateHeading bucket = DateBucket(date, today);
        if (m_lastBucket != bucket.Order)
        {
            // The heading's Day is the date of the row that opened the section.
            placed.Add(new MailRowPlace.Heading(bucket, DateOnly.FromDateTime(date.LocalDateTime)));
            m_lastBucket = bucket.Order;
        }
    }
}
