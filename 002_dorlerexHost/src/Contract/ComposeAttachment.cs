namespace dorlerex.Host.Contract;

/// <summary>
/// A saved attachment file plus the filename and MIME type to present when sent.
/// </summary>
/// <param name="Path">Saved attachment path.</param>
/// <param name="Name">Filename to present when sent.</param>
/// <param name="MediaType">MIME type to present when sent.</param>
public sealed record ComposeAttachment(string Path, string Name, string MediaType);
