/*
 * How far a running sweep has come: the messages handled, and the messages found once any were
 * looked for.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>The progress of a running sweep.</summary>
/// <param name="Done">Messages the sweep has finished with.</param>
/// <param name="Total">Messages found so far; null until the sweep has looked.</param>
public sealed record SyncProgress(int Done, int? Total);
