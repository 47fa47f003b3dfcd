/*
 * Builds MailDraft objects for answers and forwards from MimeKit messages. Build sends Reply and
 * ReplyAll to BuildReply, which picks recipients through one growing set of addresses already used
 * and quotes each source in both a plain and an HTML body. BuildForward places one message under a
 * German header block, and BuildForwardAsAttachments attaches the raw messages whole. Prefix gives
 * each subject at most one Re: or Fwd: prefix, and References lets a draft thread under its
 * source. Mailboxes flattens group addresses before any recipient list or header line is produced.
 */
namespace dorlerex.Core.Features.Mail.Services;

using System.Text;
using dorlerex.Core.Common.Files;
using dorlerex.Core.Common.Mail;
using MimeKit;
using MimeKit.Utils;
using PickedFile = dorlerex.Core.Common.Files.PickedFile;

/// <summary>
/// Derives a reply or an outgoing forward from a mail.
/// </summary>
public static class ReplyBuilder
{
    /// <summary>
    /// The media type of a picked file that is a whole message rather than a
    /// single part.
    /// </summary>
    public const string MessageMediaType = "message/rfc822";

    /// <summary>The class of the element that wraps a quoted answer.</summary>
    public const string QuoteMarker = "dorlerex-quote";

    /// <summary>The class of the element that wraps a forwarded message.</summary>
    public const string ForwardMarker = "dorlerex-forward";

    /// <summary>
    /// Each entry is matched case-insensitively against the start of the trimmed subject; if one
    /// matches, the subject is kept as it is, so "AW: Termin" gets no extra "Re: ".
    /// </summary>
    private static readonly string[] ReplyPrefixes = ["re:", "aw:", "antw:", "antwort:", "res:"];
    /// <summary>
    /// These serve forwards the same way, so a subject of "WG: x" is forwarded unchanged.
    /// </summary>
    private static readonly string[] ForwardPrefixes = ["fwd:", "fw:", "wg:", "weitergeleitet:"];

    /// <summary>Builds the message an answer starts from.</summary>
    /// <param name="source">What is being answered.</param>
    /// <param name="mode">Reply or ReplyAll.</param>
    /// <param name="ownAddresses">
    /// Every address of the account. Needed because an answer to an
    /// own mail must not point back at the account's own address.
    /// </param>
    /// <param name="answeredMessageId">
    /// The provider id of <paramref name="source"/>, to mark it answered once
    /// the reply is sent.
    /// </param>
    public static MailDraft Build(
        ReplySource source,
        ComposeMode mode,
        IReadOnlyCollection<string> ownAddresses,
        int? answeredMessageId = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Any other mode throws; forwards are built through BuildForward instead.
        MailDraft draft = mode switch
        {
            ComposeMode.Reply => BuildReply(source, replyAll: false, ownAddresses, answeredMessageId),
            ComposeMode.ReplyAll => BuildReply(source, replyAll: true, ownAddresses, answeredMessageId),
            _ => throw new ArgumentOutOfRangeException(
                nameof(mode),
                mode,
                "Only an answer is built here; a forward is built by BuildForward."),
        };
        return draft;
    }

    /// <summary>Builds the message a forward of <paramref name="source"/> starts from.</summary>
    /// <param name="source">What is being forwarded.</param>
    /// <param name="forwardedMarkup">
    /// The forwarded message rendered as HTML, without the wrapper the result
    /// carries.
    /// </param>
    /// <param name="files">What the forwarder attached.</param>
    public static MailDraft BuildForward(
        MimeMessage source,
        string forwardedMarkup,
        IReadOnlyList<PickedFile> files)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A null or empty Message-Id leaves References and ForwardedMessageIds empty instead of
        // holding an empty string.
        IReadOnlyList<string> ids = string.IsNullOrEmpty(source.MessageId)
            ? []
            : [source.MessageId];

        string subject = Prefix(source.Subject, "Fwd: ", ForwardPrefixes);
        // The header lines are computed once, so the plain and the HTML header blocks always list
        // the same lines.
        IReadOnlyList<string> headerLines = ForwardedHeaderLines(source);
        // The plain body is two line breaks for the forwarder's text, the header block, then the
        // source's plain text with line endings normalised to \n.
        string body =
            "\n\n" +
            string.Join('\n', headerLines) + "\n" +
            PlainTextBody.Extract(source).ReplaceLineEndings("\n") +
            "\n";

        // The HTML body mirrors the plain one but uses the caller's forwardedMarkup instead of the
        // extracted text, inside one ForwardMarker div.
        string html =
            "<p><br></p>" +
            "<div class=\"" + ForwardMarker + "\">" +
            HtmlFromText.Convert(string.Join('\n', headerLines)) +
            "<p><br></p>" +
            forwardedMarkup +
            "</div>";

        // The source's own Message-Id is both referenced and recorded as forwarded.
        return new MailDraft
        {
            Subject = subject,
            Body = body,
            Html = html,
            References = ids,
            ForwardedMessageIds = ids,
            Attachments = files,
        };
    }

    /// <summary>
    /// Builds the message a forward *instead of* a re-quote starts from: every
    /// forwarded message placed as its own attachment.
    /// </summary>
    public static MailDraft BuildForwardAsAttachments(
        IReadOnlyList<ForwardedMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // An empty list is refused because the subject is taken from messages[0].
        if (messages.Count == 0)
        {
            throw new ArgumentException(
                "Forwarding as attachments needs at least one message.",
                nameof(messages));
        }

        // Named once, here, and used for the attachments.
        IReadOnlyList<string> names = ForwardedMessageNames.For(
            [.. messages.Select(message => message.Subject)]);

        // Ids come from each message's raw bytes, so messages with no Message-Id or a repeated one
        // are filtered there.
        IReadOnlyList<string> ids = ForwardedIds(messages);

        // The body names the forwarded messages.
        string who = string.Join(
            ", ",
            messages.Select(message => NameOf(message.Subject, names)).Distinct());

        // The subject follows the first message only; the body joins the subjects with a full
        // stop, so subjects "A" and "B" give "A, B.\n". Attachment i is named names[index] and
        // carries the raw bytes unchanged as message/rfc822.
        MailDraft draft = new()
        {
            Subject = Prefix(messages[0].Subject, "Fwd: ", ForwardPrefixes),
            Body = $"{who}.\n",
            References = ids,
            ForwardedMessageIds = ids,

            Attachments = [.. messages.Select((message, index) => new dorlerex.Core.Common.Files.PickedFile(
                names[index],
                MessageMediaType,
                message.Raw))],
        };
        return draft;

        // A null subject falls back to the first generated name.
        static string NameOf(string? subject, IReadOnlyList<string> names) => subject ?? names[0];
    }

    private static MailDraft BuildReply(
        ReplySource source,
        bool replyAll,
        IReadOnlyCollection<string> ownAddresses,
        int? answeredMessageId)
    {
        MimeMessage message = source.Message;
        // seen holds trimmed, case-insensitive keys of the account's addresses and of every
        // address already placed, so no address appears twice across To and Cc.
        HashSet<string> seen = new(ownAddresses.Select(Normalise), StringComparer.OrdinalIgnoreCase);

        // An answer to an own mail goes to its recipients, not back to the
        // account; its Reply-To is not used then.
        List<MailboxAddress> to;
        if (source.IsOwn)
        {
            // Own addresses are already in seen, so the original To minus the account becomes the
            // new To: To me@x and anna@y, with own address me@x, gives To anna@y.
            to = Unknown(Mailboxes(message.To), seen);
        }
        else
        {
            // The reply target is not filtered against own addresses; it is only added to seen, so
            // ReplyAll does not repeat it in Cc.
            to = ReplyTarget(message);
            foreach (MailboxAddress person in to)
            {
                seen.Add(Address(person));
            }
        }

        List<MailboxAddress> cc;
        if (!replyAll)
        {
            cc = [];
        }
        else
        {
            // The remaining recipients, without the account's own addresses
            // and without those already in To.
            IEnumerable<MailboxAddress> pool = source.IsOwn
                ? Mailboxes(message.Cc)
                : Mailboxes(message.To).Concat(Mailboxes(message.Cc));
            // Unknown adds each new key to seen as it goes, so an address repeated within the pool
            // also appears once.
            cc = Unknown(pool, seen);
        }

        // Every quoted source goes into both the plain and the HTML body.
        return new MailDraft
        {
            To = Join(to),
            Cc = Join(cc),
            Subject = Prefix(message.Subject, "Re: ", ReplyPrefixes),
            Body = Quote(source.Quoted),
            Html = QuoteAsHtml(source.Quoted),
            InReplyTo = message.MessageId,
            References = References(message),
            AnsweredMessageId = answeredMessageId,
        };
    }

    /// <summary>Reply-To, falling back to From, with the Sender header as a last resort.</summary>
    private static List<MailboxAddress> ReplyTarget(MimeMessage message)
    {
        // The order is Reply-To, then From, then the single Sender header; if all three are
        // missing the list comes back empty.
        List<MailboxAddress> target = Mailboxes(message.ReplyTo);
        if (target.Count == 0)
        {
            target = Mailboxes(message.From);
        }

        if (target.Count == 0 && message.Sender is not null)
        {
            target = [message.Sender];
        }

        return target;
    }

    /// <summary>
    /// The addresses not yet given, each once.
    /// </summary>
    private static List<MailboxAddress> Unknown(
        IEnumerable<MailboxAddress> mailboxes,
        HashSet<string> known)
    {
        List<MailboxAddress> unknown = [];
        foreach (MailboxAddress person in mailboxes)
        {
            // HashSet.Add returns false for a known key, so one call both filters and records the
            // address; the caller's set is changed.
            if (known.Add(Address(person)))
            {
                unknown.Add(person);
            }
        }

        return unknown;
    }

    /// <summary>
    /// Each forwarded message's Message-Id, once, in the order given.
    /// </summary>
    /// <remarks>
    /// Read from each message's raw headers; a message without a Message-Id
    /// is skipped.
    /// </remarks>
    private static List<string> ForwardedIds(IReadOnlyList<ForwardedMessage> messages)
    {
        List<string> ids = [];
        foreach (ForwardedMessage message in messages)
        {
            using MemoryStream stream = new(message.Raw);
            // Only the header list is loaded from the raw bytes; a message without a Message-Id
            // header gives null.
            string? header = HeaderList.Load(stream)[HeaderId.MessageId];
            string? id = header is null ? null : MimeUtils.ParseMessageId(header);
            // An empty parse result is skipped, and an id already taken is compared ordinally, so
            // case-sensitively, and not added again.
            if (id is { Length: > 0 } && !ids.Contains(id, StringComparer.Ordinal))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>Ensures the subject carries the prefix once.</summary>
    private static string Prefix(string? subject, string prefix, string[] existing)
    {
        // Null and whitespace-only subjects both reach the empty case, which returns the prefix
        // without its trailing space, for example "Re:".
        string trimmed = (subject ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return prefix.TrimEnd();
        }

        foreach (string candidate in existing)
        {
            // Only a leading match counts, so "Fwd:" in the middle of a subject does not stop the
            // prefix.
            if (trimmed.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
        }

        // For example, "  Termin " with "Re: " becomes "Re: Termin".
        return prefix + trimmed;
    }

    /// <summary>Each source's text below its own attribution line.</summary>
    private static string Quote(IReadOnlyList<MimeMessage> newestFirst)
        => string.Concat(newestFirst.Select(QuoteOne));

    /// <summary>
    /// Quote walks newestFirst in the given order, so the newest quoted message comes first in the
    /// body.
    /// </summary>
    private static string QuoteOne(MimeMessage source)
    {
        MailboxAddress? sender = Mailboxes(source.From).FirstOrDefault();
        // The display name is preferred over the address; a From without any mailbox is credited
        // to the fixed phrase "dem Absender".
        string who = sender is null
            ? "dem Absender"
            : string.IsNullOrWhiteSpace(sender.Name) ? sender.Address : sender.Name;

        // The attribution shows the sent time converted to the machine's local time zone.
        DateTimeOffset when = source.Date.ToLocalTime();

        // The invariant culture keeps the dd.MM.yyyy and HH:mm patterns unchanged whatever the
        // current culture is.
        string attribution = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Am {0:dd.MM.yyyy} um {1:HH:mm} schrieb {2}:",
            when,
            when,
            who);
        // Every line gets "> ", and an empty line gets a bare ">" so no trailing space is
        // produced; line endings are normalised first, so \r\n text leaves no stray \r.
        IEnumerable<string> quoted = PlainTextBody.Extract(source)
            .ReplaceLineEndings("\n")
            .Split('\n')
            .Select(line => line.Length == 0 ? ">" : "> " + line);
        // Each quote starts with two line breaks, which leaves room above it for the writer's own
        // text.
        return "\n\n" + attribution + "\n" + string.Join('\n', quoted) + "\n";
    }

    private static string QuoteAsHtml(IReadOnlyList<MimeMessage> newestFirst)
    {
        StringBuilder html = new();
        // An empty paragraph comes before the quote block, as the plain body's leading line breaks
        // do.
        html.Append("<p><br></p>");
        // One QuoteMarker div wraps all quoted sources, not one div per source.
        html.Append("<div class=\"").Append(QuoteMarker).Append("\">");
        foreach (MimeMessage source in newestFirst)
        {
            MailboxAddress? sender = Mailboxes(source.From).FirstOrDefault();
            string who = sender is null
                ? "dem Absender"
                : string.IsNullOrWhiteSpace(sender.Name) ? sender.Address : sender.Name;

            DateTimeOffset when = source.Date.ToLocalTime();
            string attribution = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Am {0:dd.MM.yyyy} um {1:HH:mm} schrieb {2}:",
                when,
                when,
                who);
            // The attribution text matches QuoteOne's and goes through HtmlFromText.Convert
            // instead of being inserted as raw markup.
            html.Append(HtmlFromText.Convert(attribution));

            html.Append("<blockquote>");
            // Unlike the plain quote, this one uses a blockquote instead of "> " prefixes and does
            // not normalise line endings itself.
            html.Append(HtmlFromText.Convert(PlainTextBody.Extract(source)));
            html.Append("</blockquote>");
        }

        html.Append("</div>");
        return html.ToString();
    }

    /// <summary>
    /// The lines of the forwarded-message header block, shared by the plain
    /// and the HTML body.
    /// </summary>
    private static List<string> ForwardedHeaderLines(MimeMessage source)
    {
        // The Von, Datum, Betreff and An lines are always present, even when empty; a Cc line is
        // added only when the source has Cc mailboxes.
        List<string> lines =
        [
            "-------- Weitergeleitete Nachricht --------",
            "Von: " + Join(Mailboxes(source.From)),
            "Datum: " + string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:dd.MM.yyyy HH:mm}",
                source.Date.ToLocalTime()),
            "Betreff: " + (source.Subject ?? string.Empty),
            "An: " + Join(Mailboxes(source.To)),
        ];
        string cc = Join(Mailboxes(source.Cc));
        if (cc.Length > 0)
        {
            lines.Add("Cc: " + cc);
        }

        return lines;
    }

    /// <summary>The source's own references, then the source itself.</summary>
    private static IReadOnlyList<string> References(MimeMessage source)
    {
        // The source's References come first in their order, then its own Message-Id unless it is
        // already there, which gives the chain a reply needs.
        List<string> references = [.. source.References];
        if (!string.IsNullOrEmpty(source.MessageId)
            && !references.Contains(source.MessageId, StringComparer.Ordinal))
        {
            references.Add(source.MessageId);
        }

        return references;
    }

    /// <summary>The mailbox addresses in a list, without group containers.</summary>
    private static List<MailboxAddress> Mailboxes(InternetAddressList? list)
    {
        List<MailboxAddress> people = [];
        if (list is null)
        {
            return people;
        }

        // Any InternetAddress that is neither a mailbox nor a group is ignored.
        foreach (InternetAddress address in list)
        {
            switch (address)
            {
                case MailboxAddress mailbox:
                    people.Add(mailbox);
                    break;
                // Group members are flattened recursively, so nested groups also give their
                // mailboxes.
                case GroupAddress group:
                    people.AddRange(Mailboxes(group.Members));
                    break;
            }
        }

        return people;
    }

    /// <summary>Several addresses in their single-line form.</summary>
    private static string Join(IEnumerable<MailboxAddress> mailboxes)
        => string.Join(", ", mailboxes.Select(m => m.ToString()));

    /// <summary>The mailbox's address as a comparison key.</summary>
    private static string Address(MailboxAddress mailbox)
        => Normalise(mailbox.Address);

    /// <summary>A trimmed comparison key.</summary>
    private static string Normalise(string address) => (address ?? string.Empty).Trim();
}
