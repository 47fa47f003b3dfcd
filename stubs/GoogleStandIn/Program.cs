/*
 * Stand-in for Google's Calendar API v3, Tasks API v1 and the OpenID userinfo endpoint, which runs and tests cannot
 * reach: a small web server on 127.0.0.1 at the port it is given, answering the requests the engine's Google clients
 * send when a test profile points google.endpoint at it (root/calendar/v3/..., root/tasks/v1/..., root/v1/userinfo).
 *
 *   dotnet GoogleStandIn.dll --port 8765 --tokens <profile's google.tokens folder> [--data <accounts.json>]
 *
 * A request's account is the one whose access token it bears: <tokens>/<address>.json holds each account's token
 * (the "access_token" the engine reads from the same file). Every account's calendars, events, task lists and
 * tasks live in memory, starting from the data file:
 *   { "<address>": { "calendars": [ { <calendarList entry>, "events": [ <event>, ... ] }, ... ],
 *                    "taskLists": [ { <task list>, "tasks": [ <task>, ... ] }, ... ] } }
 * An account the file does not name starts with a primary calendar named after its address and one empty task list.
 * Every answer is worked out from that data and the request; recurring events are expanded with Ical.Net.
 */
using System.Text.Json.Nodes;
using GoogleStandIn;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration["port"] ?? throw new ArgumentException("--port is required");
var tokens = builder.Configuration["tokens"] ?? throw new ArgumentException("--tokens is required");
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Google's client libraries send their bodies gzipped.
builder.Services.AddRequestDecompression();
builder.Services.AddSingleton(new Accounts(Path.GetFullPath(tokens), builder.Configuration["data"]));
var app = builder.Build();
app.UseRequestDecompression();

// Every request names its account by its bearer token; one account's requests are answered one at a time.
app.Use(async (context, next) =>
{
    var accounts = context.RequestServices.GetRequiredService<Accounts>();
    var header = context.Request.Headers.Authorization.ToString();
    var account = header.StartsWith("Bearer ", StringComparison.Ordinal) ? accounts.ByToken(header[7..].Trim()) : null;
    if (account is null)
    {
        await Wire.Error(401, "authError", "Request had invalid authentication credentials.").ExecuteAsync(context);
        return;
    }
    context.Items[typeof(Account)] = account;
    await account.Gate.WaitAsync();
    try
    {
        await next(context);
    }
    catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or BadHttpRequestException)
    {
        await Wire.Error(400, "invalid", e.Message).ExecuteAsync(context);
    }
    finally
    {
        account.Gate.Release();
    }
});

app.MapGet("/v1/userinfo", (HttpContext c) =>
    Wire.Json(new JsonObject { ["sub"] = Wire.Of(c).Address, ["email"] = Wire.Of(c).Address, ["email_verified"] = true }));

app.MapGet("/calendar/v3/users/me/calendarList", (HttpContext c) =>
{
    var entries = Wire.Of(c).Calendars.Select(calendar => (JsonNode)calendar.Entry.DeepClone()).ToList();
    return Wire.Page(c, "calendar#calendarList", entries, 100, 250, null);
});

app.MapGet("/calendar/v3/calendars/{calendarId}/events", (HttpContext c, string calendarId) =>
    Wire.Of(c).Calendar(calendarId) is { } calendar ? calendar.List(c) : Wire.NotFound());
app.MapGet("/calendar/v3/calendars/{calendarId}/events/{eventId}", (HttpContext c, string calendarId, string eventId) =>
    Wire.Of(c).Calendar(calendarId)?.Get(eventId) is { } found ? Wire.Json(found) : Wire.NotFound());
app.MapPost("/calendar/v3/calendars/{calendarId}/events", async (HttpContext c, string calendarId) =>
    Wire.Of(c).Calendar(calendarId) is { } calendar ? calendar.Insert(await Wire.BodyAsync(c)) : Wire.NotFound());
app.MapMethods("/calendar/v3/calendars/{calendarId}/events/{eventId}", ["PATCH"],
    async (HttpContext c, string calendarId, string eventId) =>
        Wire.Of(c).Calendar(calendarId) is { } calendar ? calendar.Patch(eventId, await Wire.BodyAsync(c), c) : Wire.NotFound());
app.MapDelete("/calendar/v3/calendars/{calendarId}/events/{eventId}", (HttpContext c, string calendarId, string eventId) =>
    Wire.Of(c).Calendar(calendarId) is { } calendar ? calendar.Delete(eventId) : Wire.NotFound());
app.MapGet("/calendar/v3/calendars/{calendarId}/events/{eventId}/instances",
    (HttpContext c, string calendarId, string eventId) =>
        Wire.Of(c).Calendar(calendarId) is { } calendar ? calendar.Instances(eventId, c) : Wire.NotFound());

app.MapGet("/tasks/v1/users/@me/lists", (HttpContext c) =>
{
    var lists = Wire.Of(c).TaskLists.Select(list => (JsonNode)list.Entry.DeepClone()).ToList();
    return Wire.Page(c, "tasks#taskLists", lists, 1000, 1000, null);
});
app.MapGet("/tasks/v1/lists/{listId}/tasks", (HttpContext c, string listId) =>
    Wire.Of(c).TaskList(listId) is { } list ? list.List(c) : Wire.NotFound());
app.MapPost("/tasks/v1/lists/{listId}/tasks", async (HttpContext c, string listId) =>
    Wire.Of(c).TaskList(listId) is { } list ? list.Insert(await Wire.BodyAsync(c), c) : Wire.NotFound());
app.MapPut("/tasks/v1/lists/{listId}/tasks/{taskId}", async (HttpContext c, string listId, string taskId) =>
    Wire.Of(c).TaskList(listId) is { } list ? list.Update(taskId, await Wire.BodyAsync(c)) : Wire.NotFound());
app.MapDelete("/tasks/v1/lists/{listId}/tasks/{taskId}", (HttpContext c, string listId, string taskId) =>
    Wire.Of(c).TaskList(listId) is { } list ? list.Delete(taskId) : Wire.NotFound());

app.Run();
