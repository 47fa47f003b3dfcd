/*
 * Produces the 48 half-hour labels of one day, from 00:00 to 23:30, shared by every time grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace dorlerex.Core.Features.Calendars.Services;

// One axis for every Zeitraster, so labels cannot drift apart when the
// granularity changes.
public static class HourBands
{
    public const int PerDay = 48;
    public const double HoursPerBand = 0.5;

    public static IReadOnlyList<string> LabelsOfDay(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        var labels = new List<string>();
        labels.AddRange(Enumerable.Range(0, PerDay).Select(band => Label(band, culture)));
        return labels.AsReadOnly();
    }

    /// <summary>
    /// Band 3 gives 1.5 hours, formatted as 01:30; the escaped colon is printed as is, whatever the
    /// culture's time separator.
    /// </summary>
    private static string Label(int band, CultureInfo culture) =>
        TimeOnly.FromTimeSpan(TimeSpan.FromHours(band * HoursPerBand)).ToString("HH\\:mm", culture);
}
