/*
 * One message of an account, once however many folders hold it: envelope, date and preview. The
 * placements say where it lies; the raw message sits in the raw store under RawKey.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A cached message row.</summary>
public class MailMessageEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public MailAccountEntity Account { get; set; } = null!;
    public int ThreadId { get; set; }
    public MailThreadEntity Thread { get; set; } = null!;

    /// <summary>Per-account dedupe key.</summary>
    public string IdentityKey { get; set; } = string.Empty;

    /// <summary>Key of the raw message in the raw store; null when it is not stored.</summary>
    public string? RawKey { get; set; }
    public string? EnvelopeMessageId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public DateTimeOffset Date { get; set; }
    public bool HasAttachments { get; set; }
    public string? PreviewText { get; set; }
    public string? ListIdHeader { get; set; }
    public string? DeliveredTo { get; set; }
    public RemoteContentVerdict RemoteContent { get; set; }

    public ICollection<MailFolderMessageEntity> Placements { get; set; } = new List<MailFolderMessageEntity>();
    public MailMessageTextEntity? Text { get; set; }
}
