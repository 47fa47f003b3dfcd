/*
 * The account jobs, driven over the wire from the Host's start as the user interface drives them: IMAP accounts
 * against the local dovecot and postfix (alice's mailbox), Google accounts under a test profile against the Google
 * stand-in.
 */
namespace dorlerex.Tests.Jobs;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using dorlerex.Core.Common.TestRun;
using dorlerex.Shared.Data;
using dorlerex.Shared.Infrastructure;
using dorlerex.Tests.Host;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using StreamJsonRpc;

/// <summary>
/// Each test starts its own Host with a fresh data folder and observes it only through call
/// results, accounts/changed notifications and, where the interface shows nothing, the Host's
/// SQLite cache read directly. The IMAP tests need the local mail servers running for the test
/// mailbox, and each appends a uniquely named message so a sync has something to fetch.
/// </summary>
public sealed class AccountJobTests
{
    /// <summary>
    /// One wait for notifications, polling and stopping; running past it throws TimeoutException
    /// carrying the Host's standard error.
    /// </summary>
    private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task TestImap_PassesWithAlicesServers_AndAnswersAWrongPasswordWithItsFailure()
    {
        await using var host = HostProcess.Start();

        // A null accountId tests servers for an account not yet stored, so only the given details
        // and password are tried.
        var good = await host.CallAsync("accounts/testImap", new { accountId = (int?)null, servers = Accounts.Servers() });
        var bad = await host.CallAsync("accounts/testImap",
            new { accountId = (int?)null, servers = Accounts.Servers(password: "wrong") });

        Assert.True(good.GetProperty("incoming").GetProperty("reached").GetBoolean(), good.ToString());
        Assert.True(good.GetProperty("outgoing").GetProperty("reached").GetBoolean(), good.ToString());
        Assert.False(bad.GetProperty("incoming").GetProperty("reached").GetBoolean());
        // Only the start of the failure text is checked, so the rest of the message can change
        // without breaking the test.
        Assert.StartsWith("Keine Verbindung", bad.GetProperty("incoming").GetProperty("text").GetString());
        Assert.False(bad.GetProperty("outgoing").GetProperty("reached").GetBoolean());
    }

    [Fact]
    public async Task AddImap_KeepsThePasswordOutOfTheDatabase_AndSyncsTheMail()
    {
        // The GUID keeps this run's message apart from others in the shared mailbox.
        var subject = $"add-{Guid.NewGuid():N}";
        await AppendToAliceAsync(subject);
        await using var host = HostProcess.Start();

        var added = await Accounts.AddAliceAsync(host);
        var id = added.GetProperty("id").GetInt32();

        // Next takes the first accounts/changed in arrival order, so this relies on the add notice
        // being the first one sent.
        Assert.Equal("added", host.Next("accounts/changed", s_wait).GetProperty("reason").GetString());
        Assert.Equal("alice@example.test", added.GetProperty("address").GetString());
        // Polled because reach only turns to reached once the Host has connected; the list must
        // hold exactly one account.
        var summary = await PollAsync(host, async () => (await host.CallAsync("accounts/list")).EnumerateArray().Single(),
            one => one.GetProperty("reach").GetString() == "reached");
        Assert.Equal("Verbunden", summary.GetProperty("reachText").GetString());
        // While the inbox is not listed yet, FirstOrDefault gives a default JsonElement of kind
        // Undefined, so the check tests ValueKind before reading total; a total above zero means
        // the appended message was synced.
        var inbox = await PollAsync(host,
            async () => (await host.CallAsync("folders/list", new { accountId = id })).EnumerateArray()
                .FirstOrDefault(folder => folder.GetProperty("kind").GetString() == "folder" && folder.GetProperty("role").GetString() == "inbox"),
            found => found.ValueKind == JsonValueKind.Object && found.GetProperty("total").GetInt32() > 0);
        Assert.Equal(id, inbox.GetProperty("accountId").GetInt32());

        // Stopped first so the Host has closed its files before they are scanned byte by byte.
        await host.StopAsync(s_wait);
        var secrets = Path.Combine(host.DataDirectory, "secrets");
        // The password as UTF-8 bytes; IndexOf looks for them in every file under the data folder,
        // the database and the one secret file included.
        var password = Encoding.UTF8.GetBytes("alice-pass");
        Assert.Single(Directory.GetFiles(secrets));
        Assert.All(Directory.GetFiles(host.DataDirectory, "*", SearchOption.AllDirectories),
            file => Assert.False(File.ReadAllBytes(file).AsSpan().IndexOf(password) >= 0, $"{file} holds the password"));
    }

    [Fact]
    public async Task SettingsAndUpdate_ChangeWhatTheAccountAnswers_AndRemoveTakesItAll()
    {
        await AppendToAliceAsync($"remove-{Guid.NewGuid():N}");
        await using var host = HostProcess.Start();
        var id = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        // Taken off the queue so the later Next for updated does not read the add notice.
        host.Next("accounts/changed", s_wait);

        var fresh = await host.CallAsync("accounts/newSignature");
        var settings = await host.CallAsync("accounts/settings", new { accountId = id });
        Assert.Equal("", fresh.GetProperty("text").GetString());
        Assert.Equal("alice@example.test", settings.GetProperty("address").GetString());
        // The port the account was added with, before the update below changes it.
        Assert.Equal(993, settings.GetProperty("servers").GetProperty("incomingPort").GetInt32());

        // Plain ports 143 and 587 without SSL, and an empty password.
        var starttls = new
        {
            address = "alice@example.test", incomingHost = "localhost", incomingPort = 143, incomingUseSsl = false,
            outgoingHost = "localhost", outgoingPort = 587, outgoingUseSsl = false, password = "",
        };
        // accounts/update answers with the new account list.
        var list = await host.CallAsync("accounts/update", new
        {
            accountId = id,
            update = new
            {
                displayName = "Alice Work",
                signature = new { text = "-- Alice", onReply = true, onForward = false, externalOnly = true },
                servers = starttls,
            },
        });
        Assert.Equal("updated", host.Next("accounts/changed", s_wait).GetProperty("reason").GetString());
        Assert.Equal("Alice Work", list.EnumerateArray().Single().GetProperty("displayName").GetString());
        settings = await host.CallAsync("accounts/settings", new { accountId = id });
        Assert.Equal("Alice Work", settings.GetProperty("displayName").GetString());
        Assert.Equal("-- Alice", settings.GetProperty("signature").GetProperty("text").GetString());
        Assert.True(settings.GetProperty("signature").GetProperty("externalOnly").GetBoolean());
        Assert.Equal(143, settings.GetProperty("servers").GetProperty("incomingPort").GetInt32());
        Assert.Equal(587, settings.GetProperty("servers").GetProperty("outgoingPort").GetInt32());
        // A blank password keeps the stored one: the account still signs in over the new servers.
        var test = await host.CallAsync("accounts/testImap", new { accountId = id, servers = starttls });
        Assert.True(test.GetProperty("incoming").GetProperty("reached").GetBoolean(), test.ToString());

        // A second context on the Host's database file, opened alongside the running Host with a
        // connection string built the same way.
        await using var cache = new MailDbContext(CacheOf(host));
        // Messages must be cached before the removal, or the zero count after it would prove
        // nothing.
        await PollAsync(host, () => cache.MailMessages.CountAsync(), count => count > 0);
        var left = await host.CallAsync("accounts/remove", new { accountId = id });

        Assert.Equal(0, left.GetArrayLength());
        // NextOf passes over accounts/changed notices of other reasons, such as health changes
        // sent while syncing.
        Assert.Equal("removed", NextOf(host, "removed").GetProperty("reason").GetString());
        // With a null accountId the folder list covers every account, and no entry of kind folder
        // may remain.
        Assert.DoesNotContain((await host.CallAsync("folders/list", new { accountId = (int?)null })).EnumerateArray(),
            folder => folder.GetProperty("kind").GetString() == "folder");
        Assert.Equal(0, await cache.MailMessages.CountAsync());
        Assert.Empty(Directory.GetFiles(Path.Combine(host.DataDirectory, "secrets")));
    }

    [Fact]
    public async Task GoogleClientFile_IsTakenReportedAndRemoved_AndAddGoogleTakesTheProfilesAccountWithItsCalendarsAndTasks()
    {
        var data = new JsonObject
        {
            [GoogleStandIn.Address] = new JsonObject
            {
                ["calendars"] = new JsonArray(
                    new JsonObject { ["id"] = GoogleStandIn.Address, ["summary"] = "Privat", ["primary"] = true },
                    new JsonObject { ["id"] = "team@group.calendar.google.com", ["summary"] = "Team" }),
                ["taskLists"] = new JsonArray(new JsonObject
                {
                    ["title"] = "Einkauf", ["tasks"] = new JsonArray(new JsonObject { ["title"] = "Milch" }),
                }),
            },
        };
        await using var google = await GoogleStandIn.StartAsync(data);
        // Started without the client secret file so the client-file methods can be tried from no
        // file at all.
        await using var host = google.StartHost(withClientSecret: false);
        var web = Path.Combine(host.DataDirectory, "web.json");
        var desktop = Path.Combine(host.DataDirectory, "desktop.json");
        File.WriteAllText(web, """{"web":{"client_id":"w","client_secret":"s"}}""");
        File.WriteAllText(desktop, GoogleStandIn.ClientSecret);

        Assert.False((await host.CallAsync("accounts/googleClientFile")).GetProperty("usable").GetBoolean());
        Assert.False((await host.CallAsync("accounts/setGoogleClientFile", new { path = web })).GetProperty("usable").GetBoolean());
        var taken = await host.CallAsync("accounts/setGoogleClientFile", new { path = desktop });
        Assert.True(taken.GetProperty("usable").GetBoolean(), taken.ToString());
        var reported = await host.CallAsync("accounts/googleClientFile");
        // Client id and project are reported from the file that was taken.
        Assert.Equal("test.apps.googleusercontent.com", reported.GetProperty("clientId").GetString());
        Assert.Equal("dorlerex-test", reported.GetProperty("project").GetString());

        var added = await host.CallAsync("accounts/addGoogle");
        Assert.Equal(GoogleStandIn.Address, added.GetProperty("address").GetString());
        Assert.Equal("google", added.GetProperty("provider").GetString());
        // NextOf is used because health-change notices may come before the add notice.
        Assert.Equal("added", NextOf(host, "added").GetProperty("reason").GetString());
        // Polled until both calendars are listed; the names are compared sorted, as list order is
        // not checked.
        var names = await PollAsync(host,
            async () => (await host.CallAsync("calendars/list")).EnumerateArray().Select(c => c.GetProperty("name").GetString()).ToList(),
            calendars => calendars.Count == 2);
        Assert.Equal(["Privat", "Team"], names.Order());
        var reauth = await host.CallAsync("accounts/reauth", new { accountId = added.GetProperty("id").GetInt32() });
        Assert.True(reauth.GetProperty("ok").GetBoolean(), reauth.ToString());

        // The tasks come last in a sync run; the interface has no list of them, so the cache is read.
        await using var cache = new MailDbContext(CacheOf(host));
        // Each task is read as list title, a slash and task title through the TaskList navigation,
        // so the single task above reads as Einkauf/Milch.
        var tasks = await PollAsync(host, () => cache.TaskItems.Select(task => task.TaskList.Title + "/" + task.Title).ToListAsync(),
            found => found.Count > 0);
        Assert.Equal(["Einkauf/Milch"], tasks);

        var removed = await host.CallAsync("accounts/removeGoogleClientFile");
        Assert.False(removed.GetProperty("usable").GetBoolean());
        // After removal, no file of that name remains in the data folder.
        Assert.False(File.Exists(Path.Combine(host.DataDirectory, "google_client_secret.json")));
    }

    [Fact]
    public async Task AddGoogle_RefusesAnAccountTheProfileDoesNotName()
    {
        await using var google = await GoogleStandIn.StartAsync(tokenHolder: "someone.else@gmail.com");
        await using var host = google.StartHost();

        // The refusal reaches the caller as a StreamJsonRpc RemoteInvocationException whose
        // message names the refused address, and no account is stored.
        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => host.CallAsync("accounts/addGoogle"));

        Assert.Contains("someone.else@gmail.com", refused.Message);
        Assert.Equal(0, (await host.CallAsync("accounts/list")).GetArrayLength());
    }

    [Fact]
    public void GoogleAccountGuard_AllowsOnlyTheProfilesAccounts()
    {
        var folder = Directory.CreateTempSubdirectory("dorlerex-tests-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "tokens"));
        var path = Path.Combine(folder, "profile.json");
        // A profile naming one Google account and a tokens subfolder, read directly without a
        // Host.
        File.WriteAllText(path, """{"allowedRecipients":["@example.test"],"google":{"accounts":["a@gmail.com"],"tokens":"tokens"}}""");
        var guard = new GoogleAccountGuard(TestProfile.Read(path));

        // Passes although the case differs from the profile's entry, so the check ignores case;
        // another address throws, carrying the refused address.
        guard.Check("A@gmail.com");
        Assert.Equal("b@gmail.com", Assert.Throws<GoogleAccountRefusedException>(() => guard.Check("b@gmail.com")).Address);
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>The Host's cache, read beside it.</summary>
    private static DbContextOptions<MailDbContext> CacheOf(HostProcess host) => new DbContextOptionsBuilder<MailDbContext>()
        .UseSqlite(DatabaseConnectionString.For(Path.Combine(host.DataDirectory, "dorlerex.db"))).Options;

    /// <summary>Puts a message with that subject into alice's inbox by IMAP APPEND.</summary>
    private static async Task AppendToAliceAsync(string subject)
    {
        // An IMAP connection to the test mailbox, closed cleanly after the append.
        using var client = await Accounts.ImapAsync();
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse("bob@example.test"));
        message.To.Add(MailboxAddress.Parse("alice@example.test"));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = "Hallo" };
        await client.Inbox.AppendAsync(new AppendRequest(message));
        await client.DisconnectAsync(true);
    }

    /// <summary>Asks again every quarter second until the answer is done, at most the wait.</summary>
    private static async Task<T> PollAsync<T>(HostProcess host, Func<Task<T>> ask, Func<T, bool> done)
    {
        // The deadline is fixed once: with a 30 s wait and 250 ms pauses that is at most about 120
        // asks, fewer when each ask takes time.
        var until = DateTime.UtcNow + s_wait;
        while (DateTime.UtcNow < until)
        {
            var answer = await ask();
            if (done(answer))
            {
                return answer;
            }
            await Task.Delay(250);
        }
        // The timeout carries the Host's standard error so a failing test shows why.
        throw new TimeoutException($"Not done within {s_wait}:\n{host.Errors}");
    }

    /// <summary>The next accounts/changed of that reason, passing over health changes sent meanwhile.</summary>
    private static JsonElement NextOf(HostProcess host, string reason)
    {
        // No limit of its own: each Next waits up to s_wait and throws TimeoutException when
        // nothing more arrives, which ends the loop.
        while (true)
        {
            var changed = host.Next("accounts/changed", s_wait);
            if (changed.GetProperty("reason").GetString() == reason)
            {
                return changed;
            }
        }
    }
}
