/*
 * Writes one reader's reply into one Google calendar event. ApplyAsync first hands every address
 * the event could notify to the recipient guard, then gets the attendee list from Prepare, then
 * patches that list back so that either all attendees or none are notified. Prepare maps the
 * answer to Google's status string and finds the reader's own entry through
 * GoogleAttendeeResolver.PersonOf. It sets the status on that same object inside the stored event,
 * so the caller's Event is changed even if the patch is never sent or fails. A null from Prepare
 * means the reader has no entry of their own, and no request is made.
 */
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using dorlerex.Core.Common.TestRun;

namespace dorlerex.Core.Common.Calendar;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
///     Puts a reader's answer to an invitation into Google's copy of the event, replacing
///     only that reader's own <c>responseStatus</c> and leaving every other attendee exactly
///     as Google has it.
///     <para>
///         The calendar API has no "respond" endpoint: answering an invitation is an edit of
///         the attendee list. <c>sendUpdates</c> decides who hears about it: every attendee
///         when the organiser is to be told, nobody otherwise.
///     </para>
///     <para>
///         The match is on the attendee's own mailbox; see <see cref="GoogleAttendeeResolver" />.
///     </para>
/// </summary>
public static class GoogleAttendeeAnswer
{
    /// <summary>
    ///     Writes the answer, and returns whether anything was written at all: nothing is
    ///     when the reader has no entry of their own on the event.
    /// </summary>
    public static async Task<bool> ApplyAsync(
        CalendarService service,
        string calendarId,
        Event stored,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar,
        InvitationAnswer answer,
        bool tellOrganiser,
        RecipientGuard recipientGuard,
        CancellationToken cancellationToken = default)
    {
        // Only service, stored and the guard are checked here; a null readerAddresses is caught by
        // Prepare, which runs after the guard check.
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(recipientGuard);

        // Checked wherever an answer is written, and before anything is prepared: a read
        // that failed the check has changed nothing yet.
        recipientGuard.Check(NotifiedAddresses(stored));

        IList<EventAttendee>? attendees = Prepare(stored, readerAddresses, isPrimaryCalendar, answer);
        if (attendees is null)
        {
            return false;
        }

        // The patch body carries only Attendees, so the event's other fields stay as they are. The
        // attendee array is sent whole because a patch replaces a list field entirely, which is
        // why Prepare returns the full list rather than the one entry.
        EventsResource.PatchRequest request = service.Events.Patch(
            new Event { Attendees = attendees }, calendarId, stored.Id);

        // All means every attendee is told that the answer changed. None means the patch is
        // written without notifying anybody.
        request.SendUpdates = tellOrganiser
            ? EventsResource.PatchRequest.SendUpdatesEnum.All
            : EventsResource.PatchRequest.SendUpdatesEnum.None;

        // True is returned only once this call completes; a failed request throws out of
        // ApplyAsync, after Prepare has already changed the reader's status on the stored event in
        // memory.
        await request.ExecuteAsync(cancellationToken);
        return true;
    }

    /// <summary>
    ///     The attendee list to write for this answer, or <see langword="null"/> if none should
    ///     be written: it changes the attendee list, and says nothing of who is told about it.
    /// </summary>
    public static IList<EventAttendee>? Prepare(
        Event stored,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar,
        InvitationAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(readerAddresses);

        // An answer for which ToGoogle gives null is refused with an exception instead of being
        // written with no status.
        string status = InvitationAnswers.ToGoogle(answer)
                        ?? throw new ArgumentOutOfRangeException(nameof(answer),
                            answer, "Not an answer a person can give.");

        // The self flag is tried first, then on the primary calendar the reader's addresses; on
        // any other calendar with no self entry the result is null and nothing is written.
        EventAttendee? attendee = GoogleAttendeeResolver.PersonOf(
            stored.Attendees,
            a => a.Email,
            a => a.Self == true,
            readerAddresses,
            isPrimaryCalendar);
        if (attendee is null)
        {
            return null;
        }

        // Attendee is itself the data-layer record, so the list that was read is the list
        // to send: every other attendee goes back as Google has it, and only this reader's
        // own reply is replaced.
        attendee.ResponseStatus = status;
        return stored.Attendees;
    }

    /// <summary>
    ///     Everybody Google could tell about a change to this event, for the recipient guard:
    ///     the organiser and every attendee.
    /// </summary>
    private static IEnumerable<string> NotifiedAddresses(Event stored) =>
        new[] { stored.Organizer?.Email }
            .Concat((stored.Attendees ?? new List<EventAttendee>()).Select(attendee => attendee.Email))
            .OfType<string>()
            .Where(address => address.Length > 0);
}
