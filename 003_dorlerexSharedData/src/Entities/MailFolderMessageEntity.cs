/*
 * A message's place in one folder: the server UID there and the flags it carries.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A placement row.</summary>
public class MailFolderMessageEntity
{
    public int Id { get; set; }
    public int MessageId { get; set; }
    public MailMessageEntity Message { get; set; } = null!;
    public int FolderId { get; set; }
    public MailFolderEntity Folder { get; set; } = null!;
    public long ImapUid { get; set; }
    public MailMessageFlags Flags { get; set; }
}
