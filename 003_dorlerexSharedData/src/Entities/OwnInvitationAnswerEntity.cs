/*
 * The user's own answer to an invitation, for a whole series (RecurrenceId null) or one instance.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>An own invitation answer row.</summary>
public class OwnInvitationAnswerEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string Uid { get; set; } = string.Empty;
    public DateTimeOffset? RecurrenceId { get; set; }
    public string Answer { get; set; } = string.Empty;
    public DateTimeOffset AnsweredAt { get; set; }
}
