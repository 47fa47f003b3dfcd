/*
 * The command bar, the command table, aliases, macros, the account scope, notification routes and the settings
 * window, driven from the Host's start over JSON-RPC as the interface does, against the IMAP server on this machine;
 * then the rules those jobs rest on.
 */
namespace dorlerex.Tests.Jobs;

using System.Text.Json;
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Mapping;
using dorlerex.Tests.Host;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using StreamJsonRpc;

/// <summary>
/// The class fixture gives every fact that uses Host the same Host process and its one synced
/// account, so aliases, macros and settings written by one fact are still there for any fact that
/// runs after it; that is why the alias and macro facts remove what they add.
/// </summary>
public sealed class CommandJobTests(CommandJobTests.AliceHost alice) : IClassFixture<CommandJobTests.AliceHost>
{
    /// <summary>
    /// Upper bound on each wait for a notification through Host.Next: 30 seconds.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>The commands the interface offers in the mail view.</summary>
    private static readonly string[] Runnable = ["mail.new", "mail.openFolder", "mail.move", "mail.archive"];

    /// <summary>
    /// The shared fixture's Host; the scope fact starts its own Host instead, because it adds a
    /// second account.
    /// </summary>
    private HostProcess Host => alice.Host;

    [Fact]
    public async Task CommandTableAndStatesFollowTheContext()
    {
        // commands/list should answer exactly one row per runnable id; both sides are sorted
        // before comparing, so the order of the Host's rows does not matter.
        var table = await Host.CallAsync("commands/list", new { runnable = Runnable });
        Assert.Equal(Runnable.Order(), table.EnumerateArray().Select(row => row.GetProperty("id").GetString()!).Order());

        // Context(0, …) has no selection and target "none", so even with every scope name active,
        // mail.move must not apply.
        var states = await Host.CallAsync("commands/state",
            new { context = Context(0, "global", "mailList", "messageOpen", "composeOpen", "commandBarOpen"), runnable = Runnable });
        Assert.False(Applies(states, "mail.move"));
        // With one selected message the target becomes "message", and the same command applies.
        Assert.True(Applies(await Host.CallAsync("commands/state", new { context = Context(1), runnable = Runnable }), "mail.move"));

        // "sidebar" is not a scope name the mapper reads, so the call fails on the remote side and
        // the error text names the word.
        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() =>
            Host.CallAsync("commands/state", new { context = Context(1, "mailList", "sidebar"), runnable = Runnable }));
        Assert.Contains("sidebar", refused.Message);
    }

    [Fact]
    public async Task CommandBarOffersCommitsRunsAndRecalls()
    {
        // One selected message in the mail list is the context in which mail.move applies.
        var context = Context(1, "mailList");
        // Caret 11 is the end of "verschieben" (11 characters); exactly one of the offered
        // candidates must resolve to mail.move, or Single throws.
        var typed = await Bar("commandLine/offer", context, Line("verschieben"), 11);
        var verb = typed.GetProperty("candidates").EnumerateArray().Single(row => row.GetProperty("commandId").GetString() == "mail.move");
        // Committing that candidate turns the typed word into segments; "looking" being true shows
        // that the line now waits for a value, the folder.
        var named = await Bar("commandLine/commit", context, Line("verschieben"), 11, verb);
        Assert.True(named.GetProperty("looking").GetBoolean());

        // The folder values are the standing areas and alice's own folders; "Arch" leaves the archive.
        var folder = With(named.GetProperty("line"), "Arch");
        // Caret 4 is the end of "Arch"; only the archive should match it.
        var offered = await Bar("commandLine/offer", context, folder, 4);
        var archive = Assert.Single(offered.GetProperty("candidates").EnumerateArray());
        // Committing the folder candidate leaves three segments: the object, the verb and the
        // folder value.
        var line = (await Bar("commandLine/commit", context, folder, 4, archive)).GetProperty("line");
        Assert.Equal(["object", "verb", "value"], Kinds(line));

        // Decomposing the committed line puts the folder's display text, "Archiv", back into the
        // editable buffer.
        var opened = await Bar("commandLine/decompose", context, line, 0);
        Assert.Equal("Archiv", opened.GetProperty("line").GetProperty("buffer").GetString());
        // These calls only get the line as a value sent over the wire, so `line` still holds all
        // three segments for the run below.
        Assert.Equal(["object", "verb"], Kinds((await Bar("commandLine/drop", context, line, 0)).GetProperty("line")));

        // Run fails the test unless the answer is "invoke".
        var run = await Run(context, line);
        Assert.Equal("mail.move", run.GetProperty("commandId").GetString());
        // Each argument arrives as a list of values; the first value of "folder" carries the
        // folder with its role, here archive.
        Assert.Equal("archive", run.GetProperty("arguments").GetProperty("folder")[0].GetProperty("folder").GetProperty("role").GetString());

        // Stepping back (direction -1) from no recalled entry (recalled -1) with an empty line
        // should bring back the line run above, compared by its segment kinds.
        var recalled = await Host.CallAsync("commandLine/recall",
            new { context, runnable = Runnable, line = Line(""), recalled = -1, direction = -1 });
        Assert.Equal("walked", recalled.GetProperty("kind").GetString());
        Assert.Equal(Kinds(line), Kinds(recalled.GetProperty("state").GetProperty("line")));

        // Opening a folder by typing its shorthand and the folder's name.
        var go = await Run(context, Line("gehe Inbox"));
        Assert.Equal("mail.openFolder", go.GetProperty("commandId").GetString());
        // "Inbox" resolves to the folder whose role is inbox.
        Assert.Equal("inbox", go.GetProperty("arguments").GetProperty("folder")[0].GetProperty("folder").GetProperty("role").GetString());

        // A move without a folder stays open and says what is missing.
        var stay = await Host.CallAsync("commandLine/run",
            new { context, runnable = Runnable, line = named.GetProperty("line"), caret = 0, selected = (object?)null });
        Assert.Equal("stay", stay.GetProperty("kind").GetString());
        Assert.NotEqual("", stay.GetProperty("state").GetProperty("message").GetString());
    }

    [Fact]
    public async Task CommandBarWritesANewMail()
    {
        // No selection: writing a new mail does not need one.
        var context = Context(0);
        // A command seed with the key "to" lays the line out as object, verb and an open "to"
        // parameter, ready for typing.
        var open = await Host.CallAsync("commandLine/open",
            new { context, runnable = Runnable, seed = new { kind = "command", commandId = "mail.new", keys = new[] { "to" } } });
        Assert.Equal(["object", "verb", "parameter"], Kinds(open.GetProperty("line")));

        // The typed address goes into the open parameter when the line is run.
        var run = await Run(context, With(open.GetProperty("line"), "bob@example.test"));
        Assert.Equal("mail.new", run.GetProperty("commandId").GetString());
        // Parameter values come back as text entries under their key.
        Assert.Equal("bob@example.test", run.GetProperty("arguments").GetProperty("to")[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task AnAliasRunsItsCommand()
    {
        var context = Context(1, "mailList");
        // Adds the alias word "mv" for mail.move; success is an answer of kind "added", not just
        // the absence of an exception.
        var added = await Host.CallAsync("aliases/add", new { context, word = "mv", commandId = "mail.move" });
        Assert.Equal("added", added.GetProperty("kind").GetString());
        // The return value is unused; the call only confirms that aliases/changed arrived within
        // Wait before the list is read.
        Host.Next("aliases/changed", Wait);
        var id = added.GetProperty("alias").GetProperty("id").GetInt32();
        Assert.Contains(id, (await Host.CallAsync("aliases/list", new { context })).EnumerateArray().Select(row => row.GetProperty("id").GetInt32()));

        // The alias word followed by a folder name runs as the command it stands for.
        var run = await Run(context, Line("mv Archive"));
        Assert.Equal("mail.move", run.GetProperty("commandId").GetString());

        // A word something else answers to is refused.
        var taken = await Host.CallAsync("aliases/add", new { context, word = "archivieren", commandId = "mail.move" });
        // The refusal comes back as an answer kind, not as a remote exception.
        Assert.Equal("refused", taken.GetProperty("kind").GetString());

        // Removal goes by the alias id, not by its word.
        Assert.Equal("removed", (await Host.CallAsync("aliases/remove", new { id })).GetProperty("kind").GetString());
        Host.Next("aliases/changed", Wait);
        Assert.DoesNotContain(id, (await Host.CallAsync("aliases/list", new { context })).EnumerateArray().Select(row => row.GetProperty("id").GetInt32()));
    }

    [Fact]
    public async Task AMacroRunsItsLine()
    {
        var context = Context(1, "mailList");
        // A recorded line whose segments carry ids: object mail, verb mail.move, and the value
        // shown as "Archiv" with the id "Archive"; the buffer is empty.
        var recorded = Line("", Segment("object", "mail", "mail"), Segment("verb", "verschieben", "mail.move"), Segment("value", "Archiv", "Archive"));
        // A null id saves a new macro rather than overwriting an existing one.
        var saved = await Host.CallAsync("macros/save", new { context, id = (int?)null, word = "ablage", line = recorded });
        Assert.Equal("saved", saved.GetProperty("kind").GetString());
        Host.Next("macros/changed", Wait);
        var id = saved.GetProperty("macro").GetProperty("id").GetInt32();
        // Unlike aliases/list, macros/list takes no context.
        Assert.Contains(id, (await Host.CallAsync("macros/list")).EnumerateArray().Select(row => row.GetProperty("id").GetInt32()));

        // Caret 6 is the end of "ablage"; exactly one offered candidate must be of kind "macro".
        var offered = await Bar("commandLine/offer", context, Line("ablage"), 6);
        var macro = offered.GetProperty("candidates").EnumerateArray().Single(row => row.GetProperty("kind").GetString() == "macro");
        // Running with the macro candidate selected replays its recorded line, so the invocation
        // is mail.move to the archive, not a run of the typed word.
        var run = await Host.CallAsync("commandLine/run", new { context, runnable = Runnable, line = Line("ablage"), caret = 6, selected = macro });
        Assert.Equal("mail.move", run.GetProperty("commandId").GetString());
        Assert.Equal("archive", run.GetProperty("arguments").GetProperty("folder")[0].GetProperty("folder").GetProperty("role").GetString());

        // A macro seed lays the recorded segments out in the bar for editing; they are compared by
        // kind.
        var laid = await Host.CallAsync("commandLine/open", new { context, runnable = Runnable, seed = new { kind = "macro", id } });
        Assert.Equal(Kinds(recorded), Kinds(laid.GetProperty("line")));

        Assert.Equal("removed", (await Host.CallAsync("macros/remove", new { id })).GetProperty("kind").GetString());
        Host.Next("macros/changed", Wait);
        // Where, not Single: no row with that id may remain.
        Assert.Empty((await Host.CallAsync("macros/list")).EnumerateArray().Where(row => row.GetProperty("id").GetInt32() == id));
    }

    [Fact]
    public async Task SettingsAreListedWrittenAndUsed()
    {
        // settings/view answers sections of groups of rows, plus a separate list of current
        // values.
        var view = await Host.CallAsync("settings/view");
        // Flattens the sections and groups into one list of rows.
        var rows = view.GetProperty("sections").EnumerateArray().SelectMany(section => section.GetProperty("groups").EnumerateArray())
            .SelectMany(group => group.GetProperty("rows").EnumerateArray()).ToList();
        // Only rows that have a key are considered; the sync interval row must offer at least one
        // choice.
        Assert.NotEmpty(rows.Single(row => row.TryGetProperty("key", out var key) && key.GetString() == "mail.sync.interval").GetProperty("choices").EnumerateArray());
        // The weekend setting must appear among the current values, whatever its value is.
        Assert.Contains(view.GetProperty("values").EnumerateArray(), entry => entry.GetProperty("key").GetString() == "calendar.week.weekend");

        // 2030-01-07 is a Monday; the same request is sent before and after the setting changes.
        var monday = new { monday = "2030-01-07", hourHeight = 40.0 };
        // With the weekend shown, the week has 7 days.
        Assert.Equal(7, (await Host.CallAsync("calendar/week", monday)).GetProperty("days").GetArrayLength());
        // A toggle value written to a toggle key answers "written".
        var written = await Host.CallAsync("settings/set", new { key = "calendar.week.weekend", value = new { kind = "toggle", on = false } });
        Assert.Equal("written", written.GetProperty("kind").GetString());
        // The change is also announced with its key and new value.
        var changed = Host.Next("settings/changed", Wait);
        Assert.Equal("calendar.week.weekend", changed.GetProperty("key").GetString());
        Assert.False(changed.GetProperty("value").GetProperty("on").GetBoolean());
        // The same week now has 5 days, so calendar/week reads the setting on each call.
        Assert.Equal(5, (await Host.CallAsync("calendar/week", monday)).GetProperty("days").GetArrayLength());

        // Dark rewriting is on until the setting turns it off.
        Assert.True((await Host.CallAsync("reading/darkRewrite")).GetBoolean());
        await Host.CallAsync("settings/set", new { key = "ui.mail.darkRewrite", value = new { kind = "toggle", on = false } });
        Assert.False((await Host.CallAsync("reading/darkRewrite")).GetBoolean());

        // A toggle for a range, a value off the range's steps and a key nobody knows are each refused.
        Assert.Equal("refused", (await Host.CallAsync("settings/set", new { key = "ui.glass.translucency", value = new { kind = "toggle", on = true } })).GetProperty("kind").GetString());
        // Per the comment above, 75 is not one of the steps of the translucency range.
        Assert.Equal("refused", (await Host.CallAsync("settings/set", new { key = "ui.glass.translucency", value = new { kind = "range", value = 75 } })).GetProperty("kind").GetString());
        // An unknown key is also refused as an answer, not thrown.
        Assert.Equal("refused", (await Host.CallAsync("settings/set", new { key = "no.such.setting", value = new { kind = "toggle", on = true } })).GetProperty("kind").GetString());
    }

    [Fact]
    public async Task ScopeSwitchesAndArrivalRouteOpensItsMessage()
    {
        // A Host of its own: this fact adds a second account, and its scope changes must not reach
        // the shared Host.
        await using var host = HostProcess.Start();
        var first = await AddImapAsync(host, "alice");
        var second = await AddImapAsync(host, "bob");
        await SyncedAsync(host);

        // With two accounts and no stored scope, the scope is null, the same as
        // AccountScopeRule.Resolve(null, [3, 7]) below.
        Assert.Equal(JsonValueKind.Null, (await host.CallAsync("scope/get")).GetProperty("accountId").ValueKind);
        Assert.Equal(second, (await host.CallAsync("scope/set", new { accountId = second })).GetProperty("accountId").GetInt32());
        // Setting the scope also announces it.
        Assert.Equal(second, host.Next("scope/changed", Wait).GetProperty("accountId").GetInt32());
        // 99 is no account on this Host, so the call fails on the remote side.
        await Assert.ThrowsAsync<RemoteInvocationException>(() => host.CallAsync("scope/set", new { accountId = 99 }));

        // New mail for alice rings; its route opens alice's inbox at that message, switching the scope to her.
        var subject = await AppendAsync("alice");
        await host.CallAsync("mail/sync");
        JsonElement arrived;
        // Earlier arrivals may be announced first, so the loop skips notifications until one
        // contains this subject; each single wait is bounded by Wait.
        do arrived = host.Next("mail/arrived", Wait);
        while (!arrived.ToString().Contains(subject));
        // The route string is passed back unchanged.
        var answer = await host.CallAsync("routes/open", new { route = arrived.GetProperty("route").GetString() });
        // The route opens a list, and its source is the first account, although the scope was set
        // to the second one.
        Assert.Equal("list", answer.GetProperty("kind").GetString());
        Assert.Equal(first, answer.GetProperty("source").GetProperty("accountId").GetInt32());
        // Opening the route moves the scope from the second account back to the first.
        Assert.Equal(first, host.Next("scope/changed", Wait).GetProperty("accountId").GetInt32());
        // AppendAsync used the subject as the body text, so the body must contain it.
        var body = await host.CallAsync("messages/bodyText", new { placementId = answer.GetProperty("placementId").GetInt32() });
        Assert.Contains(subject, body.ToString());
    }

    [Theory]
    [InlineData("global", ShortcutScope.Global)]
    [InlineData("mailList", ShortcutScope.Global | ShortcutScope.MailList)]
    [InlineData("MessageOpen", ShortcutScope.Global | ShortcutScope.MessageOpen)]
    [InlineData("composeOpen", ShortcutScope.Global | ShortcutScope.ComposeOpen)]
    [InlineData("commandBarOpen", ShortcutScope.Global | ShortcutScope.CommandBarOpen)]
    public void EveryScopeNameTheCodeKnowsIsRead(string name, ShortcutScope scopes) =>
        Assert.Equal(scopes, CommandLineMapper.ToCore(WireContext(name)).Scopes);

    [Theory]
    [InlineData("all")]
    [InlineData("none")]
    [InlineData("")]
    public void AScopeNameOfNoSingleScopeIsRefused(string name) =>
        Assert.Throws<ArgumentException>(() => CommandLineMapper.ToCore(WireContext(name)));

    [Fact]
    public void AStoredScopeStandsOnlyWhileItsAccountDoes()
    {
        // Resolve(stored, ids): with nothing stored and one account, that account is chosen (7);
        // with two accounts it stays null; a stored id that is still present stands (3); a stored
        // id whose account is gone gives null (5).
        Assert.Equal(7, AccountScopeRule.Resolve(null, [7]));
        Assert.Null(AccountScopeRule.Resolve(null, [3, 7]));
        Assert.Equal(3, AccountScopeRule.Resolve(3, [3, 7]));
        Assert.Null(AccountScopeRule.Resolve(5, [3, 7]));
    }

    /// <summary>One Host for the tests of this class, with alice's account added and synced.</summary>
    public sealed class AliceHost : IAsyncLifetime
    {
        /// <summary>
        /// Null until InitializeAsync runs; xUnit calls it before any test of the class reads Host.
        /// </summary>
        public HostProcess Host { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            Host = HostProcess.Start();
            await AddImapAsync(Host, "alice");
            // Waits for a completed sync, so the tests find the account's folders already in the
            // cache.
            await SyncedAsync(Host);
        }

        public async Task DisposeAsync() => await Host.DisposeAsync();
    }

    /// <summary>
    /// Only commit sends the selected candidate; offer, decompose and drop get the same payload
    /// without it.
    /// </summary>
    private async Task<JsonElement> Bar(string method, object context, object line, int caret, JsonElement? selected = null) =>
        await Host.CallAsync(method, method == "commandLine/commit"
            ? new { context, runnable = Runnable, line, caret, selected }
            : new { context, runnable = Runnable, line, caret });

    /// <summary>Runs the line to its invocation.</summary>
    private async Task<JsonElement> Run(object context, object line)
    {
        // Caret 0 and no selected candidate: the line is run as it stands.
        var run = await Host.CallAsync("commandLine/run", new { context, runnable = Runnable, line, caret = 0, selected = (object?)null });
        // If the answer is not "invoke", the whole answer becomes the assertion message.
        Assert.True(run.GetProperty("kind").GetString() == "invoke", run.ToString());
        return run;
    }

    /// <summary>
    /// Single throws if the id is missing or appears twice among the states.
    /// </summary>
    private static bool Applies(JsonElement states, string id) =>
        states.EnumerateArray().Single(state => state.GetProperty("id").GetString() == id).GetProperty("applies").GetBoolean();

    /// <summary>
    /// Serializing first lets an anonymous line and a JsonElement line from the Host be compared
    /// the same way, by segment kinds.
    /// </summary>
    private static string[] Kinds(object line) =>
        [.. JsonSerializer.SerializeToElement(line).GetProperty("segments").EnumerateArray().Select(segment => segment.GetProperty("kind").GetString()!)];

    /// <summary>
    /// With no segments given, the line is only typed text.
    /// </summary>
    private static object Line(string buffer, params object[] segments) => new { segments, buffer };

    private static object With(JsonElement line, string buffer) => new { segments = line.GetProperty("segments"), buffer };

    /// <summary>
    /// A segment as the wire carries it: its kind, the text shown and the id it resolves to.
    /// </summary>
    private static object Segment(string kind, string display, string id) => new { kind, display, id };

    /// <summary>
    /// The context the interface sends: a selection above zero makes the target "message", zero
    /// makes it "none". Every other flag is fixed: nothing being composed, no list navigation, the
    /// mail front, nothing recorded and nothing running.
    /// </summary>
    private static object Context(int selection, params string[] scopes) => new
    {
        scopes,
        target = selection > 0 ? "message" : "none",
        selectionCount = selection,
        compose = "none",
        composeHasSavedCopy = false,
        cardIsDraft = false,
        list = new { hasNext = false, hasPrevious = false, isFolder = true, canLoadMore = false, canAskServer = false },
        front = "mail",
        hasRecording = false,
        running = Array.Empty<string>(),
    };

    /// <summary>
    /// The same kind of context, built as the Host's contract type, so CommandLineMapper can be
    /// called directly without a Host process.
    /// </summary>
    private static dorlerex.Host.Contract.CommandContext WireContext(string scope) => new(
        [scope], dorlerex.Host.Contract.ActionTargetKind.None, 0, dorlerex.Host.Contract.ComposeState.None, false, false,
        new dorlerex.Host.Contract.CommandListState(false, false, false, false, false), dorlerex.Host.Contract.ShellSurface.Mail, false, []);

    /// <summary>
    /// Returns the id of the new account.
    /// </summary>
    private static async Task<int> AddImapAsync(HostProcess host, string user) =>
        (await Accounts.AddAsync(host, user)).GetProperty("id").GetInt32();

    /// <summary>Asks for sync until a run completes rather than giving way to a later one.</summary>
    private static async Task SyncedAsync(HostProcess host)
    {
        // Up to ten sync calls; any answer other than "completed" means the run gave way, so it
        // asks again, and after ten tries the Host's error output goes into the exception.
        for (var tries = 0; tries < 10; tries++)
        {
            if ((await host.CallAsync("mail/sync")).GetProperty("kind").GetString() == "completed")
                return;
        }
        throw new TimeoutException("No sync completed:\n" + host.Errors);
    }

    /// <summary>Puts a new unread mail into the user's inbox on the server; its subject.</summary>
    private static async Task<string> AppendAsync(string user)
    {
        // The "N" format gives 32 hex digits with no dashes, so each call makes a subject that no
        // earlier run used.
        var subject = "Route " + Guid.NewGuid().ToString("N");
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = subject } };
        message.From.Add(MailboxAddress.Parse("carol@example.test"));
        message.To.Add(MailboxAddress.Parse(user + "@example.test"));
        using var imap = await Accounts.ImapAsync(user);
        await imap.Inbox.AppendAsync(new AppendRequest(message));
        // Passing true sends LOGOUT before the connection closes.
        await imap.DisconnectAsync(true);
        return subject;
    }
}
