namespace dorlerex.Host.Contract;

/// <summary>
/// Attachments the caller added to a draft, together with the message text.
/// </summary>
/// <param name="Added">Attachments already saved by the client.</param>
/// <param name="Text">Message text.</param>
public sealed record ComposeAttached(
    IReadOnlyList<ComposeAttachment> Added,
    string? Text);
