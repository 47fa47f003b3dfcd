/*
 * Orders calendars for display with the shown ones first, keeping the incoming order within each
 * group, since LINQ's OrderByDescending is a stable sort.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>The order the calendars are shown and considered in.</summary>
public static class CalendarListOrder
{
    /// <summary>Shown calendars first, then the rest.</summary>
    public static IReadOnlyList<CalendarEntity> For(IEnumerable<CalendarEntity> calendars)
    {
        ArgumentNullException.ThrowIfNull(calendars);
        var ordered = new List<CalendarEntity>();
        // In descending order true sorts above false.
        ordered.AddRange(calendars.OrderByDescending(calendar => calendar.IsShown));
        return ordered.AsReadOnly();
    }
}
