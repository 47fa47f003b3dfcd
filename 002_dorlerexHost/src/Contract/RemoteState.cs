namespace dorlerex.Host.Contract;

/// <summary>
/// Whether remote content was allowed, the text that was blocked, the text as
/// it is shown, and whether the sender can be remembered.
/// </summary>
public sealed record RemoteState(
    bool Allowed,
    string? BlockedText,
    string? BlockedTextShown,
    bool CanRememberSender);
