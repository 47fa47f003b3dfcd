namespace dorlerex.Host.Contract;

/// <summary>
/// Answer of <see cref="SaveAttachment"/>: whether the file was saved,
/// and the report.
/// </summary>
/// <param name="Saved">
/// Whether the file is out of the cache and saved <i>somewhere</i>:
/// <see langword="false"/> when the user backed out of the dialog or the
/// message had no such attachment.
/// </param>
/// <param name="Text">The report, legible even without a status line.</param>
public sealed record AttachmentSaved(bool Saved, string Text);
