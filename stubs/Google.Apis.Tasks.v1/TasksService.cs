/*
 * Stand-in for the Google.Apis.Tasks.v1 package, which the registry does not serve: the tasks
 * service with the task-list and task requests the engine sends. Each request is a REST call
 * through the served Google.Apis client, relative to the service's base address (the
 * initializer's BaseUri, else Google's tasks host), and every path carries its "tasks/v1/" prefix
 * itself; its path and query values are the properties marked with RequestParameter, and bodies
 * and answers are JSON in Google's wire names.
 */
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Tasks.v1;

/// <summary>The Tasks API v1 client.</summary>
public class TasksService : BaseClientService
{
    public TasksService(Initializer initializer) : base(initializer)
    {
        Tasklists = new TasklistsResource(this);
        Tasks = new TasksResource(this);
    }

    public override string Name => "tasks";

    public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://tasks.googleapis.com/");

    public override string BasePath => "";

    public override IList<string> Features => Array.Empty<string>();

    public TasklistsResource Tasklists { get; }

    public TasksResource Tasks { get; }
}

/// <summary>
/// One Tasks call: the HTTP method and the path template relative to the service's base address;
/// every property marked RequestParameter is declared to the client, path values as required.
/// </summary>
public abstract class TasksRequest<TResponse> : ClientServiceRequest<TResponse>
{
    private readonly string m_methodName;
    private readonly string m_httpMethod;
    private readonly string m_restPath;

    protected TasksRequest(IClientService service, string methodName, string httpMethod, string restPath) : base(service)
    {
        m_methodName = methodName;
        m_httpMethod = httpMethod;
        m_restPath = restPath;
        InitParameters();
    }

    public override string MethodName => m_methodName;

    public override string HttpMethod => m_httpMethod;

    public override string RestPath => m_restPath;

    protected override void InitParameters()
    {
        base.InitParameters();
        foreach (var property in GetType().GetProperties())
        {
            if (property.GetCustomAttribute<RequestParameterAttribute>() is not { } parameter)
                continue;
            var inPath = parameter.Type == RequestParameterType.Path;
            RequestParameters.Add(parameter.Name, new Parameter { Name = parameter.Name, IsRequired = inPath, ParameterType = inPath ? "path" : "query" });
        }
    }
}

/// <summary>The signed-in user's task lists.</summary>
public class TasklistsResource
{
    private readonly IClientService m_service;

    public TasklistsResource(IClientService service) => m_service = service;

    /// <summary>GET tasks/v1/users/@me/lists</summary>
    public ListRequest List() => new(m_service);

    public class ListRequest : TasksRequest<Data.TaskLists>
    {
        public ListRequest(IClientService service) : base(service, "list", "GET", "tasks/v1/users/@me/lists")
        {
        }
    }
}

/// <summary>The tasks of one task list.</summary>
public class TasksResource
{
    private readonly IClientService m_service;

    public TasksResource(IClientService service) => m_service = service;

    /// <summary>GET tasks/v1/lists/{tasklist}/tasks</summary>
    public ListRequest List(string tasklist) => new(m_service, tasklist);

    /// <summary>POST tasks/v1/lists/{tasklist}/tasks with the task as body</summary>
    public InsertRequest Insert(Data.Task body, string tasklist) => new(m_service, body, tasklist);

    /// <summary>PUT tasks/v1/lists/{tasklist}/tasks/{task} with the whole task as body</summary>
    public UpdateRequest Update(Data.Task body, string tasklist, string task) => new(m_service, body, tasklist, task);

    /// <summary>DELETE tasks/v1/lists/{tasklist}/tasks/{task}</summary>
    public DeleteRequest Delete(string tasklist, string task) => new(m_service, tasklist, task);

    public class ListRequest : TasksRequest<Data.Tasks>
    {
        public ListRequest(IClientService service, string tasklist) : base(service, "list", "GET", "tasks/v1/lists/{tasklist}/tasks")
            => Tasklist = tasklist;

        [RequestParameter("tasklist", RequestParameterType.Path)]
        public string Tasklist { get; }

        [RequestParameter("showCompleted", RequestParameterType.Query)]
        public bool? ShowCompleted { get; set; }

        [RequestParameter("showHidden", RequestParameterType.Query)]
        public bool? ShowHidden { get; set; }

        [RequestParameter("maxResults", RequestParameterType.Query)]
        public int? MaxResults { get; set; }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public string PageToken { get; set; }
    }

    public class InsertRequest : TasksRequest<Data.Task>
    {
        private readonly Data.Task m_body;

        public InsertRequest(IClientService service, Data.Task body, string tasklist) : base(service, "insert", "POST", "tasks/v1/lists/{tasklist}/tasks")
        {
            m_body = body;
            Tasklist = tasklist;
        }

        [RequestParameter("tasklist", RequestParameterType.Path)]
        public string Tasklist { get; }

        protected override object GetBody() => m_body;
    }

    public class UpdateRequest : TasksRequest<Data.Task>
    {
        private readonly Data.Task m_body;

        public UpdateRequest(IClientService service, Data.Task body, string tasklist, string task) : base(service, "update", "PUT", "tasks/v1/lists/{tasklist}/tasks/{task}")
        {
            m_body = body;
            Tasklist = tasklist;
            Task = task;
        }

        [RequestParameter("tasklist", RequestParameterType.Path)]
        public string Tasklist { get; }

        [RequestParameter("task", RequestParameterType.Path)]
        public string Task { get; }

        protected override object GetBody() => m_body;
    }

    public class DeleteRequest : TasksRequest<string>
    {
        public DeleteRequest(IClientService service, string tasklist, string task) : base(service, "delete", "DELETE", "tasks/v1/lists/{tasklist}/tasks/{task}")
        {
            Tasklist = tasklist;
            Task = task;
        }

        [RequestParameter("tasklist", RequestParameterType.Path)]
        public string Tasklist { get; }

        [RequestParameter("task", RequestParameterType.Path)]
        public string Task { get; }
    }
}
