/*
 * Classifies a stored event as single, first or later in its series, from its recurring flag and
 * its occurrence compared with the series start.
 */
using System;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Where one stored version of a meeting falls in its own series.
///
/// A one-off meeting is a single copy; a copy of a repeating meeting is its first when it names the
/// series' own first start, and a later one otherwise.
/// </summary>
public static class RepetitionRule
{
    /// <summary>The place of the stored copy of a meeting among its own parts.</summary>
    public static RepetitionKind Of(CalendarEventEntity ev)
    {
        ArgumentNullException.ThrowIfNull(ev);

        // A recurring copy without a RecurrenceId counts as Later. So does one whose occurrence is
        // a different instant from SeriesStart.
        return !ev.IsRecurring
            ? RepetitionKind.Single
            : ev.RecurrenceId is { } occurrence && occurrence == ev.SeriesStart
                ? RepetitionKind.First
                : RepetitionKind.Later;
    }
}
