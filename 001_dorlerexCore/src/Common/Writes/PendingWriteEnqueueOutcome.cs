/*
 * Lists how enqueueing a pending write can end: carried into a queued row, leaving nothing to
 * replay, or a move cancelled against a queued one.
 */
namespace dorlerex.Core.Common.Writes;

/// <summary>What enqueueing a pending write left behind.</summary>
public abstract record PendingWriteEnqueueOutcome
{
    /// <summary>
    /// Private, so only the nested records can derive from it and the outcomes stay closed to these
    /// three.
    /// </summary>
    private PendingWriteEnqueueOutcome()
    {
    }

    /// <summary>The write was carried into an existing queued row instead of a fresh one; <see cref="RowId" /> is that row's id.</summary>
    public sealed record Carried(long RowId) : PendingWriteEnqueueOutcome;

    /// <summary>The edit left nothing to replay.</summary>
    public sealed record NoWrite : PendingWriteEnqueueOutcome;

    /// <summary>A move cancelled against one already queued, so the server never hears of it.</summary>
    public sealed record MoveLanded : PendingWriteEnqueueOutcome;
}
