namespace dorlerex.Host.Contract;

/// <summary>
/// The operator's compose form state.
/// </summary>
/// <param name="Format">Which body format the draft uses, plain text or HTML.</param>
/// <param name="Attachments">Files picked for the outgoing message.</param>
/// <param name="InReplyTo">The message being answered.</param>
/// <param name="References">The References chain carried from the original message.</param>
/// <param name="ForwardedMessageIds">Messages being forwarded.</param>
/// <param name="AnsweredPlacementId">The placement tied to the answered message, if any.</param>
public sealed record ComposeDraft(
    string DraftId,
    int? AccountId,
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
    int? AnsweredPlacementId = null);
