/*
 * One snapshot of mail sync as SyncStatus hands it out: whether a sweep runs, how the last one
 * ended and why, how far the running one has come, and the local writes waiting.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>What <see cref="SyncStatus"/> reports at one moment.</summary>
/// <param name="Running">Whether a sweep is under way.</param>
/// <param name="LastOutcome">How the last sweep ended; null before the first has ended.</param>
/// <param name="LastError">The failure text of the last sweep, if it had one.</param>
/// <param name="Progress">How far the running sweep has come; null while none runs.</param>
/// <param name="WritesDone">Local writes done so far.</param>
/// <param name="WritesTotal">Local writes in all.</param>
public sealed record SyncState(
    bool Running,
    SyncOutcome? LastOutcome,
    string? LastError,
    SyncProgress? Progress,
    int WritesDone,
    int WritesTotal
);
