/*
 * Mirrors the Google Tasks lists and tasks of every OAuth account into the local database, and
 * pushes single-task edits back to Google. Each public method runs its private OnPool counterpart
 * on a pool thread through Task.Run and registers that task with BackgroundWork. Every OnPool
 * method opens its own DbContext from the factory, so calls never share a context. An edit
 * resolves the local list and its account's email, builds a TasksService from that account's
 * credential, and calls the remote API first; only then does it copy the returned task onto the
 * local row with MapTask and save. A full sync pulls the lists, then every page of each list's
 * tasks, and removes local rows that the remote side no longer returns.
 */
using System.Globalization;
using Google.Apis.Tasks.v1;
using Google.Apis.Tasks.v1.Data;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Auth;
using dorlerex.Core.Common.Sync;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TaskItem = Google.Apis.Tasks.v1.Data.Task;
using Task = System.Threading.Tasks.Task;

namespace dorlerex.Core.Features.Tasks.Services;

/// <summary>
/// Synchronisiert Listen und Aufgaben von Google Tasks und spiegelt Änderungen zurück.
/// </summary>
public sealed class GoogleTasksService
{
    /// <summary>
    /// Limits the size of each Tasks.List page only, not the total, because SyncTasksAsync keeps
    /// following NextPageToken until it is empty.
    /// </summary>
    private const int TaskPageSize = 100;
    /// <summary>
    /// These are the status strings the API uses; MapTask treats any status other than
    /// StatusCompleted as Pending.
    /// </summary>
    private const string StatusCompleted = "completed";
    private const string StatusNeedsAction = "needsAction";

    private readonly IGoogleAuthService m_auth;
    private readonly GoogleEndpoints m_endpoints;
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;
    private readonly BackgroundWork m_background;
    private readonly ILogger<GoogleTasksService> m_logger;

    public GoogleTasksService(IGoogleAuthService auth, GoogleEndpoints endpoints, IDbContextFactory<MailDbContext> dbFactory,
        BackgroundWork background, ILogger<GoogleTasksService> logger)
    {
        m_auth = auth;
        m_endpoints = endpoints;
        m_dbFactory = dbFactory;
        m_background = background;
        m_logger = logger;
    }

    /// <summary>Synchronisiert alle Tasks-Listen und Aufgaben der Google-Konten.</summary>
    public Task<IReadOnlyList<AccountSyncResult>> SyncAllAsync(CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(() => SyncAllOnPoolAsync(cancellationToken), cancellationToken));

    /// <summary>Legt eine neue Aufgabe in einer Liste an.</summary>
    public Task<TaskItemEntity> CreateTaskAsync(int taskListId, TaskDraft draft, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(() => CreateTaskOnPoolAsync(taskListId, draft, cancellationToken), cancellationToken));

    /// <summary>Ändert Titel, Notiz und Fälligkeit einer Aufgabe.</summary>
    public Task<TaskItemEntity> UpdateTaskAsync(int taskItemId, TaskDraft draft, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(() => UpdateTaskOnPoolAsync(taskItemId, draft, cancellationToken), cancellationToken));

    /// <summary>Setzt eine Aufgabe auf erledigt oder wieder offen.</summary>
    public Task<TaskItemEntity> SetCompletedAsync(int taskItemId, bool completed, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(() => SetCompletedOnPoolAsync(taskItemId, completed, cancellationToken), cancellationToken));

    /// <summary>Löscht eine Aufgabe.</summary>
    public Task DeleteTaskAsync(int taskItemId, CancellationToken cancellationToken = default)
        => m_background.Track(Task.Run(() => DeleteTaskOnPoolAsync(taskItemId, cancellationToken), cancellationToken));

    /// <summary>
    /// Each account is synced inside its own try block, so one failing account is logged and
    /// recorded as a failed result carrying the exception message, and the loop goes on. A
    /// cancellation thrown inside the loop is caught the same way.
    /// </summary>
    private async Task<IReadOnlyList<AccountSyncResult>> SyncAllOnPoolAsync(CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var accounts = await db.MailAccounts.AsNoTracking()
            .Where(a => a.AuthType == MailAuthType.Google)
            .ToListAsync(cancellationToken);
        m_logger.LogInformation("Syncing tasks for {AccountCount} Google account(s)", accounts.Count);

        var results = new List<AccountSyncResult>();
        foreach (var account in accounts)
        {
            // If EmailHint is null, only the label falls back to "account #Id"; SyncAccountAsync
            // still throws for that account because it needs the email.
            var name = account.EmailHint ?? $"account #{account.Id}";
            try
            {
                await SyncAccountAsync(account, cancellationToken);
                results.Add(new AccountSyncResult(name, true, null));
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Tasks sync failed for account {Account}", name);
                results.Add(new AccountSyncResult(name, false, ex.Message));
            }
        }
        m_logger.LogInformation("Synced tasks for {AccountCount} Google account(s) (pool thread {OnPool})",
            accounts.Count, Thread.CurrentThread.IsThreadPoolThread);
        return results;
    }

    /// <summary>
    /// The local row is only added after Google has returned the created task, so Google's Id
    /// becomes GoogleId; if Insert throws, nothing is saved locally.
    /// </summary>
    private async Task<TaskItemEntity> CreateTaskOnPoolAsync(int taskListId, TaskDraft draft, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var (list, email) = await ResolveListAsync(db, taskListId, cancellationToken);
        using var service = await CreateServiceAsync(email, cancellationToken);

        // New tasks always start as needsAction with no completion time.
        var body = BuildBody(draft, StatusNeedsAction, null);
        var created = await service.Tasks.Insert(body, list.GoogleId).ExecuteAsync(cancellationToken);

        // AccountId is copied from the list, so a task always belongs to the same account as its
        // list.
        var local = new TaskItemEntity { TaskListId = list.Id, AccountId = list.AccountId, GoogleId = created.Id! };
        MapTask(created, local);
        db.TaskItems.Add(local);
        await db.SaveChangesAsync(cancellationToken);
        m_logger.LogInformation("Created task {TaskId} in list {List} (pool thread {OnPool})",
            created.Id, list.Title, Thread.CurrentThread.IsThreadPoolThread);
        return local;
    }

    /// <summary>
    /// Only title, notes and due come from the draft. Status and CompletedAt are taken from the
    /// local row, so editing a completed task does not reopen it.
    /// </summary>
    private async Task<TaskItemEntity> UpdateTaskOnPoolAsync(int taskItemId, TaskDraft draft, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var local = await db.TaskItems.FirstOrDefaultAsync(t => t.Id == taskItemId, cancellationToken)
            ?? throw new InvalidOperationException($"Task {taskItemId} not found.");
        var (list, email) = await ResolveListAsync(db, local.TaskListId, cancellationToken);
        using var service = await CreateServiceAsync(email, cancellationToken);

        var status = local.Status == TaskItemStatus.Completed ? StatusCompleted : StatusNeedsAction;
        var body = BuildBody(draft, status, local.CompletedAt);
        var updated = await service.Tasks.Update(body, list.GoogleId, local.GoogleId).ExecuteAsync(cancellationToken);
        // The local row is overwritten with what the server returned, not with the draft, so it
        // holds the server's version.
        MapTask(updated, local);
        await db.SaveChangesAsync(cancellationToken);
        m_logger.LogInformation("Updated task {TaskId} in list {List} (pool thread {OnPool})",
            local.GoogleId, list.Title, Thread.CurrentThread.IsThreadPoolThread);
        return local;
    }

    private async Task<TaskItemEntity> SetCompletedOnPoolAsync(int taskItemId, bool completed, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var local = await db.TaskItems.FirstOrDefaultAsync(t => t.Id == taskItemId, cancellationToken)
            ?? throw new InvalidOperationException($"Task {taskItemId} not found.");
        var (list, email) = await ResolveListAsync(db, local.TaskListId, cancellationToken);
        using var service = await CreateServiceAsync(email, cancellationToken);

        // The draft is rebuilt from the stored fields, so only the status changes. For example,
        // completed=true sends "completed" with the current UTC time; completed=false sends
        // "needsAction" and leaves Completed unset.
        var draft = new TaskDraft(local.Title, local.Notes, local.Due);
        DateTimeOffset? completedAt = completed ? DateTimeOffset.UtcNow : null;
        var body = BuildBody(draft, completed ? StatusCompleted : StatusNeedsAction, completedAt);
        var updated = await service.Tasks.Update(body, list.GoogleId, local.GoogleId).ExecuteAsync(cancellationToken);
        MapTask(updated, local);
        await db.SaveChangesAsync(cancellationToken);
        m_logger.LogInformation("Set task {TaskId} to {Status} (pool thread {OnPool})",
            local.GoogleId, completed ? StatusCompleted : StatusNeedsAction, Thread.CurrentThread.IsThreadPoolThread);
        return local;
    }

    /// <summary>
    /// The remote delete runs first. If it throws, the local row is kept and nothing is saved.
    /// </summary>
    private async Task DeleteTaskOnPoolAsync(int taskItemId, CancellationToken cancellationToken)
    {
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        var local = await db.TaskItems.FirstOrDefaultAsync(t => t.Id == taskItemId, cancellationToken)
            ?? throw new InvalidOperationException($"Task {taskItemId} not found.");
        var (list, email) = await ResolveListAsync(db, local.TaskListId, cancellationToken);
        using var service = await CreateServiceAsync(email, cancellationToken);

        await service.Tasks.Delete(list.GoogleId, local.GoogleId).ExecuteAsync(cancellationToken);
        db.TaskItems.Remove(local);
        await db.SaveChangesAsync(cancellationToken);
        m_logger.LogInformation("Deleted task {TaskId} from list {List} (pool thread {OnPool})",
            local.GoogleId, list.Title, Thread.CurrentThread.IsThreadPoolThread);
    }

    /// <summary>
    /// An account without EmailHint throws here; SyncAllOnPoolAsync catches it and records the
    /// failure. One context serves the whole account, and the final SaveChangesAsync commits the
    /// task changes that SyncTasksAsync only staged.
    /// </summary>
    private async Task SyncAccountAsync(MailAccountEntity account, CancellationToken cancellationToken)
    {
        var email = account.EmailHint ?? throw new InvalidOperationException($"Account {account.Id} has no email address.");
        using var service = await CreateServiceAsync(email, cancellationToken);

        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // The lists must be synced and saved first, so that newly added lists already have their
        // database Id before SyncTasksAsync uses list.Id as TaskListId.
        var lists = await SyncTaskListsAsync(service, db, account.Id, cancellationToken);
        foreach (var list in lists)
            await SyncTasksAsync(service, db, list, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Reads only the first page of lists. It updates or inserts each remote list by GoogleId, and
    /// the title falls back to the Id when it is missing.
    /// </summary>
    private static async Task<List<TaskListEntity>> SyncTaskListsAsync(TasksService service, MailDbContext db, int accountId, CancellationToken cancellationToken)
    {
        var remote = await service.Tasklists.List().ExecuteAsync(cancellationToken);
        var local = await db.TaskLists.Where(l => l.AccountId == accountId).ToListAsync(cancellationToken);

        foreach (var item in remote.Items ?? new List<TaskList>())
        {
            var entity = local.FirstOrDefault(l => l.GoogleId == item.Id);
            if (entity is null)
            {
                entity = new TaskListEntity { AccountId = accountId, GoogleId = item.Id };
                db.TaskLists.Add(entity);
                local.Add(entity);
            }
            entity.Title = item.Title ?? item.Id;
            entity.Updated = ParseDate(item.Updated);
        }

        // Nur bei vollständiger Antwort aufräumen.
        if (string.IsNullOrEmpty(remote.NextPageToken))
        {
            // Example: remote lists A and B against local A, B and C remove C from both the
            // context and the returned list, so C's tasks are not synced afterwards.
            var remoteIds = (remote.Items ?? new List<TaskList>()).Select(i => i.Id).ToHashSet();
            foreach (var removed in local.Where(l => !remoteIds.Contains(l.GoogleId)).ToList())
            {
                db.TaskLists.Remove(removed);
                local.Remove(removed);
            }
        }

        // Saving here gives new lists their generated Ids before any task is attached to them.
        await db.SaveChangesAsync(cancellationToken);
        return local;
    }

    /// <summary>
    /// Completed and hidden tasks are requested as well, so they count as returned and are kept.
    /// Changes are only staged here; the caller saves them.
    /// </summary>
    private async Task SyncTasksAsync(TasksService service, MailDbContext db, TaskListEntity list, CancellationToken cancellationToken)
    {
        var existing = await db.TaskItems.Where(t => t.TaskListId == list.Id).ToListAsync(cancellationToken);
        var returnedIds = new HashSet<string>(StringComparer.Ordinal);

        string? pageToken = null;
        do
        {
            var request = service.Tasks.List(list.GoogleId);
            request.ShowCompleted = true;
            request.ShowHidden = true;
            request.MaxResults = TaskPageSize;
            request.PageToken = pageToken;
            var response = await request.ExecuteAsync(cancellationToken);

            foreach (var task in response.Items ?? new List<TaskItem>())
            {
                // A task flagged Deleted is skipped and never added to returnedIds, so its local
                // row is removed after paging ends.
                if (task.Deleted == true)
                    continue;
                returnedIds.Add(task.Id);
                var entity = existing.FirstOrDefault(t => t.GoogleId == task.Id);
                if (entity is null)
                {
                    entity = new TaskItemEntity { TaskListId = list.Id, AccountId = list.AccountId, GoogleId = task.Id };
                    db.TaskItems.Add(entity);
                }
                MapTask(task, entity);
            }
            pageToken = response.NextPageToken;
        } while (!string.IsNullOrEmpty(pageToken));

        // This runs only after all pages are read. A local task missing from every page is
        // removed; if the list returned no tasks at all, every local task of that list is removed.
        foreach (var removed in existing.Where(t => !returnedIds.Contains(t.GoogleId)).ToList())
            db.TaskItems.Remove(removed);
    }

    /// <summary>
    /// Throws if the list row is missing or the account has no email. FirstAsync also throws if the
    /// account row itself is missing.
    /// </summary>
    private static async Task<(TaskListEntity List, string Email)> ResolveListAsync(MailDbContext db, int taskListId, CancellationToken cancellationToken)
    {
        var list = await db.TaskLists.FirstOrDefaultAsync(l => l.Id == taskListId, cancellationToken)
            ?? throw new InvalidOperationException($"Task list {taskListId} not found.");
        var account = await db.MailAccounts.FirstAsync(a => a.Id == list.AccountId, cancellationToken);
        var email = account.EmailHint ?? throw new InvalidOperationException($"Account {account.Id} has no email address.");
        return (list, email);
    }

    /// <summary>
    /// Builds a new client on every call, with the credential for that email; callers dispose it
    /// with using.
    /// </summary>
    private async Task<TasksService> CreateServiceAsync(string email, CancellationToken cancellationToken)
    {
        var credential = await m_auth.GetCredentialAsync(email, cancellationToken);
        return new TasksService(GoogleApi.Initializer(credential, m_endpoints.Tasks));
    }

    /// <summary>
    /// Due and Completed are only set when a value is present; otherwise they stay null in the
    /// body.
    /// </summary>
    private static TaskItem BuildBody(TaskDraft draft, string status, DateTimeOffset? completedAt)
    {
        var body = new TaskItem { Title = draft.Title, Notes = draft.Notes, Status = status };
        if (draft.Due is { } due)
            body.Due = ToRfc3339(due);
        if (completedAt is { } done)
            body.Completed = ToRfc3339(done);
        return body;
    }

    /// <summary>
    /// A missing title becomes "(no title)", and any date that cannot be parsed is stored as null.
    /// </summary>
    private static void MapTask(TaskItem task, TaskItemEntity local)
    {
        local.Title = task.Title ?? "(no title)";
        local.Notes = task.Notes;
        local.Due = ParseDate(task.Due);
        local.Status = task.Status == StatusCompleted ? TaskItemStatus.Completed : TaskItemStatus.Pending;
        local.CompletedAt = ParseDate(task.Completed);
        local.Position = task.Position;
        local.ParentGoogleId = task.Parent;
        local.Updated = ParseDate(task.Updated);
    }

    /// <summary>
    /// Returns null for null, empty or unparsable input. Invariant culture with RoundtripKind keeps
    /// the offset written in the text, so a trailing Z gives offset zero.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
        => string.IsNullOrEmpty(value) || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var result)
            ? null
            : result;

    /// <summary>
    /// Converts to UTC and writes milliseconds with a Z suffix. For example, 14:30 at offset +02:00
    /// becomes 12:30:00.000Z.
    /// </summary>
    private static string ToRfc3339(DateTimeOffset value)
        => value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
