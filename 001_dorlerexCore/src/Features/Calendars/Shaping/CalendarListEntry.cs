/*
 * Maps a stored calendar to one sidebar roster entry, its id, display name, colour name and shown
 * flag, through the static Of factory.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Shaping;

/// <summary>
/// One calendar of the sidebar roster, shaped for the row that names it:
/// its colour, its name, and the switch that shows or hides its events.
/// </summary>
/// <param name="Id">The calendar's local id — the list item's tag.</param>
/// <param name="Name">The calendar's display name.</param>
/// <param name="Colour">The roster colour's name the dot of the row is drawn in.</param>
/// <param name="Visible">Whether the calendar's events are shown.</param>
/// <example>
/// <code>
/// var entry = CalendarListEntry.Of(work);
/// </code>
/// </example>
public sealed record CalendarListEntry(int Id, string Name, string Colour, bool Visible)
{
    /// <summary>
    /// Shapes one stored calendar.
    /// </summary>
    /// <param name="calendar">The stored calendar.</param>
    /// <returns>Its roster entry.</returns>
    public static CalendarListEntry Of(CalendarEntity calendar)
    {
        // A null calendar throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(calendar);
        // The colour rule gets the calendar's own Id beside its background colour, the same pair
        // of inputs the invitation row passes with an event's CalendarId.
        return new CalendarListEntry(
            calendar.Id,
            calendar.Summary,
            CalendarColourRule.For(calendar.BackgroundColor, calendar.Id),
            calendar.IsShown);
    }
}
