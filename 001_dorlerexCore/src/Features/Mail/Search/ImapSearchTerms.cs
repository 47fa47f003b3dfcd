/*
 * Turns one MailSearchQuery into the two forms a server search takes. For builds a MailKit
 * SearchQuery, and Gmail builds a string in Gmail's grammar. Both return null when the query
 * yields no term.
 */
using MailKit.Search;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
///   The same parameters spoken to the servers, which not all of them understand the same way.
///
///   <para>
///     There is a plain reading, on every IMAP server: a MailKit term per field with <c>And</c>
///     between them.
///     And there is a richer one, Gmail's own grammar, sent whole as <c>X-GM-RAW</c>: the terms are
///     strings such as <c>from:</c>, <c>is:unread</c> or <c>has:attachment</c>, which is what
///     Gmail's own interface uses.
///   </para>
/// </summary>
public static class ImapSearchTerms
{
  /// <summary>
  ///   What <paramref name="query"/> says to a server that speaks nothing of Gmail's.
  ///   Null when it is empty: every message matches then, and there is nothing to search for.
  /// </summary>
  public static SearchQuery? For(MailSearchQuery query)
  {
    var terms = new List<SearchQuery>();

    // Values are trimmed, and a whitespace-only field adds no term.
    TermIf(query.Text, text => SearchQuery.MessageContains(text));
    TermIf(query.From, from => SearchQuery.FromContains(from));
    // A To value matches either the To or the Cc header.
    TermIf(query.To, to => SearchQuery.ToContains(to).Or(SearchQuery.CcContains(to)));
    TermIf(query.Subject, subject => SearchQuery.SubjectContains(subject));

    if (query.Since is { } since)
      // The date of a message is date-only on the server, a midnight of its own time zone.
      // BEFORE is exclusive either way, which is what the query already is.
      terms.Add(SearchQuery.DeliveredAfter(since.UtcDateTime.Date));

    if (query.Until is { } until)
      terms.Add(SearchQuery.DeliveredBefore(until.Date));

    switch (query.Chip)
    {
      // The attachment chip has no term here, and only the Gmail form carries it.
      case MailFilter.Unread: terms.Add(SearchQuery.NotSeen); break;
      case MailFilter.Flagged: terms.Add(SearchQuery.Flagged); break;
    }

    // Aggregate folds from the left, so three terms become (a And b) And c. It throws on an empty
    // list, hence the count check first.
    return terms.Count == 0 ? null : terms.Aggregate((all, term) => all.And(term));

    void TermIf(string? value, Func<string, SearchQuery> term)
    {
      if (!string.IsNullOrWhiteSpace(value))
        terms.Add(term(value.Trim()));
    }
  }

  /// <summary>
  ///   The expression Gmail takes whole, its parameters and its operators as text.
  ///   Null when there is nothing to search for.
  /// </summary>
  public static string? Gmail(MailSearchQuery query)
  {
    // The invariant culture keeps the digits and slashes the same whatever the user's locale.
    string Day(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);

    var terms = new List<string>();

    // A bare term is looked for everywhere in the message.
    Add(null, query.Text);
    Add("from", query.From);
    Add("to", query.To);
    Add("subject", query.Subject);

    if (query.Since is { } since)
      // A day wider on each side, as Gmail compares whole days.
      terms.Add($"after:{Day(since.AddDays(-1))}");

    if (query.Until is { } until)
      terms.Add($"before:{Day(until.AddDays(1))}");

    switch (query.Chip)
    {
      case MailFilter.Unread: terms.Add("is:unread"); break;
      case MailFilter.Flagged: terms.Add("is:starred"); break;
      case MailFilter.Attachment: terms.Add("has:attachment"); break;
    }

    // The terms are joined by spaces, which Gmail reads as all of them being required.
    return terms.Count == 0 ? null : string.Join(" ", terms);

    void Add(string? key, string? value)
    {
      if (string.IsNullOrWhiteSpace(value))
        return;

      // A separator inside the term would split it into two, the quotes going with it.
      var text = value.Replace("\"", "", StringComparison.Ordinal).Trim();

      // A value made only of quotes adds no term.
      if (text.Length == 0)
        return;

      if (text.Contains(' ', StringComparison.Ordinal))
        text = $"\"{text}\"";

      terms.Add(key is null ? text : $"{key}:{text}");
    }
  }
}
