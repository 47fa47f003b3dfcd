/*
 * Shapes one synced event into an all-day ribbon item. The user's own response is read once, and
 * both answer flags come from that reading. The title, colour and repetition come from the same
 * helpers the timed grid uses.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// An event in the all-day ribbon across the top of a day, carrying its colour, its repetition and its invitation marks.
/// </summary>
public sealed record CalendarAllDayItem(
    int EventId,
    string Title,
    string Colour,
    RepetitionKind Repetition,
    bool IsAwaitingAnswer,
    bool IsDeclined)
{
    /// <summary>
    /// The ribbon's shaping of one event: its title, its colour, its repetition and its answer marks.
    /// </summary>
    public static CalendarAllDayItem Of(CalendarEventEntity ev)
    {
        ArgumentNullException.ThrowIfNull(ev);

        // The response is read once so the awaiting and declined flags below cannot disagree.
        var answer = InvitationAnswers.Read(ev.OwnResponse);

        return new CalendarAllDayItem(
            EventId: ev.Id,
            Title: InvitationLabels.TitleOf(ev.Summary),
            Colour: CalendarColourRule.For(ev.Calendar?.BackgroundColor, ev.CalendarId),
            Repetition: RepetitionRule.Of(ev),
            IsAwaitingAnswer: InvitationAnswers.IsAwaitingAnswer(answer),
            IsDeclined: answer is InvitationAnswer.Declined);
    }
}
