/*
 * Sealed positional records compared by value; AccountSettings and AccountUpdate both nest
 * AccountSignature, so reading and editing an account share one signature shape.
 */
namespace dorlerex.Host.Contract;

public sealed record AccountSummary(
    int Id,
    string DisplayName,
    string? Address,
    string Provider,
    string Reach,
    string ReachText,
    string Watch,
    bool Delayed,
    string Summary,
    string Initials,
    int Hue);

/// <summary>
/// UndoId is nullable, so an answer can carry only text with no undo handle.
/// </summary>
public sealed record ActionAnswer(string Text, int? UndoId);

public sealed record AccountSyncSummary(string Account, bool Success, string? Error);

public sealed record AccountSignature(string Text, bool OnReply, bool OnForward, bool ExternalOnly);

public sealed record AccountSettings(string DisplayName, string Address, AccountSignature Signature, ImapServerSettings? Servers);

/// <summary>
/// Unlike AccountSettings, this holds no Address and takes an ImapServerDraft instead of
/// ImapServerSettings.
/// </summary>
public sealed record AccountUpdate(string DisplayName, AccountSignature Signature, ImapServerDraft? Servers);
