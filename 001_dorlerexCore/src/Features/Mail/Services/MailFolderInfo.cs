namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What the sidebar shows of a folder: where it lives, what it is, and its unread and total
/// counts.
/// </summary>
public sealed record MailFolderInfo(
    int AccountId,
    int FolderId,
    MailFolderRole Role,
    string Name,
    string ServerId,
    string? ParentServerId,
    bool IsAllMail,
    int Unread = 0,
    int Total = 0,
    string AccountName = "")
{
    /// <summary>
    /// What the folder is called for the reader, not what the server calls it.
    /// </summary>
    public string Label => MailFolderLabels.Label(Role, Name, IsAllMail);

    /// <summary>
    /// The badge the sidebar shows, by the folder count rule.
    /// </summary>
    public int Badge => FolderCountRule.Badge(Role, Unread, Total);

    /// <summary>
    /// Whether the write rule lets this folder be changed.
    /// </summary>
    public bool MayChange =>
        FolderWriteRule.MayChange(Role, IsAllMail) == FolderWriteRefusal.None;

    /// <summary>The scope whose list this folder opens.</summary>
    public MailListScope Scope => Role is MailFolderRole.Folder
        ? new MailListScope.Folder(AccountId, FolderId, Label)
        : new MailListScope.Account(AccountId, Role);
}
