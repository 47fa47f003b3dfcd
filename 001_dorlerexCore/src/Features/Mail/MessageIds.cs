/*
 * Normalises Message-IDs by trimming whitespace and angle brackets, and compares them ignoring
 * case both in memory and, through KeyInStore, inside database queries.
 */
using System.Linq.Expressions;

namespace dorlerex.Core.Features.Mail;

public static class MessageIds
{
    // Inside a query there is no inline comparer carrying `OrdinalIgnoreCase`, so the expression lower-cases the
    // stored id itself rather than leaving the comparison to the column default.
    public static readonly Expression<Func<string, string>> KeyInStore = id => id.Trim().Trim('<', '>').Trim()
        .ToLower();

    public static bool Same(string? left, string? right)
    {
        string keyOfLeft = Bare(left);
        // An empty bare id never matches, so two blank ids are not the same: Same("", "<>") is
        // false.
        return keyOfLeft.Length > 0 && keyOfLeft.Equals(Bare(right), StringComparison.OrdinalIgnoreCase);
    }

    public static string Bare(string? id) => id?.Trim().Trim('<', '>').Trim() ?? string.Empty;

    // The bare id lower-cased, so ids that differ only in case map to one key.
    public static string Key(string? id) => Bare(id).ToLowerInvariant();
}
