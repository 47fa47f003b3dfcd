/*
 * Reads calendar data for a mail client's views. Each public method runs its work on the thread
 * pool with Task.Run, hands that task to m_background and returns what comes back. Event detail,
 * notes and mail targets each open their own short-lived, no-tracking DbContext from the factory,
 * while invitations and the calendar list go through m_query. Account addresses from m_addresses
 * feed both the detail and the recipient rule, and the detail's stored answer is passed through
 * m_answers' in-flight answers before it is returned. Only the injected services persist between
 * calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Html;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.HtmlDocuments;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// Reads one event back out of the local store: its notes, its place in the calendar, and where
/// its answer stands. Read-only, so it never writes.
///
/// <para>
/// The stored event is reread with no tracking: the detail is a value, not an entity.
/// </para>
///
/// <para>
/// Notes are arbitrary HTML, so they read through <see cref="CleanDocument"/> and cross the
/// boundary already cleaned, off the calling thread.
/// </para>
/// </summary>
public sealed class CalendarEventDetails
{
    /// <summary>How many invitations the invitations query requests.</summary>
    public const int InvitationsListed = 25;

    /// <summary>
    /// A new context is created for each read and disposed when that read ends, so no context is
    /// shared between the pool threads these reads run on.
    /// </summary>
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly CalendarQueryService m_query;
    private readonly AccountAddresses m_addresses;
    /// <summary>
    /// Only its InFlight answers are read here, and only by the detail read.
    /// </summary>
    private readonly InvitationAnswerFlow m_answers;
    private readonly ISettingsStore m_settings;
    /// <summary>
    /// Supplies the local now that bounds the invitations query.
    /// </summary>
    private readonly TimeProvider m_time;
    private readonly BackgroundWork m_background;
    private readonly ILogger<CalendarEventDetails> m_logger;

    public CalendarEventDetails(
        IDbContextFactory<MailDbContext> dbFactory,
        CalendarQueryService query,
        AccountAddresses addresses,
        InvitationAnswerFlow answers,
        ISettingsStore settings,
        TimeProvider time,
        BackgroundWork background,
        ILogger<CalendarEventDetails> logger)
    {
        m_dbFactory = dbFactory;
        m_query = query;
        m_addresses = addresses;
        m_answers = answers;
        m_settings = settings;
        m_time = time;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>
    /// The event with this id, with its calendar and its attendees in order, its answer laid
    /// over by any answer still in flight, off the calling thread: the whole read runs in one
    /// Task.Run. Null if no event has this id.
    /// </summary>
    public Task<CalendarEventDetail?> DetailAsync(int eventId, CancellationToken cancellationToken)
    {
        // The token also goes to Task.Run, so a call cancelled before the pool starts it ends
        // cancelled without opening a database context.
        return m_background.Track(
            Task.Run(() => DetailOnPoolAsync(eventId, cancellationToken), cancellationToken));
    }

    /// <summary>
    /// The event's description cleaned into a framed document, off the calling thread. A
    /// description that is bare text becomes a text document; an event that keeps none reads
    /// as an empty document. Null if no event has this id.
    /// </summary>
    public Task<FramedDocument> NotesAsync(int eventId, CancellationToken cancellationToken)
    {
        return m_background.Track(
            Task.Run(() => NotesOnPoolAsync(eventId, cancellationToken), cancellationToken));
    }

    /// <summary>
    /// Who answering "no, suggest another time" would mail: the recipients paired with the
    /// summary the suggestion's subject is built from, both read from the stored event. Null
    /// when no event has this id. One database read, off the calling thread.
    /// </summary>
    public Task<EventMailTarget?> MailTargetAsync(int eventId, CancellationToken cancellationToken)
    {
        return m_background.Track(
            Task.Run(() => MailTargetOnPoolAsync(eventId, cancellationToken), cancellationToken));
    }

    /// <summary>
    /// The unanswered invitations from now on, at most <see cref="InvitationsListed"/> of them,
    /// off the calling thread.
    /// </summary>
    public Task<IReadOnlyList<CalendarInvitationRow>> InvitationsAsync(CancellationToken cancellationToken)
    {
        return m_background.Track(
            Task.Run(() => InvitationsOnPoolAsync(cancellationToken), cancellationToken));
    }

    /// <summary>
    /// Every calendar as rows the sidebar shapes directly, in calendar list order,
    /// off the calling thread.
    /// </summary>
    public Task<IReadOnlyList<CalendarListEntry>> CalendarsAsync(CancellationToken cancellationToken)
    {
        return m_background.Track(
            Task.Run(() => CalendarsOnPoolAsync(cancellationToken), cancellationToken));
    }

    private async Task<CalendarEventDetail?> DetailOnPoolAsync(int eventId, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The filtered Include sorts attendees by Position inside the query, so the detail gets
        // them in order with no later sort. FirstOrDefaultAsync yields null when no event has this
        // id.
        var stored = await db.CalendarEvents
            .AsNoTracking()
            .Include(e => e.Calendar)
            .Include(e => e.Attendees.OrderBy(a => a.Position))
            .FirstOrDefaultAsync(e => e.Id == eventId, cancellationToken)
            .ConfigureAwait(false);

        // Logs whether the read found the event and whether it ran on a pool thread.
        m_logger.LogDebug(
            "Read the detail of event {EventId}, found {Found} (pool thread {OnPool})",
            eventId, stored is not null, System.Threading.Thread.CurrentThread.IsThreadPoolThread);

        if (stored is null) return null;

        // The account's own addresses go into CalendarEventDetail.Of together with the stored
        // event.
        var addresses = await m_addresses.ForAsync(stored.AccountId, cancellationToken).ConfigureAwait(false);
        var detail = CalendarEventDetail.Of(stored, addresses);
        // Over gets the event id and the stored answer, and its result becomes Answer. The with
        // expression keeps every other field as Of built it.
        return detail with { Answer = m_answers.InFlight.Over(detail.EventId, detail.Answer) };
    }

    private async Task<FramedDocument?> NotesOnPoolAsync(int eventId, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Projecting into an anonymous object reads only the one column. It also keeps a missing
        // event, which comes back as null, apart from an event whose Description is null.
        var description = await db.CalendarEvents
            .AsNoTracking()
            .Where(e => e.Id == eventId)
            .Select(e => new { e.Description })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (description is null) return null;

        // Whether remote content may show is decided once here per read from the settings.
        var html = description.Description ?? string.Empty;
        var document = await HtmlDocumentLoader.LoadAsync(html, cancellationToken).ConfigureAwait(false);
        // AngleSharp counts only elements in Children, so bare text leaves Body with no children.
        // For example, "Bring slides" has none and is rebuilt through TextDocument.Of with "div",
        // while "<p>Bring slides</p>" has one child and stays as HTML.
        if (document.Body?.Children.Length is null or 0) html = TextDocument.Of(html, "div");
        // Cleaning runs on the final html, wrapped or not. Its second argument is null here, and
        // only the cleaned markup from the returned triple is kept.
        var (cleaned, _, _) = await CleanDocument.CleanAsync(html, null, cancellationToken).ConfigureAwait(false);
        return new FramedDocument(cleaned, RemoteContentBlanket.AllowsAll(m_settings));
    }

    private async Task<EventMailTarget?> MailTargetOnPoolAsync(int eventId, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // One query reads just the event fields the recipient rule needs, the calendar's primary
        // flag through the navigation, and the attendee list, so no second round trip is made for
        // them.
        var stored = await db.CalendarEvents
            .AsNoTracking()
            .Where(e => e.Id == eventId)
            .Select(e => new
            {
                e.AccountId,
                e.Summary,
                e.OrganiserEmail,
                e.OrganiserName,
                IsPrimaryCalendar = e.Calendar.IsPrimary,
                Attendees = e.Attendees.ToList(),
            })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (stored is null) return null;

        var own = await m_addresses.ForAsync(stored.AccountId, cancellationToken).ConfigureAwait(false);
        var recipients = EventRecipientsRule.To(
            stored.Attendees, stored.OrganiserEmail, stored.OrganiserName, own, stored.IsPrimaryCalendar);
        m_logger.LogDebug(
            "Read {Count} recipient(s) of event {EventId} (pool thread {OnPool})",
            recipients.Count, eventId, System.Threading.Thread.CurrentThread.IsThreadPoolThread);
        return new EventMailTarget(stored.Summary, recipients);
    }

    private async Task<IReadOnlyList<CalendarInvitationRow>> InvitationsOnPoolAsync(CancellationToken cancellationToken)
    {
        // Now comes from the injected TimeProvider as local time, and InvitationsListed caps the
        // count, so at most 25 rows come back.
        var stored = await m_query.GetUnansweredInvitationsAsync(
            m_time.GetLocalNow(), InvitationsListed, cancellationToken).ConfigureAwait(false);

        var rows = stored.Select(CalendarInvitationRow.Of).ToList();
        // AsReadOnly wraps the list, so callers receive it without a way to add or remove rows.
        return rows.AsReadOnly();
    }

    private async Task<IReadOnlyList<CalendarListEntry>> CalendarsOnPoolAsync(CancellationToken cancellationToken)
    {
        var stored = await m_query.GetCalendarsAsync(cancellationToken).ConfigureAwait(false);
        // CalendarListOrder.For orders the calendars before each one becomes an entry, so the rows
        // come back already in list order.
        var rows = CalendarListOrder.For(stored).Select(CalendarListEntry.Of).ToList();
        return rows.AsReadOnly();
    }
}
