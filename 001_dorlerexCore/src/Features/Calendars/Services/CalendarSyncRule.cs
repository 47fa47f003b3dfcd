/*
 * Decides which Google calendars of an account are mirrored. An id is wanted when it is present
 * and does not end with the holiday group suffix, which is compared ignoring case.
 */
namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>The rules behind mirroring Google Calendar — which calendars of an account count.</summary>
public static class CalendarSyncRule
{
    /// <summary>
    /// A calendar counts when it carries its own events — the holiday one of an account only
    /// announces the holidays other people publish, and as its own calendar it would be synced like
    /// every other calendar of the account.
    /// </summary>
    public static bool IsWanted(string? googleId) =>
        !string.IsNullOrEmpty(googleId)
        && !googleId.EndsWith(HolidaySuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matched only against the end of the id.
    /// </summary>
    const string HolidaySuffix = "#holiday@group.v.calendar.google.com";
}
