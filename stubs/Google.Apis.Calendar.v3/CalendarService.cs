/*
 * Stand-in for the Google.Apis.Calendar.v3 package, which the registry does not serve: the
 * calendar service with the event and calendar-list requests the engine sends. Each request is a
 * REST call through the served Google.Apis client, relative to the service's base address (the
 * initializer's BaseUri, else Google's ".../calendar/v3/"); its path and query values are the
 * properties marked with RequestParameter, and bodies and answers are JSON in Google's wire names.
 */
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3;

/// <summary>The Calendar API v3 client.</summary>
public class CalendarService : BaseClientService
{
    public CalendarService(Initializer initializer) : base(initializer)
    {
        // Only the events and calendar-list collections exist here, unlike the package's service,
        // which also carries the ACL, calendars, colors, settings, free/busy and channels
        // resources.
        Events = new EventsResource(this);
        CalendarList = new CalendarListResource(this);
    }

    public override string Name => "calendar";

    public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/calendar/v3/");

    public override string BasePath => "calendar/v3/";

    public override IList<string> Features => Array.Empty<string>();

    public EventsResource Events { get; }

    public CalendarListResource CalendarList { get; }
}

/// <summary>
/// One Calendar call: the HTTP method and the path template relative to the service's base address;
/// every property marked RequestParameter is declared to the client, path values as required.
/// </summary>
public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
{
    private readonly string m_methodName;
    private readonly string m_httpMethod;
    private readonly string m_restPath;

    protected CalendarRequest(IClientService service, string methodName, string httpMethod, string restPath) : base(service)
    {
        m_methodName = methodName;
        m_httpMethod = httpMethod;
        m_restPath = restPath;
        InitParameters();
    }

    public override string MethodName => m_methodName;

    public override string HttpMethod => m_httpMethod;

    public override string RestPath => m_restPath;

    /// <summary>
    /// Only the subclass's own properties are declared here; the package's Calendar request base
    /// also declares the standard query parameters such as alt, fields, key, prettyPrint and
    /// quotaUser.
    /// </summary>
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

/// <summary>The "calendarList" collection: the calendars on the signed-in user's list.</summary>
public class CalendarListResource
{
    private readonly IClientService m_service;

    public CalendarListResource(IClientService service) => m_service = service;

    /// <summary>GET users/me/calendarList</summary>
    public ListRequest List() => new(m_service);

    /// <summary>
    /// Only pageToken can be set here, while the package's calendar-list request also takes
    /// maxResults, minAccessRole, showDeleted, showHidden and syncToken.
    /// </summary>
    public class ListRequest : CalendarRequest<Data.CalendarList>
    {
        public ListRequest(IClientService service) : base(service, "list", "GET", "users/me/calendarList")
        {
        }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public string PageToken { get; set; }
    }
}

/// <summary>The "events" collection of one calendar.</summary>
public class EventsResource
{
    private readonly IClientService m_service;

    /// <summary>
    /// Only list, get, insert, patch, instances and delete are offered here; the package's events
    /// collection also has import, move, quickAdd, update and watch.
    /// </summary>
    public EventsResource(IClientService service) => m_service = service;

    /// <summary>GET calendars/{calendarId}/events</summary>
    public ListRequest List(string calendarId) => new(m_service, calendarId);

    /// <summary>GET calendars/{calendarId}/events/{eventId}</summary>
    public GetRequest Get(string calendarId, string eventId) => new(m_service, calendarId, eventId);

    /// <summary>POST calendars/{calendarId}/events with the event as body</summary>
    public InsertRequest Insert(Event body, string calendarId) => new(m_service, body, calendarId);

    /// <summary>PATCH calendars/{calendarId}/events/{eventId} with the changed fields as body</summary>
    public PatchRequest Patch(Event body, string calendarId, string eventId) => new(m_service, body, calendarId, eventId);

    /// <summary>GET calendars/{calendarId}/events/{eventId}/instances</summary>
    public InstancesRequest Instances(string calendarId, string eventId) => new(m_service, calendarId, eventId);

    /// <summary>DELETE calendars/{calendarId}/events/{eventId}</summary>
    public DeleteRequest Delete(string calendarId, string eventId) => new(m_service, calendarId, eventId);

    /// <summary>
    /// Time windows and search (timeMin, timeMax, q, orderBy, updatedMin, timeZone) cannot be set
    /// on this list request, unlike the package's.
    /// </summary>
    public class ListRequest : CalendarRequest<Events>
    {
        public ListRequest(IClientService service, string calendarId) : base(service, "list", "GET", "calendars/{calendarId}/events")
            => CalendarId = calendarId;

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public string CalendarId { get; }

        [RequestParameter("iCalUID", RequestParameterType.Query)]
        public string ICalUID { get; set; }

        [RequestParameter("maxResults", RequestParameterType.Query)]
        public int? MaxResults { get; set; }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public string PageToken { get; set; }

        [RequestParameter("showDeleted", RequestParameterType.Query)]
        public bool? ShowDeleted { get; set; }

        [RequestParameter("singleEvents", RequestParameterType.Query)]
        public bool? SingleEvents { get; set; }

        [RequestParameter("syncToken", RequestParameterType.Query)]
        public string SyncToken { get; set; }
    }

    public class GetRequest : CalendarRequest<Event>
    {
        public GetRequest(IClientService service, string calendarId, string eventId) : base(service, "get", "GET", "calendars/{calendarId}/events/{eventId}")
        {
            CalendarId = calendarId;
            EventId = eventId;
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public string CalendarId { get; }

        [RequestParameter("eventId", RequestParameterType.Path)]
        public string EventId { get; }
    }

    public class InsertRequest : CalendarRequest<Event>
    {
        private readonly Event m_body;

        public InsertRequest(IClientService service, Event body, string calendarId) : base(service, "insert", "POST", "calendars/{calendarId}/events")
        {
            m_body = body;
            CalendarId = calendarId;
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public string CalendarId { get; }

        protected override object GetBody() => m_body;
    }

    public class PatchRequest : CalendarRequest<Event>
    {
        private readonly Event m_body;

        public PatchRequest(IClientService service, Event body, string calendarId, string eventId) : base(service, "patch", "PATCH", "calendars/{calendarId}/events/{eventId}")
        {
            m_body = body;
            CalendarId = calendarId;
            EventId = eventId;
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public string CalendarId { get; }

        [RequestParameter("eventId", RequestParameterType.Path)]
        public string EventId { get; }

        /// <summary>Who Google notifies of the change.</summary>
        [RequestParameter("sendUpdates", RequestParameterType.Query)]
        public SendUpdatesEnum? SendUpdates { get; set; }

        protected override object GetBody() => m_body;

        /// <summary>
        /// The package's enum also has ExternalOnly, so that value cannot be sent from this client.
        /// </summary>
        public enum SendUpdatesEnum
        {
            /// <summary>Every attendee is notified.</summary>
            [StringValue("all")]
            All,
            /// <summary>Nobody is notified.</summary>
            [StringValue("none")]
            None,
        }
    }

    public class InstancesRequest : CalendarRequest<Events>
    {
        public InstancesRequest(IClientService service, string calendarId, string eventId) : base(service, "instances", "GET", "calendars/{calendarId}/events/{eventId}/instances")
        {
            CalendarId = calendarId;
            EventId = eventId;
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public string CalendarId { get; }

        [RequestParameter("eventId", RequestParameterType.Path)]
        public string EventId { get; }

        [RequestParameter("maxResults", RequestParameterType.Query)]
        public int? MaxResults { get; set; }

        [RequestParameter("showDeleted", RequestParameterType.Query)]
        public bool? ShowDeleted { get; set; }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public string PageToken { get; set; }

        /// <summary>The original start of the one instance wanted, as RFC 3339 text.</summary>
        [RequestParameter("originalStart", RequestParameterType.Query)]
        public string OriginalStart { get; set; }
    }

    public class DeleteRequest : CalendarRequest<string>
    {
        public DeleteRequest(IClientService service, string calendarId, string eventId) : base(service, "delete", "DELETE", "calendars/{calendarId}/events/{eventId}")
        {
            CalendarId = calendarId;
            EventId = eventId;
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public string CalendarId { get; }

        [RequestParameter("eventId", RequestParameterType.Path)]
        public string EventId { get; }
    }
}
