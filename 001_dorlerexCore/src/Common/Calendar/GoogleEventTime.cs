/*
 * Turns Google's start or end object into an IcsMoment, taking the all-day date when one is given
 * and the already-parsed instant otherwise.
 */
using Google.Apis.Calendar.v3.Data;

namespace dorlerex.Core.Common.Calendar;

using System;
using System.Globalization;

/// <summary>
///     Reads a Google calendar event's start or end back into an <see cref="IcsMoment"/>.
///     <para>
///         The two shapes Google uses (<c>dateTime</c> plus a time zone, or a bare <c>date</c>)
///         arrive from the Google-API SDK: <c>DateTimeDateTimeOffset</c> is the absolute
///         instant the API already parsed, not a string left to re-parse here.
///     </para>
/// </summary>
public static class GoogleEventTime
{
    /// <summary>
    ///     Null when there is no time, when a <c>date</c> is not well-formed, or when there is
    ///     neither a <c>date</c> nor an instant to read.
    /// </summary>
    public static IcsMoment? Read(EventDateTime? time)
    {
        if (time is null)
        {
            return null;
        }

        // A non-empty Date wins over any instant and must be a year, month and day joined by
        // hyphens in the yyyy-MM-dd pattern; anything else gives null without falling back to the
        // instant.
        if (!string.IsNullOrEmpty(time.Date))
        {
            return DateTime.TryParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime date)
                ? IcsMoment.WholeDay(date)
                : null;
        }

        if (time.DateTimeDateTimeOffset is not { } instant)
        {
            return null;
        }

        return new IcsMoment(instant, false);
    }
}
