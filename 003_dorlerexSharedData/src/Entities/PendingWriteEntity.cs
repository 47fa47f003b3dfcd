/*
 * One queued change to carry to the server: what kind, on which subject, its payload as JSON, and
 * where it stands in the queue.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A pending write row.</summary>
public class PendingWriteEntity
{
    public long Id { get; set; }
    public int AccountId { get; set; }
    public PendingWriteKind Kind { get; set; }
    public PendingWriteState State { get; set; }

    /// <summary>What the write is about, such as "folder:7".</summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>The write itself, as JSON.</summary>
    public string Payload { get; set; } = string.Empty;
    public DateTimeOffset Created { get; set; }

    /// <summary>The write that has to be carried out first.</summary>
    public long? DependsOn { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset? NextAttempt { get; set; }
    public string? LastError { get; set; }
}
