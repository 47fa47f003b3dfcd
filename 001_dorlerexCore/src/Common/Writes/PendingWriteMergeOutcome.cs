/*
 * Closed set of outcomes for a new intent that finds an earlier one still waiting for the same
 * subject: the earlier one is replaced in place, both are dropped, or both are kept.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>What a new intent does to an earlier one it finds waiting for its subject.</summary>
public abstract record PendingWriteMergeOutcome
{
    /// <summary>
    /// Private, so only the three nested records can derive from it.
    /// </summary>
    private PendingWriteMergeOutcome()
    {
    }

    /// <summary>Swap the earlier intent for this payload, keep its place.</summary>
    public sealed record Replace(IPendingWritePayload Payload) : PendingWriteMergeOutcome;

    /// <summary>Remove the earlier intent: nothing left for either to do.</summary>
    public sealed record Cancel : PendingWriteMergeOutcome;

    /// <summary>Ignore the earlier intent: the pair is both written, in order.</summary>
    public sealed record Append : PendingWriteMergeOutcome;
}
