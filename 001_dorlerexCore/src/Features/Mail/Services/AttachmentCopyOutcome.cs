namespace dorlerex.Core.Features.Mail.Services;

/// <summary>what became of copying an attachment: where it went, or what is said for a refusal.</summary>
public abstract record AttachmentCopyOutcome
{
    public sealed record Copied(string Path) : AttachmentCopyOutcome;

    public sealed record Refused(string Text) : AttachmentCopyOutcome;
}
