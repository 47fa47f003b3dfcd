/*
 * Works out the edits that turn one keyed list into another. Each list's keys are first mapped to
 * their places, and a duplicate key is refused. A longest run of old rows whose places in the new
 * list keep rising is then kept. Every other old row is removed, from the end backwards. The new
 * list is then walked in order, and each gap is filled with an Insert and each kept row that
 * differs with a Set. The changes are only right when applied in the order they are returned.
 */
namespace dorlerex.Core.Common.Lists;

/// <summary>
/// The change that turns one list into another: the smallest list of edits the old list needs
/// for it to become the new one.
/// </summary>
public abstract record ListChange<TRow> where TRow : IListRow
{
    /// <summary>
    /// <paramref name="Rows"/> replace every row of the list.
    /// </summary>
    public sealed record Reset(IReadOnlyList<TRow> Rows) : ListChange<TRow>;

    /// <summary>
    /// <paramref name="Rows"/> are put into the list starting at <paramref name="Index"/>.
    /// </summary>
    public sealed record Insert(int Index, IReadOnlyList<TRow> Rows) : ListChange<TRow>;

    /// <summary>
    /// <paramref name="Count"/> rows are taken away, starting at <paramref name="Index"/>.
    /// </summary>
    public sealed record Remove(int Index, int Count) : ListChange<TRow>;

    /// <summary>
    /// The row at <paramref name="Index"/> keeps its key but is replaced by
    /// <paramref name="Row"/>.
    /// </summary>
    /// <remarks>
    /// Only given where a row that stays in place has changed.
    /// </remarks>
    public sealed record Set(int Index, TRow Row) : ListChange<TRow>;
}

/// <summary>
/// Works out the change between two versions of a list, where every row has a key of its own.
/// </summary>
public static class ListDiff
{
    /// <summary>
    /// The changes that turn <paramref name="old"/> into <paramref name="next"/>: first the
    /// removals, from the end of the list, then the inserts and sets in the order of
    /// <paramref name="next"/>.
    /// </summary>
    /// <remarks>
    /// Of the rows whose key is in both lists, a longest set that keeps its order stays in
    /// place; every other row is taken away and, where its key is still wanted, put back where
    /// <paramref name="next"/> has it.
    /// </remarks>
    public static IReadOnlyList<ListChange<TRow>> Between<TRow>(IReadOnlyList<TRow> old, IReadOnlyList<TRow> next) where TRow : IListRow
    {
        ArgumentNullException.ThrowIfNull(old);
        ArgumentNullException.ThrowIfNull(next);

        // Building both maps first means a duplicate key in either list throws before any change
        // is made; oldAt is later used to find the old row for a kept key.
        var oldAt = PlacesOf(old, nameof(old));
        var nextAt = PlacesOf(next, nameof(next));

        // Example: if the old rows have new places [2, 0, 1], the rows at 1 and 2 are kept and row
        // 0 is removed.
        var kept = KeptRows(old, nextAt);
        // Once the removals are applied, the list holds exactly these rows, and their order
        // already matches next.
        var keptKeys = old.Where((_, index) => kept[index]).Select(row => row.Key).ToHashSet();

        var changes = new List<ListChange<TRow>>();

        // From the end, so that what is removed later does not move a place that is yet to be
        // removed.
        for (var row = old.Count - 1; row >= 0; row--)
        {
            if (kept[row])
            {
                continue;
            }
            // Walks back over a whole run of rows that are not kept, so one Remove covers it;
            // setting row to start lets the loop's decrement step past the run. Example: kept [T,
            // F, F, T, F] gives Remove(4, 1), then Remove(1, 2).
            var start = row;
            while (start > 0 && !kept[start - 1])
            {
                start--;
            }
            changes.Add(new ListChange<TRow>.Remove(start, row - start + 1));
            row = start;
        }

        // Each Insert or Set uses next's own index, since every change before it has already made
        // the list match next up to that point.
        for (var index = 0; index < next.Count;)
        {
            if (keptKeys.Contains(next[index].Key))
            {
                // Uses the row type's default equality, so a record row whose fields are unchanged
                // gets no Set.
                if (!EqualityComparer<TRow>.Default.Equals(old[oldAt[next[index].Key]], next[index]))
                {
                    changes.Add(new ListChange<TRow>.Set(index, next[index]));
                }
                index++;
                continue;
            }
            var start = index;
            // Gathers a run of keys that are new, or that were removed because they moved, into
            // one Insert.
            while (index < next.Count && !keptKeys.Contains(next[index].Key))
            {
                index++;
            }
            changes.Add(new ListChange<TRow>.Insert(start, [.. next.Skip(start).Take(index - start)]));
        }

        return changes;
    }

    /// <summary>
    /// Keys are compared ordinally, so keys that differ only in case are distinct.
    /// </summary>
    private static Dictionary<string, int> PlacesOf<TRow>(IReadOnlyList<TRow> rows, string name) where TRow : IListRow
    {
        var places = new Dictionary<string, int>(rows.Count, StringComparer.Ordinal);
        for (var index = 0; index < rows.Count; index++)
        {
            if (!places.TryAdd(rows[index].Key, index))
            {
                throw new ArgumentException($"The key '{rows[index].Key}' appears twice.", name);
            }
        }
        return places;
    }

    /// <summary>
    /// The rows of <paramref name="old"/> that stay in place: a longest run of them whose
    /// places in the new list keep rising, found without comparing every row against every
    /// other.
    /// </summary>
    private static bool[] KeptRows<TRow>(
        IReadOnlyList<TRow> old, Dictionary<string, int> nextAt) where TRow : IListRow
    {
        // ends[k] holds the old index of the row that ends the rising run of length k + 1 with the
        // smallest new place so far; below links each row to the row before it in its run.
        var ends = new List<int>();
        var below = new int[old.Count];
        var at = new int[old.Count];
        var kept = new bool[old.Count];

        for (var step = 0; step < old.Count; step++)
        {
            if (!nextAt.TryGetValue(old[step].Key, out var nextPlace))
            {
                // A row whose key is gone from next can never be kept.
                below[step] = -1;
                continue;
            }
            at[step] = nextPlace;

            // Binary search for the first run end whose new place is not below this one; keys are
            // unique, so places never tie.
            var low = 0;
            var high = ends.Count;
            while (low < high)
            {
                var middle = (low + high) / 2;
                if (at[ends[middle]] < nextPlace)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            below[step] = low > 0 ? ends[low - 1] : -1;

            if (low == ends.Count)
            {
                ends.Add(step);
            }
            else
            {
                ends[low] = step;
            }
        }

        // Follows the links back from the end of the longest run, marking each row on it.
        for (var step = ends.Count > 0 ? ends[^1] : -1; step >= 0; step = below[step])
        {
            kept[step] = true;
        }
        return kept;
    }
}
