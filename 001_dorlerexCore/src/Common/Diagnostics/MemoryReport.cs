/*
 * Measures the managed heap before a cache-filling run and, afterwards, collects and logs the
 * difference. The caller must store the value from Mark and pass it to ReclaimAsync as since.
 * ReclaimRule turns the growth between the two into the choice between a full compaction on a
 * thread-pool thread and a single non-blocking, non-compacting collection.
 */
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Diagnostics;

/// <summary>
/// Remembers how big the managed memory is and gives back what a cleanup let go of.
///
/// The mark is taken before a run that fills caches; afterwards the growth since the mark decides
/// whether the heap is compacted on a thread-pool thread or only collected without compacting.
/// </summary>
public static partial class MemoryReport
{
  /// <summary>
  /// Converts bytes to mebibytes for the log line only.
  /// </summary>
  private const double Megabyte = 1024.0 * 1024.0;

  /// <summary>How big the managed memory is right now, in bytes, to compare with after the filling.</summary>
  public static long Mark() => GC.GetTotalMemory(forceFullCollection: false);

  /// <summary>
  /// Writes a line of what the managed memory was before and after the cleanup.
  ///
  /// Where the memory grew by at least <see cref="ReclaimRule.CompactingThreshold"/> since the mark,
  /// the heap, the large object heap included, is compacted off the caller's thread; otherwise one
  /// collection without compacting is started.
  /// </summary>
  public static async Task ReclaimAsync(ILogger logger, string moment, long since)
  {
    Log(logger, moment);

    // Read without forcing a collection, so it is what the heap holds right now. It serves as the
    // growth base and as the "before" figure in the log.
    long before = GC.GetTotalMemory(forceFullCollection: false);
    // Example: a mark of 100 MB and 180 MB now is 80 MB of growth. That reaches the 64 MB
    // threshold, so the heap is compacted.
    if (ReclaimRule.NeedsCompacting(before - since))
    {
      // The blocking collections run on a pool thread, so the awaiting caller's thread is not held
      // for them.
      await Task.Run(Compact);
    }
    else
    {
      // This collection is not blocking, so the "after" figure in the log may be taken before it
      // has finished.
      GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: false, compacting: false);
    }

    logger.LogInformation("Reclaimed after {Moment}: managed {Before:F0} MB before, {After:F0} MB after", moment, before / Megabyte, GC.GetTotalMemory(forceFullCollection: false) / Megabyte);
  }

  private static void Compact()
  {
    // The runtime applies this setting to the next blocking full collection and then falls back to
    // not compacting the large object heap.
    System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
    GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
    // Objects kept alive only by pending finalizers become collectable once those finalizers run,
    // and the second collection below picks them up.
    GC.WaitForPendingFinalizers();
    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
  }

  /// <summary>The line that opens a cleanup, naming the moment it follows.</summary>
  [LoggerMessage(Level = LogLevel.Information, Message = "Reclaiming memory after {Moment}")]
  private static partial void Log(ILogger logger, string moment);
}

/// <summary>
/// The line that decides whether giving filled memory back compacts the heap, kept apart from the
/// runtime handling so it can be named and tested.
/// </summary>
public static class ReclaimRule
{
  /// <summary>How much the memory may grow before giving it back compacts the heap.</summary>
  public const long CompactingThreshold = 64L * 1024 * 1024;

  /// <summary>Whether the growth is large enough to compact for.</summary>
  public static bool NeedsCompacting(long grownBytes) => grownBytes >= CompactingThreshold;
}
