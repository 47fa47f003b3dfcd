/*
 * Stored and live synchronisation state of a folder: its UID validity, UID bounds, modification
 * sequence, and marks or known UIDs.
 */
namespace dorlerex.Core.Features.Mail.Services;

public sealed record StoredFolder(
    int Id,
    string ServerId,
    long UidValidity,
    long HighestUid,
    long HighestModSeq,
    FolderMarks Marks
);

public sealed record FolderState(
    int Id,
    long UidValidity,
    long HighestUid,
    long LowestUid,
    long ModSeq,
    HashSet<long> Uids
);
