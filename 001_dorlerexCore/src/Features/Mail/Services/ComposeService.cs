/*
 * Records that pass compose data between a window and the mail service: a seed to open a window, a
 * request to save or send, and an outcome to show after Send.
 */

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What clicking Send on a compose window produced.
/// </summary>
/// <param name="DraftId">The draft this concerns, when there is one.</param>
/// <param name="Text">The sentence the window shows, already chosen.</param>
public sealed record ComposeOutcome(Guid? DraftId, string Text);

/// <summary>
/// What a compose window hands over to be saved or sent.
/// </summary>
/// <param name="DraftId">The draft the window is bound to.</param>
/// <param name="AccountId">The account it is written from, when one is chosen.</param>
/// <param name="Draft">The message as written.</param>
/// <param name="Files">The files it carries.</param>
public sealed record ComposeRequest(Guid DraftId, int? AccountId, MailDraft Draft, IReadOnlyList<ComposeFile> Files);
/// <summary>
/// Everything a compose window opens with: its draft id and whether that draft is saved, the chosen
/// account and senders to pick from, mode and HTML flag, the draft and its files, a signature with
/// its kind, and an optional notice.
/// </summary>
public sealed record ComposeSeed(
    Guid DraftId,
    bool Saved,
    int? AccountId,
    IReadOnlyList<ComposeSender> Senders,
    ComposeMode Mode,
    bool WritesHtml,
    MailDraft Draft,
    IReadOnlyList<ComposeFile> Files,
    ComposeMode SignatureKind,
    string? Signature,
    string? Notice
);
