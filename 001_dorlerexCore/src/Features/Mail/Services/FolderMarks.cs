/*
 * Keeps the five numbers a folder entity last stored (UID validity, next UID, highest
 * mod-sequence, count and unread) for comparison against new answers.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// What a server said about a folder last time: enough to keep comparing the next answer against
/// without keeping the whole answer.
public sealed record FolderMarks(long UidValidity, long UidNext, long HighestModSeq, int Count, int Unread)
{
    public static FolderMarks Of(MailFolderEntity folder)
        => new(folder.UidValidity, folder.UidNext, folder.HighestModSeq, folder.ServerCount, folder.ServerUnread);
}
