/*
 * Turns a typed search line into one string per grammar key. The line is cut at whitespace, and
 * each word is split at its first colon. If the grammar knows the prefix, the rest of the word
 * goes under that key; any other word goes whole to the free-text key. Values that share a key are
 * joined by single spaces in the order they were met.
 */
namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// Reads the words of a search as <i>key:value</i> pairs.
/// </summary>
public static class MailSearchText
{
    public const char Separator = ':';

    /// <summary>
    /// What the words ask for, one entry per part.
    /// </summary>
    /// <param name="text">
    /// The pairs as written, in any order; several may share a key.
    /// </param>
    /// <returns>
    /// Each part's values joined by spaces in the order they were met. A
    /// word whose key is not in the grammar counts as free text.
    /// </returns>
    public static IReadOnlyDictionary<string, string> Read(string text)
    {
        var values = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        foreach (var word in Words(text))
        {
            // Only the first colon splits, so "from:a:b" gives the key "from" the value "a:b".
            var separator = word.IndexOf(Separator, StringComparison.Ordinal);

            // A colon at the very start or end, as in ":x" or "to:", leaves no key or no value, so
            // the whole word becomes free text.
            var part =
                separator > 0 && separator < word.Length - 1
                    ? MailSearchGrammar.Find(word[..separator])
                    : null;

            var (key, value) =
                part is null
                    ? (MailSearchGrammar.Text.Key, word)
                    : (part.Key, word[(separator + 1)..]);

            if (!values.TryGetValue(key, out var list))
                values[key] = list = [];

            list.Add(value);
        }

        return values.ToDictionary(
            pair => pair.Key,
            pair => string.Join(" ", pair.Value),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// The text cut into whitespace-separated words.
    /// </summary>
    public static IReadOnlyList<string> Words(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? []
            : text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
}
