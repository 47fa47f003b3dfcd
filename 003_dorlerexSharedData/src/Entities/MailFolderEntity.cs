/*
 * One server folder of an account: its names, its role flags and the counters and marks the last
 * sync read from the server.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A mail folder row.</summary>
public class MailFolderEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public MailAccountEntity Account { get; set; } = null!;
    public string ServerId { get; set; } = string.Empty;
    public string LocalName { get; set; } = string.Empty;
    public string? ParentServerId { get; set; }

    public bool IsInbox { get; set; }
    public bool IsSent { get; set; }
    public bool IsDrafts { get; set; }
    public bool IsArchive { get; set; }
    public bool IsJunk { get; set; }
    public bool IsTrash { get; set; }
    public bool IsAllMail { get; set; }

    /// <summary>0 while unknown.</summary>
    public long UidValidity { get; set; }
    public long UidNext { get; set; }
    public long HighestModSeq { get; set; }
    public long HighestUid { get; set; }
    public int ServerCount { get; set; }
    public int ServerUnread { get; set; }
    public int ServerFlagged { get; set; }

    public ICollection<MailFolderMessageEntity> Messages { get; set; } = new List<MailFolderMessageEntity>();
}
