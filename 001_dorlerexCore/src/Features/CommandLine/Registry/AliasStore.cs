/*
 * Keeps the reader's command aliases in an in-memory list that mirrors the database. Loads, adds
 * and removes all go through the shared write queue, so each runs only after the one queued before
 * it. The database write comes first, and the in-memory list is replaced only after that write
 * succeeds. Each change swaps in a whole new list under the lock, and All hands out a copy, so a
 * reader never sees a half-built list. Until LoadAsync has run, All holds only the aliases added
 * since start-up.
 */
using Microsoft.EntityFrameworkCore;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// The reader's own words for commands - an alias names a command, and naming it then answers to exactly that name.
/// </summary>
public sealed class AliasStore : IAliasSource
{
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly Common.Data.StoreWriteQueue m_writes;
    private readonly ILogger<AliasStore> m_logger;

    private readonly Lock m_lock = new();
    /// <summary>
    /// Never changed in place. Load, add and remove each build a new list and assign it under
    /// m_lock, so a list once published stays as it is.
    /// </summary>
    private List<CommandAlias> m_aliases = new();

    public AliasStore(
        IDbContextFactory<MailDbContext> dbFactory,
        Common.Data.StoreWriteQueue writes,
        ILogger<AliasStore> logger)
    {
        m_dbFactory = dbFactory;
        m_writes = writes;
        m_logger = logger;
    }

    /// <summary>
    /// Raised on the thread pool whenever the list changes.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Whether a word can be an alias - not blank, and no whitespace once trimmed.
    /// </summary>
    /// <param name="word">The word to check.</param>
    /// <returns><see langword="true"/> when the trimmed word is non-empty and holds no whitespace.</returns>
    public static bool IsWord(string word)
    {
        // "  go " trims to "go" and passes. "go on" fails on the inner space, and "   " fails
        // because it trims to nothing.
        return word.Trim().Length > 0 &&
               !word.Trim().Any(char.IsWhiteSpace);
    }

    /// <inheritdoc />
    public IReadOnlyList<CommandAlias> All
    {
        get
        {
            using var scope = m_lock.EnterScope();
            // A copy taken under the lock, so a later swap does not change what the caller already
            // holds.
            return [.. m_aliases];
        }
    }

    /// <summary>
    /// Reads every stored alias into memory, on the write queue so it runs in order with the saves.
    /// </summary>
    /// <param name="cancellationToken">Stops the load.</param>
    /// <returns>Nothing - the list is in memory and <see cref="Changed"/> has been raised.</returns>
    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Because loads share the queue with writes, a load queued after an add waits for it, and
        // its read includes the new row.
        return m_writes.EnqueueAsync(() => LoadOnQueueAsync(cancellationToken));
    }

    /// <summary>
    /// Stores an alias and puts it in memory once the write has landed.
    /// </summary>
    /// <param name="word">The new name - one word, checked with <see cref="IsWord"/>.</param>
    /// <param name="commandId">The command the word answers to.</param>
    /// <param name="cancellationToken">Stops the write.</param>
    /// <returns>The alias as stored, or <see langword="null"/> when the word was not one word or the database refused it.</returns>
    public Task<CommandAlias?> AddAsync(string word, string commandId, CancellationToken cancellationToken = default)
    {
        return m_writes.EnqueueAsync(
            () => AddOnQueueAsync(word, commandId, cancellationToken));
    }

    /// <summary>
    /// Removes an alias by row identity.
    /// </summary>
    /// <param name="id">The stored alias's <see cref="CommandAlias.Id"/>.</param>
    /// <param name="cancellationToken">Stops the write.</param>
    /// <returns>Whether the alias is gone - an id the store never held counts as removed.</returns>
    public Task<bool> RemoveAsync(int id, CancellationToken cancellationToken = default)
    {
        return m_writes.EnqueueAsync(() => RemoveOnQueueAsync(id, cancellationToken));
    }

    private async Task LoadOnQueueAsync(CancellationToken cancellationToken)
    {
        List<CommandAlias> loaded;
        // Any failure here, cancellation included, is logged and leaves an empty list. The load
        // still completes and Changed still fires.
        try
        {
            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            // Rows are projected into records and never saved back, so nothing needs tracking.
            loaded = await db.CommandAliases
                .AsNoTracking()
                .OrderBy(a => a.Word)
                .Select(a => new CommandAlias(a.Id, a.Word, a.CommandId))
                .ToListAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, "The reader's own words could not be read; carrying on without them");
            loaded = new List<CommandAlias>();
        }

        using (m_lock.EnterScope())
        {
            m_aliases = loaded;
        }

        m_logger.LogDebug("Loaded {Count} alias(es) (pool thread {OnPool})",
            loaded.Count, Thread.CurrentThread.IsThreadPoolThread);
        Changed?.Invoke();
    }

    private async Task<CommandAlias?> AddOnQueueAsync(string word, string commandId, CancellationToken cancellationToken)
    {
        // A word that fails the check returns null without touching the database or raising
        // Changed.
        if (!IsWord(word))
        {
            return null;
        }

        // Stored and compared in this form, so "  Arch " is stored as "arch".
        var normalised = word.Trim().ToLowerInvariant();
        CommandAlias added;
        try
        {
            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            var row = new CommandAliasEntity { Word = normalised, CommandId = commandId };
            db.CommandAliases.Add(row);
            await db.SaveChangesAsync(cancellationToken);
            // row.Id is read only after SaveChangesAsync, because the database assigns it on save.
            added = new CommandAlias(row.Id, row.Word, row.CommandId);
        }
        catch (DbUpdateException ex)
        {
            m_logger.LogWarning(ex, "The alias {Word} could not be stored", normalised);
            return null;
        }

        using (m_lock.EnterScope())
        {
            // Appending and then sorting by Word with ordinal comparison keeps All in word order
            // without a reload.
            m_aliases = m_aliases
                .Append(added)
                .OrderBy(a => a.Word, StringComparer.Ordinal)
                .ToList();
        }

        m_logger.LogInformation("Alias {Word} now names {CommandId} (pool thread {OnPool})",
            added.Word, added.CommandId, Thread.CurrentThread.IsThreadPoolThread);
        Changed?.Invoke();
        return added;
    }

    private async Task<bool> RemoveOnQueueAsync(int id, CancellationToken cancellationToken)
    {
        string removed;
        try
        {
            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            var row = await db.CommandAliases.FirstOrDefaultAsync(a => a.Id == id, cancellationToken);
            // A row that is already gone counts as removed. Memory is left untouched and Changed
            // is not raised.
            if (row is null)
            {
                return true;
            }

            db.CommandAliases.Remove(row);
            await db.SaveChangesAsync(cancellationToken);
            // The word is captured here so it can be logged after the context is disposed.
            removed = row.Word;
        }
        catch (DbUpdateException ex)
        {
            m_logger.LogWarning(ex, "The alias {Id} could not be removed", id);
            return false;
        }

        using (m_lock.EnterScope())
        {
            // Filtered by id only once the delete has been saved. A failed delete leaves the alias
            // listed.
            m_aliases = m_aliases.Where(a => a.Id != id).ToList();
        }

        m_logger.LogInformation("Alias {Word} was removed (pool thread {OnPool})",
            removed, Thread.CurrentThread.IsThreadPoolThread);
        Changed?.Invoke();
        return true;
    }
}
