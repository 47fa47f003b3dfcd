/*
 * Turns a query back into a search line in a fixed order: from, to, subject, since, until, folder,
 * then free text. Each filter value is written once per word with the filter's German name, so the
 * parser hands every word back to its filter. Dates go through DateExpressionParser.Show, and a
 * folder uses its display name.
 */
using dorlerex.Core.Common.Dates;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// Renders a <see cref="MailSearchQuery"/> back into the text a user enters, for
/// the place where a search is written - the inverse of
/// <see cref="MailSearchPlan"/>
/// </summary>
public static class MailSearchLineWriter
{
    /// <summary>
    /// Renders a search back into the text a user enters
    /// </summary>
    public static string Write(MailSearchQuery query)
    {
        List<string> parts = new();

        Add(parts, MailSearchGrammar.From, query.From);
        Add(parts, MailSearchGrammar.To, query.To);
        Add(parts, MailSearchGrammar.Subject, query.Subject);

        if (query.Since is { } since)
            Add(parts, MailSearchGrammar.Since, DateExpressionParser.Show(since));

        if (query.Until is { } until)
            Add(parts, MailSearchGrammar.Until, DateExpressionParser.Show(until));

        if (query.Folder is { } folder)
            Add(parts, MailSearchGrammar.Folder, folder.Name);

        // Free text goes last, trimmed but whole and without a prefix.
        if (!string.IsNullOrWhiteSpace(query.Text))
            parts.Add(query.Text.Trim());

        // Parts are joined by single spaces, and an empty query gives an empty string.
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Adds a filter once per word its value breaks into, so a value with several
    /// words is handed back to the filter it came from
    /// </summary>
    private static void Add(List<string> parts, MailSearchParameter filter, string? value)
    {
        // If Words yields anna and bob for From, the line gets von:anna von:bob.
        foreach (string word in MailSearchText.Words(value))
            parts.Add(filter.Name + ":" + word);
    }
}
