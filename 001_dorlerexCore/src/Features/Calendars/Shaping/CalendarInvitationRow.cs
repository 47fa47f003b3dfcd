/*
 * Turns a stored invitation event into an immutable row holding everything an invitation list
 * draws: id, title, time line, local day, source calendar name, organiser, colour name and
 * repetition. The static Of factory routes each entity field through its own rule helper, so the
 * record itself holds only finished values.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// One invitation of a status's list, shaped for drawing: the title, the
/// human time line, the local day, the source, the organiser, and the tone
/// its roster colour draws tinted.
/// </summary>
/// <param name="EventId">The event's local id, as the row selects it.</param>
/// <param name="Title">The invitation's title.</param>
/// <param name="When">The human time line.</param>
/// <param name="Date">The local day the event belongs to.</param>
/// <param name="Origin">The origin banner, or <c>null</c> when the event has none.</param>
/// <param name="Organiser">The organiser's name or address, or <c>null</c> when unknown.</param>
/// <param name="Colour">The roster colour's name a chip is tinted in.</param>
/// <param name="Repetition">How often the event repeats, or <see cref="RepetitionKind.None"/>.</param>
/// <example>
/// <code>
/// var row = CalendarInvitationRow.Of(sevenPm);
/// Console.WriteLine($"{row.When} — {row.Title}");
/// </code>
/// </example>
public sealed record CalendarInvitationRow(
    int EventId,
    string Title,
    string When,
    DateOnly Date,
    string? Origin,
    string? Organiser,
    string Colour,
    RepetitionKind Repetition)
{
    /// <summary>
    /// Shapes one invitation event.
    /// </summary>
    /// <param name="ev">The invitation.</param>
    /// <returns>Its row.</returns>
    public static CalendarInvitationRow Of(CalendarEventEntity ev)
    {
        // A null event fails here with ArgumentNullException, before any rule helper reads its
        // fields.
        ArgumentNullException.ThrowIfNull(ev);
        // The event's Calendar navigation may be null, which makes Origin null and hands the
        // colour rule a null background colour, with CalendarId still supplied as its second
        // input.
        return new CalendarInvitationRow(
            ev.Id,
            InvitationLabels.TitleOf(ev.Summary),
            EventTimeText.Full(ev.Start, ev.End, ev.IsAllDay, CalendarDayShaping.Culture),
            LocalDayRule.DayOf(ev.Start, TimeZoneInfo.Local),
            ev.Calendar?.Summary,
            InvitationLabels.Organiser(ev.OrganiserName, ev.OrganiserEmail),
            CalendarColourRule.For(ev.Calendar?.BackgroundColor, ev.CalendarId),
            RepetitionRule.Of(ev));
    }
}
