/*
 * Counts removals per kind, ignoring case, and reports the total, a per-kind lookup and an
 * alphabetised summary.
 */
namespace dorlerex.HtmlDocuments;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class SanitiserReport
{
    readonly Dictionary<string, int> m_counts = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, int> Counts => m_counts;
    public int Total => m_counts.Values.Sum();
    public bool RemovedAnything => Total > 0;

    public override string ToString()
    {
        if (m_counts.Count == 0)
            return "nothing removed";

        return string.Join(", ",
            m_counts.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key} x{pair.Value}"));
    }

    internal void Removed(string kind)
    {
        // An unseen kind reads as 0, so 'img' then 'IMG' share one key and end at 2.
        m_counts[kind] = m_counts.GetValueOrDefault(kind) + 1;
    }

    /// <summary>
    /// Returns 0 for kinds never removed.
    /// </summary>
    public int CountOf(string kind) => m_counts.GetValueOrDefault(kind);
}
