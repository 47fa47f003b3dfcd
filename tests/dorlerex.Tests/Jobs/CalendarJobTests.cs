/*
 * The calendar, invitation, reminder and task jobs, driven over the wire from the Host's start as the user interface
 * drives them: a Google account under a test profile against the Google stand-in, seeded with two calendars, single
 * and recurring events, invitations to the account and task lists; and alice's account on dovecot and postfix. The
 * sync and task rules underneath run on the Core's services against the stand-in and a store in memory.
 */
namespace dorlerex.Tests.Jobs;

using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Auth;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Core.Features.Tasks;
using dorlerex.Core.Features.Tasks.Services;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using dorlerex.Tests.Host;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;

public sealed class CalendarJobTests
{
    /// <summary>
    /// The bound on each push awaited through Next and on the polling in UntilAsync and RowOf.
    /// </summary>
    private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task Calendar_SyncsAndLaysOutTheEvents_ShowsOneAndHidesACalendar_AndRemindsOfTheNextOne()
    {
        var seed = new Seed();
        await using var google = await GoogleStandIn.StartAsync(seed.Data);
        using var http = Http(google);
        await using var host = google.StartHost();

        await host.CallAsync("accounts/addGoogle");
        host.Next("calendar/changed", s_wait);
        // Polls until the Team calendar's "Teamessen" is laid out, so the assertions below see the
        // events of both calendars.
        var day = await UntilAsync(() => host.CallAsync("calendar/day", new { date = seed.Day, hourHeight = 48.0 }),
            answer => Titles(answer.GetProperty("day")).Contains("Teamessen"));

        var calendars = await host.CallAsync("calendars/list");
        Assert.Equal(["Dorle", "Team"], calendars.EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.All(calendars.EnumerateArray(), c => Assert.True(c.GetProperty("visible").GetBoolean()));
        // Blocks come in start order: Planung 10-11, Teamessen 12-13, Jour fixe 14:00-14:30.
        // Review is seeded two days after Day, so it is not on this day.
        Assert.Equal(["Planung", "Teamessen", "Jour fixe"], Titles(day.GetProperty("day")));
        // Betriebsausflug has date-only start and end, so it shows as an all-day entry and not as
        // a block.
        Assert.Equal("Betriebsausflug", Assert.Single(day.GetProperty("day").GetProperty("allDay").EnumerateArray()).GetProperty("title").GetString());
        var planning = Block(day.GetProperty("day"), "Planung");
        Assert.Equal("10:00 - 11:00", planning.GetProperty("timeRange").GetString());
        // A block's top is its start hour times hourHeight: 10 × 48 = 480.
        Assert.Equal(10 * 48.0, planning.GetProperty("top").GetDouble());
        Assert.Equal("Raum 1", planning.GetProperty("location").GetString());
        // The account's own answer to Jour fixe is seeded as needsAction, which the day view shows
        // as awaitingAnswer.
        Assert.True(Block(day.GetProperty("day"), "Jour fixe").GetProperty("awaitingAnswer").GetBoolean());
        // seed.Day is passed as "monday" whatever weekday it is; the test only needs 7 columns and
        // one column dated seed.Day.
        var week = await host.CallAsync("calendar/week", new { monday = seed.Day, hourHeight = 48.0 });
        var column = week.GetProperty("days").EnumerateArray().Single(d => d.GetProperty("date").GetString() == Iso(seed.Day));
        Assert.Equal(7, week.GetProperty("days").GetArrayLength());
        Assert.Equal(Titles(day.GetProperty("day")), Titles(column));
        Assert.Equal("Betriebsausflug", column.GetProperty("allDay")[0].GetProperty("title").GetString());

        var planningId = planning.GetProperty("eventId").GetInt32();
        var detail = await host.CallAsync("calendar/event", new { eventId = planningId });
        Assert.Equal("detail", detail.GetProperty("kind").GetString());
        // Invitees keep the seeded attendee order: the account first, then the other two.
        Assert.Equal(["dorlerex.test@gmail.com", "bob@example.test", "carol@example.test"],
            detail.GetProperty("invitees").EnumerateArray().Select(i => i.GetProperty("address").GetString()));
        // The seeded needsAction of the second invitee shows as "open".
        Assert.Equal("open", detail.GetProperty("invitees")[1].GetProperty("answer").GetString());
        Assert.Equal("Raum 1", Assert.Single(detail.GetProperty("places").EnumerateArray()).GetProperty("text").GetString());
        Assert.Equal("https://meet.google.com/abc-defg-hij", detail.GetProperty("meetingUrl").GetString());
        var mail = detail.GetProperty("mail").GetProperty("arguments");
        // The mail arguments address the other invitees only; the account's own address is left
        // out.
        Assert.Equal(["bob@example.test", "carol@example.test"], mail.GetProperty("to").EnumerateArray().Select(v => v.GetProperty("text").GetString()));
        Assert.Equal("Planung", mail.GetProperty("subject")[0].GetProperty("text").GetString());
        var notes = await host.CallAsync("calendar/notes", new { eventId = planningId });
        Assert.Contains("Agenda: <b>Budget</b>", notes.GetProperty("html").GetString());
        // An unknown event id yields an answer of kind "gone" rather than an error.
        Assert.Equal("gone", (await host.CallAsync("calendar/event", new { eventId = 9999 })).GetProperty("kind").GetString());

        // calendars[1] is "Team", the second in the list checked above; hiding it should drop
        // Teamessen from the day.
        var hidden = await host.CallAsync("calendars/setVisible", new { calendarId = calendars[1].GetProperty("id").GetInt32(), visible = false });
        Assert.False(hidden.GetProperty("entry").GetProperty("visible").GetBoolean());
        host.Next("calendar/changed", s_wait);
        Assert.Equal(["Planung", "Jour fixe"], Titles((await host.CallAsync("calendar/day", new { date = seed.Day, hourHeight = 48.0 })).GetProperty("day")));
        Assert.Equal("gone", (await host.CallAsync("calendars/setVisible", new { calendarId = 9999, visible = true })).GetProperty("kind").GetString());

        // The second sync - the one a newly added account starts - brings what changed at Google since the first.
        (await http.PatchAsJsonAsync("calendar/v3/calendars/primary/events/plan", new { summary = "Planung neu" })).EnsureSuccessStatusCode();
        await Accounts.AddAliceAsync(host);
        host.Next("calendar/changed", s_wait);
        // Waits for the renamed event while Teamessen stays hidden, which proves that visibility
        // survives the sync.
        await UntilAsync(() => host.CallAsync("calendar/day", new { date = seed.Day, hourHeight = 48.0 }),
            answer => Titles(answer.GetProperty("day")).SequenceEqual(["Planung neu", "Jour fixe"]));

        // The 90-second bound leaves room for the reminder of "Gleich" to fall due, counted from
        // the seeding, after the steps above.
        var reminder = host.Next("reminders/due", TimeSpan.FromSeconds(90));
        Assert.StartsWith("Gleich in ", reminder.GetProperty("title").GetString());
        // The reminder's argument is a route string, which routes/open resolves to the event and
        // its local date.
        var opened = await host.CallAsync("routes/open", new { route = reminder.GetProperty("argument").GetString() });
        Assert.Equal("event", opened.GetProperty("kind").GetString());
        Assert.Equal(Iso(DateOnly.FromDateTime(seed.Soon.LocalDateTime)), opened.GetProperty("date").GetString());
        var soon = await host.CallAsync("calendar/event", new { eventId = opened.GetProperty("eventId").GetInt32() });
        Assert.Equal("Gleich", soon.GetProperty("title").GetString());
        // The same route form with an unknown id answers "gone".
        Assert.Equal("gone", (await host.CallAsync("routes/open", new { route = "calendar:open:9999" })).GetProperty("kind").GetString());
    }

    [Fact]
    public async Task Invitations_FromStoredEvents_AnswerOnGoogleForTheOccurrenceTheFollowingAndTheSeries()
    {
        var seed = new Seed();
        await using var google = await GoogleStandIn.StartAsync(seed.Data);
        using var http = Http(google);
        await using var host = google.StartHost();
        await host.CallAsync("accounts/addGoogle");
        // Five open invitations: Review, plus the four weekly occurrences of Jour fixe (COUNT=4),
        // where the account's answer is needsAction. Planung is already accepted, so it is not
        // listed.
        var open = await UntilAsync(() => host.CallAsync("invitations/list"), list => list.GetArrayLength() == 5);
        var review = open.EnumerateArray().Single(row => row.GetProperty("title").GetString() == "Review");
        // The ISO date strings sort chronologically, so jour[0] is the first occurrence and
        // jour[1] the second.
        int[] jour = open.EnumerateArray().Where(row => row.GetProperty("title").GetString() == "Jour fixe")
            .OrderBy(row => row.GetProperty("date").GetString()).Select(row => row.GetProperty("eventId").GetInt32()).ToArray();
        Assert.Equal("Eingeladen von carol@example.test", review.GetProperty("organiser").GetString());

        // Review is a single event, so no scope is given.
        await AnswerAsync(host, review.GetProperty("eventId").GetInt32(), "accepted", null);
        Assert.Equal("Termin zugesagt.", host.Next("invitations/changed", s_wait).GetProperty("toast").GetString());
        await UntilAsync(() => OwnAnswersAsync(http, "review"), answers => answers == "accepted");

        await AnswerAsync(host, jour[0], "tentative", "occurrence");
        // "occurrence" changes the first instance only.
        await UntilAsync(() => OwnAnswersAsync(http, "jour"), answers => answers == "tentative needsAction needsAction needsAction");
        await AnswerAsync(host, jour[1], "declined", "following");
        // "following" from the second instance changes instances two to four and leaves the first
        // as tentative.
        await UntilAsync(() => OwnAnswersAsync(http, "jour"), answers => answers == "tentative declined declined declined");
        await AnswerAsync(host, jour[0], "accepted", "series");
        // "series" from any instance sets all four.
        await UntilAsync(() => OwnAnswersAsync(http, "jour"), answers => answers == "accepted accepted accepted accepted");

        // Once every invitation is answered, none is left open.
        await UntilAsync(() => host.CallAsync("invitations/list"), list => list.GetArrayLength() == 0);
        // A message origin is expected to fail in this Host, which has only the Google account and
        // has listed no mail.
        await Assert.ThrowsAnyAsync<Exception>(() => host.CallAsync("invitations/answer",
            new { origin = new { kind = "message", placementId = 1 }, answer = "accepted", scope = "series" }));
    }

    [Fact]
    public async Task Invitations_FromAMail_SendTheReplyToTheOrganiserThroughPostfix()
    {
        // Twelve hex characters of a new GUID make the subject and the UID unique to this run, so
        // rows and replies from other runs in the shared mailboxes are told apart.
        var tag = Guid.NewGuid().ToString("N")[..12];
        // The invitation is appended before the Host starts, so it is already in the inbox when
        // the account is added.
        await AppendAsync("alice", Invitation(tag));
        await using var host = HostProcess.Start();
        int accountId = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        // Opens the inbox as a flat list; its listId is needed to open the conversation below.
        var listId = (await host.CallAsync("lists/open", new
        {
            source = new { kind = "account", accountId, role = "inbox" }, filter = (string?)null, conversations = false,
        })).GetProperty("state").GetProperty("listId").GetInt32();
        // Waits through lists/changed pushes for the row of the appended invitation.
        var row = RowOf(host, tag);
        var placementId = row.GetProperty("placementId").GetInt32();
        await host.CallAsync("messages/conversation", new { listId, key = row.GetProperty("key").GetString() });

        // A mail invitation is answered from the message's placement; a null scope is given for
        // it.
        await host.CallAsync("invitations/answer", new { origin = new { kind = "message", placementId }, answer = "tentative", scope = (string?)null });

        Assert.Equal("Termin mit Vorbehalt zugesagt.", host.Next("invitations/changed", s_wait).GetProperty("toast").GetString());
        // Discards messages/changed pushes until one names this placement. Pushes with a null
        // placementId or another id are skipped by the empty loop body.
        while (host.Next("messages/changed", s_wait).GetProperty("placementId") is var changed
               && (changed.ValueKind == JsonValueKind.Null || changed.GetInt32() != placementId)) { }
        // Polls the bob mailbox until the reply has been delivered there.
        var reply = await UntilAsync(() => ReplyToBobAsync(tag), text => text is not null);
        Assert.Contains("METHOD:REPLY", reply);
        Assert.Contains("PARTSTAT=TENTATIVE", reply);
        // The reply must carry the invitation's UID so the organiser can match it to the request.
        Assert.Contains($"UID:{tag}@example.test", reply);
    }

    [Fact]
    public async Task CalendarSync_ASecondSyncPullsOnlyWhatChangedAtGoogle()
    {
        var seed = new Seed();
        await using var google = await GoogleStandIn.StartAsync(seed.Data);
        using var http = Http(google);
        // The store and the services share one in-memory database, which holds the single Google
        // account.
        using var store = new Store();
        var background = new BackgroundWork(NullLogger<BackgroundWork>.Instance);
        var sync = new GoogleCalendarService(new CalendarClients(new TokenAuth(), Endpoints(google)),
            new AccountAddresses(store, background, NullLogger<AccountAddresses>.Instance), store, background,
            NullLogger<GoogleCalendarService>.Instance);

        // Only one account is stored, so exactly one sync result is expected.
        Assert.True(Assert.Single(await sync.SyncAllAsync()).Success);
        using (var db = store.CreateDbContext())
        {
            Assert.Equal(["Dorle", "Team"], db.Calendars.OrderBy(c => c.Id).Select(c => c.Summary));
            // The weekly Jour fixe is stored as its four instances, each referring to "jour" as
            // its recurring event.
            Assert.Equal(4, db.CalendarEvents.Count(e => e.RecurringEventId == "jour"));
            Assert.Equal("needsAction", db.CalendarEvents.Single(e => e.GoogleId == "review").OwnResponse);
            // A local edit that Google does not know about; the second sync rereads the event only
            // if it overwrites this.
            db.CalendarEvents.Single(e => e.GoogleId == "outing").Summary = "here only";
            db.SaveChanges();
        }
        (await http.PatchAsJsonAsync("calendar/v3/calendars/primary/events/plan", new { summary = "Planung neu" })).EnsureSuccessStatusCode();
        (await http.DeleteAsync("calendar/v3/calendars/primary/events/review")).EnsureSuccessStatusCode();

        Assert.True(Assert.Single(await sync.SyncAllAsync()).Success);

        using (var db = store.CreateDbContext())
        {
            Assert.Equal("Planung neu", db.CalendarEvents.Single(e => e.GoogleId == "plan").Summary);
            Assert.False(db.CalendarEvents.Any(e => e.GoogleId == "review"));
            // What did not change at Google was not read again.
            Assert.Equal("here only", db.CalendarEvents.Single(e => e.GoogleId == "outing").Summary);
        }
    }

    [Fact]
    public async Task Tasks_SyncPullsListsAndTasks_AndEachEditReachesGoogleAndTheCache()
    {
        await using var google = await GoogleStandIn.StartAsync(new Seed().Data);
        using var http = Http(google);
        using var store = new Store();
        var tasks = new GoogleTasksService(new TokenAuth(), Endpoints(google), store,
            new BackgroundWork(NullLogger<BackgroundWork>.Instance), NullLogger<GoogleTasksService>.Instance);

        // One result, for the one stored account.
        Assert.True(Assert.Single(await tasks.SyncAllAsync()).Success);
        int shopping, milk, bread;
        using (var db = store.CreateDbContext())
        {
            Assert.Equal(["Einkauf", "Arbeit"], db.TaskLists.OrderBy(l => l.Id).Select(l => l.Title));
            Assert.Equal("bis Freitag", db.TaskItems.Single(t => t.GoogleId == "report").Notes);
            Assert.Equal(TaskItemStatus.Completed, db.TaskItems.Single(t => t.GoogleId == "bread").Status);
            // The ids are kept outside the context, which is disposed before the edits below.
            shopping = db.TaskLists.Single(l => l.GoogleId == "shopping").Id;
            milk = db.TaskItems.Single(t => t.GoogleId == "milk").Id;
            bread = db.TaskItems.Single(t => t.GoogleId == "bread").Id;
        }

        var due = new DateTimeOffset(2030, 1, 2, 0, 0, 0, TimeSpan.Zero);
        var eggs = await tasks.CreateTaskAsync(shopping, new TaskDraft("Eier", "zehn", due));
        // The draft replaces the title, clears the notes and removes the due value.
        await tasks.UpdateTaskAsync(milk, new TaskDraft("Hafermilch", "", null));
        await tasks.SetCompletedAsync(milk, true);
        await tasks.DeleteTaskAsync(bread);

        var remote = (await GetAsync(http, "tasks/v1/lists/shopping/tasks"))["items"]!.AsArray()
            .ToDictionary(t => t!["title"]!.GetValue<string>(), t => t!);
        // Brot was deleted, so only the new task and the edited one remain at Google.
        Assert.Equal(["Eier", "Hafermilch"], remote.Keys.Order());
        Assert.Equal("zehn", remote["Eier"]["notes"]!.GetValue<string>());
        Assert.Equal(eggs.GoogleId, remote["Eier"]["id"]!.GetValue<string>());
        Assert.Equal("completed", remote["Hafermilch"]["status"]!.GetValue<string>());
        using (var db = store.CreateDbContext())
        {
            // The cache has to agree with Google: the same two titles, the due value as sent, and
            // the completion.
            var rows = db.TaskItems.Where(t => t.TaskListId == shopping).ToDictionary(t => t.Title);
            Assert.Equal(["Eier", "Hafermilch"], rows.Keys.Order());
            Assert.Equal(due, rows["Eier"].Due);
            Assert.Equal(TaskItemStatus.Completed, rows["Hafermilch"].Status);
            Assert.NotNull(rows["Hafermilch"].CompletedAt);
        }
    }

    private static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// "Gleich" starts about eleven minutes after seeding and lands on Day only when the test runs
    /// near midnight. Dropping it keeps the expected title lists the same at any hour.
    /// </summary>
    private static IEnumerable<string?> Titles(JsonElement day) =>
        day.GetProperty("blocks").EnumerateArray().Select(b => b.GetProperty("title").GetString()).Where(t => t != "Gleich").ToList();

    /// <summary>
    /// Single throws unless exactly one block has that title.
    /// </summary>
    private static JsonElement Block(JsonElement day, string title) =>
        day.GetProperty("blocks").EnumerateArray().Single(b => b.GetProperty("title").GetString() == title);

    private static Task<JsonElement> AnswerAsync(HostProcess host, int eventId, string answer, string? scope) =>
        host.CallAsync("invitations/answer", new { origin = new { kind = "event", eventId }, answer, scope });

    /// <summary>The account's own answer on every instance of the event at the stand-in, in start order.</summary>
    private static async Task<string> OwnAnswersAsync(HttpClient http, string eventId)
    {
        var items = (await GetAsync(http, "calendar/v3/calendars/primary/events?singleEvents=true"))["items"]!.AsArray();
        return string.Join(" ", items
            .Where(e => e!["id"]!.GetValue<string>() == eventId || e["recurringEventId"]?.GetValue<string>() == eventId)
            .Select(e => e!["attendees"]!.AsArray().Single(a => a!["self"]?.GetValue<bool>() == true)!["responseStatus"]!.GetValue<string>()));
    }

    /// <summary>Reads again and again until what it reads is as wanted, for a bounded time; what it read last.</summary>
    private static async Task<T> UntilAsync<T>(Func<Task<T>> read, Func<T, bool> wanted)
    {
        // One deadline for the whole wait, however long each read takes.
        var until = DateTime.UtcNow + s_wait;
        T value;
        // The assignment inside the condition keeps the last value read, which is returned on
        // success and reported on failure.
        while (!wanted(value = await read()))
        {
            // The last value is named in the failure message.
            if (DateTime.UtcNow > until) Assert.Fail($"Still {value} after {s_wait}");
            await Task.Delay(200);
        }
        return value;
    }

    /// <summary>The first list row whose subject has the tag in it, as the lists/changed pushes bring it.</summary>
    private static JsonElement RowOf(HostProcess host, string tag)
    {
        // One deadline across all pushes; each Next gets only the time that is left.
        var until = DateTime.UtcNow + s_wait;
        while (true)
        {
            foreach (var change in host.Next("lists/changed", until - DateTime.UtcNow).GetProperty("batch").EnumerateArray())
            {
                // A change carries either a "rows" array or a single "row"; a change with neither
                // adds no rows.
                var rows = change.TryGetProperty("rows", out var many) ? many.EnumerateArray().ToList()
                    : change.TryGetProperty("row", out var one) ? [one] : [];
                // A default JsonElement has ValueKind Undefined, so the Object pattern tells a
                // matching row from "no match" in FirstOrDefault. Rows without a subject are
                // skipped.
                if (rows.FirstOrDefault(r => r.TryGetProperty("subject", out var subject) && subject.GetString()!.Contains(tag))
                    is { ValueKind: JsonValueKind.Object } row)
                {
                    return row;
                }
            }
        }
    }

    /// <summary>Bob's invitation to alice, as his mail program sends it: a text and the ICS REQUEST.</summary>
    private static MimeMessage Invitation(string tag)
    {
        // Three days ahead at 10:00 on the UTC date; the 'Z' in the formats below marks these
        // times as UTC.
        var start = DateTime.UtcNow.Date.AddDays(3).AddHours(10);
        // iCalendar lines end in CRLF; the final empty string adds the closing CRLF after
        // END:VCALENDAR. The attendee is left at NEEDS-ACTION with RSVP=TRUE, so a reply is due.
        var ics = string.Join("\r\n", "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Example//Test//EN", "METHOD:REQUEST",
            "BEGIN:VEVENT", $"UID:{tag}@example.test", "SEQUENCE:0", "DTSTAMP:20261201T090000Z",
            $"DTSTART:{start:yyyyMMdd'T'HHmmss'Z'}", $"DTEND:{start.AddHours(1):yyyyMMdd'T'HHmmss'Z'}", $"SUMMARY:Workshop {tag}",
            "ORGANIZER;CN=Bob:mailto:bob@example.test",
            "ATTENDEE;CN=Alice;PARTSTAT=NEEDS-ACTION;RSVP=TRUE:mailto:alice@example.test", "END:VEVENT", "END:VCALENDAR", "");
        var calendar = new TextPart("calendar") { Text = ics };
        // The method parameter on the text/calendar content type repeats METHOD:REQUEST from the
        // body.
        calendar.ContentType.Parameters.Add("method", "REQUEST");
        // multipart/alternative with the plain text first and the calendar part last.
        return new MimeMessage
        {
            From = { new MailboxAddress("Bob", "bob@example.test") },
            To = { new MailboxAddress("Alice", "alice@example.test") },
            Subject = $"Einladung: Workshop {tag}",
            Body = new MultipartAlternative { new TextPart("plain") { Text = "Workshop am Donnerstag" }, calendar },
        };
    }

    private static async Task AppendAsync(string user, MimeMessage message)
    {
        // Signs in as the given user, so a message can be put in any of the local mailboxes.
        using var imap = await Accounts.ImapAsync(user);
        await imap.Inbox.AppendAsync(message);
        await imap.DisconnectAsync(true);
    }

    /// <summary>The calendar part of the reply in bob's inbox to the invitation of that tag, or null while none is there.</summary>
    private static async Task<string?> ReplyToBobAsync(string tag)
    {
        using var imap = await Accounts.ImapAsync("bob");
        // Read-only, so searching does not change the mailbox's flags.
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        foreach (var uid in await imap.Inbox.SearchAsync(SearchQuery.SubjectContains(tag)))
        {
            var message = await imap.Inbox.GetMessageAsync(uid);
            // Takes the first text/calendar part among the message's body parts; messages without
            // one are passed over.
            if (message.BodyParts.OfType<TextPart>().FirstOrDefault(part => part.ContentType.IsMimeType("text", "calendar")) is { } part)
            {
                return part.Text;
            }
        }
        return null;
    }

    private static GoogleEndpoints Endpoints(GoogleStandIn google) => GoogleEndpoints.Under(Http(google).BaseAddress!);

    /// <summary>A client speaking to the stand-in as the account, with the token the profile's token file bears.</summary>
    private static HttpClient Http(GoogleStandIn google)
    {
        // The loopback address and port that StartAsync wrote into the profile.
        var root = JsonNode.Parse(File.ReadAllText(google.ProfilePath))!["google"]!["endpoint"]!.GetValue<string>();
        var http = new HttpClient { BaseAddress = new Uri(root) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "test-access-token");
        return http;
    }

    private static async Task<JsonNode> GetAsync(HttpClient http, string path) => JsonNode.Parse(await http.GetStringAsync(path))!;

    /// <summary>The Core's store in a SQLite database in memory, holding the Google account.</summary>
    private sealed class Store : IDbContextFactory<MailDbContext>, IDisposable
    {
        /// <summary>
        /// An in-memory SQLite database lives only while its connection is open. Every context uses
        /// this one connection, so data written in one context is seen by the next.
        /// </summary>
        private readonly SqliteConnection m_connection = new("Data Source=:memory:");
        private readonly DbContextOptions<MailDbContext> m_options;

        public Store()
        {
            // The connection is opened before any context is created, so the schema made by
            // EnsureCreated stays in the database.
            m_connection.Open();
            m_options = new DbContextOptionsBuilder<MailDbContext>().UseSqlite(m_connection).Options;
            using var db = CreateDbContext();
            db.Database.EnsureCreated();
            db.MailAccounts.Add(new MailAccountEntity { DisplayName = Seed.Address, EmailHint = Seed.Address, AuthType = MailAuthType.Google });
            db.SaveChanges();
        }

        public MailDbContext CreateDbContext() => new(m_options);

        /// <summary>
        /// Closing the connection discards the whole database.
        /// </summary>
        public void Dispose() => m_connection.Dispose();
    }

    /// <summary>The account's credential, bearing the token the stand-in knows it by; nothing else is asked of it.</summary>
    private sealed class TokenAuth : IGoogleAuthService
    {
        public Task<UserCredential?> GetCredentialAsync(string accountEmail, CancellationToken cancellationToken = default)
        {
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = "test.apps.googleusercontent.com", ClientSecret = "test" },
            });
            // 3,153,600,000 seconds is 100 years, so the token does not expire during a test.
            var token = new TokenResponse { AccessToken = "test-access-token", ExpiresInSeconds = 3153600000, IssuedUtc = DateTime.UtcNow };
            return Task.FromResult<UserCredential?>(new UserCredential(flow, accountEmail, token));
        }

        /// <summary>
        /// These members throw NotSupportedException, so a call to any of them fails the test.
        /// </summary>
        public Task<string> AddAccountAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<string?> GetAccessTokenAsync(string accountEmail, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ReauthResult> ReauthenticateAsync(string accountEmail, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RemoveAccountAsync(string accountEmail, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>The stand-in's data: the account's calendars, events and task lists, around tomorrow.</summary>
    private sealed class Seed
    {
        public const string Address = GoogleStandIn.Address;
        public const string Team = "team@group.calendar.google.com";

        public Seed()
        {
            var now = DateTimeOffset.Now;
            // Tomorrow's local date, taken from the same instant as Soon.
            Day = DateOnly.FromDateTime(now.Date).AddDays(1);
            // Soon is 10 minutes 45 seconds after seeding.
            Soon = now.AddMinutes(10).AddSeconds(45);
            Data = new JsonObject
            {
                [Address] = new JsonObject
                {
                    ["calendars"] = new JsonArray(
                        new JsonObject
                        {
                            ["id"] = Address, ["summary"] = "Dorle", ["primary"] = true, ["backgroundColor"] = "#9fc6e7",
                            ["events"] = new JsonArray(
                                Event("plan", "Planung", At(10), At(11), Address,
                                    [Person(Address, "accepted", organiser: true), Person("bob@example.test", "needsAction"),
                                        Person("carol@example.test", "accepted")],
                                    new() { ["location"] = "Raum 1", ["description"] = "Agenda: <b>Budget</b>",
                                        ["hangoutLink"] = "https://meet.google.com/abc-defg-hij" }),
                                new JsonObject
                                {
                                    ["id"] = "outing", ["summary"] = "Betriebsausflug",
                                    ["start"] = new JsonObject { ["date"] = Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                                    ["end"] = new JsonObject { ["date"] = Day.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                                },
                                Event("jour", "Jour fixe", At(14), At(14, 30), "olga@example.test",
                                    [Person("olga@example.test", "accepted", organiser: true), Person(Address, "needsAction")],
                                    new() { ["recurrence"] = new JsonArray("RRULE:FREQ=WEEKLY;COUNT=4") }),
                                Event("review", "Review", At(9, 0, 2), At(10, 0, 2), "carol@example.test",
                                    [Person("carol@example.test", "accepted", organiser: true), Person(Address, "needsAction")]),
                                Event("soon", "Gleich", Soon, Soon.AddMinutes(30), Address)),
                        },
                        new JsonObject
                        {
                            ["id"] = Team, ["summary"] = "Team", ["backgroundColor"] = "#f83a22",
                            ["events"] = new JsonArray(Event("lunch", "Teamessen", At(12), At(13), Team)),
                        }),
                    ["taskLists"] = new JsonArray(
                        new JsonObject
                        {
                            ["id"] = "shopping", ["title"] = "Einkauf",
                            ["tasks"] = new JsonArray(
                                new JsonObject { ["id"] = "milk", ["title"] = "Milch" },
                                new JsonObject { ["id"] = "bread", ["title"] = "Brot", ["status"] = "completed" }),
                        },
                        new JsonObject
                        {
                            ["id"] = "work", ["title"] = "Arbeit",
                            ["tasks"] = new JsonArray(new JsonObject { ["id"] = "report", ["title"] = "Bericht", ["notes"] = "bis Freitag" }),
                        }),
                },
            };
        }

        public JsonObject Data { get; }

        /// <summary>Tomorrow, the day most events fall on.</summary>
        public DateOnly Day { get; }

        /// <summary>When the event "Gleich" starts: its reminder falls due 45 seconds after the seeding.</summary>
        public DateTimeOffset Soon { get; }

        /// <summary>
        /// A local time on Day, moved by the given number of days, with the local offset at Day's
        /// midnight. For example, At(9, 0, 2) is 09:00 two days after Day.
        /// </summary>
        public DateTimeOffset At(int hour, int minute = 0, int days = 0) =>
            new(Day.AddDays(days).ToDateTime(new TimeOnly(hour, minute)), TimeZoneInfo.Local.GetUtcOffset(Day.ToDateTime(TimeOnly.MinValue)));

        private static JsonObject Event(string id, string title, DateTimeOffset start, DateTimeOffset end, string organiser,
            JsonObject[]? attendees = null, JsonObject? more = null)
        {
            // Fields passed in as more (location, recurrence and so on) stay on the event; the
            // fields below are added to them.
            var body = more ?? [];
            body["id"] = id;
            body["summary"] = title;
            body["organizer"] = new JsonObject { ["email"] = organiser };
            // The zzz specifier writes the offset with a colon, such as +01:00, as the dateTime
            // field is written.
            body["start"] = new JsonObject { ["dateTime"] = start.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };
            body["end"] = new JsonObject { ["dateTime"] = end.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };
            // Events without attendees get no attendees field at all.
            if (attendees is not null)
            {
                body["attendees"] = new JsonArray(attendees);
            }
            return body;
        }

        /// <summary>
        /// An attendee entry; organiser marks the one who organised the event.
        /// </summary>
        private static JsonObject Person(string address, string answer, bool organiser = false) =>
            new() { ["email"] = address, ["responseStatus"] = answer, ["organizer"] = organiser };
    }
}
