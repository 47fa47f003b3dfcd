/*
 * Immutable data that opens and fills the composer: the account list and optional chosen account,
 * recipient lines, body as both HTML and text, reply threading ids, signature and status wording.
 */
using System.Collections.Generic;

namespace dorlerex.Host.Contract;

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record ComposeSeed
(
    string DraftId,
    bool Saved,
    int? AccountId,
    IReadOnlyList<ComposeAccount> Accounts,

    string Mode,
    string Caption,
    string Placeholder,
    string EmptyTitle,

    string To,
    string Cc,
    string Bcc,
    string Subject,

    ComposeFormat Format,
    string Html,
    string Text,
    IReadOnlyList<ComposeAttachment> Attachments,

    string? InReplyTo,
    IReadOnlyList<string> References,
    IReadOnlyList<string> ForwardedMessageIds,
    int? AnsweredPlacementId,

    string SignatureKind,
    string? Signature,
    string Delimiter,
    string? Notice,

    ComposeStatusWords Words
);
