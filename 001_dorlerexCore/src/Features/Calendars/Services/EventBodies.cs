/*
 * Turns an EventDraft into the Google Calendar Event body that is sent, and builds it the same way
 * for a new event and for a changed one. Both public entry points call one builder. That builder
 * copies the text fields and then sends either plain dates or full date-times with offsets for the
 * start and end.
 */
using System.Globalization;
using Google.Apis.Calendar.v3.Data;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
/// What of each day-and-time is asked of the calendar service.
/// </summary>
public static class EventBodies
{
    /// <summary>
    /// Every field of the event — for a brand new one, which starts
    /// out empty and must say what it is the moment it is made.
    /// </summary>
    public static Event WholeOf(EventDraft draft) => Filled(draft);

    /// <summary>
    /// Every field of the event — the full set is sent deliberately,
    /// because PATCH semantics cannot reset a field the request
    /// leaves out.
    /// </summary>
    public static Event ChangesOf(EventDraft draft) => Filled(draft);

    private static Event Filled(EventDraft draft)
    {
        // A null draft throws here, so no partial body is ever built.
        ArgumentNullException.ThrowIfNull(draft);

        var body = new Event
        {
            Summary = draft.Summary,
            Description = draft.Description,
            Location = draft.Location,
        };

        // All-day drafts keep only the calendar date of each end, and any time of day is dropped;
        // timed drafts keep their offsets untouched.
        if (draft.IsAllDay)
        {
            body.Start = new EventDateTime { Date = DateText(draft.Start, daysLater: 0) };

            // Google's all-day ends are exclusive — the day after the
            // last day the event runs.
            body.End = new EventDateTime { Date = DateText(draft.End, daysLater: 1) };
        }
        else
        {
            body.Start = new EventDateTime { DateTimeDateTimeOffset = draft.Start };
            body.End = new EventDateTime { DateTimeDateTimeOffset = draft.End };
        }

        return body;
    }

    private static string DateText(DateTimeOffset day, int daysLater)
    {
        // Takes the date as the offset's own clock shows it, with no conversion to another zone;
        // an end on day 5 with daysLater 1 becomes day 6, and month ends roll over through
        // AddDays.
        var date = DateOnly.FromDateTime(day.DateTime).AddDays(daysLater);

        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
