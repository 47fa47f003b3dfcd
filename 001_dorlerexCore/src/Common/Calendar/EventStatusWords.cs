/*
 * Recognises Google's cancelled event status regardless of case; a null status never counts as
 * cancelled.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>The event-status words Google uses, 'cancelled' among them.</summary>
public static class EventStatusWords
{
    public const string Cancelled = "cancelled";

    public static bool IsCancelled(string? status) => string.Equals(status, Cancelled, StringComparison.OrdinalIgnoreCase);
}
