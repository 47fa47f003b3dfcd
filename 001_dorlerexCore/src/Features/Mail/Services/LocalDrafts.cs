/*
 * Keeps the compose drafts of this machine: one row in db.LocalDrafts per draft, holding its fields
 * as JSON, a revision that each hold counts up, and the server copy last recorded for it, plus one
 * folder of files per draft, named by the draft's id, under the data folder. File paths are stored
 * relative to the draft's folder and made whole again on the way out. Writes go one at a time, so
 * two holds of one draft count their revisions in turn, and every write raises Changed with the
 * draft's id once it is saved.
 */
using System.Text.Json;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using dorlerex.Shared.Infrastructure;
using MailKit;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The drafts written on this machine and the files they carry, whatever became of their copies
/// on the server.
/// </summary>
public sealed class LocalDrafts
{
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly TimeProvider m_clock;
    /// <summary>The folder that holds one folder of files per draft.</summary>
    private readonly string m_root;
    /// <summary>Lets one write at a time read and replace a row.</summary>
    private readonly SemaphoreSlim m_writes = new(1, 1);

    public LocalDrafts(IDbContextFactory<MailDbContext> dbFactory, TimeProvider clock, string? root = null)
    {
        m_dbFactory = dbFactory;
        m_clock = clock;
        // Without a given root, the files lie in the data folder beside the database.
        m_root = root ?? Path.Combine(AppPaths.DataDirectory, "drafts");
    }

    /// <summary>A draft was held, given a server copy or a refusal, or forgotten; carries its id.</summary>
    public event Action<Guid>? Changed;

    /// <summary>The draft with this id; null when none is held.</summary>
    public async Task<LocalDraft?> GetAsync(Guid draftId, CancellationToken cancellationToken = default) =>
        (await ReadAsync(rows => rows.Where(row => row.Id == draftId), cancellationToken)).FirstOrDefault();

    /// <summary>Every draft, the most recently held first.</summary>
    public Task<IReadOnlyList<LocalDraft>> AllAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(rows => rows, cancellationToken);

    /// <summary>The drafts whose server copy lags the revision held here, or that have none.</summary>
    public Task<IReadOnlyList<LocalDraft>> AheadAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(rows => rows.Where(row => row.ServerCopyRevision == null || row.ServerCopyRevision < row.Revision), cancellationToken);

    /// <summary>
    /// The draft whose recorded server copy is the message with this Message-ID in this account;
    /// null when no draft carries it.
    /// </summary>
    public async Task<LocalDraft?> CarryingAsync(int accountId, string envelopeMessageId, CancellationToken cancellationToken = default) =>
        (await ReadAsync(rows => rows.Where(row => row.ServerCopyAccountId == accountId && row.ServerCopyMessageId == envelopeMessageId),
            cancellationToken)).FirstOrDefault();

    /// <summary>
    /// Writes the draft down under its account and answers with the revision this write made: 1 for the first
    /// write of a draft, one more for each write after it.
    /// </summary>
    public async Task<int> HoldAsync(Guid draftId, int accountId, LocalDraftFields fields, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fields);

        var revision = 0;
        await ChangeAsync(draftId, (db, row) =>
        {
            if (row is null)
            {
                // The database never makes draft ids, so the row takes the draft's own.
                row = new LocalDraftEntity { Id = draftId };
                db.LocalDrafts.Add(row);
            }

            row.AccountId = accountId;
            row.Fields = JsonSerializer.Serialize(fields);
            row.Revision = revision = row.Revision + 1;
            row.HeldAt = m_clock.GetUtcNow();
            return true;
        }, cancellationToken);

        return revision;
    }

    /// <summary>
    /// Records the copy written into the drafts folder from <paramref name="revision"/>; a null copy is one
    /// the server did not identify. A draft that is gone records nothing.
    /// </summary>
    public Task RecordServerCopyAsync(Guid draftId, SavedDraft? copy, int revision, CancellationToken cancellationToken = default) =>
        ChangeAsync(draftId, (_, row) =>
        {
            if (row is null)
            {
                return false;
            }

            row.ServerCopyAccountId = copy?.AccountId;
            row.ServerCopyUid = copy?.Uid.Id;
            row.ServerCopyUidValidity = copy?.Uid.Validity;
            row.ServerCopyMessageId = copy?.MessageId;
            row.ServerCopyRevision = revision;
            row.ServerCopyAt = m_clock.GetUtcNow();
            return true;
        }, cancellationToken);

    /// <summary>Records that the server refused a copy of <paramref name="revision"/> for good.</summary>
    public Task RecordRefusalAsync(Guid draftId, int revision, CancellationToken cancellationToken = default) =>
        ChangeAsync(draftId, (_, row) =>
        {
            if (row is null)
            {
                return false;
            }

            row.ServerCopyRefusedRevision = revision;
            return true;
        }, cancellationToken);

    /// <summary>Deletes the draft and its files.</summary>
    public async Task ForgetAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        await ChangeAsync(draftId, (db, row) =>
        {
            if (row is null)
            {
                return false;
            }

            db.LocalDrafts.Remove(row);
            return true;
        }, cancellationToken);

        // The files go once the row is gone, so nothing reads a draft whose files are missing.
        DeleteFolder(FolderOf(draftId));
    }

    /// <summary>
    /// Lets go of the file copies the draft does not hold: every file in its folder when no draft
    /// is held under the id, else those its held fields do not name.
    /// </summary>
    public async Task ReleaseAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        var folder = FolderOf(draftId);
        if (!Directory.Exists(folder))
        {
            return;
        }

        var held = await GetAsync(draftId, cancellationToken);
        if (held is null)
        {
            DeleteFolder(folder);
            return;
        }

        var kept = FilesOf(held).Select(file => file.Path).ToHashSet();
        foreach (var file in Directory.EnumerateFiles(folder).Where(file => !kept.Contains(Path.GetFullPath(file))))
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Deletes the draft folders that no held draft owns, such as those of compose windows closed
    /// without a save in an earlier session.
    /// </summary>
    public async Task SweepAsync()
    {
        if (!Directory.Exists(m_root))
        {
            return;
        }

        await using var db = await m_dbFactory.CreateDbContextAsync();
        var held = (await db.LocalDrafts.Select(row => row.Id).ToListAsync()).ToHashSet();

        // Only folders named by a draft id are this store's; anything else is left alone.
        foreach (var folder in Directory.EnumerateDirectories(m_root))
        {
            if (Guid.TryParse(Path.GetFileName(folder), out var draftId) && !held.Contains(draftId))
            {
                DeleteFolder(folder);
            }
        }
    }

    /// <summary>The draft's file folder, created if missing.</summary>
    public string CreateFileFolder(Guid draftId) => Directory.CreateDirectory(FolderOf(draftId)).FullName;

    /// <summary>The files as the draft stores them: their paths relative to its folder.</summary>
    public IReadOnlyList<LocalDraftFile> ToLocalFiles(Guid draftId, IReadOnlyList<ComposeFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        var folder = FolderOf(draftId);
        return [.. files.Select(file => new LocalDraftFile(Path.GetRelativePath(folder, file.Path), file.Name, file.MediaType))];
    }

    /// <summary>The files the draft carries, where they lie.</summary>
    public IReadOnlyList<ComposeFile> FilesOf(LocalDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var folder = FolderOf(draft.Id);
        return [.. draft.Fields.Files.Select(file =>
            new ComposeFile(Path.GetFullPath(Path.Combine(folder, file.RelativePath)), file.Name, file.MediaType))];
    }

    private string FolderOf(Guid draftId) => Path.GetFullPath(Path.Combine(m_root, draftId.ToString()));

    private static void DeleteFolder(string folder)
    {
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    private async Task<IReadOnlyList<LocalDraft>> ReadAsync(
        Func<IQueryable<LocalDraftEntity>, IQueryable<LocalDraftEntity>> which,
        CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var rows = await which(db.LocalDrafts.AsNoTracking()).ToListAsync(cancellationToken);

        return [.. rows.OrderByDescending(row => row.HeldAt).Select(ToDraft)];
    }

    /// <summary>
    /// Reads the draft's row, or null, under the write gate, lets <paramref name="change"/> work on it and saves;
    /// Changed is raised when the change said it changed something.
    /// </summary>
    private async Task ChangeAsync(Guid draftId, Func<MailDbContext, LocalDraftEntity?, bool> change, CancellationToken cancellationToken)
    {
        bool changed;
        await m_writes.WaitAsync(cancellationToken);
        try
        {
            await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
            var row = await db.LocalDrafts.FirstOrDefaultAsync(each => each.Id == draftId, cancellationToken);
            changed = change(db, row);
            await db.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            m_writes.Release();
        }

        if (changed)
        {
            Changed?.Invoke(draftId);
        }
    }

    private static LocalDraft ToDraft(LocalDraftEntity row) => new(
        row.Id,
        row.AccountId,
        JsonSerializer.Deserialize<LocalDraftFields>(row.Fields)
            ?? throw new JsonException($"Draft {row.Id} holds no fields."),
        row.Revision,
        row.HeldAt,
        // A copy is known only when all its parts were recorded; a copy the server did not
        // identify records none of them.
        row is { ServerCopyAccountId: { } account, ServerCopyUid: { } uid, ServerCopyUidValidity: { } validity, ServerCopyMessageId: { } messageId }
            ? new SavedDraft(account, new UniqueId((uint)validity, (uint)uid), messageId)
            : null,
        row.ServerCopyRevision,
        row.ServerCopyAt,
        row.ServerCopyRefusedRevision);
}
