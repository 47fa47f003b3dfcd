namespace dorlerex.Host.Contract;

/// <summary>
/// The unread count changed; <paramref name="Unread"/> is the count as it now stands.
/// </summary>
public sealed record UnreadChanged(int Unread);
