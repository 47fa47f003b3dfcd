/*
 * Results AttachmentOpener returns and AttachmentOpenWords turns into text, with no text for
 * Opened.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>what became of opening an attachment.</summary>
public abstract record AttachmentOpenOutcome
{
    public sealed record Opened : AttachmentOpenOutcome;

    public sealed record Refused : AttachmentOpenOutcome;

    /// <summary>
    /// The launch answered false, as for an ending with no program.
    /// </summary>
    public sealed record NothingSetUp : AttachmentOpenOutcome;

    public sealed record Failed(Exception Error) : AttachmentOpenOutcome;
}
