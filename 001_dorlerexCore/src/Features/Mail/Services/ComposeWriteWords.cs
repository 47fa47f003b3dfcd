namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The word the composer shows while a write is under way, for each kind of write.
/// </summary>
public static class ComposeWriteWords
{
    /// <summary>
    /// The one word a write puts on the window while it waits, or an empty string for any other value.
    /// </summary>
    public static string For(ComposeWrite write) => write switch
    {
        ComposeWrite.Saving => "Entwurf wird gespeichert ...",
        ComposeWrite.Sending => "Nachricht wird gesendet ...",
        ComposeWrite.Discarding => "Entwurf wird gelöscht ...",
        _ => string.Empty,
    };
}
