/*
 * Gives invitation handling read and write access to stored calendar data, and writes the user's
 * reply back. Every method opens its own context from the factory and disposes it before
 * returning, so calls share no state and need no order. Reads skip tracking and project rows into
 * small records. Only the write tracks entities, so its edits can be saved. Local event ids found
 * by the copy lookups are what the answer write and read take.
 */
using Microsoft.EntityFrameworkCore;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Reads and writes the local calendar copies the invitation code reacts to.
/// </summary>
public sealed class InvitationTargets
{
    /// <summary>
    /// The factory is the only field; contexts live for one call and are never kept.
    /// </summary>
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;

    public InvitationTargets(IDbContextFactory<MailDbContext> dbFactory) => m_dbFactory = dbFactory;

    /// <summary>
    /// The account with this id. Null: no account of ours has it.
    /// </summary>
    public async Task<MailAccountEntity?> AccountAsync(int accountId, CancellationToken cancellationToken = default)
    {
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        return await db.MailAccounts
            .AsNoTracking()
            .FirstOrDefaultAsync(account => account.Id == accountId, cancellationToken);
    }

    /// <summary>The copies of a meeting with this 'uid' on this account, one row per occurrence.</summary>
    public async Task<IReadOnlyList<StoredCopy>> CopiesAsync(int accountId, string uid, CancellationToken cancellationToken = default)
    {
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // A recurring meeting yields several rows with one uid; an unknown uid or account gives an
        // empty list, not null.
        return await db.CalendarEvents
            .AsNoTracking()
            .Where(ev => ev.AccountId == accountId && ev.ICalUid == uid)
            .Select(AsCopy)
            .ToListAsync(cancellationToken);
    }

    /// <param name="eventId">
    /// The local copy's own id, not the 'uid'.
    /// </param>
    public async Task<StoredCopy?> CopyAsync(int eventId, CancellationToken cancellationToken = default)
    {
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Null when no event has this id; by EF Core convention Id is the key, so at most one row
        // matches.
        return await db.CalendarEvents.AsNoTracking().Where(ev => ev.Id == eventId).Select(AsCopy).FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// An expression tree lets EF Core use it inside a query's Select, so the joined calendar's
    /// columns come back in the same query without loading the calendar entity.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<Func<CalendarEventEntity, StoredCopy>> AsCopy =
        ev => new StoredCopy(
            ev.AccountId, ev.Id, ev.CalendarId,
            ev.Calendar.GoogleId, ev.Calendar.IsPrimary,
            CalendarAccess.MayAnswer(ev.Calendar.AccessRole), ev.GoogleId, ev.RecurringEventId,
            ev.RecurrenceId, ev.Start, ev.OwnResponse);

    /// <summary>
    /// Writes this answer on these copies, and on the reader's own attendee entry in each,
    /// skipping copies whose Google id is among 'unansweredGoogleIds'.
    /// </summary>
    public async Task WriteAnsweredAsync(IReadOnlyList<int> eventIds, IReadOnlyCollection<string> unansweredGoogleIds, IReadOnlyCollection<string> readerAddresses, InvitationAnswer answer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(eventIds);
        ArgumentNullException.ThrowIfNull(unansweredGoogleIds);
        ArgumentNullException.ThrowIfNull(readerAddresses);
        // Fails before touching the database when the answer has no Google word, so nothing is
        // written.
        string word = InvitationAnswers.ToGoogle(answer) ?? throw new ArgumentOutOfRangeException(nameof(answer), answer, "Not an answer a person can give.");
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // Tracked rather than AsNoTracking so the edits below save. Calendar and Attendees are
        // included because the loop reads IsPrimary and the attendee list. Ids with no row, or
        // whose Google id is unanswered, are just left out.
        foreach (CalendarEventEntity ev in await db.CalendarEvents
            .Include(ev => ev.Calendar).Include(ev => ev.Attendees)
            .Where(ev => eventIds.Contains(ev.Id) && !unansweredGoogleIds.Contains(ev.GoogleId))
            .ToListAsync(cancellationToken))
        {
            ev.OwnResponse = word;
            CalendarAttendeeEntity? attendee = GoogleAttendeeResolver.PersonOf(
                ev.Attendees, a => a.Email, a => a.IsSelf, readerAddresses, ev.Calendar.IsPrimary);

            // With no matching attendee, only the event's own reply changes.
            if (attendee is not null)
            { attendee.Response = word; }
        }
        // One save covers every copy, so they change together or not at all; an empty selection
        // writes nothing.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Our stored answer for each of these copies, by the copy's id. Ids with no copy are absent.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, InvitationAnswer>> ReadAsync(IReadOnlyList<int> eventIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(eventIds);
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.CalendarEvents
            .AsNoTracking()
            .Where(ev => eventIds.Contains(ev.Id))
            .Select(ev => new { ev.Id, ev.OwnResponse })
            .ToListAsync(cancellationToken);
        // Ids are unique rows, so each is a key at most once: ids 4 and 9 with only 4 stored give
        // one entry.
        return rows.ToDictionary(row => row.Id, row => InvitationAnswers.Read(row.OwnResponse));
    }

    /// <summary>
    /// The account's primary calendar, the lowest id first. Null: the account has none here.
    /// </summary>
    public async Task<AccountCalendar?> PrimaryCalendarAsync(int accountId, CancellationToken cancellationToken = default)
    {
        await using MailDbContext db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Ordering by id fixes the pick when several calendars are primary: with primaries 7 and
        // 3, calendar 3 is returned.
        return await db.Calendars.AsNoTracking()
            .Where(calendar => calendar.AccountId == accountId && calendar.IsPrimary)
            .OrderBy(calendar => calendar.Id)
            .Select(calendar => new AccountCalendar(calendar.GoogleId, calendar.IsPrimary))
            .FirstOrDefaultAsync(cancellationToken);
    }
}
