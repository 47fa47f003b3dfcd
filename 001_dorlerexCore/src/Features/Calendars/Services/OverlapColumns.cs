/*
 * Lays out events for a day view by giving each one a column and the number of columns it shares
 * its width with. Events are walked by start, then by end. Each takes the lowest column whose last
 * event has ended, or opens a new column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorlerex.Core.Features.Calendars.Services;

// Turns a day's events into drawable columns.
//
// Where events collide, the later one moves beside it, both shrink, and
// nothing hides behind anything else.
public static class OverlapColumns
{
    // Columns are handed out in runs: every event of one run overlaps it,
    // and a new run starts only once nothing of the last one is still on.
    public static IReadOnlyList<(T Item, int Column, int Total)> Assign<T>(IEnumerable<T> items, Func<T, DateTimeOffset> start, Func<T, DateTimeOffset> end)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);

        var result = new List<(T Item, int Column, int Total)>();
        // Events still running, and the column each one holds.
        var running = new List<(T Item, int Column)>();
        // Holds the end time of the last event placed in each column; it grows during a run and is
        // emptied when the run is flushed.
        var columns = new List<DateTimeOffset>();
        var runEnd = DateTimeOffset.MinValue;

        foreach (var item in items.OrderBy(start).ThenBy(end))
        {
            // No running event ends after this start, so the run is closed and column numbering
            // starts again at zero.
            if (running.Count > 0 && start(item) >= runEnd)
                Flush();

            // The first column that is free when this event starts.
            var column = FirstFreeColumn(columns, start(item));
            if (column < 0)
            {
                column = columns.Count;
                columns.Add(end(item));
            }
            else
            {
                columns[column] = end(item);
            }

            running.Add((item, column));
            if (end(item) > runEnd) runEnd = end(item);
        }

        Flush();
        return result;

        void Flush()
        {
            foreach (var entry in running)
                result.Add((entry.Item, entry.Column, columns.Count));
            running.Clear();
            columns.Clear();
        }
    }

    private static int FirstFreeColumn(List<DateTimeOffset> columnEnds, DateTimeOffset start)
    {
        for (var index = 0; index < columnEnds.Count; index++)
            if (start >= columnEnds[index])
                return index;
        return -1;
    }
}
