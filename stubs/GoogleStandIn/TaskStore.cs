/*
 * One task list of an account and its tasks, answering as Google Tasks v1 does: a new task goes first among its
 * siblings (or after the one named by "previous"), positions are zero-padded numbers in list order, completing a task
 * stamps its completion time, and a deleted task stays marked deleted, shown only with showDeleted.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace GoogleStandIn;

/// <summary>
/// Holds one task list's tasks as JSON objects in memory, so every change lasts only as long as the
/// process, unlike Google Tasks, which keeps them. List filters only by showCompleted, showHidden
/// and showDeleted, and ignores Google's dueMin, dueMax, completedMin, completedMax and updatedMin
/// parameters, so a request that uses them still gets tasks regardless of those dates.
/// </summary>
public sealed class TaskStore
{
    private readonly Account m_account;
    private readonly List<JsonObject> m_tasks = [];

    public TaskStore(Account account, JsonObject list)
    {
        m_account = account;
        Entry = (JsonObject)list.DeepClone();
        Entry.Remove("tasks");
        Entry["kind"] = "tasks#taskList";
        Entry["id"] ??= Wire.NewId();
        Entry["title"] ??= "";
        Entry["updated"] ??= Wire.Stamp(DateTimeOffset.UtcNow);
        foreach (var task in list["tasks"]?.AsArray() ?? [])
        {
            var held = (JsonObject)task!.DeepClone();
            held["id"] ??= Wire.NewId();
            held["kind"] = "tasks#task";
            held["status"] ??= "needsAction";
            held["updated"] ??= Entry["updated"]!.DeepClone();
            held["position"] ??= Position(m_tasks.Count);
            m_tasks.Add(held);
        }
    }

    public JsonObject Entry { get; }
    public string Id => Entry["id"]!.GetValue<string>();

    public IResult List(HttpContext context)
    {
        var showCompleted = Wire.Flag(context, "showCompleted", true);
        var showHidden = Wire.Flag(context, "showHidden", false);
        var showDeleted = Wire.Flag(context, "showDeleted", false);
        var items = m_tasks
            .Where(t => showDeleted || t["deleted"]?.GetValue<bool>() != true)
            .Where(t => showCompleted || Text(t, "status") != "completed")
            .Where(t => showHidden || t["hidden"]?.GetValue<bool>() != true)
            .OrderBy(SortKey, StringComparer.Ordinal)
            .Select(t => t.DeepClone())
            .ToList();
        return Wire.Page(context, "tasks#tasks", items, 20, 100, null);
    }

    public IResult Insert(JsonObject task, HttpContext context)
    {
        var parent = Wire.Query(context, "parent");
        var previous = Wire.Query(context, "previous");
        var siblings = Siblings(parent);
        var at = previous is null ? 0 : siblings.FindIndex(t => Text(t, "id") == previous) + 1;
        if (at < 0 || (parent is not null && Find(parent) is null))
        {
            return Wire.Error(400, "invalid", "Invalid parent or previous task.");
        }
        task["id"] = Wire.NewId();
        task["kind"] = "tasks#task";
        task["status"] ??= "needsAction";
        if (parent is null)
        {
            task.Remove("parent");
        }
        else
        {
            task["parent"] = parent;
        }
        Stamp(task);
        m_tasks.Add(task);
        siblings.Insert(at, task);
        for (var i = 0; i < siblings.Count; i++)
        {
            siblings[i]["position"] = Position(i);
        }
        return Wire.Json(task.DeepClone());
    }

    public IResult Update(string id, JsonObject task)
    {
        if (Find(id) is not { } held)
        {
            return Wire.NotFound();
        }
        // The whole task is replaced; where it stands in the list is kept.
        foreach (var kept in new[] { "id", "kind", "parent", "position" })
        {
            task[kept] = held[kept]?.DeepClone();
            if (task[kept] is null) task.Remove(kept);
        }
        task["status"] ??= "needsAction";
        Stamp(task);
        m_tasks[m_tasks.IndexOf(held)] = task;
        return Wire.Json(task.DeepClone());
    }

    public IResult Delete(string id)
    {
        if (Find(id) is not { } held)
        {
            return Wire.NotFound();
        }
        held["deleted"] = true;
        Stamp(held);
        return Results.NoContent();
    }

    private JsonObject? Find(string id) => m_tasks.FirstOrDefault(t => Text(t, "id") == id);

    private List<JsonObject> Siblings(string? parent) =>
        m_tasks.Where(t => Text(t, "parent") == parent && t["deleted"]?.GetValue<bool>() != true)
            .OrderBy(t => Text(t, "position"), StringComparer.Ordinal).ToList();

    /// <summary>A subtask sorts right after its parent.</summary>
    private string? SortKey(JsonObject task) => Text(task, "parent") is { } id && Find(id) is { } parent
        ? Text(parent, "position") + "." + Text(task, "position")
        : Text(task, "position");

    /// <summary>Completing stamps when, reopening forgets it; every write is a change.</summary>
    private void Stamp(JsonObject task)
    {
        var now = DateTimeOffset.UtcNow;
        if (Text(task, "status") == "completed")
        {
            task["completed"] ??= Wire.Stamp(now);
        }
        else
        {
            task.Remove("completed");
        }
        task["updated"] = Wire.Stamp(now);
        task["etag"] = $"\"{m_account.NextChange()}\"";
    }

    private static string? Text(JsonObject task, string name) => task[name]?.GetValue<string>();

    private static string Position(int index) => index.ToString("D20", CultureInfo.InvariantCulture);
}
