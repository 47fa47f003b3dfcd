/*
 * A token (a message id a message carries or refers to) that leads to a thread of one account.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A thread link token row.</summary>
public class MailThreadLinkEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public int ThreadId { get; set; }
    public MailThreadEntity Thread { get; set; } = null!;
    public string Token { get; set; } = string.Empty;
}
