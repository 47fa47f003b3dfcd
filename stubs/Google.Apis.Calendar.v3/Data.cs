/*
 * Stand-in for the Google.Apis.Calendar.v3 package, which the registry does not serve: the data
 * types of its requests and answers, with the fields the engine reads or sends, each bound to its
 * JSON wire name for the served Google.Apis serializer. Times stay in their wire text and are read
 * as DateTimeOffset on demand.
 */
using System.Globalization;
using Google.Apis.Requests;
using Google.Apis.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Calendar.v3.Data;

public class Event : IDirectResponseSchema
{
    [JsonProperty("updated")]
    private string UpdatedRaw { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("etag")]
    public string ETag { get; set; }

    /// <summary>"confirmed", "tentative" or "cancelled".</summary>
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("summary")]
    public string Summary { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("location")]
    public string Location { get; set; }

    [JsonProperty("htmlLink")]
    public string HtmlLink { get; set; }

    [JsonProperty("hangoutLink")]
    public string HangoutLink { get; set; }

    [JsonProperty("iCalUID")]
    public string ICalUID { get; set; }

    /// <summary>For an instance of a series, the id of the series's master.</summary>
    [JsonProperty("recurringEventId")]
    public string RecurringEventId { get; set; }

    /// <summary>RRULE, EXRULE, RDATE and EXDATE lines of a series master.</summary>
    [JsonProperty("recurrence")]
    public IList<string> Recurrence { get; set; }

    [JsonProperty("start")]
    public EventDateTime Start { get; set; }

    /// <summary>Exclusive end.</summary>
    [JsonProperty("end")]
    public EventDateTime End { get; set; }

    /// <summary>For an instance of a series, the start it has in the series's recurrence.</summary>
    [JsonProperty("originalStartTime")]
    public EventDateTime OriginalStartTime { get; set; }

    [JsonProperty("organizer")]
    public OrganizerData Organizer { get; set; }

    [JsonProperty("attendees")]
    public IList<EventAttendee> Attendees { get; set; }

    [JsonProperty("conferenceData")]
    public ConferenceData ConferenceData { get; set; }

    /// <summary>When the event was last modified.</summary>
    [JsonIgnore]
    public DateTimeOffset? UpdatedDateTimeOffset => DiscoveryFormat.ParseDateTimeToDateTimeOffset(UpdatedRaw);

    public class OrganizerData
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }
}

/// <summary>A start or end: a whole day in Date, or a moment in time.</summary>
public class EventDateTime
{
    [JsonProperty("dateTime")]
    private string DateTimeRaw { get; set; }

    /// <summary>yyyy-MM-dd, for a whole-day event.</summary>
    [JsonProperty("date")]
    public string Date { get; set; }

    /// <summary>The moment, sent as RFC 3339 text with its own offset.</summary>
    [JsonIgnore]
    public DateTimeOffset? DateTimeDateTimeOffset
    {
        get => DiscoveryFormat.ParseDateTimeToDateTimeOffset(DateTimeRaw);
        set => DateTimeRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }
}

public class EventAttendee
{
    // Fields this client does not model travel along unchanged, so an attendee list that was read
    // goes back whole when it is written.
    [JsonExtensionData]
    private IDictionary<string, JToken> OtherFields { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("displayName")]
    public string DisplayName { get; set; }

    /// <summary>"needsAction", "declined", "tentative" or "accepted".</summary>
    [JsonProperty("responseStatus")]
    public string ResponseStatus { get; set; }

    /// <summary>Whether this entry is the calendar's owner.</summary>
    [JsonProperty("self")]
    public bool? Self { get; set; }

    [JsonProperty("optional")]
    public bool? Optional { get; set; }

    [JsonProperty("resource")]
    public bool? Resource { get; set; }

    [JsonProperty("organizer")]
    public bool? Organizer { get; set; }
}

public class ConferenceData
{
    [JsonProperty("entryPoints")]
    public IList<EntryPoint> EntryPoints { get; set; }
}

public class EntryPoint
{
    [JsonProperty("uri")]
    public string Uri { get; set; }
}

/// <summary>One page of events.</summary>
public class Events
{
    [JsonProperty("items")]
    public IList<Event> Items { get; set; }

    [JsonProperty("nextPageToken")]
    public string NextPageToken { get; set; }

    /// <summary>On the last page: the token that later asks only for what changed since.</summary>
    [JsonProperty("nextSyncToken")]
    public string NextSyncToken { get; set; }
}

/// <summary>One page of the user's calendar list.</summary>
public class CalendarList
{
    [JsonProperty("items")]
    public IList<CalendarListEntry> Items { get; set; }

    [JsonProperty("nextPageToken")]
    public string NextPageToken { get; set; }
}

public class CalendarListEntry
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("summary")]
    public string Summary { get; set; }

    /// <summary>The name the user gave the calendar on their own list.</summary>
    [JsonProperty("summaryOverride")]
    public string SummaryOverride { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("timeZone")]
    public string TimeZone { get; set; }

    /// <summary>"freeBusyReader", "reader", "writer" or "owner".</summary>
    [JsonProperty("accessRole")]
    public string AccessRole { get; set; }

    [JsonProperty("backgroundColor")]
    public string BackgroundColor { get; set; }

    [JsonProperty("primary")]
    public bool? Primary { get; set; }
}
