/*
 * Applies one queued folder write to the server and brings the stored folder table in line with
 * what came back. CarryOutAsync picks a handler by payload type. Each handler first reads the
 * folder, plus the parent or target for create and move, from a fresh no-tracking context, and
 * refuses if any is gone. Create, rename and move hand the server's returned identity to
 * MailFolderBookkeeping.SettleAsync; rename and move are tried once more on a dropped connection.
 * Delete removes the stored row and then has the injected delegate list the account's folders
 * again.
 */
using System.IO;
using System.Net.Sockets;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

using MailKit;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Carries the writes that concern a folder — a create, a rename, a move, a delete — to the server, and records
/// what they settled to.
///
/// A write whose folder, or the folder it names, is no longer stored is refused rather than reported as landed.
/// </summary>
public sealed class FolderWriteCarrier
{
    private readonly MailFolderWriteService m_folderWrites;

    private readonly MailFolderBookkeeping m_bookkeeping;

    /// <summary>
    /// Called with an account id to list that account's folders again; only DeleteFolderAsync calls
    /// it.
    /// </summary>
    private readonly Func<int, CancellationToken, Task> m_listing;

    private readonly IDbContextFactory<MailDbContext> m_dbFactory;

    private readonly ILogger<FolderWriteCarrier> m_logger;

    public FolderWriteCarrier(MailFolderWriteService folderWrites, MailFolderBookkeeping bookkeeping, Func<int, CancellationToken, Task> listing, IDbContextFactory<MailDbContext> dbFactory, ILogger<FolderWriteCarrier> logger)
    {
        m_folderWrites = folderWrites;
        m_bookkeeping = bookkeeping;
        m_listing = listing;
        m_dbFactory = dbFactory;
        m_logger = logger;
    }

    #region methods

    /// <summary>
    /// Returns Landed or Refused. Failures from the server or database calls are thrown, not turned
    /// into outcomes, and a payload of any other kind reaches the ArgumentException.
    /// </summary>
    public async Task<WriteOutcome> CarryOutAsync(PendingWriteRow row, int folderId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        switch (row.Payload)
        {
            case FolderCreateWrite payload:
                return await CreateFolderAsync(row, folderId, payload, cancellationToken);

            case FolderRenameWrite payload:
                return await RenameFolderAsync(row, folderId, payload, cancellationToken);

            case FolderMoveWrite payload:
                return await MoveFolderAsync(row, folderId, payload, cancellationToken);

            case FolderDeleteWrite:
                return await DeleteFolderAsync(row, folderId, cancellationToken);
        }

        throw new ArgumentException($"Row {row.Id} is a {row.Payload.Kind} on {row.Subject}, which names a folder.", nameof(row));
    }

    private async Task<WriteOutcome> CreateFolderAsync(PendingWriteRow row, int folderId, FolderCreateWrite write, CancellationToken cancellationToken)
    {
        var folder = await StoredFolderAsync(folderId, cancellationToken);
        // Both lookups run before either is checked. A missing folder and a missing parent give
        // the same refusal, and a null parent id yields a null parent server id.
        var (inside, parentServerId) = await InsideAsync(write.ParentFolderId, cancellationToken);

        if (folder is null || !inside) return NotStored(row);

        // Not wrapped in OnceMoreIfCutOffAsync, so a cut-off connection here throws to the caller
        // on the first try.
        var serverId = await m_folderWrites.CreateAsync(row.AccountId, parentServerId, write.Name, cancellationToken);
        // The server's id for the new folder, its parent's server id and the requested name are
        // recorded against the folder row stored before the create.
        await m_bookkeeping.SettleAsync(folderId, serverId, parentServerId, write.Name, cancellationToken);

        return new WriteOutcome.Landed(new LandedSubject(row.AccountId, row.Subject));
    }

    private async Task<WriteOutcome> RenameFolderAsync(PendingWriteRow row, int folderId, FolderRenameWrite write, CancellationToken cancellationToken)
    {
        var folder = await StoredFolderAsync(folderId, cancellationToken);

        if (folder is null) return NotStored(row);

        // Carried once more where the connection was cut off; see OnceMoreIfCutOffAsync.
        var serverId = await OnceMoreIfCutOffAsync(row, () => m_folderWrites.RenameAsync(row.AccountId, folder.ServerId, write.Name, cancellationToken));
        // The parent stays as stored; only the server id and the name change.
        await m_bookkeeping.SettleAsync(folderId, serverId, folder.ParentServerId, write.Name, cancellationToken);

        return new WriteOutcome.Landed(new LandedSubject(row.AccountId, row.Subject));
    }

    private async Task<WriteOutcome> MoveFolderAsync(PendingWriteRow row, int folderId, FolderMoveWrite write, CancellationToken cancellationToken)
    {
        var folder = await StoredFolderAsync(folderId, cancellationToken);
        var (inside, intoServerId) = await InsideAsync(write.IntoFolderId, cancellationToken);

        if (folder is null || !inside) return NotStored(row);

        // The lambda uses folder.ServerId as read before the first try, so a second try asks the
        // server to move the same folder.
        var serverId = await OnceMoreIfCutOffAsync(row, () => m_folderWrites.MoveAsync(row.AccountId, folder.ServerId, intoServerId, cancellationToken));
        // The stored LocalName is kept, since a move changes only the parent. intoServerId is null
        // when the target is the top level.
        await m_bookkeeping.SettleAsync(folderId, serverId, intoServerId, folder.LocalName, cancellationToken);

        return new WriteOutcome.Landed(new LandedSubject(row.AccountId, row.Subject));
    }

    private async Task<WriteOutcome> DeleteFolderAsync(PendingWriteRow row, int folderId, CancellationToken cancellationToken)
    {
        var folder = await StoredFolderAsync(folderId, cancellationToken);

        // A folder no longer stored is not deleted on the server, yet the write still counts as
        // landed, unlike the other kinds, which refuse.
        if (folder is not null)
        {
            // The server delete runs before the row is removed. If it throws, the stored row is
            // kept and no listing is made.
            await m_folderWrites.DeleteAsync(row.AccountId, folder.ServerId, cancellationToken);

            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            await MailFolderRows.RemoveAsync(db, [folderId], cancellationToken);
        }

        // The whole account's folders are listed again, whether or not the folder was still stored.
        await m_listing(row.AccountId, cancellationToken);

        return new WriteOutcome.Landed(new LandedSubject(row.AccountId, row.Subject));
    }

    /// <summary>
    /// Runs <paramref name="rename"/>, and once more where it fails because the connection was cut off —
    /// <see cref="IsCutOff"/> names which failures those are.
    /// </summary>
    private async Task<string> OnceMoreIfCutOffAsync(PendingWriteRow row, Func<Task<string>> rename)
    {
        // At most two tries. Any failure of the second try goes to the caller, and a failure of
        // the first try that is not a cut-off is not caught.
        try { return await rename(); }
        catch (Exception failure) when (IsCutOff(failure))
        {
            m_logger.LogInformation(failure, "Row {RowId} ({Kind}) was cut off, carried once more", row.Id, row.Payload.Kind);
            return await rename();
        }
    }

    /// <summary>
    /// Whether the folder named by <paramref name="folderId"/> is stored, with its server identity, without asking
    /// the server. No folder at all means the top level, which always is.
    /// </summary>
    private async Task<(bool Inside, string? ServerId)> InsideAsync(int? folderId, CancellationToken cancellationToken)
    {
        // A null folder id means the top level: inside, with no server id.
        if (folderId is not { } above) return (true, null);

        var folder = await StoredFolderAsync(above, cancellationToken);

        return folder is null ? (false, null) : (true, folder.ServerId);
    }

    private async Task<MailFolderEntity?> StoredFolderAsync(int folderId, CancellationToken cancellationToken)
    {
        // Each lookup opens and disposes its own context, and AsNoTracking returns a detached
        // entity, so the row read is a snapshot only.
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        return await db.MailFolders.AsNoTracking().FirstOrDefaultAsync(folder => folder.Id == folderId, cancellationToken);
    }

    /// <summary>
    /// Whether <paramref name="failure"/> is the connection failing rather than the server refusing what was asked —
    /// an I/O or socket failure, a protocol failure, or a connection that is no longer there.
    /// </summary>
    private static bool IsCutOff(Exception failure) =>
        failure is IOException or SocketException or ImapProtocolException or ServiceNotConnectedException;

    private static WriteOutcome.Refused NotStored(PendingWriteRow row) => new(new WriteRefusal(WriteFailureKind.Lasting, $"{row.Subject} or the folder its {row.Payload.Kind} names is no longer stored"));

    #endregion
}
