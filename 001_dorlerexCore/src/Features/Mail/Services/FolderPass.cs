namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One folder's counts and identity. `UidNext` changes whenever a new
/// message lands in the folder, so two passes with the same UidNext + Count means
/// "no change" without running a full hash on message ids. `HighestModSeq` is the
/// CONDSTORE modification sequence (null when the server doesn't report one).
/// </summary>
public sealed record FolderPass(int Count, int Unread, int Flagged, long UidNext, long? HighestModSeq);
