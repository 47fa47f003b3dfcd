using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// What a folder's sidebar number ought to be, wherever it is counted. Drafts counts everything
/// rather than what is unread.
public static class FolderCountRule
{
    /// A folder's number is one the server reported; a lagging count can come out negative, and
    /// the badge never shows less than zero.
    public static int Badge(MailFolderRole role, int unread, int total)
        => Math.Max(0, role == MailFolderRole.Drafts ? total : unread);
}
