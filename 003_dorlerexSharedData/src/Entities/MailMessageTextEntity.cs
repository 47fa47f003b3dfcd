/*
 * The plain text of a message, which the full-text index reads.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A message text row.</summary>
public class MailMessageTextEntity
{
    public int MessageId { get; set; }
    public MailMessageEntity Message { get; set; } = null!;
    public string Text { get; set; } = string.Empty;
}
