/*
 * Reads the cached folder list, or one folder's marks, from the local database on a pool thread,
 * with each read registered with BackgroundWork. The folder read takes the queued-write overlay
 * first. It then opens a fresh context and a read snapshot and loads folders with their accounts.
 * It drops folders the overlay hides and applies queued names, parents and held count changes
 * before sorting. The Note methods only raise the matching events for subscribers and touch no
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Every read of the folder list. It queues nothing: queued writes are laid over the cached
/// rows as they are read.
/// </summary>
public sealed class MailFolderQuery
{
    /// <summary>
    /// A new context is made from this factory for each read and disposed when that read ends; none
    /// is kept between calls.
    /// </summary>
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly MailWriteOverlayReader m_writes;
    private readonly BackgroundWork m_background;
    private readonly ILogger<MailFolderQuery> m_logger;

    /// <summary>Creates the cache-folder access root.</summary>
    public MailFolderQuery(IDbContextFactory<MailDbContext> dbFactory, MailWriteOverlayReader writes, BackgroundWork background, ILogger<MailFolderQuery> logger)
    {
        m_dbFactory = dbFactory;
        m_writes = writes;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>Unread or total counts of cached folders changed.</summary>
    public event Action? CountsChanged;

    /// <summary>Folder creation was recorded to the local cache.</summary>
    public event Action? FolderAppeared;

    /// <summary>Folder modifications were recorded to the local cache.</summary>
    public event Action? FoldersWritten;

    /// <summary>Publishes cached unread and total count changes.</summary>
    public void NoteCountsChanged() => CountsChanged?.Invoke();

    /// <summary>Publishes a cached folder creation.</summary>
    public void NoteFolderAppeared() => FolderAppeared?.Invoke();

    /// <summary>Publishes cached folder metadata changes.</summary>
    public void NoteFoldersWritten() => FoldersWritten?.Invoke();

    /// <summary>
    /// Every folder, ordered by account, role and name, with its queued writes applied. Loads its
    /// rows off the UI thread.
    /// </summary>
    public Task<List<MailFolderInfo>> GetFoldersAsync(CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => GetFoldersOnPoolAsync(cancellationToken), cancellationToken));

    /// <summary>
    /// A folder's durable marks, off the UI thread; null when the folder is not cached.
    /// </summary>
    public Task<FolderMarks?> GetMarksAsync(int folderId, CancellationToken cancellationToken = default) =>
        m_background.Track(Task.Run(() => GetMarksOnPoolAsync(folderId, cancellationToken), cancellationToken));

    private async Task<List<MailFolderInfo>> GetFoldersOnPoolAsync(CancellationToken cancellationToken)
    {
        var writes = await m_writes.ReadAsync(cancellationToken);
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Both the folder rows and the held counts below are read while this snapshot is open.
        await using var snapshot = await DatabaseReadSnapshot.BeginAsync(db, cancellationToken);

        var folders = await db.MailFolders.AsNoTracking().Include(folder => folder.Account).ToListAsync(cancellationToken);
        var held = await HeldCounts.ReadAsync(db, writes, cancellationToken);

        // Built from every cached folder, hidden ones included, so a queued move whose new parent
        // is hidden still resolves to that parent's path.
        var paths = folders.ToDictionary(folder => folder.Id, folder => folder.ServerId);
        // Counts are server values plus held deltas, floored at zero: server unread 2 with held
        // unread -5 gives 0, not -3. Rows sort by account id, then by role in enum order, then by
        // name ignoring case in the current culture.
        var result = folders
            .Where(folder => !writes.Hides(folder.Id))
            .Select(folder => new MailFolderInfo(
                folder.AccountId,
                folder.Id,
                MailFolderRoles.RoleOf(folder),
                writes.NameOf(folder),
                folder.ServerId,
                ParentPathOf(folder, writes.Folders, paths),
                folder.IsAllMail,
                Math.Max(0, folder.ServerUnread + held.GetValueOrDefault(folder.Id).Unread),
                Math.Max(0, folder.ServerCount + held.GetValueOrDefault(folder.Id).Total),
                folder.Account.DisplayName))
            .OrderBy(folder => folder.AccountId)
            .ThenBy(folder => folder.Role)
            .ThenBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Records whether the read actually ran on a pool thread.
        m_logger.LogDebug("Read {Count} folder(s) (pool thread {OnPool})", result.Count, Thread.CurrentThread.IsThreadPoolThread);
        return result;
    }

    /// <summary>
    /// The path of this folder's parent: its stored parent when no move is queued, and null —
    /// the top of the tree — when it was queued to move to the top.
    /// </summary>
    private static string? ParentPathOf(MailFolderEntity folder, PendingFolderOverlay queued, IReadOnlyDictionary<int, string> paths)
    {
        // With no queued move, the stored ParentServerId is used. A queued move to a folder id
        // resolves through paths, giving null if that id is not cached. A queued move with no
        // folder id gives null, the top of the tree.
        return queued.ParentOf(folder.Id) is { } parent ? parent.FolderId is { } id ? paths.GetValueOrDefault(id) : null : folder.ParentServerId;
    }

    private async Task<FolderMarks?> GetMarksOnPoolAsync(int folderId, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // Reads one untracked row by id, without the overlay or a snapshot, so queued writes are
        // not applied to the marks.
        var row = await db.MailFolders.AsNoTracking().FirstOrDefaultAsync(row => row.Id == folderId, cancellationToken);

        m_logger.LogDebug("Read the marks of folder {FolderId} (pool thread {OnPool})", folderId, Thread.CurrentThread.IsThreadPoolThread);
        // Returns null when no cached row has that id.
        return row is null ? null : FolderMarks.Of(row);
    }
}
