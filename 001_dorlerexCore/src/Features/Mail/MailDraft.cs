/*
 * An immutable outgoing message holding the address lines and subject as raw strings, plain and
 * HTML bodies, picked attachments, and threading data for replies and forwards. Every member
 * defaults to empty or null, so a bare instance is a blank draft.
 */
using dorlerex.Core.Common.Files;

namespace dorlerex.Core.Features.Mail;

public sealed record MailDraft
{
    /// <summary>
    /// Address lines are kept as the text entered, and nothing here splits or validates them.
    /// </summary>
    public string To { get; init; } = string.Empty;
    public string Cc { get; init; } = string.Empty;
    public string Bcc { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public string? Html { get; init; } = string.Empty;
    public IReadOnlyList<PickedFile> Attachments { get; init; } = [];

    // Threading: the Message-ID of the message this one answers, the References chain, and the Message-IDs of
    // forwarded messages. Plain mail leaves all three default.
    public string InReplyTo { get; init; } = string.Empty;
    public IReadOnlyList<string> References { get; init; } = [];
    public IReadOnlyList<string> ForwardedMessageIds { get; init; } = [];

    // The mail this message answers or forwards, by its store id. Null for a plain mail.
    public int? AnsweredMessageId { get; init; }
}
