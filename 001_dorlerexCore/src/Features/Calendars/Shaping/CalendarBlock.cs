/*
 * Shapes one timed event into a block for the day grid. The position and size are copied unchanged
 * from an already computed EventPlace. The title, time text, colour, repetition and answer are
 * read from the event. The block's height and whether it has a location decide how much content
 * fits, and the answer flags are derived on each access from the stored Answer.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// A timed event on a day's grid, placed at its hour band, carrying its invitation answer and how much of its content fits.
/// </summary>
public sealed record CalendarBlock(
    int EventId,
    string Title,
    string TimeRange,
    double Top,
    double Height,
    double LeftFraction,
    double WidthFraction,
    string Colour,
    string? Location,
    string? MeetingUrl,
    RepetitionKind Repetition,
    bool IsPast,
    InvitationAnswer Answer,
    EventBlockFit Fit)
{
    /// <summary>Whether this block is an invitation still waiting for an answer.</summary>
    public bool IsAwaitingAnswer => InvitationAnswers.IsAwaitingAnswer(Answer);

    /// <summary>Whether this block was answered tentatively.</summary>
    public bool IsTentative => Answer is InvitationAnswer.Tentative;

    /// <summary>Whether this block was declined.</summary>
    public bool IsDeclined => Answer is InvitationAnswer.Declined;

    /// <summary>
    /// The grid's shaping of one event at its placed <paramref name="place"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="now"/> is the moment the event is judged past against: it is past once its end is not after it.
    /// </remarks>
    public static CalendarBlock Of(CalendarEventEntity ev, EventPlace place, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(ev);

        // The end is compared, not the start, so an event still running counts as current. An
        // event ending at 10:00 is already past when now is exactly 10:00.
        var isPast = ev.End <= now;
        // A blank or whitespace-only location counts as none, so it takes no room when the fit is
        // chosen.
        var hasLocation = !string.IsNullOrWhiteSpace(ev.Location);
        var answer = InvitationAnswers.Read(ev.OwnResponse);

        return new CalendarBlock(
            EventId: ev.Id,
            Title: InvitationLabels.TitleOf(ev.Summary),
            TimeRange: EventTimeText.TimeRange(ev.Start, ev.End, CalendarDayShaping.Culture),
            Top: place.Top,
            Height: place.Height,
            LeftFraction: place.LeftFraction,
            WidthFraction: place.WidthFraction,
            Colour: CalendarColourRule.For(ev.Calendar?.BackgroundColor, ev.CalendarId),
            Location: ev.Location,
            MeetingUrl: ev.MeetingUrl,
            Repetition: RepetitionRule.Of(ev),
            IsPast: isPast,
            Answer: answer,
            Fit: EventBlockContent.For(place.Height, hasLocation));
    }
}
