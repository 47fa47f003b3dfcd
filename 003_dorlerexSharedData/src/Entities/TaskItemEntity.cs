/*
 * One Google task of a task list.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A task row.</summary>
public class TaskItemEntity
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public int TaskListId { get; set; }
    /// <summary>
    /// Required link to the owning list; the null-forgiving default only quiets the nullable
    /// warning until a list is assigned or loaded.
    /// </summary>
    public TaskListEntity TaskList { get; set; } = null!;
    public string GoogleId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Notes { get; set; }
    /// <summary>
    /// Names the parent task by its Google id, not by row Id.
    /// </summary>
    public string? ParentGoogleId { get; set; }

    /// <summary>Google's sortable position string.</summary>
    public string? Position { get; set; }
    /// <summary>
    /// Defaults to Pending, the zero value, so a new row counts as open until set.
    /// </summary>
    public TaskItemStatus Status { get; set; }
    public DateTimeOffset? Due { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset? Updated { get; set; }
}
