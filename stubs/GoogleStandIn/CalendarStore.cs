/*
 * One calendar of an account and its events, answering as Google Calendar v3 does: a series is stored once, with its
 * recurrence lines, and its instances are worked out from them with Ical.Net up to a year ahead; an instance that was
 * changed or deleted is stored as an exception of the series under the instance's id. A deleted event stays, marked
 * cancelled, so lists with showDeleted and sync tokens can tell of it. A sync token is the account's change count.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Ical.Net.Evaluation;

namespace GoogleStandIn;

public sealed class CalendarStore
{
    private readonly Account m_account;
    private readonly List<Stored> m_events = [];

    public CalendarStore(Account account, JsonObject entry)
    {
        m_account = account;
        Entry = (JsonObject)entry.DeepClone();
        Entry.Remove("events");
        Entry["kind"] = "calendar#calendarListEntry";
        Entry["id"] ??= Wire.NewId();
        Entry["accessRole"] ??= "owner";
        Entry["timeZone"] ??= "UTC";
        foreach (var body in entry["events"]?.AsArray() ?? [])
        {
            m_events.Add(Fill(new Stored((JsonObject)body!.DeepClone())));
        }
    }

    public JsonObject Entry { get; }
    public string Id => Entry["id"]!.GetValue<string>();
    public bool IsPrimary => Entry["primary"]?.GetValue<bool>() == true;

    public IResult List(HttpContext context)
    {
        var single = Wire.Flag(context, "singleEvents", false);
        var showDeleted = Wire.Flag(context, "showDeleted", false);
        var uid = Wire.Query(context, "iCalUID");
        long? since = null;
        if (Wire.Query(context, "syncToken") is { } token)
        {
            // Any count from zero up to the account's current one is taken; Google refuses a
            // syncToken given together with iCalUID, while here both filters are applied.
            if (!long.TryParse(token, CultureInfo.InvariantCulture, out var count) || count < 0 || count > m_account.Changes)
            {
                return Wire.Gone("fullSyncRequired", "Sync token is no longer valid, a full sync is required.");
            }
            since = count;
        }

        // With singleEvents a series stands as its instances, its exceptions among them.
        var all = single
            ? m_events.Where(e => e.MasterId is not { } master || Find(master) is not { IsSeries: true })
                .SelectMany(e => e.IsSeries ? Occurrences(e) : [(e.Body, e.Change)])
            : m_events.Select(e => (e.Body, e.Change));
        // Only these query values are read: Google's timeMin, timeMax, q, updatedMin and orderBy
        // are ignored here, and items always come sorted by start and then by id.
        var items = all
            .Where(e => since is null || e.Change > since)
            .Where(e => uid is null || e.Body["iCalUID"]?.GetValue<string>() == uid)
            .Where(e => showDeleted || since is not null || Status(e.Body) != "cancelled")
            .OrderBy(e => StartOf(e.Body)).ThenBy(e => e.Body["id"]!.GetValue<string>(), StringComparer.Ordinal)
            .Select(e => (JsonNode)View(e.Body))
            .ToList();
        return Wire.Page(context, "calendar#events", items, 250, 2500,
            m_account.Changes.ToString(CultureInfo.InvariantCulture));
    }

    public JsonObject? Get(string id) => Find(id)?.Body is { } body ? View(body) : Occurrence(id) is { } instance ? View(instance) : null;

    public IResult Insert(JsonObject body)
    {
        // A client-chosen id is only checked for being taken, while Google also requires it to be
        // 5 to 1024 characters drawn from the lowercase letters a to v and the digits.
        if (body["id"]?.GetValue<string>() is { } id && Find(id) is not null)
        {
            return Wire.Error(409, "duplicate", "The requested identifier already exists.");
        }
        if (TimeOf(body["start"]) is null || TimeOf(body["end"]) is null)
        {
            return Wire.Error(400, "required", "Missing time.");
        }
        body["organizer"] ??= new JsonObject { ["email"] = Owner };
        body["creator"] ??= new JsonObject { ["email"] = m_account.Address };
        var stored = Fill(new Stored(body));
        m_events.Add(stored);
        Touch(stored);
        return Wire.Json(View(stored.Body));
    }

    public IResult Patch(string id, JsonObject patch, HttpContext context)
    {
        // The value is only checked for being known; nobody is notified, whereas Google mails the
        // guests that sendUpdates names.
        if (Wire.Query(context, "sendUpdates") is not (null or "all" or "externalOnly" or "none"))
        {
            return Wire.Error(400, "invalidParameter", "Invalid value for: sendUpdates");
        }
        if (Held(id) is not { } stored)
        {
            return Wire.NotFound();
        }
        patch.Remove("id");
        Wire.Merge(stored.Body, patch);
        Touch(stored);
        return Wire.Json(View(stored.Body));
    }

    /// <summary>
    /// No query value is read here, so a sendUpdates value on a delete is neither checked nor acted
    /// on, while Google validates it and notifies guests accordingly.
    /// </summary>
    public IResult Delete(string id)
    {
        if (Held(id) is not { } stored)
        {
            return Wire.NotFound();
        }
        if (Status(stored.Body) == "cancelled")
        {
            return Wire.Gone("deleted", "Resource has been deleted");
        }
        // Deleting a series deletes its exceptions with it.
        foreach (var gone in m_events.Where(e => e == stored || (stored.IsSeries && e.MasterId == stored.Id)))
        {
            gone.Body["status"] = "cancelled";
            Touch(gone);
        }
        return Results.NoContent();
    }

    public IResult Instances(string id, HttpContext context)
    {
        if (Find(id) is not { } master)
        {
            return Wire.NotFound();
        }
        var showDeleted = Wire.Flag(context, "showDeleted", false);
        var originalStart = Wire.Query(context, "originalStart") is { } text
            ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
            : (DateTimeOffset?)null;
        // Google's timeMin and timeMax are not read here, so the instances returned run from the
        // series start to the horizon set in Occurrences, narrowed only by showDeleted and
        // originalStart.
        var items = (master.IsSeries ? Occurrences(master) : [(master.Body, master.Change)])
            .Where(e => showDeleted || Status(e.Body) != "cancelled")
            .Where(e => originalStart is null || TimeOf(e.Body["originalStartTime"])?.At == originalStart)
            .Select(e => (JsonNode)View(e.Body))
            .ToList();
        return Wire.Page(context, "calendar#events", items, 250, 2500, null);
    }

    /// <summary>The address answering for this calendar: the account's own for its primary calendar.</summary>
    private string Owner => IsPrimary ? m_account.Address : Id;

    private Stored? Find(string id) => m_events.FirstOrDefault(e => e.Id == id);

    /// <summary>The stored event, or the instance of a series stored from now on as its exception.</summary>
    private Stored? Held(string id)
    {
        if (Find(id) is { } stored)
        {
            return stored;
        }
        if (Occurrence(id) is not { } instance)
        {
            return null;
        }
        stored = new Stored(instance);
        m_events.Add(stored);
        return stored;
    }

    /// <summary>An instance of a stored series by its id: the series id, "_", and its original start.</summary>
    private JsonObject? Occurrence(string id)
    {
        var cut = id.LastIndexOf('_');
        return cut > 0 && Find(id[..cut]) is { IsSeries: true } master
            ? Occurrences(master).Select(e => e.Body).FirstOrDefault(body => body["id"]?.GetValue<string>() == id)
            : null;
    }

    /// <summary>The instances of a series up to a year ahead, each as its exception where one is stored.</summary>
    private List<(JsonObject Body, long Change)> Occurrences(Stored master)
    {
        var start = TimeOf(master.Body["start"])!.Value;
        var length = (TimeOf(master.Body["end"])?.At ?? start.At) - start.At;
        var zone = master.Body["start"]!["timeZone"]?.GetValue<string>();
        var exceptions = m_events.Where(e => e.MasterId == master.Id && TimeOf(e.Body["originalStartTime"]) is not null)
            .ToDictionary(e => TimeOf(e.Body["originalStartTime"])!.Value.At);
        var horizon = DateTimeOffset.UtcNow.AddYears(1);

        string first = start.Day ? $"DTSTART;VALUE=DATE:{start.At:yyyyMMdd}"
            : zone is null ? $"DTSTART:{start.At.UtcDateTime:yyyyMMdd'T'HHmmss'Z'}"
            : $"DTSTART;TZID={zone}:{TimeZoneInfo.ConvertTime(start.At, TimeZoneInfo.FindSystemTimeZoneById(zone)):yyyyMMdd'T'HHmmss}";
        var series = Ical.Net.Calendar.Load(string.Join("\r\n", (string[])["BEGIN:VCALENDAR", "VERSION:2.0", "BEGIN:VEVENT",
            "UID:series", first, .. master.Body["recurrence"]!.AsArray().Select(line => line!.GetValue<string>()),
            "END:VEVENT", "END:VCALENDAR", ""]))!;

        var found = new List<(JsonObject, long)>();
        foreach (var occurrence in series.GetOccurrences(null, new EvaluationOptions { MaxUnmatchedIncrementsLimit = 10000 }))
        {
            var begins = occurrence.Period.StartTime;
            var at = begins.HasTime
                ? new DateTimeOffset(begins.AsUtc, TimeSpan.Zero)
                : new DateTimeOffset(begins.Date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            if (at > horizon)
            {
                break;
            }
            if (exceptions.TryGetValue(at, out var exception))
            {
                found.Add((exception.Body, exception.Change));
                continue;
            }
            var instance = (JsonObject)master.Body.DeepClone();
            instance.Remove("recurrence");
            instance["id"] = $"{master.Id}_{(start.Day ? at.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : at.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture))}";
            instance["recurringEventId"] = master.Id;
            instance["originalStartTime"] = TimeJson(at, start, zone);
            instance["start"] = TimeJson(at, start, zone);
            instance["end"] = TimeJson(at + length, start, zone);
            found.Add((instance, master.Change));
        }
        return found;
    }

    /// <summary>What a stored event gets that Google gives every event.</summary>
    private Stored Fill(Stored stored)
    {
        var body = stored.Body;
        var id = (body["id"] ??= Wire.NewId()).GetValue<string>();
        body["kind"] = "calendar#event";
        body["iCalUID"] ??= id + "@google.com";
        body["status"] ??= "confirmed";
        body["htmlLink"] ??= "https://www.google.com/calendar/event?eid=" + id;
        body["created"] ??= Wire.Stamp(DateTimeOffset.UtcNow);
        body["updated"] ??= body["created"]!.DeepClone();
        body["etag"] ??= "\"0\"";
        return stored;
    }

    private void Touch(Stored stored)
    {
        stored.Change = m_account.NextChange();
        stored.Body["updated"] = Wire.Stamp(DateTimeOffset.UtcNow);
        stored.Body["etag"] = $"\"{stored.Change}\"";
    }

    /// <summary>The event as this calendar sees it: "self" marks the organiser or attendee this calendar is.</summary>
    private JsonObject View(JsonObject body)
    {
        var view = (JsonObject)body.DeepClone();
        foreach (var person in (view["attendees"]?.AsArray() ?? []).Append(view["organizer"]).OfType<JsonObject>())
        {
            if (string.Equals(person["email"]?.GetValue<string>(), Owner, StringComparison.OrdinalIgnoreCase))
            {
                person["self"] = true;
            }
            else
            {
                person.Remove("self");
            }
        }
        return view;
    }

    private static string? Status(JsonObject body) => body["status"]?.GetValue<string>();

    private static DateTimeOffset StartOf(JsonObject body) =>
        (TimeOf(body["start"]) ?? TimeOf(body["originalStartTime"]))?.At ?? DateTimeOffset.MinValue;

    private static When? TimeOf(JsonNode? time) =>
        time?["date"] is { } date
            ? new When(new DateTimeOffset(DateOnly.Parse(date.GetValue<string>(), CultureInfo.InvariantCulture)
                .ToDateTime(TimeOnly.MinValue), TimeSpan.Zero), true)
            : time?["dateTime"] is { } at
                ? new When(DateTimeOffset.Parse(at.GetValue<string>(), CultureInfo.InvariantCulture), false)
                : null;

    /// <summary>An instance's time: a date for a whole-day series, else the series's zone's (or offset's) clock.</summary>
    private static JsonObject TimeJson(DateTimeOffset at, When seriesStart, string? zone)
    {
        if (seriesStart.Day)
        {
            return new JsonObject { ["date"] = at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
        }
        var local = zone is null ? at.ToOffset(seriesStart.At.Offset) : TimeZoneInfo.ConvertTime(at, TimeZoneInfo.FindSystemTimeZoneById(zone));
        var time = new JsonObject { ["dateTime"] = local.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };
        if (zone is not null)
        {
            time["timeZone"] = zone;
        }
        return time;
    }

    private readonly record struct When(DateTimeOffset At, bool Day);

    private sealed class Stored(JsonObject body)
    {
        public JsonObject Body { get; } = body;
        public long Change { get; set; }
        public string Id => Body["id"]!.GetValue<string>();
        public string? MasterId => Body["recurringEventId"]?.GetValue<string>();
        public bool IsSeries => Body["recurrence"] is JsonArray { Count: > 0 };
    }
}
