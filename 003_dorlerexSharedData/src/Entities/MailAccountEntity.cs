/*
 * One synced mail account: how to reach its IMAP and SMTP servers, how it signs in, where its
 * folders start and the signature added to what it sends.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A mail account row.</summary>
public class MailAccountEntity
{
    public int Id { get; set; }
    public MailProviderType ProviderType { get; set; }
    public MailAuthType AuthType { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? EmailHint { get; set; }
    public string IncomingHost { get; set; } = string.Empty;
    public int IncomingPort { get; set; }
    public bool IncomingUseSsl { get; set; }
    public string OutgoingHost { get; set; } = string.Empty;
    public int OutgoingPort { get; set; }
    public bool OutgoingUseSsl { get; set; }

    /// <summary>The personal namespace prefix; null until the server has been asked.</summary>
    public string? FolderRoot { get; set; }
    public char? FolderSeparator { get; set; }

    public string? Signature { get; set; }
    public bool SignatureOnReply { get; set; }
    public bool SignatureOnForward { get; set; }
    public bool SignatureExternalOnly { get; set; }

    public ICollection<MailIdentityEntity> DefaultSendIdentities { get; set; } = new List<MailIdentityEntity>();
    public ICollection<MailIdentityAccountEntity> IdentityAccounts { get; set; } = new List<MailIdentityAccountEntity>();
    public ICollection<MailFolderEntity> Folders { get; set; } = new List<MailFolderEntity>();
    public ICollection<MailMessageEntity> Messages { get; set; } = new List<MailMessageEntity>();
}
