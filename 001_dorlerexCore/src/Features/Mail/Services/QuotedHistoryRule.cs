/*
 * Separates a plain-text body into the sender's own text and the quoted history below it. Split
 * normalises line endings and asks FirstMarker for the earliest line that is quoted, an
 * attribution, a separator, an underscore rule or the sender line of a forwarded header block. If
 * the quote below that line marks each of its lines with `>`, ByLine sorts the body line by line,
 * so answers typed between quoted lines stay the sender's. Otherwise ByBlock cuts the body once at
 * the marker. Each returned part is joined with LF and trimmed.
 */
using System.Text.RegularExpressions;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
///     Reads a message body and tells the sender's own words from the history beneath them.
///     A message is handled from the front to where it turns into somebody else's: the first line
///     that is quoted or introduces a quoted block ends what the sender wrote, and everything after
///     it is the quote. Attributions and headers are recognised in German and in English, and
///     replies indent with `>` while forwards do not — so the rule does not rest on one of those.
/// </summary>
public static partial class QuotedHistoryRule
{
    /// <summary>
    ///     How many lines below an attribution its quoted block may start.
    /// </summary>
    const int AttributionLookahead = 3;

    /// <summary>
    ///     How many lines below a sender field the further fields of a header block may stand.
    /// </summary>
    const int HeaderBlockLookahead = 4;

    /// <summary>
    ///     How many distinct fields, the sender among them, a header block must carry.
    /// </summary>
    const int HeaderBlockFields = 3;

    /// <summary>
    /// These are language-neutral tags that HeaderField maps both the German and the English
    /// keyword to. Because of this, Von and From count as one field when HeaderBlockStartsAt
    /// collects distinct fields.
    /// </summary>
    const string SenderField = "sender";

    const string RecipientField = "recipient";

    const string DateField = "date";

    const string SubjectField = "subject";

    /// <summary>
    ///     Splits a body into its own words and the quote beneath them.
    /// </summary>
    public static QuotedHistorySplit Split(string body)
    {
        // A null, empty or whitespace-only body yields two empty parts, so HasQuote and
        // IsOnlyQuote are both false.
        if (string.IsNullOrWhiteSpace(body))
        {
            return new QuotedHistorySplit(string.Empty, string.Empty);
        }

        // CRLF and CR endings become LF first, so no line keeps a trailing carriage return. A
        // carriage return would stop the end-anchored Separator, Underscores and Attribution
        // patterns from matching.
        var lines = body.ReplaceLineEndings("\n").Split('\n');

        MarkerStart? marker = FirstMarker(lines);
        if (marker is not { } start)
        {
            return new QuotedHistorySplit(body.Trim(), string.Empty);
        }

        return start.PrefixedPerLine
            ? ByLine(lines, start.Line)
            : ByBlock(lines, start.Line);
    }

    /// <summary>
    ///     Finds the first line the sender did not write, and whether the quote beneath it marks
    ///     each of its lines.
    /// </summary>
    static MarkerStart? FirstMarker(string[] lines)
    {
        // Lines are scanned from the top, and the earliest line that passes any test ends the
        // sender's text; nothing below it is examined here.
        for (var line = 0; line < lines.Length; line++)
        {
            if (QuotedLine().IsMatch(lines[line]))
            {
                return new MarkerStart(line, true);
            }

            if (Attribution().IsMatch(lines[line]))
            {
                // An attribution alone does not prove a `>` quote. When one of the next three
                // lines is quoted, the body is sorted per line; otherwise the attribution is
                // treated like a separator above unmarked history.
                return new MarkerStart(line, QuotedLineFollows(lines, line));
            }

            if (Separator().IsMatch(lines[line]) || Underscores().IsMatch(lines[line]))
            {
                return new MarkerStart(line, false);
            }

            // A forwarded header block names the sender together with further fields; a single
            // field alone may be text the sender wrote.
            if (HeaderBlockStartsAt(lines, line))
            {
                return new MarkerStart(line, false);
            }
        }

        return null;
    }

    /// <summary>
    ///     Cuts at the marker: what precedes it is the sender's, from the marker on is quoted.
    /// </summary>
    static QuotedHistorySplit ByBlock(string[] lines, int from) =>
        new(Join(lines.Take(from)), Join(lines.Skip(from)));

    /// <summary>
    ///     Sorts line by line, for a body where every quoted line carries its own marker. What
    ///     precedes the marker stays the sender's; after it a quoted line or an attribution goes
    ///     to the quote and any other line to the sender, a blank line follows the line above it,
    ///     and an unmarked block puts everything from it on into the quote.
    /// </summary>
    static QuotedHistorySplit ByLine(string[] lines, int from)
    {
        // Both lists are sized to their largest possible count. The own list can take every line,
        // because unmarked answers after the marker also land there.
        var own = new List<string>(lines.Length);
        var quote = new List<string>(lines.Length - from);
        // This holds the verdict of the last non-blank line, so a blank line stays with the block
        // above it. It starts false, but the line at from is always a quoted line or an
        // attribution, which sets it true.
        var quoted = false;
        for (var line = 0; line < lines.Length; line++)
        {
            if (line < from)
            {
                own.Add(lines[line]);
                continue;
            }

            // A separator or a header block starts a quote whose lines carry no marker;
            // everything from it on is quoted.
            if (StartsUnmarkedBlock(lines, line))
            {
                quote.AddRange(lines.Skip(line));
                break;
            }

            // Example: for the lines Hi, > q1, a blank line, answer, > q2, the marker is at index
            // 1. The result is own "Hi\nanswer" and quote "> q1\n\n> q2".
            if (lines[line].Trim().Length > 0)
            {
                quoted = QuotedLine().IsMatch(lines[line]) || Attribution().IsMatch(lines[line]);
            }

            (quoted ? quote : own).Add(lines[line]);
        }

        return new QuotedHistorySplit(Join(own), Join(quote));
    }

    /// <summary>
    ///     True when a line opens a quoted block whose lines carry no marker — an underscore
    ///     rule, a dashed separator or a header block.
    /// </summary>
    static bool StartsUnmarkedBlock(string[] lines, int line) =>
        Separator().IsMatch(lines[line]) ||
        Underscores().IsMatch(lines[line]) ||
        HeaderBlockStartsAt(lines, line);

    /// <summary>
    ///     True when a quoted line lies within the attribution's lookahead.
    /// </summary>
    static bool QuotedLineFollows(string[] lines, int attribution)
    {
        // The window is clamped to the last line. An attribution at index 5 of a 7-line body
        // checks only index 6, and an attribution on the last line checks nothing and returns
        // false.
        var last = Math.Min(attribution + AttributionLookahead, lines.Length - 1);
        for (var line = attribution + 1; line <= last; line++)
        {
            if (QuotedLine().IsMatch(lines[line]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     True when a Sender field opens a header block of at least
    ///     <see cref="HeaderBlockFields" /> fields in its lead.
    /// </summary>
    static bool HeaderBlockStartsAt(string[] lines, int from)
    {
        // Only a sender line can open a block, so a header run that begins with To or Subject is
        // not recognised here.
        if (HeaderField(lines[from]) != SenderField)
        {
            return false;
        }

        // The set starts with the sender and removes duplicate tags. So From, Von and To within
        // the window count as two fields, one short of the three required, while From, To and
        // Subject on following lines reach three.
        var found = new HashSet<string>(StringComparer.Ordinal) { SenderField };
        // At most four lines below the sender line are read, fewer near the end of the body.
        var last = Math.Min(from + HeaderBlockLookahead, lines.Length - 1);
        for (var line = from + 1; line <= last; line++)
        {
            if (HeaderField(lines[line]) is { } field)
            {
                found.Add(field);
            }
        }

        return found.Count >= HeaderBlockFields;
    }

    /// <summary>
    ///     Names the kind of header a line is — by its English word or its German one — or null
    ///     when it is no header at all.
    /// </summary>
    static string? HeaderField(string line) =>
        HeaderKeyword().Match(line) is { Success: true } match
            ? match.Groups[1].Value.ToLowerInvariant() switch
            {
                "von" or "from" => SenderField,
                "an" or "to" => RecipientField,
                "datum" or "date" or "gesendet" or "sent" => DateField,
                "betreff" or "subject" => SubjectField,
                _ => null
            }
            : null;

    /// <summary>
    /// Only the two ends of the joined text are trimmed. Blank lines and indentation inside a part
    /// survive, while blank lines next to the cut disappear.
    /// </summary>
    static string Join(IEnumerable<string> lines) => string.Join('\n', lines).Trim();

    /// <summary>
    ///     A quotation mark opening a line, optionally indented. Quote markers nest by repeating it.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*>", RegexOptions.CultureInvariant)]
    private static partial Regex QuotedLine();

    /// <summary>
    ///     The dashed line a forward or a quoted item separates its history under.
    /// </summary>
    [GeneratedRegex(
        @"^[ \t]*-{2,}[ \t]*(Ursprüngliche Nachricht|Urspruengliche Nachricht|Ursprünglicher Termin|Originalnachricht|Original Nachricht|Original-Nachricht|Original Message|Original Appointment|Weitergeleitete Nachricht|Forwarded message)[ \t]*-{2,}[ \t]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Separator();

    /// <summary>
    ///     A rule of at least twenty underscores drawn above the quoted message.
    /// </summary>
    [GeneratedRegex(@"^_{20,}[ \t]*$", RegexOptions.CultureInvariant)]
    private static partial Regex Underscores();

    /// <summary>
    ///     The line above a quote: a German attribution with `schrieb` ending in a colon, or the
    ///     English one ending in `wrote:`.
    /// </summary>
    [GeneratedRegex(@"^[ \t]*(Am .{4,70}\s+schrieb\s+.{1,90}:|On .{4,140}\s+wrote:)[ \t]*$", RegexOptions.CultureInvariant)]
    private static partial Regex Attribution();

    /// <summary>
    ///     A header line of a forwarded mail, by its German or English word.
    /// </summary>
    [GeneratedRegex(
        @"^[ \t]*(Von|From|An|To|Datum|Date|Gesendet|Sent|Betreff|Subject)([ \t]*:[ \t]*|[ \t]+)\S",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HeaderKeyword();

    /// <param name="Line">The first line the sender did not write.</param>
    /// <param name="PrefixedPerLine">True when every quoted line carries its own marker.</param>
    readonly record struct MarkerStart(int Line, bool PrefixedPerLine);
}
