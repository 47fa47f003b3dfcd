/*
 * How the stand-in answers on the wire, as Google's services do: JSON bodies, Google's error object, pages of at
 * most maxResults items continued by a page token, and RFC 3339 times.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace GoogleStandIn;

public static class Wire
{
    public static Account Of(HttpContext context) => (Account)context.Items[typeof(Account)]!;

    public static IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");

    public static IResult Error(int code, string reason, string message) => Results.Content(new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = code,
            ["message"] = message,
            ["errors"] = new JsonArray(new JsonObject { ["domain"] = "global", ["reason"] = reason, ["message"] = message }),
        },
    }.ToJsonString(), "application/json", statusCode: code);

    public static IResult NotFound() => Error(404, "notFound", "Not Found");

    public static IResult Gone(string reason, string message) => Error(410, reason, message);

    public static async Task<JsonObject> BodyAsync(HttpContext context) =>
        (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? throw new BadHttpRequestException("No body");

    public static string? Query(HttpContext context, string name) =>
        context.Request.Query.TryGetValue(name, out var value) ? value.ToString() : null;

    public static bool Flag(HttpContext context, string name, bool absent) =>
        Query(context, name) is { } text ? bool.Parse(text) : absent;

    /// <summary>
    /// One page of the items: the page token is the offset of the page's first item. The last page carries the sync
    /// token when one is given.
    /// </summary>
    public static IResult Page(HttpContext context, string kind, IReadOnlyList<JsonNode> items, int pageSize, int largest,
        string? syncToken)
    {
        var size = Math.Min(int.Parse(Query(context, "maxResults") ?? pageSize.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture), largest);
        var from = Query(context, "pageToken") is { Length: > 0 } token ? int.Parse(token, CultureInfo.InvariantCulture) : 0;
        var answer = new JsonObject { ["kind"] = kind, ["items"] = new JsonArray(items.Skip(from).Take(size).ToArray()) };
        if (from + size < items.Count)
        {
            answer["nextPageToken"] = (from + size).ToString(CultureInfo.InvariantCulture);
        }
        else if (syncToken is not null)
        {
            answer["nextSyncToken"] = syncToken;
        }
        return Json(answer);
    }

    public static string Stamp(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>Sets the body's fields from the patch: objects are merged, anything else is replaced, null removes.</summary>
    public static void Merge(JsonObject body, JsonObject patch)
    {
        foreach (var (name, value) in patch.ToList())
        {
            if (value is JsonObject part && body[name] is JsonObject held)
            {
                // A date and a date-time exclude each other: an event time sent with one drops the other.
                if (part.ContainsKey("date")) held.Remove("dateTime");
                if (part.ContainsKey("dateTime")) held.Remove("date");
                Merge(held, part);
            }
            else if (value is null)
            {
                body.Remove(name);
            }
            else
            {
                body[name] = value.DeepClone();
            }
        }
    }
}
