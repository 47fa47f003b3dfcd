/*
 * Links an identity to an account that holds it, and says whether that account may send as it.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>An identity-account link row.</summary>
public class MailIdentityAccountEntity
{
    public int IdentityId { get; set; }
    public MailIdentityEntity Identity { get; set; } = null!;
    public int AccountId { get; set; }
    public MailAccountEntity Account { get; set; } = null!;
    public bool CanSend { get; set; }
}
