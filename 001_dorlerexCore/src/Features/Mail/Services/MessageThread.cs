/*
 * Derives the conversation tokens a message is joined on. When the server supplies a Gmail thread
 * id, that becomes the single token. Otherwise the tokens are the normalized message-ids from
 * Message-ID, In-Reply-To and References, with a self token when none of those is usable.
 * MessageIdToken does the normalization that lets a bare id and a bracketed one match.
 */
using System.Globalization;
using MailKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The identities a message's conversation is joined on: the server's own
/// conversation id where there is one, else the message-ids the message names.
/// </summary>
public static class MessageThread
{
    /// <summary>
    /// All the identities a message offers: its server-assigned conversation when it
    /// has one (Gmail), else Message-ID, In-Reply-To and References.
    /// </summary>
    public static IReadOnlyList<string> TokensFrom(
        IMessageSummary summary,
        string identityKey) =>
        TokensFrom(
            summary.GMailThreadId,
            summary.Envelope?.MessageId,
            summary.Envelope?.InReplyTo,
            summary.References,
            identityKey);

    /// <summary>
    /// <inheritdoc cref="TokensFrom(IMessageSummary, string)" />
    /// This overload takes the values rather than the MailKit summary, so it is
    /// testable without standing up an IMAP summary to feed it.
    /// </summary>
    public static IReadOnlyList<string> TokensFrom(
        ulong? gmailThreadId,
        string? messageId,
        string? inReplyTo,
        IEnumerable<string?>? references,
        string identityKey)
    {
        // "x-gm-thrid" is the SERVER's own conversation identity; where it is
        // given, it is the only token.
        if (gmailThreadId is { } server)
        {
            return ["gt:" + server.ToString(CultureInfo.InvariantCulture)];
        }

        var tokens = new List<string>();
        // Skips unusable ids and any token already present, keeping the first occurrence, so the
        // list has no duplicates and keeps the order Message-ID, In-Reply-To, References. For
        // Message-ID <a@x>, In-Reply-To b@x and References <b@x> <c@x>, the result is mid:a@x,
        // mid:b@x, mid:c@x.
        void Add(string? candidate)
        {
            if (MessageIdToken(candidate) is { } token
                && !tokens.Contains(token, StringComparer.Ordinal))
            {
                tokens.Add(token);
            }
        }

        Add(messageId);
        Add(inReplyTo);
        if (references is not null)
        {
            foreach (string? id in references)
            {
                Add(id);
            }
        }

        // Nothing names a conversation at all: the message stands on its own,
        // keyed by its own identity.
        return tokens.Count > 0 ? tokens : ["self:" + identityKey];
    }

    /// <summary>
    /// The token for one message-id, or null when there isn't a usable one. Angle
    /// brackets are stripped, so <c>&lt;id@host&gt;</c> and <c>id@host</c> give the
    /// same token.
    /// </summary>
    public static string? MessageIdToken(string? messageId)
    {
        string? id = messageId?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // Brackets are removed only as a pair: <a@x is left as it is and becomes mid:<a@x.
        if (id.StartsWith('<') && id.EndsWith('>'))
        {
            id = id[1..^1].Trim();
        }

        // An id that was nothing but brackets, such as <> or < >, gives null.
        return id.Length != 0 ? "mid:" + id : null;
    }
}
