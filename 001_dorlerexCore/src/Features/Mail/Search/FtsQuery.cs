/*
 * Builds FTS5 match strings from typed words: each word is quoted and joined with AND, the last as
 * a prefix. Helpers aim a query at one column or join several queries.
 */
using dorlerex.Shared.Data.Search;

namespace dorlerex.Core.Features.Mail.Search;

/* Turns plain words into the query text SQLite's FTS5 understands.

Unparseable input is the reason this exists. FTS5 rejects the apostrophe in "O'Brien" outside quotes, so the
whole search fails rather than matching nothing. Every word is therefore wrapped in double quotes, with any
double quote inside it doubled.

Quoting also switches off FTS5's own reading of the text: unquoted "NOT" and "Recipients:x" would be read as
the operator NOT and as a column named Recipients. Quoted, they are ordinary words, which is what somebody
who typed them wants.

A quoted word is a match for exactly that word, not for the words that share its beginning, so the last word
also gets a prefix marker: "cass" finds Cassandra, which is what finding something as it is typed means.
Every word before the last is taken as finished and settles for an exact match. */
public static class FtsQuery {

    /* Every word must be found, in any order: the words are quoted one by one and joined with AND, and the
    last is matched as a prefix. Null when there is no word to look for. */
    public static string? Match(string? text) {
        var words = Words(text);
        if(words.Count == 0) {
            // Null rather than an empty string, so All skips it.
            return null;
        }
        var query = new System.Text.StringBuilder();
        for(int i = 0; i < words.Count; i++) {
            if(i > 0) {
                query.Append(" AND ");
            }
            // Example: "mark cass" gives "mark" AND "cass"*.
            query.Append(Phrase(words[i], prefix: i == words.Count - 1));
        }
        return query.ToString();
    }

    /* The same, aimed at one column of the index with FTS5's column filter. */
    public static string? MatchIn(string column, string? text) {
        var query = Match(text);
        // Example: Subject with "cass" gives Subject : ("cass"*); the parentheses keep the filter
        // over every word.
        return query is null ? null : $"{column} : ({query})";
    }

    /* Several queries that must all match, each in parentheses with AND between them; empty ones are
    skipped. */
    public static string? All(params string?[] expressions) {
        var parts = expressions.Where(expression => !string.IsNullOrEmpty(expression)).ToList();
        return parts.Count switch {
            0 => null,
            1 => parts[0],
            _ => string.Join(" AND ", parts.Select(part => $"({part})")),
        };
    }

    public static string Column(MailSearchField field)
        => field switch {
            MailSearchField.Subject => MailSearchSchema.SubjectColumn,
            MailSearchField.From => MailSearchSchema.SenderColumn,
            MailSearchField.To => MailSearchSchema.RecipientsColumn,
            MailSearchField.Body => MailSearchSchema.BodyColumn,
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, null),
        };

    private static List<string> Words(string? text) {
        if(string.IsNullOrWhiteSpace(text)) {
            return [];
        }
        // A null separator array splits on whitespace; words with no letter or digit are dropped,
        // so "- &" yields no words and Match returns null.
        return [.. text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Where(word => word.Any(char.IsLetterOrDigit))];
    }

    private static string Phrase(string word, bool prefix) {
        // Inside quotes FTS5 reads a doubled quote as one, so say"hi becomes "say""hi".
        var literal = word.Replace("\"", "\"\"");
        return prefix ? $"\"{literal}\"*" : $"\"{literal}\"";
    }
}
