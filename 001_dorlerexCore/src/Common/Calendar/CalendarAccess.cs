/*
 * Grants answering only for the exact, case-sensitive roles "owner" and "writer"; null, any other
 * role, or a different case yields false, leaving those calendars read-only.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// What a Google role lets answer a calendar's invitations. Google's own rules allow a
/// decline in any calendar the user can see an event in but a rival RSVP only by writers,
/// so everything outside owner and writer is read-only here: the state is swapped before
/// the network throw-up and silently reverted on rejection, which reads as "my press did
/// nothing" instead of "this calendar is not yours to answer".
/// </summary>
public static class CalendarAccess
{
    public static bool MayAnswer(string? accessRole) => accessRole is "owner" or "writer";
}
