/*
 * Whether a task is still open. Stored as a number.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A task's status.</summary>
public enum TaskItemStatus
{
    Pending = 0,
    Completed = 1,
}
