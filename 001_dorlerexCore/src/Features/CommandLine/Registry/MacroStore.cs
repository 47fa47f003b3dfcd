/*
 * Holds the recorded macros in a lock-guarded in-memory list that mirrors the CommandMacros table
 * and its segment rows, read through a fresh EF Core context per operation. Every load, add,
 * update and remove runs as one job on StoreWriteQueue. Each job swaps in a new in-memory list
 * only after the database step succeeded, then raises Changed. All stays empty until LoadAsync has
 * run. Segment kinds are written as fixed words and read back through the reverse table, with
 * unknown words read back as raw text.
 */
using System.Collections.Immutable;
using dorlerex.Core.Common.Data;
using dorlerex.Core.Features.CommandLine.Document;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Keeps the command lines the user has recorded, and remembers them across restarts.
///
/// A macro lives in its own tables, one row per segment with its kind and its
/// underlying value.
///
/// <para>
/// Like <see cref="AliasStore"/> the reads that answer a render come from an
/// in-memory copy — a macro can be looked up on every keystroke, where a query could
/// not be. The mutations go through the single write queue; changed fires once a
/// change applied, so whoever enumerates the macros knows to read again.
/// </para>
/// </summary>
public sealed class MacroStore : IMacroSource
{
    /// <summary>The macros as they are held in memory, in the order of their words.</summary>
    public IReadOnlyList<CommandMacro> All
    {
        get
        {
            // Callers get a copy taken under the lock. Every change swaps in a new list rather
            // than editing the held one.
            using (m_lock.EnterScope())
            {
                return [.. m_macros];
            }
        }
    }

    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly StoreWriteQueue m_writes;
    private readonly Microsoft.Extensions.Logging.ILogger<MacroStore> m_logger;
    private readonly Lock m_lock = new();
    /// <summary>
    /// Only ever reassigned whole under m_lock; nothing adds to or removes from the held list in
    /// place.
    /// </summary>
    private List<CommandMacro> m_macros = new();

    public MacroStore(
        IDbContextFactory<MailDbContext> dbFactory,
        StoreWriteQueue writes,
        Microsoft.Extensions.Logging.ILogger<MacroStore> logger)
    {
        m_dbFactory = dbFactory;
        m_writes = writes;
        m_logger = logger;
    }

    /// <summary>Raised once the macros were loaded or changed, after the copy has been switched.</summary>
    public event Action? Changed;

    /// <summary>Reads the stored macros once; a failure leaves an empty store.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        m_writes.EnqueueAsync(() => LoadOnQueueAsync(cancellationToken));

    /// <summary>
    /// Stores a recorded line under a word. The word is stored in lower case.
    /// Returns the stored macro, or null when it could not be stored — the word is
    /// not a single word, or there is no line to play.
    /// </summary>
    public Task<CommandMacro?> AddAsync(
        string word,
        IReadOnlyList<CommandSegment> segments,
        CancellationToken cancellationToken = default) =>
        m_writes.EnqueueAsync(() => AddOnQueueAsync(word, segments, cancellationToken));

    /// <summary>
    /// Rewrites a stored macro under the given word. The whole line is replaced at
    /// once — a segment is never spliced.
    /// </summary>
    public Task<bool> UpdateAsync(
        int id,
        string word,
        IReadOnlyList<CommandSegment> segments,
        CancellationToken cancellationToken = default) =>
        m_writes.EnqueueAsync(() => UpdateOnQueueAsync(id, word, segments, cancellationToken));

    /// <summary>Removes a stored macro, its segments going with it.</summary>
    public Task<bool> RemoveAsync(int id, CancellationToken cancellationToken = default) =>
        m_writes.EnqueueAsync(() => RemoveOnQueueAsync(id, cancellationToken));

    private async Task LoadOnQueueAsync(CancellationToken cancellationToken)
    {
        List<CommandMacro> loaded;
        try
        {
            // AsNoTracking, since the rows are only copied into CommandMacro records and never
            // saved back.
            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            var rows = await db.CommandMacros
                .AsNoTracking()
                .Include(macro => macro.Segments)
                .OrderBy(macro => macro.Word)
                .ToListAsync(cancellationToken);
            // Position is assigned 0, 1, 2… by SegmentRows from list order, so sorting on it reads
            // a line back in the order it was recorded.
            loaded = rows.Select(row => new CommandMacro(
                row.Id,
                row.Word,
                [.. row.Segments.OrderBy(segment => segment.Position).Select(Segment)])).ToList();
        }
        catch (Exception ex)
        {
            // Any exception, not only a database one, leaves an empty store. Changed still fires
            // below, so listeners read the empty list.
            m_logger.LogError(ex, "The recorded lines could not be read; carrying on without them");
            loaded = new List<CommandMacro>();
        }

        using (m_lock.EnterScope())
        {
            m_macros = loaded;
        }

        m_logger.LogDebug("Loaded {Count} macro(s) (pool thread {OnPool})",
            loaded.Count, Thread.CurrentThread.IsThreadPoolThread);
        Changed?.Invoke();
    }

    private async Task<CommandMacro?> AddOnQueueAsync(
        string word,
        IReadOnlyList<CommandSegment> segments,
        CancellationToken cancellationToken)
    {
        // Repeats the checks MacroEditing makes, so a direct caller gets null for a word IsWord
        // rejects or an empty line.
        if (!AliasStore.IsWord(word) || segments.Count == 0)
            return null;

        // Example: " Archiv" becomes "archiv"; the row and the in-memory copy hold the same
        // lower-cased word.
        string normalised = word.Trim().ToLowerInvariant();
        CommandMacro macro;
        try
        {
            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            var row = new CommandMacroEntity { Word = normalised, Segments = SegmentRows(segments) };
            db.CommandMacros.Add(row);
            await db.SaveChangesAsync(cancellationToken);
            // row.Id is read after SaveChangesAsync, once the database has assigned it. The
            // in-memory macro keeps the segments as passed rather than rereading them.
            macro = new CommandMacro(row.Id, row.Word, [.. segments]);
        }
        catch (DbUpdateException ex)
        {
            // Only DbUpdateException turns into null here; the in-memory list stays as it was and
            // Changed does not fire.
            m_logger.LogWarning(ex, "The macro {Word} could not be stored", normalised);
            return null;
        }

        Apply(macro);
        m_logger.LogInformation(
            "Macro {Word} was recorded with {Count} segment(s) (pool thread {OnPool})",
            normalised, segments.Count, Thread.CurrentThread.IsThreadPoolThread);
        Changed?.Invoke();
        return macro;
    }

    private async Task<bool> UpdateOnQueueAsync(
        int id,
        string word,
        IReadOnlyList<CommandSegment> segments,
        CancellationToken cancellationToken)
    {
        if (!AliasStore.IsWord(word) || segments.Count == 0)
            return false;

        string normalised = word.Trim().ToLowerInvariant();
        try
        {
            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // Tracked, with its segments, so the old segment rows can be deleted and the new ones
            // inserted in one SaveChangesAsync.
            var row = await db.CommandMacros
                .Include(macro => macro.Segments)
                .FirstOrDefaultAsync(macro => macro.Id == id, cancellationToken);
            // An unknown id answers false, which MacroEditing reports as not stored.
            if (row is null)
                return false;

            row.Word = normalised;
            // The old rows are removed explicitly before the new list is attached, and the new
            // rows are numbered from 0 again.
            db.CommandMacroSegments.RemoveRange(row.Segments);
            row.Segments = SegmentRows(segments);
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex)
        {
            m_logger.LogWarning(ex, "The macro {Word} could not be rewritten", normalised);
            return false;
        }

        // Rebuilt from the arguments under the same id; Apply moves it to its new place in word
        // order.
        Apply(new CommandMacro(id, normalised, [.. segments]));
        m_logger.LogInformation(
            "Macro {Word} was rewritten (pool thread {OnPool})",
            normalised, Thread.CurrentThread.IsThreadPoolThread);
        Changed?.Invoke();
        return true;
    }

    private async Task<bool> RemoveOnQueueAsync(int id, CancellationToken cancellationToken)
    {
        string removed;
        try
        {
            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            var row = await db.CommandMacros.FirstOrDefaultAsync(macro => macro.Id == id, cancellationToken);
            if (row is null)
                return true; // Already gone: the stored state is what was asked for.

            db.CommandMacros.Remove(row);
            await db.SaveChangesAsync(cancellationToken);
            removed = row.Word;
        }
        catch (DbUpdateException ex)
        {
            m_logger.LogWarning(ex, "The macro {Id} could not be removed", id);
            return false;
        }

        // The entry leaves the in-memory list only after the delete saved. An id already gone
        // returns true above without touching the list or raising Changed.
        using (m_lock.EnterScope())
        {
            m_macros = m_macros.Where(macro => macro.Id != id).ToList();
        }

        m_logger.LogInformation(
            "Macro {Word} was removed (pool thread {OnPool})",
            removed, Thread.CurrentThread.IsThreadPoolThread);
        Changed?.Invoke();
        return true;
    }

    private void Apply(CommandMacro macro)
    {
        using (m_lock.EnterScope())
        {
            // Example: held [archiv(1), bob(2)]; applying id 2 renamed to "alt" drops the old id
            // 2, appends the new one and sorts ordinally to [alt(2), archiv(1)].
            m_macros = m_macros.Where(held => held.Id != macro.Id)
                .Append(macro)
                .OrderBy(held => held.Word, StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// The Select index becomes Position. A kind missing from Words makes the indexer throw.
    /// </summary>
    private static List<CommandMacroSegmentEntity> SegmentRows(IReadOnlyList<CommandSegment> segments) =>
        segments.Select((segment, position) => new CommandMacroSegmentEntity
        {
            Position = position,
            Kind = Words[segment.Kind],
            Display = segment.Display,
            ValueId = segment.Id,
        }).ToList();

    private CommandSegment Segment(CommandMacroSegmentEntity row)
    {
        // An unrecognised kind word is read as raw text with its stored display, so one odd row
        // does not drop the whole macro at load.
        if (!Kinds.TryGetValue(row.Kind, out var kind))
        {
            m_logger.LogWarning("The macro segment kind {Kind} is unknown; it is read as text", row.Kind);
            return CommandSegment.RawText(row.Display);
        }

        return new CommandSegment(kind, row.Display, row.ValueId);
    }

    /// <summary>The segment kinds as the store names them, apart from the enum it is kept in.</summary>
    private static readonly Dictionary<CommandSegmentKind, string> Words = new()
    {
        [CommandSegmentKind.Object] = "object",
        [CommandSegmentKind.Verb] = "verb",
        [CommandSegmentKind.Parameter] = "parameter",
        [CommandSegmentKind.Value] = "value",
        [CommandSegmentKind.Text] = "text",
    };

    /// <summary>
    /// The reverse of Words, compared ordinally, so only the exact lower-case words map back to a
    /// kind.
    /// </summary>
    private static readonly Dictionary<string, CommandSegmentKind> Kinds =
        Words.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.Ordinal);
}
