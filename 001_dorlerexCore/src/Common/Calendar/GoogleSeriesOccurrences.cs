/*
 * Reads all instances of a series and answers a single one, each through a calendar client the
 * caller owns and disposes.
 */
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using dorlerex.Core.Common.TestRun;

namespace dorlerex.Core.Common.Calendar;

public static class GoogleSeriesOccurrences
{
    private const int PageSize = 2500;

    /// <summary>
    /// The series's occurrences, deleted ones included, read page by page until no continuation is left.
    /// </summary>
    public static async Task<IReadOnlyList<Event>> ReadAsync(CalendarService service, string calendarId, string masterId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(service);

        var occurrences = new List<Event>();
        string? pageToken = null;

        // Each page is a fresh request carrying the previous continuation token. The first request
        // sends none, and the loop ends when a response has no NextPageToken.
        do
        {
            var request = service.Events.Instances(calendarId, masterId);
            request.MaxResults = PageSize;
            // Deleted instances are included, so cancelled occurrences appear in the result along
            // with their status.
            request.ShowDeleted = true;
            request.PageToken = pageToken;

            var response = await request.ExecuteAsync(cancellationToken);
            occurrences.AddRange(response.Items ?? new List<Event>());

            pageToken = response.NextPageToken;
        } while (pageToken is not null);

        return occurrences;
    }

    /// <summary>
    /// Passes false where GoogleInvitationCalendar.AnswerAsync passes true; otherwise it is the
    /// same attendee write as for a master.
    /// </summary>
    public static Task<bool> AnswerAsync(
        CalendarService service,
        string calendarId,
        Event occurrence,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar,
        InvitationAnswer answer,
        RecipientGuard recipientGuard,
        CancellationToken cancellationToken)
        => GoogleAttendeeAnswer.ApplyAsync(service, calendarId, occurrence, readerAddresses, isPrimaryCalendar, answer,
            false, recipientGuard, cancellationToken);
}
