/*
 * A sender address, shared by every account that may send as it.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A sender identity row.</summary>
public class MailIdentityEntity
{
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public int? DefaultSendAccountId { get; set; }
    public MailAccountEntity? DefaultSendAccount { get; set; }
    public ICollection<MailIdentityAccountEntity> IdentityAccounts { get; set; } = new List<MailIdentityAccountEntity>();
}
