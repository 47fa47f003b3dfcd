/*
 * One Google task list of an account.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A task list row.</summary>
public class TaskListEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public MailAccountEntity Account { get; set; } = null!;
    public string GoogleId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTimeOffset? Updated { get; set; }
    public ICollection<TaskItemEntity> Items { get; set; } = new List<TaskItemEntity>();
}
