namespace dorlerex.Host.Contract;

/// <summary>
/// The host pushes folder inventory changes.
/// </summary>
public sealed record FoldersChanged(FoldersChangeReason Reason);
