/*
 * The folder, sync, list and search jobs, driven over the wire from the Host's start as the user interface drives them,
 * with alice's account on the local IMAP server. alice's mailbox is shared by every test on the machine, so each test
 * puts its own messages and folders there under names of its own and looks only at those.
 */
namespace dorlerex.Tests.Jobs;

using System.Text.Json;
using dorlerex.Tests.Host;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using StreamJsonRpc;

public sealed class ListJobTests
{
    private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Drives one sync by request and checks its reply and notifications, then overlaps two sync
    /// requests, then restarts the Host on a copy of its data and waits for mail to arrive by the
    /// timed run alone.
    /// </summary>
    [Fact]
    public async Task Sync_BringsNewMailByMailSyncAndByTheSchedule()
    {
        // Every subject this test writes carries the tag, so matching on it ignores mail that
        // other tests put into the shared inbox.
        string tag = Tag();
        await using var host = HostProcess.Start();
        int account = await StartWithAliceAsync(host);
        // Drops notifications still queued from the syncs in StartWithAliceAsync, so the waits
        // below can only be satisfied by what the following mail/sync produces, not by an older
        // "completed" state.
        Clear(host, "sync/state", "mail/arrived", "unread/changed");

        await AppendAsync("INBOX", Message($"{tag} asked"));
        JsonElement answer = await host.CallAsync("mail/sync");

        Assert.Equal("completed", answer.GetProperty("kind").GetString());
        JsonElement summary = Assert.Single(answer.GetProperty("accounts").EnumerateArray());
        Assert.Equal("alice@example.test", summary.GetProperty("account").GetString());
        Assert.True(summary.GetProperty("success").GetBoolean());
        // The two waits must run in this order: first a running state, then a finished one.
        // Without the first, the idle state left over from before the request could match at once.
        Until(host, "sync/state", state => state.GetProperty("running").GetBoolean());
        Until(host, "sync/state", state => !state.GetProperty("running").GetBoolean()
            && state.GetProperty("lastOutcome").GetString() == "completed");
        // Mail others put in alice's inbox meanwhile is counted in with it ("2 neue Nachrichten").
        Until(host, "mail/arrived", arrived => arrived.GetProperty("body").GetString() == $"{tag} asked"
            || arrived.GetProperty("route").GetString() == "mail:new");
        // The unread count comes from the Host's own folder list, so the unread/changed
        // notification is checked against the Host's figure rather than a count the test computes.
        int unread = Inbox(await host.CallAsync("folders/list", new { accountId = account })).GetProperty("unread").GetInt32();
        Until(host, "unread/changed", changed => changed.GetProperty("unread").GetInt32() == unread);

        // A second sync asked while one runs takes its place: the first answers as superseded.
        Task<JsonElement> first = host.CallAsync("mail/sync");
        // Neither call is awaited before the other starts, so the two requests overlap in the
        // Host.
        Task<JsonElement> second = host.CallAsync("mail/sync");
        Assert.Equal("superseded", (await first).GetProperty("kind").GetString());
        Assert.Equal("completed", (await second).GetProperty("kind").GetString());

        // Mail that came while the Host was away arrives with the first timed run of the next start.
        Assert.Equal(0, await host.StopAsync(s_wait));
        await AppendAsync("INBOX", Message($"{tag} timed"));
        // The prepare callback copies the first Host's data directory into the new one before it
        // starts, so the account and its cache carry over. This Host is never sent mail/sync, so
        // the new row can only come from a timed run.
        await using var again = HostProcess.Start(prepare: folder => CopyFolder(host.DataDirectory, folder));
        Until(again, "sync/state", state => !state.GetProperty("running").GetBoolean()
            && state.GetProperty("lastOutcome").GetString() == "completed");
        int inbox = Inbox(await again.CallAsync("folders/list", new { accountId = account })).GetProperty("folderId").GetInt32();
        // already = 0 with held = null asks for the first page with nothing held.
        JsonElement page = await again.CallAsync("mail/page",
            new { folderId = inbox, filter = (string?)null, conversations = false, already = 0, held = (object?)null });
        Assert.Contains(page.GetProperty("rows").EnumerateArray(), row => row.GetProperty("subject").GetString() == $"{tag} timed");
    }

    [Fact]
    public async Task Folders_ListAndWriteTheTreeOnTheServer()
    {
        string tag = Tag();
        await using var host = HostProcess.Start();
        int account = await StartWithAliceAsync(host);

        // A send waits its hold (ten seconds) in the Outbox, which the tree lists last.
        JsonElement seed = await host.CallAsync("compose/new", new { accountId = account, arguments = (object?)null });
        await host.CallAsync("compose/send", new
        {
            draft = new
            {
                draftId = seed.GetProperty("draftId").GetString(), accountId = account, to = "bob@example.test", cc = "", bcc = "",
                subject = tag, format = "plain", html = "", text = tag, attachments = Array.Empty<object>(),
                inReplyTo = (string?)null, references = Array.Empty<string>(), forwardedMessageIds = Array.Empty<string>(),
            },
        });
        // A null accountId lists the tree across all accounts, including the unified and outbox
        // entries.
        JsonElement[] listed = [.. (await host.CallAsync("folders/list", new { accountId = (int?)null })).EnumerateArray()];
        Assert.Equal("outbox", listed[^1].GetProperty("kind").GetString());
        Assert.Equal(1, listed[^1].GetProperty("badge").GetInt32());
        string[] kinds = [.. listed.Select(entry => entry.GetProperty("kind").GetString()!)];
        // OrderBy is stable, so sorting by each kind's position in the rank array leaves the
        // sequence unchanged only if it is already grouped as unified, then folder, then outbox.
        // For example, ["unified","folder","outbox"] survives the sort unchanged, while
        // ["folder","unified"] would be reordered and fail. A kind not in the array gets index -1
        // and would sort first.
        Assert.Equal(kinds.OrderBy(kind => Array.IndexOf(["unified", "folder", "outbox"], kind)), kinds);
        Assert.Contains(listed, entry => entry.GetProperty("kind").GetString() == "unified"
            && entry.GetProperty("role").GetString() == "inbox");
        // Uses the IEnumerable overload; Single throws unless exactly one account folder has the
        // inbox role.
        Assert.True(Inbox([.. listed]).GetProperty("total").GetInt32() > 0);

        Clear(host, "folders/changed");
        await host.CallAsync("folders/create", new { accountId = account, parent = (object?)null, name = $"{tag}-a" });
        await host.CallAsync("folders/create", new { accountId = account, parent = (object?)null, name = $"{tag}-p" });
        // Any folders/changed notification after the Clear is enough; the server check on the next
        // line is what confirms the names.
        Until(host, "folders/changed", _ => true);
        await ServerUntilAsync(names => names.Contains($"{tag}-a") && names.Contains($"{tag}-p"));

        int a = await FolderIdAsync(host, $"{tag}-a");
        // Host ids come from the Host's own tree, so each id is looked up by name only after the
        // Host has seen that folder.
        Done(await host.CallAsync("folders/rename", new { folder = Target(a), name = $"{tag}-b" }));
        await ServerUntilAsync(names => names.Contains($"{tag}-b") && !names.Contains($"{tag}-a"));

        int b = await FolderIdAsync(host, $"{tag}-b");
        int p = await FolderIdAsync(host, $"{tag}-p");
        Done(await host.CallAsync("folders/move", new { folder = Target(b), into = Target(p) }));
        // On the server the moved folder becomes a child of the parent, so its full name changes
        // to parent/child and the old top-level name must be gone.
        await ServerUntilAsync(names => names.Contains($"{tag}-p/{tag}-b") && !names.Contains($"{tag}-b"));

        // Renaming a folder keeps its subfolder subscribed, under the new name.
        Done(await host.CallAsync("folders/rename", new { folder = Target(p), name = $"{tag}-q" }));
        await ServerUntilAsync(names => names.Contains($"{tag}-q/{tag}-b") && !names.Contains($"{tag}-p/{tag}-b"), subscribedOnly: true);
        // Renames the parent back so the names and the id p used below still refer to the same
        // folder.
        Done(await host.CallAsync("folders/rename", new { folder = Target(p), name = $"{tag}-p" }));
        await ServerUntilAsync(names => names.Contains($"{tag}-p/{tag}-b"), subscribedOnly: true);

        // Moving the parent into its own child is refused with done false and a text about the
        // subfolder, not with an exception.
        JsonElement circle = await host.CallAsync("folders/move", new { folder = Target(p), into = Target(b) });
        Assert.False(circle.GetProperty("done").GetBoolean());
        Assert.Contains("Unterordner", circle.GetProperty("text").GetString());
        // The inbox is addressed by role rather than by folder id; asking to delete it yields a
        // refusal text.
        JsonElement inbox = await host.CallAsync("folders/deleteQuestion", new { folder = new { kind = "role", role = "inbox" } });
        Assert.NotNull(inbox.GetProperty("refusal").GetString());

        // The question for the parent names the child it would take with it. The child is then
        // deleted first and the parent after it, each checked on the server.
        JsonElement question = await host.CallAsync("folders/deleteQuestion", new { folder = Target(p) });
        Assert.Contains($"{tag}-b", question.GetProperty("question").ToString());
        Done(await host.CallAsync("folders/delete", new { folder = Target(b) }));
        await ServerUntilAsync(names => !names.Contains($"{tag}-p/{tag}-b"));
        Done(await host.CallAsync("folders/delete", new { folder = Target(p) }));
        await ServerUntilAsync(names => !names.Contains($"{tag}-p"));
    }

    [Fact]
    public async Task Lists_OpenTheInboxNewestFirst_AndFilterHoldExpandAndFollowAFolder()
    {
        string tag = Tag();
        // The messages are dated ten minutes apart, so newest first gives seen, flagged, attached,
        // and then the thread, whose newest message is the reply at -40 minutes.
        DateTimeOffset now = DateTimeOffset.Now;
        MimeMessage original = Message($"{tag} thread", now.AddMinutes(-50));
        MimeMessage reply = Message($"Re: {tag} thread", now.AddMinutes(-40));
        // InReplyTo and References point at the original's Message-Id, which makes the two
        // messages one conversation of two.
        reply.InReplyTo = original.MessageId;
        reply.References.Add(original.MessageId);
        await CreateServerFolderAsync(tag);
        await AppendAsync(tag, original);
        await AppendAsync(tag, reply);
        await AppendAsync(tag, Message($"{tag} attached", now.AddMinutes(-30), attachment: true));
        // Flags are set by the append itself, so the Host finds them already on the server.
        await AppendAsync(tag, Message($"{tag} flagged", now.AddMinutes(-20)), MessageFlags.Flagged);
        await AppendAsync(tag, Message($"{tag} seen", now.AddMinutes(-10)), MessageFlags.Seen);
        // The server folder is created before the Host starts. The finally block removes it even
        // when an assertion fails, because the mailbox is shared.
        try
        {
            await using var host = HostProcess.Start();
            int account = await StartWithAliceAsync(host);

            // The inbox's rows, as lists/open and mail/page give them: the same rows, newest first.
            JsonElement inbox = await host.CallAsync("lists/open",
                new { source = new { kind = "account", accountId = account, role = "inbox" }, filter = (string?)null, conversations = false });
            int inboxList = inbox.GetProperty("state").GetProperty("listId").GetInt32();
            var inboxRows = new ListModel(host, inboxList);
            inboxRows.Until(() => inboxRows.Rows.Count > 0);
            // mail/page needs the inbox's folder id, while lists/open took the account and role;
            // the two results are compared below.
            JsonElement page = await host.CallAsync("mail/page", new
            {
                folderId = Inbox(await host.CallAsync("folders/list", new { accountId = account })).GetProperty("folderId").GetInt32(),
                filter = (string?)null, conversations = false, already = 0, held = (object?)null,
            });
            JsonElement[] paged = [.. page.GetProperty("rows").EnumerateArray()];
            Assert.NotEmpty(paged);
            // Checks that the page is sorted by date descending.
            Assert.Equal(paged.Select(row => row.GetProperty("date").GetDateTimeOffset()).OrderByDescending(date => date),
                paged.Select(row => row.GetProperty("date").GetDateTimeOffset()));
            int[] listed = [.. inboxRows.Rows.Where(row => row.GetProperty("kind").GetString() == "message")
                .Select(row => row.GetProperty("placementId").GetInt32())];
            int[] pagedIds = [.. paged.Select(row => row.GetProperty("placementId").GetInt32())];
            // Only ids present in both lists are compared. Their relative order must be the same,
            // since other tests' mail can make one list hold rows the other lacks.
            Assert.Equal(pagedIds.Where(listed.Contains), listed.Where(pagedIds.Contains));
            Assert.True((await host.CallAsync("lists/close", new { listId = inboxList })).GetBoolean());
            // After lists/close the list id no longer exists, so lists/more on it fails as a
            // remote error.
            await Assert.ThrowsAsync<RemoteInvocationException>(() => host.CallAsync("lists/more", new { listId = inboxList }));

            int folder = await FolderIdAsync(host, tag);
            JsonElement opened = await host.CallAsync("lists/open",
                new { source = new { kind = "folder", folderId = folder }, filter = (string?)null, conversations = true });
            int list = opened.GetProperty("state").GetProperty("listId").GetInt32();
            var rows = new ListModel(host, list);
            // With conversations on, the original and the reply share one top-level row, so five
            // messages give four rows.
            rows.Until(() => Mine(rows, tag).Length == 4);
            // The last word of each subject is compared; this ignores the tag and a "Re:" prefix.
            Assert.Equal(["seen", "flagged", "attached", "thread"], Mine(rows, tag).Select(row => row.Split(' ')[^1]));

            JsonElement thread = rows.Find($"{tag} thread");
            Assert.Equal(2, thread.GetProperty("count").GetInt32());
            // Expanding with open = true adds the thread's messages as child rows beneath it.
            await host.CallAsync("lists/expand", new { listId = list, threadId = thread.GetProperty("threadId").GetInt32(), open = true });
            rows.Until(() => rows.Rows.Count(row => row.GetProperty("kind").GetString() == "message"
                && row.GetProperty("child").GetBoolean() && row.GetProperty("subject").GetString()!.Contains($"{tag} thread")) == 2);

            await Filter(host, list, "unread");
            // Under "unread" the seen message drops out while the other three remain; in this
            // state the thread's row shows the reply's subject.
            rows.Until(() => Mine(rows, tag).SequenceEqual([$"{tag} flagged", $"{tag} attached", $"Re: {tag} thread"]));
            await Filter(host, list, "all");
            rows.Until(() => Mine(rows, tag).Length == 4);
            // Holds the seen row by its key, so the next filter keeps it even though it does not
            // match.
            await host.CallAsync("lists/hold", new { listId = list, key = rows.Find($"{tag} seen").GetProperty("key").GetString() });
            await Filter(host, list, "flagged");
            // The held seen row stays beside the one flagged message, in date order.
            rows.Until(() => Mine(rows, tag).SequenceEqual([$"{tag} seen", $"{tag} flagged"]));
            // A hold on a key that matches no row replaces the earlier hold, so the seen row drops
            // out.
            await host.CallAsync("lists/hold", new { listId = list, key = "nothing" });
            rows.Until(() => Mine(rows, tag).SequenceEqual([$"{tag} flagged"]));
            await Filter(host, list, "attachment");
            rows.Until(() => Mine(rows, tag).SequenceEqual([$"{tag} attached"]));
            // An unknown filter name is rejected with an error naming it.
            var unknown = await Assert.ThrowsAsync<RemoteInvocationException>(() => Filter(host, list, "starred"));
            Assert.Contains("Unknown filter 'starred'", unknown.Message);

            await Filter(host, list, "all");
            await AppendAsync(tag, Message($"{tag} arrived"));
            await host.CallAsync("mail/sync");
            // With the list open and the filter back on all, a new message the sync brings must
            // appear as the topmost tagged row.
            rows.Until(() => Mine(rows, tag).FirstOrDefault() == $"{tag} arrived");
        }
        finally
        {
            await DeleteServerFolderAsync(tag);
        }
    }

    [Fact]
    public async Task Lists_MoreFetchesOlderMailFromTheServer()
    {
        string tag = Tag();
        await CreateServerFolderAsync(tag);
        await AppendAsync(tag, Message($"{tag} recent"));
        // Dated two years back and appended with that date as its received time, so the Host does
        // not hold it after the initial sync.
        await AppendAsync(tag, Message($"{tag} old", DateTimeOffset.Now.AddYears(-2)));

        try
        {
            await using var host = HostProcess.Start();
            await StartWithAliceAsync(host);
            int folder = await FolderIdAsync(host, tag);
            JsonElement opened = await host.CallAsync("lists/open",
                new { source = new { kind = "folder", folderId = folder }, filter = "all", conversations = false });
            int list = opened.GetProperty("state").GetProperty("listId").GetInt32();
            var rows = new ListModel(host, list);
            rows.Until(() => Mine(rows, tag).SequenceEqual([$"{tag} recent"]));
            // hasMore in the open reply says older mail remains on the server to fetch.
            Assert.True(opened.GetProperty("state").GetProperty("hasMore").GetBoolean());

            await host.CallAsync("lists/more", new { listId = list });
            rows.Until(() => Mine(rows, tag).SequenceEqual([$"{tag} recent", $"{tag} old"]));
        }
        finally
        {
            await DeleteServerFolderAsync(tag);
        }
    }

    [Fact]
    public async Task Search_ListsCachedMatches_RefusesABadLine_AndAsksTheServer()
    {
        string tag = Tag();
        await AppendAsync("INBOX", Message($"{tag} cached", body: $"Rechnung {tag}"));
        // The two-year-old date keeps this message out of the cached results, so only asking the
        // server finds it.
        await AppendAsync("INBOX", Message($"{tag} serveronly", DateTimeOffset.Now.AddYears(-2), body: $"Rechnung {tag}"));

        await using var host = HostProcess.Start();
        int account = await StartWithAliceAsync(host);

        // The "seit:" value cannot be read, so the search is refused, and the sentence repeats the
        // unreadable word.
        JsonElement refused = await Search(host, account, $"seit:irgendwann {tag}");
        Assert.Equal("refused", refused.GetProperty("kind").GetString());
        Assert.Contains("irgendwann", refused.GetProperty("sentence").GetString());

        JsonElement bySubject = await Search(host, account, $"subject:{tag}");
        Assert.Equal("opened", bySubject.GetProperty("kind").GetString());
        // The echoed search line uses the German keyword, "betreff:", for the "subject:" the test
        // typed.
        Assert.Equal($"betreff:{tag}", bySubject.GetProperty("searchLine").GetString());
        var found = new ListModel(host, bySubject.GetProperty("state").GetProperty("listId").GetInt32());
        found.Until(() => Mine(found, tag).SequenceEqual([$"{tag} cached"]));

        JsonElement byWords = await Search(host, account, $"from:bob {tag}");
        int list = byWords.GetProperty("state").GetProperty("listId").GetInt32();
        var words = new ListModel(host, list);
        words.Until(() => Mine(words, tag).SequenceEqual([$"{tag} cached"]));

        // lists/askServer reports state "answered" and a count found; the server's matches are
        // then added to the same list below the cached one.
        JsonElement asked = await host.CallAsync("lists/askServer", new { listId = list });
        Assert.Equal("answered", asked.GetProperty("state").GetString());
        Assert.True(asked.GetProperty("found").GetInt32() >= 1);
        words.Until(() => Mine(words, tag).SequenceEqual([$"{tag} cached", $"{tag} serveronly"]));
    }

    /// <summary>
    /// "lj" followed by the first ten hex digits of a new Guid.
    /// </summary>
    private static string Tag() => "lj" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>Adds alice's account and syncs until a sync the test asked for brought its mail.</summary>
    private static async Task<int> StartWithAliceAsync(HostProcess host)
    {
        int account = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        // Up to five tries, because a sync can answer as other than completed or report an account
        // that failed.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            JsonElement answer = await host.CallAsync("mail/sync");
            if (answer.GetProperty("kind").GetString() == "completed"
                && answer.GetProperty("accounts").EnumerateArray().All(summary => summary.GetProperty("success").GetBoolean()))
                return account;
        }
        // The Host's error output is attached so a failed start can be diagnosed.
        throw new InvalidOperationException("No sync brought alice's mail:\n" + host.Errors);
    }

    /// <summary>
    /// Single throws unless exactly one entry is a folder with the inbox role.
    /// </summary>
    private static JsonElement Inbox(IEnumerable<JsonElement> folders) =>
        folders.Single(entry => entry.GetProperty("kind").GetString() == "folder" && entry.GetProperty("role").GetString() == "inbox");

    private static JsonElement Inbox(JsonElement folders) => Inbox(folders.EnumerateArray());

    private static async Task<int> FolderIdAsync(HostProcess host, string name)
    {
        // The delay is the loop's step, so the first lookup runs at once and later ones every 250
        // ms until the shared wait runs out.
        for (var stop = DateTime.UtcNow + s_wait; DateTime.UtcNow < stop; await Task.Delay(250))
        {
            foreach (JsonElement entry in (await host.CallAsync("folders/list", new { accountId = (int?)null })).EnumerateArray())
            {
                if (entry.GetProperty("kind").GetString() == "folder" && entry.GetProperty("name").GetString() == name)
                    return entry.GetProperty("folderId").GetInt32();
            }
        }
        throw new TimeoutException($"No folder {name}:\n{host.Errors}");
    }

    /// <summary>
    /// On failure the assertion message is the whole answer, which carries the Host's text.
    /// </summary>
    private static void Done(JsonElement answer) => Assert.True(answer.GetProperty("done").GetBoolean(), answer.ToString());

    /// <summary>
    /// The folder target shape that rename, move and delete accept; the inbox test above uses kind
    /// "role" instead.
    /// </summary>
    private static object Target(int folderId) => new { kind = "folder", folderId };

    private static Task<JsonElement> Filter(HostProcess host, int list, string filter) =>
        host.CallAsync("lists/filter", new { listId = list, filter });

    private static Task<JsonElement> Search(HostProcess host, int account, string line) =>
        host.CallAsync("lists/open", new
        {
            source = new { kind = "search", accountId = account, query = new { kind = "line", text = line } },
            filter = (string?)null,
            conversations = false,
        });

    /// <summary>The subjects of this test's rows (those carrying its tag), top to bottom.</summary>
    private static string[] Mine(ListModel rows, string tag) =>
        [.. rows.Rows.Where(row => row.GetProperty("kind").GetString() is "conversation" or "message"
                && !(row.TryGetProperty("child", out var child) && child.GetBoolean()))
            .Select(row => row.GetProperty("subject").GetString()!)
            .Where(subject => subject.Contains(tag))];

    private static void Clear(HostProcess host, params string[] names)
    {
        foreach (string name in names)
        {
            // Next with a zero timeout takes whatever is already queued; the TimeoutException it
            // throws once none is left ends the draining.
            try { while (true) host.Next(name, TimeSpan.Zero); } catch (TimeoutException) { }
        }
    }

    /// <summary>Takes notifications of that name until one matches.</summary>
    private static void Until(HostProcess host, string name, Func<JsonElement, bool> matches)
    {
        // The loop ends only on a match or on the exception Next throws. Each call gets the time
        // left until one shared deadline. Non-matching notifications are consumed and dropped.
        for (var stop = DateTime.UtcNow + s_wait; ;)
        {
            if (matches(host.Next(name, stop - DateTime.UtcNow)))
                return;
        }
    }

    private static void CopyFolder(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps the directory layout, so copying from /a with a file
            // /a/x/y.db yields target/x/y.db.
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static MimeMessage Message(string subject, DateTimeOffset? date = null, string? body = null, bool attachment = false)
    {
        // A generated Message-Id lets other messages refer to this one in threading headers.
        var message = new MimeMessage { Subject = subject, Date = date ?? DateTimeOffset.Now, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("example.test") };
        message.From.Add(new MailboxAddress("Bob", "bob@example.test"));
        message.To.Add(new MailboxAddress("Alice", "alice@example.test"));
        var builder = new BodyBuilder { TextBody = body ?? $"Hello, {subject}" };
        if (attachment)
            builder.Attachments.Add("notes.txt", "Some notes"u8.ToArray());
        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>Puts a message in one of alice's folders, received when it was dated.</summary>
    private static async Task AppendAsync(string folder, MimeMessage message, MessageFlags flags = MessageFlags.None)
    {
        using ImapClient imap = await Accounts.ImapAsync();
        // The third argument sets the server's internal (received) date to the message's Date
        // header, which is how old messages look old to the server.
        await imap.GetFolder(folder).AppendAsync(new AppendRequest(message, flags, message.Date));
        await imap.DisconnectAsync(true);
    }

    private static async Task CreateServerFolderAsync(string name)
    {
        using ImapClient imap = await Accounts.ImapAsync();
        // Created in the first personal namespace as a folder that can hold messages, then
        // subscribed.
        IMailFolder folder = await imap.GetFolder(imap.PersonalNamespaces[0]).CreateAsync(name, true);
        await folder.SubscribeAsync();
        await imap.DisconnectAsync(true);
    }

    private static async Task DeleteServerFolderAsync(string name)
    {
        using ImapClient imap = await Accounts.ImapAsync();
        IMailFolder folder = await imap.GetFolderAsync(name);
        // Unsubscribed first so the name does not stay in the server's subscription list after the
        // folder is deleted.
        await folder.UnsubscribeAsync();
        await folder.DeleteAsync();
        await imap.DisconnectAsync(true);
    }

    /// <summary>
    /// Waits until alice's folder names on the server, listed or subscribed (only subscribed with
    /// <paramref name="subscribedOnly"/>; full names, '/' between levels), match.
    /// </summary>
    private static async Task ServerUntilAsync(Func<IReadOnlyList<string>, bool> matches, bool subscribedOnly = false)
    {
        using ImapClient imap = await Accounts.ImapAsync();
        for (var stop = DateTime.UtcNow + s_wait; ; await Task.Delay(250))
        {
            // The subscribed list is always fetched; for a plain wait it is joined with the full
            // listing, so a name found in either counts.
            var subscribed = await imap.GetFoldersAsync(imap.PersonalNamespaces[0], StatusItems.None, subscribedOnly: true);
            var folders = subscribedOnly ? subscribed : (await imap.GetFoldersAsync(imap.PersonalNamespaces[0])).Concat(subscribed);
            // Replacing each folder's own separator with '/' lets callers write "a/b" whatever the
            // server uses; Distinct removes names that appear in both lists.
            string[] names = [.. folders.Select(folder => folder.FullName.Replace(folder.DirectorySeparator, '/')).Distinct()];
            if (matches(names))
                break;
            // The deadline is checked only after matching, so the last fetch still gets its
            // chance. The timeout lists the names last seen.
            if (DateTime.UtcNow > stop)
                throw new TimeoutException("The server's folders: " + string.Join(", ", names));
        }
        await imap.DisconnectAsync(true);
    }

    /// <summary>An open list's rows as the Host's lists/changed batches leave them.</summary>
    private sealed class ListModel(HostProcess host, int listId)
    {
        public List<JsonElement> Rows { get; private set; } = [];

        /// <summary>
        /// First throws when no row's subject contains the text.
        /// </summary>
        public JsonElement Find(string subject) => Rows.First(row => row.GetProperty("kind").GetString() is "conversation" or "message"
            && row.GetProperty("subject").GetString()!.Contains(subject));

        /// <summary>Applies batches until the rows match; fails with the rows when they don't in time.</summary>
        public void Until(Func<bool> matches)
        {
            var stop = DateTime.UtcNow + s_wait;
            // The condition is checked before any batch is taken, so rows that already match
            // return at once.
            while (!matches())
            {
                TimeSpan left = stop - DateTime.UtcNow;
                JsonElement changed;
                try
                {
                    // The remaining time is clamped at zero, so a passed deadline makes Next give
                    // only what is already queued.
                    changed = host.Next("lists/changed", left > TimeSpan.Zero ? left : TimeSpan.Zero);
                }
                catch (TimeoutException timeout)
                {
                    // The timeout carries the current rows, one per line, to show what the list
                    // held when the wait ran out.
                    throw new TimeoutException(string.Join("\n", Rows.Select(row => row.ToString())), timeout);
                }
                // Batches for other lists are consumed here and not kept.
                if (changed.GetProperty("listId").GetInt32() == listId)
                    Apply(changed.GetProperty("batch"));
            }
        }

        /// <summary>
        /// Changes are applied in order, and each index refers to the rows as the previous change
        /// left them. For example, [A,B,C] followed by insert at 1 of [X] gives [A,X,B,C]; a remove
        /// at 2 of count 2 then gives [A,X]. Unknown kinds are skipped.
        /// </summary>
        private void Apply(JsonElement batch)
        {
            foreach (JsonElement change in batch.EnumerateArray())
            {
                switch (change.GetProperty("kind").GetString())
                {
                    case "reset":
                        Rows = [.. change.GetProperty("rows").EnumerateArray()];
                        break;
                    case "insert":
                        Rows.InsertRange(change.GetProperty("index").GetInt32(), change.GetProperty("rows").EnumerateArray());
                        break;
                    case "set":
                        Rows[change.GetProperty("index").GetInt32()] = change.GetProperty("row");
                        break;
                    case "remove":
                        Rows.RemoveRange(change.GetProperty("index").GetInt32(), change.GetProperty("count").GetInt32());
                        break;
                }
            }
        }
    }
}
