/*
 * A conversation of one account: the messages in it and the tokens that link new messages to it.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A conversation thread row.</summary>
public class MailThreadEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public MailAccountEntity Account { get; set; } = null!;
    public ICollection<MailMessageEntity> Messages { get; set; } = new List<MailMessageEntity>();
    public ICollection<MailThreadLinkEntity> Links { get; set; } = new List<MailThreadLinkEntity>();
}
