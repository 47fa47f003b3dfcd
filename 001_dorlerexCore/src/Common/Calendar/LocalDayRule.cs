/*
 * Turns calendar days into absolute moments in a time zone and back. SpanOf is built from two
 * StartOf calls, so a span ends exactly where the following day starts. Spans therefore cover
 * whole local days even across offset changes.
 */
using System;
using System.Linq;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// The bounds of calendar days in a time zone.
/// </summary>
public static class LocalDayRule
{
    /// <summary>The moment <paramref name="day"/> starts in <paramref name="zone"/>.</summary>
    public static DateTimeOffset StartOf(DateOnly day, TimeZoneInfo zone)
    {
        // Unspecified kind makes the zone calls below read this as wall-clock time in that zone.
        // It also lets DateTimeOffset accept any offset for it.
        var midnight = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);

        var offset = zone.IsAmbiguousTime(midnight)
            ? zone.GetAmbiguousTimeOffsets(midnight).Max()     // an ambiguous midnight counts from its first occurrence
            : zone.GetUtcOffset(midnight);

        // The same wall-clock midnight is paired with whichever offset was chosen above.
        return new DateTimeOffset(midnight, offset);
    }

    /// <summary>
    /// The bounds of the span beginning on <paramref name="first"/> and lasting
    /// <paramref name="days"/> days in <paramref name="zone"/>.
    /// </summary>
    public static (DateTimeOffset Start, DateTimeOffset End) SpanOf(DateOnly first, int days, TimeZoneInfo zone)
        => (StartOf(first, zone), StartOf(first.AddDays(days), zone));

    /// <summary>The day a moment falls on in <paramref name="zone"/>.</summary>
    public static DateOnly DayOf(DateTimeOffset moment, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(moment, zone).DateTime);
}
