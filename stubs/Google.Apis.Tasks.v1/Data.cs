/*
 * Stand-in for the Google.Apis.Tasks.v1 package, which the registry does not serve: the data
 * types of its requests and answers, with the fields the engine reads or sends, each bound to its
 * JSON wire name for the served Google.Apis serializer. Times stay RFC 3339 text, as on the wire.
 */
using Newtonsoft.Json;

namespace Google.Apis.Tasks.v1.Data;

/// <summary>One page of the user's task lists.</summary>
public class TaskLists
{
    [JsonProperty("items")]
    public IList<TaskList> Items { get; set; }

    [JsonProperty("nextPageToken")]
    public string NextPageToken { get; set; }
}

public class TaskList
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("updated")]
    public string Updated { get; set; }
}

/// <summary>One page of a list's tasks.</summary>
public class Tasks
{
    [JsonProperty("items")]
    public IList<Task> Items { get; set; }

    [JsonProperty("nextPageToken")]
    public string NextPageToken { get; set; }
}

public class Task
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("notes")]
    public string Notes { get; set; }

    /// <summary>"needsAction" or "completed".</summary>
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("due")]
    public string Due { get; set; }

    [JsonProperty("completed")]
    public string Completed { get; set; }

    [JsonProperty("updated")]
    public string Updated { get; set; }

    [JsonProperty("deleted")]
    public bool? Deleted { get; set; }

    /// <summary>Sorts the task among its siblings.</summary>
    [JsonProperty("position")]
    public string Position { get; set; }

    /// <summary>The id of the parent task, for a subtask.</summary>
    [JsonProperty("parent")]
    public string Parent { get; set; }
}
