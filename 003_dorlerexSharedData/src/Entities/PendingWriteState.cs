/*
 * Where a queued write stands. Stored by name.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>The state of a pending write.</summary>
public enum PendingWriteState
{
    /// <summary>Queued; once NextAttempt is set, not before then.</summary>
    Waiting,

    /// <summary>A send held until NextAttempt, so it can still be taken back.</summary>
    Held,

    /// <summary>Taken up by the worker.</summary>
    Sending,

    /// <summary>Put aside until the account signs in again.</summary>
    AwaitingSignIn,
}
