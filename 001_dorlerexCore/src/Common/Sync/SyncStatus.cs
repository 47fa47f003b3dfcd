/*
 * Tracks mail sync for the views. Sweeps bracket their work with Begin and dispose the scope it
 * returns, reporting Found and Handled counts in between. Record keeps how the last sweep ended,
 * and NoteWrites keeps the pending local writes. Every change goes through one lock and raises
 * Changed with a fresh snapshot before the lock is released, so listeners receive changes in the
 * order they were made.
 */
using System;

namespace dorlerex.Core.Common.Sync;

/// <summary>
/// The one place mail sync reports what it is doing: a sweep is either running or idle, and the last one is remembered. Views ask
/// here for the current state and follow <see cref="Changed"/>.
/// </summary>
/// <remarks>Thread-safe: a sweep reports from pool threads while views read on the UI thread.</remarks>
public sealed class SyncStatus
{
  private readonly System.Threading.Lock m_lock = new();

  private int m_found;
  private int m_done;
  /// <summary>
  /// Set once a running sweep has reported Found, so the snapshot can tell an unknown total from a
  /// total of zero.
  /// </summary>
  private bool m_looked;
  /// <summary>
  /// Counts overlapping sweeps; the state reads as running while this is above zero.
  /// </summary>
  private int m_running;
  private string? m_lastError;
  private SyncOutcome? m_lastOutcome;
  private int m_writesDone;
  private int m_writesTotal;

  /// <summary>
  /// What the last sweep brought back, and whether one is still running — a consistent snapshot, because this is asked from threads.
  /// </summary>
  public SyncState Current
  {
    get
    {
      using System.Threading.Lock.Scope _ = m_lock.EnterScope();
      return Snapshot();
    }
  }

  /// <summary>Raised on the thread that reported the change; marshal before touching a view.</summary>
  public event Action<SyncState>? Changed;

  /// <summary>Marked running until the scope ends; a sweep that overlaps a running one keeps the running one's figures.</summary>
  public IDisposable Begin()
  {
    // Only the first of overlapping sweeps resets the figures; later ones count on top of them.
    Change(() =>
    {
      if (m_running++ == 0)
      {
        m_found = 0;
        m_done = 0;
        m_looked = false;
      }
    });

    return new Running(this);
  }

  /// <summary>Remembers how the last sweep ended.</summary>
  public void Record(SyncOutcome outcome, string? error) =>
    Change(() =>
    {
      m_lastOutcome = outcome;
      m_lastError = error;
    });

  /// <summary>More messages have been found; goes nowhere unless a sweep is actually running.</summary>
  public void Found(int messages) =>
    Change(() =>
    {
      if (m_running > 0)
      {
        m_found += messages;
        m_looked = true;
      }
    });

  /// <summary>Messages the running sweep has finished with.</summary>
  public void Handled(int messages)
  {
    // Zero or negative counts return before taking the lock, so they raise no event.
    if (messages <= 0)
      return;

    Change(() =>
    {
      if (m_running > 0)
        m_done += messages;
    });
  }

  /// <summary>Local database writes waiting mid-sync, counted apart from fetched messages.</summary>
  public void NoteWrites(int done, int total)
  {
    using System.Threading.Lock.Scope scope = m_lock.EnterScope();
    // An unchanged pair raises no event; unlike the message counts, write counts are kept whether
    // or not a sweep is running.
    if (m_writesDone == done && m_writesTotal == total)
      return;

    m_writesDone = done;
    m_writesTotal = total;
    Changed?.Invoke(Snapshot());
  }

  /// <summary>
  /// Example: Begin, Found(20), Found(5), Handled(7) gives progress of 7 done of 25; before any
  /// Found the total is null, and once idle the progress itself is null.
  /// </summary>
  private SyncState Snapshot() =>
    new(
      m_running > 0,
      m_lastOutcome,
      m_lastError,
      m_running > 0 ? new SyncProgress(m_done, m_looked ? m_found : null) : null,
      m_writesDone,
      m_writesTotal);

  private void Change(Action apply)
  {
    using System.Threading.Lock.Scope scope = m_lock.EnterScope();
    apply();
    Changed?.Invoke(Snapshot());
  }

  private sealed class Running : IDisposable
  {
    private readonly SyncStatus m_status;
    private int m_ended;

    public Running(SyncStatus status) => m_status = status;

    public void Dispose()
    {
      // Ending the same scope more than once would take the running count below where other sweeps' scopes set it, so only the
      // first call counts.
      if (System.Threading.Interlocked.Exchange(ref m_ended, 1) != 0)
        return;

      m_status.Change(() => m_status.m_running--);
    }
  }
}
