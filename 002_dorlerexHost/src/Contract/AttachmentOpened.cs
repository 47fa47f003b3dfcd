namespace dorlerex.Host.Contract;

/// <summary>
/// Answer of <see cref="OpenAttachment"/>: the report of opening the
/// attachment.
/// </summary>
/// <param name="Text">The report, legible even without a status line.</param>
public sealed record AttachmentOpened(string Text);
