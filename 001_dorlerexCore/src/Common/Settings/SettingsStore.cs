/*
 * Keeps settings in an in-memory map that answers every read and mirrors each change to the
 * database through StoreWriteQueue, so writes land one at a time in the order they were made. Load
 * fills the map once. SetString and Remove update the map under m_gate, stamp the key from a
 * shared counter, enqueue the persist and then raise Changed outside the lock. RemovePrefixAsync
 * uses those stamps so that a key rewritten after a bulk deletion was queued survives it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dorlerex.Core.Common.Data;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Settings;

/// <summary>
/// Process-wide key/value settings, persisted to the settings table in the one store. Loads once at
/// startup; SetString updates the map under the lock and enqueues the write on the store's single queue. Changed fires
/// after each change so a listener reads the new value.
/// </summary>
public sealed class SettingsStore : ISettingsStore
{
  private readonly IDbContextFactory<MailDbContext> m_dbFactory;
  private readonly StoreWriteQueue m_writes;
  private readonly ILogger<SettingsStore> m_logger;

  // The service is process-wide and written from every thread a save can land on, so the map is guarded rather than relying on the
  // writes happening to be serial.
  private readonly Dictionary<string, string> m_values = new(StringComparer.Ordinal);

  /// <summary>
  /// When each key was last written, on one shared clock across keys — the check a queued deletion takes before it forgets a key
  /// that was written after the deletion was queued.
  /// </summary>
  private readonly Dictionary<string, long> m_writtenAt = new(StringComparer.Ordinal);

  private readonly object m_gate = new();
  private long m_written;

  public SettingsStore(
    IDbContextFactory<MailDbContext> dbFactory,
    StoreWriteQueue writes,
    ILogger<SettingsStore> logger)
  {
    m_dbFactory = dbFactory;
    m_writes = writes;
    m_logger = logger;
  }

  /// <summary>Raised after a value changes, with its key — on the thread that wrote it.</summary>
  public event Action<string>? Changed;

  /// <summary>Loads the stored values. Once, at startup, before anything reads — the map is authoritative after this.</summary>
  public void Load()
  {
    try
    {
      using MailDbContext db = m_dbFactory.CreateDbContext();
      List<AppSettingEntity> rows = db.AppSettings.AsNoTracking().ToList();

      lock (m_gate)
      {
        // Replaces rather than merges, so a second call leaves exactly the rows the database
        // holds.
        m_values.Clear();
        foreach (AppSettingEntity row in rows)
          m_values[row.Key] = row.Value;
      }

      m_logger.LogInformation("Loaded {Count} setting(s)", rows.Count);
    }
    catch (Exception ex)
    {
      // Settings must never stop the app: an empty map means every read answers its fallback, and the next save recreates rows.
      m_logger.LogError(ex, "Loading settings failed; defaults apply");
    }
  }

  public string? GetString(string key, string? fallback = null)
  {
    lock (m_gate)
      return m_values.TryGetValue(key, out string? value) && value is not null ? value : fallback;
  }

  /// <summary>
  /// bool.TryParse ignores case, so 'true' and 'True' both read true; anything else, including an
  /// absent key, answers the fallback.
  /// </summary>
  public bool GetBool(string key, bool fallback = false) => bool.TryParse(GetString(key), out bool value) ? value : fallback;

  public int GetInt(string key, int fallback = 0) =>
    int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;

  public void SetString(string key, string? value)
  {
    // Null deletes the stored row — an absent key reads its fallback, and this is how one is written (and reported, so any
    // listener that follows the key reacts the way it does to one written elsewhere).
    if (value is null)
    {
      Remove(key);
      return;
    }

    lock (m_gate)
    {
      // Writing the value already held does nothing: no stamp, no queued write and no Changed.
      if (m_values.TryGetValue(key, out string? stored) && stored == value)
        return;

      m_values[key] = value;
      m_writtenAt[key] = ++m_written;
      // Enqueued inside the lock so that queue order matches map order: if two threads set the
      // same key, the one that updated the map last is also persisted last, and the row ends with
      // the map's value.
      m_writes.EnqueueAsync(() => PersistAsync(key, value));
    }

    Changed?.Invoke(key);
  }

  public void SetBool(string key, bool value) => SetString(key, value ? bool.TrueString : bool.FalseString);

  public void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

  public void Remove(string key)
  {
    lock (m_gate)
    {
      // Removing an absent key queues nothing and raises nothing.
      if (!m_values.Remove(key))
        return;

      m_writtenAt[key] = ++m_written;
      // A null value on the queue deletes the row; a value set on top of it before that runs restores the row.
      m_writes.EnqueueAsync(() => PersistAsync(key, null));
    }

    Changed?.Invoke(key);
  }

  public IReadOnlyDictionary<string, string> ReadPrefix(string prefix)
  {
    // Returns a copy, so the caller can iterate it after the lock is released.
    lock (m_gate)
      return m_values.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal) && pair.Value is not null)
        .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
  }

  public Task RemovePrefixAsync(string prefix)
  {
    // An empty prefix would match every key.
    ArgumentException.ThrowIfNullOrEmpty(prefix);

    // The deletion runs on the write queue; keys written through this store after this point are kept.
    long before;
    lock (m_gate)
    {
      // Read under the same lock as the enqueue, so every write stamped at or below this value is
      // already ahead of the deletion on the queue.
      before = m_written;
      return m_writes.EnqueueAsync(() => RemovePrefixOnQueueAsync(prefix, before));
    }
  }

  /// <summary>
  /// Deletes the rows under a prefix on the write queue, then forgets the matching keys — except those written after the deletion
  /// was queued, whose values are kept.
  /// </summary>
  private async Task RemovePrefixOnQueueAsync(string prefix, long before)
  {
    await using (MailDbContext db = await m_dbFactory.CreateDbContextAsync())
    {
      List<AppSettingEntity> rows = await db.AppSettings.Where(s => s.Key.StartsWith(prefix)).ToListAsync();
      // The ordinal filter deletes only rows whose keys begin with the prefix exactly, whatever
      // the database query matched.
      db.AppSettings.RemoveRange(rows.Where(row => row.Key.StartsWith(prefix, StringComparison.Ordinal)));
      await db.SaveChangesAsync();
    }

    List<string> forgotten;
    lock (m_gate)
    {
      forgotten = m_values.Keys
        .Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && m_writtenAt.GetValueOrDefault(key) <= before)
        .ToList();
      foreach (string key in forgotten)
        m_values.Remove(key);
    }

    m_logger.LogInformation("Removed {Count} setting(s) under {Prefix}", forgotten.Count, prefix);

    // Changed is raised only for keys actually forgotten, and only after the lock is released.
    foreach (string key in forgotten)
      Changed?.Invoke(key);
  }

  /// <summary>A SaveChanges on the store's queue, upserting or deleting one row.</summary>
  private async Task PersistAsync(string key, string? value)
  {
    try
    {
      await using MailDbContext db = await m_dbFactory.CreateDbContextAsync();
      AppSettingEntity? stored = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key);
      // For a null value the row is deleted if present; otherwise an absent row is added and a
      // present one updated, e.g. SetInt(key, 5) over a row holding '3' rewrites it to '5'.
      if (value is null)
      {
        if (stored is null)
          return; // already absent in the database
        db.AppSettings.Remove(stored);
      }
      else if (stored is null)
      {
        db.AppSettings.Add(new AppSettingEntity { Key = key, Value = value });
      }
      else
      {
        stored.Value = value;
      }

      await db.SaveChangesAsync();
      m_logger.LogDebug("Wrote setting {Key} (pool thread {OnPool})", key, Thread.CurrentThread.IsThreadPoolThread);
    }
    catch (Exception ex)
    {
      // A failed write is logged and swallowed so the queue goes on; the map keeps the new value,
      // so the database differs until a later write of that key succeeds.
      m_logger.LogError(ex, "Persisting setting {Key} failed", key);
    }
  }
}
