/*
 * The reading, message action, export, attachment and drag-out jobs, driven over the wire from the Host's start as the
 * user interface drives them, against alice's mailbox on the local IMAP server. Each test puts its own messages there
 * by IMAP APPEND under subjects of its own, and looks at the server itself for what the jobs changed.
 */
namespace dorlerex.Tests.Jobs;

using System.Text.Json;
using dorlerex.Tests.Host;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

public sealed class MessageJobTests
{
    /// <summary>
    /// Bound for every wait in these tests: each `host.Next` on a push, each `Until` poll and each
    /// `Lists.Find` give up after this span.
    /// </summary>
    private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(30);

    private static readonly byte[] s_png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    [Fact]
    public async Task Reading_ShowsBodyThreadAndSanitisedHtml_AndMarksReadAfterTheDwell()
    {
        // Eight hex digits that make every subject of this run unique, so searches on the server
        // and in the lists match only this test's messages.
        var tag = Tag();
        var first = Message($"Thread {tag}", new TextPart("plain") { Text = "First in thread" });
        // The Message-Id is set by hand so that the reply's In-Reply-To and References can name
        // it, which puts the two into one conversation of two cards.
        first.MessageId = $"{tag}.1@example.test";
        var reply = Message($"Re: Thread {tag}", new TextPart("plain") { Text = "Reply in thread" });
        reply.InReplyTo = first.MessageId;
        reply.References.Add(first.MessageId);
        // The sender is replaced by an address built from the tag, so it is one the host has never
        // seen: remote content is not allowed yet, but it may be remembered for that sender.
        var fromStranger = Html($"Stranger {tag}");
        fromStranger.From.Clear();
        fromStranger.From.Add(new MailboxAddress("Stranger", $"{tag}@example.test"));
        // All six are appended before the host starts, so its first open of the inbox can hold
        // them; `Find` still waits for the pushes that bring each row.
        await Server.AppendAsync("INBOX", Plain($"Plain {tag}"), Plain($"Glance {tag}"), Html($"Html {tag}"), fromStranger, first, reply);
        await using var host = HostProcess.Start();
        var lists = new Lists(host);
        int listId = await OpenAsync(host, "inbox");

        var plain = lists.Find(listId, $"Plain {tag}");
        var body = await host.CallAsync("messages/bodyText", new { placementId = Placement(plain) });
        Assert.Equal("Hello plain", body.GetProperty("text").GetString()!.Trim());

        // A second list of the same folder, grouped by conversation; its keys belong to that list,
        // so thread lookups use `threads` and not `listId`.
        int threads = await OpenAsync(host, "inbox", conversations: true);
        var thread = await host.CallAsync("messages/conversation", new { listId = threads, key = Key(lists.Find(threads, $"Thread {tag}")) });
        Assert.Equal(2, thread.GetProperty("cards").GetArrayLength());
        var card = (await host.CallAsync("messages/conversation", new { listId = threads, key = Key(lists.Find(threads, $"Stranger {tag}")) }))
            .GetProperty("cards")[0];
        Assert.False(card.GetProperty("remote").GetProperty("allowed").GetBoolean());
        Assert.True(card.GetProperty("remote").GetProperty("canRememberSender").GetBoolean());

        int html = Placement(lists.Find(listId, $"Html {tag}"));
        var document = await host.CallAsync("messages/html", new { placementId = html });
        // The script is gone, while the cid: reference is kept, so the inline image is fetched
        // through messages/part.
        Assert.DoesNotContain("<script", document.GetProperty("html").GetString());
        Assert.Contains("cid:logo@example.test", document.GetProperty("html").GetString());
        Assert.False(document.GetProperty("remoteAllowed").GetBoolean());
        var part = await host.CallAsync("messages/part", new { placementId = html, contentId = "logo@example.test" });
        Assert.Equal(s_png, Convert.FromBase64String(part.GetProperty("base64").GetString()!));

        // With scope "message" the allowance covers this placement only; the change is then pushed
        // as messages/changed.
        var allowed = await host.CallAsync("messages/allowRemote", new { placementId = html, scope = "message" });
        Assert.True(allowed.GetProperty("allowed").GetBoolean());
        // Skips messages/changed pushes until one names this placement, passing over those with a
        // null or other placementId, so the next messages/html is asked only after the change has
        // come through; `Next` throws once `s_wait` passes.
        while (host.Next("messages/changed", s_wait).GetProperty("placementId") is var changed
            && (changed.ValueKind == JsonValueKind.Null || changed.GetInt32() != html)) { }
        Assert.True((await host.CallAsync("messages/html", new { placementId = html })).GetProperty("remoteAllowed").GetBoolean());
        int stranger = Placement(lists.Find(listId, $"Stranger {tag}"));
        // With scope "sender" the allowance is given through the stranger's message and then
        // checked on that same placement.
        await host.CallAsync("messages/allowRemote", new { placementId = stranger, scope = "sender" });
        Assert.True((await host.CallAsync("messages/html", new { placementId = stranger })).GetProperty("remoteAllowed").GetBoolean());

        // One message left at once stays unread; one read long enough is marked read on the server.
        foreach (var key in new[] { Key(lists.Find(listId, $"Glance {tag}")), Key(plain) })
        {
            // Glance is opened first and then left straight away for Plain, which stays open while
            // the server is polled for \Seen.
            await host.CallAsync("reading/opened", new { listId, key });
            Assert.True((await host.CallAsync("reading/shown", new { listId, key })).GetBoolean());
            Assert.True((await host.CallAsync("reading/readable", new { listId, key })).GetBoolean());
        }
        // The server is polled rather than the host, as the mark reaches IMAP only some time after
        // the dwell.
        await Until(() => Server.FlagsAsync("INBOX", $"Plain {tag}"), flags => flags.HasFlag(MessageFlags.Seen));
        // Reading ends only after Plain is marked; Glance is then checked on the server to show it
        // was never marked.
        await host.CallAsync("reading/left");
        Assert.False((await Server.FlagsAsync("INBOX", $"Glance {tag}")).HasFlag(MessageFlags.Seen));

        // The rewrite follows the ui.mail.darkRewrite setting: it is on before the toggle and off
        // after it.
        Assert.True((await host.CallAsync("reading/darkRewrite")).GetBoolean());
        await host.CallAsync("settings/set", new { key = "ui.mail.darkRewrite", value = new { kind = "toggle", on = false } });
        Assert.False((await host.CallAsync("reading/darkRewrite")).GetBoolean());
    }

    [Fact]
    public async Task Actions_ChangeFlagsAndMoveMessagesOnTheServer()
    {
        var tag = Tag();
        await Server.AppendAsync("INBOX", Plain($"Flag {tag}"), Plain($"Archive {tag}"), Plain($"Move {tag}"), Plain($"Trash {tag}"));
        await using var host = HostProcess.Start();
        var lists = new Lists(host);
        int listId = await OpenAsync(host, "inbox");

        // The one key array serves both the flag and the seen call.
        string[] flagged = [Key(lists.Find(listId, $"Flag {tag}"))];
        await host.CallAsync("actions/flag", new { listId, keys = flagged, flagged = true });
        await host.CallAsync("actions/seen", new { listId, keys = flagged, seen = true });
        // HasFlag with the two flags combined holds only when both \Flagged and \Seen are set.
        await Until(() => Server.FlagsAsync("INBOX", $"Flag {tag}"), flags => flags.HasFlag(MessageFlags.Flagged | MessageFlags.Seen));
        await host.CallAsync("actions/flag", new { listId, keys = flagged, flagged = false });
        // Unflagging leaves \Seen in place, so only \Flagged is checked.
        await Until(() => Server.FlagsAsync("INBOX", $"Flag {tag}"), flags => !flags.HasFlag(MessageFlags.Flagged));

        // `MoveAsync` returns once the move's writes are all sent, so the folder can be checked
        // without polling.
        var archived = await MoveAsync(host, "actions/archive", new { listId, keys = new[] { Key(lists.Find(listId, $"Archive {tag}")) } });
        Assert.NotEqual(JsonValueKind.Null, archived.GetProperty("undoId").ValueKind);
        Assert.Equal("Archive", await Server.FolderOfAsync($"Archive {tag}"));
        // Undo is called with no id; the archive is the only move made so far, and the message is
        // expected back in INBOX.
        await host.CallAsync("actions/undo", new { undoId = (int?)null });
        await Until(() => Server.FolderOfAsync($"Archive {tag}"), folder => folder == "INBOX");

        // The junk target is picked by its role, and its target object is sent back to
        // actions/move unchanged.
        var targets = await host.CallAsync("actions/targets");
        var junk = targets.EnumerateArray().Single(target => target.GetProperty("target").TryGetProperty("role", out var role) && role.GetString() == "junk");
        await host.CallAsync("actions/move", new { listId, keys = new[] { Key(lists.Find(listId, $"Move {tag}")) }, target = junk.GetProperty("target") });
        // This move does not go through `MoveAsync`, so the server is polled until the message
        // lies in Junk.
        await Until(() => Server.FolderOfAsync($"Move {tag}"), folder => folder == "Junk");

        // Lists opened once the moves landed, as their rows are keyed by where the messages now lie.
        await MoveAsync(host, "actions/trash", new { listId, keys = new[] { Key(lists.Find(listId, $"Trash {tag}")) } });
        Assert.Equal("Trash", await Server.FolderOfAsync($"Trash {tag}"));
        // The trash list is opened only after the trash write is done, so it holds the message
        // under its key there.
        int trashId = await OpenAsync(host, "trash");
        await MoveAsync(host, "actions/restore", new { listId = trashId, keys = new[] { Key(lists.Find(trashId, $"Trash {tag}")) } });
        Assert.Equal("INBOX", await Server.FolderOfAsync($"Trash {tag}"));

        // A fresh inbox list, opened after the restore, finds the message under its key in INBOX
        // again.
        int inboxId = await OpenAsync(host, "inbox");
        await MoveAsync(host, "actions/trash", new { listId = inboxId, keys = new[] { Key(lists.Find(inboxId, $"Trash {tag}")) } });
        trashId = await OpenAsync(host, "trash");
        string[] trashed = [Key(lists.Find(trashId, $"Trash {tag}"))];
        // The question is only checked to be asked for messages in trash; deleteForever is then
        // called straight away.
        Assert.True((await host.CallAsync("actions/deleteQuestion", new { listId = trashId, keys = trashed })).GetProperty("asked").GetBoolean());
        await host.CallAsync("actions/deleteForever", new { listId = trashId, keys = trashed });
        // Null from `FolderOfAsync` means none of the four folders holds the subject any longer.
        await Until(() => Server.FolderOfAsync($"Trash {tag}"), folder => folder is null);
    }

    [Fact]
    public async Task Files_ExportAttachmentsAndDragOut_WriteTheMessagesBytes()
    {
        var tag = Tag();
        var body = new BodyBuilder { TextBody = "See the file" };
        body.Attachments.Add("notes.txt", "attached bytes"u8.ToArray(), new ContentType("text", "plain"));
        await Server.AppendAsync("INBOX", Message($"Attached {tag}", body.ToMessageBody()));
        await using var host = HostProcess.Start();
        var lists = new Lists(host);
        int listId = await OpenAsync(host, "inbox");
        var row = lists.Find(listId, $"Attached {tag}");
        int placementId = Placement(row);
        // Export and save write into this folder under the host's data directory.
        var files = Directory.CreateDirectory(Path.Combine(host.DataDirectory, "out")).FullName;

        // The answer is the path written; loading it with MimeKit shows it is the whole message.
        var exported = (await host.CallAsync("messages/export", new { placementId, path = Path.Combine(files, "m.eml") })).GetString()!;
        Assert.Equal($"Attached {tag}", (await MimeMessage.LoadAsync(exported)).Subject);

        await host.CallAsync("attachments/open", new { placementId, index = 0 });
        // Opening writes the attachment under its own file name somewhere in the tmp tree; the
        // search over all subfolders together with `Assert.Single` demands exactly one such file.
        var opened = Directory.GetFiles(Path.Combine(host.DataDirectory, "tmp"), "notes.txt", SearchOption.AllDirectories);
        Assert.Equal("attached bytes", File.ReadAllText(Assert.Single(opened)));
        var saved = await host.CallAsync("attachments/save", new { placementId, index = 0, path = Path.Combine(files, "saved.txt") });
        Assert.True(saved.GetProperty("saved").GetBoolean());
        Assert.Equal("attached bytes", File.ReadAllText(Path.Combine(files, "saved.txt")));
        // attachments/part answers with the decoded attachment content as base64.
        var part = await host.CallAsync("attachments/part", new { placementId, index = 0 });
        Assert.Equal("attached bytes"u8.ToArray(), Convert.FromBase64String(part.GetProperty("base64").GetString()!));

        // With a "rows" subject, drag/prepare writes each row's message to a file; with an
        // "attachment" subject it writes the attachment's bytes.
        var rows = await host.CallAsync("drag/prepare", new { subject = new { kind = "rows", listId, keys = new[] { Key(row) } } });
        Assert.Equal($"Attached {tag}", (await MimeMessage.LoadAsync(rows.GetProperty("paths")[0].GetString()!)).Subject);
        var attachment = await host.CallAsync("drag/prepare", new { subject = new { kind = "attachment", placementId, index = 0 } });
        Assert.Equal("attached bytes", File.ReadAllText(attachment.GetProperty("paths")[0].GetString()!));
    }

    [Fact]
    public async Task ActingOnMessagesGoneFromTheServer_IsAnsweredAndReportedAsTakenBack()
    {
        var tag = Tag();
        // The message lies in Archive, so the list opened is the archive and restore is the write
        // tried on it.
        await Server.AppendAsync("Archive", Plain($"Gone {tag}"));
        await using var host = HostProcess.Start();
        var lists = new Lists(host);
        int listId = await OpenAsync(host, "archive");
        string[] gone = [Key(lists.Find(listId, $"Gone {tag}"))];

        // Removed behind the Host's back: the write is refused by the server and taken back.
        await Server.ExpungeAsync("Archive", $"Gone {tag}");
        // The restore call itself does not throw; the server's refusal comes back later as a
        // writes/takenBack push with text.
        await host.CallAsync("actions/restore", new { listId, keys = gone });
        Assert.NotEmpty(host.Next("writes/takenBack", s_wait).GetProperty("text").GetString()!);

        // A row key the list no longer has: a move answers with what it did not do, a flag with an error in words.
        string[] unknown = ["m:999999"];
        // An unknown key makes a move answer without an undo id but with text, rather than fail.
        var nothing = await host.CallAsync("actions/archive", new { listId, keys = unknown });
        Assert.Equal(JsonValueKind.Null, nothing.GetProperty("undoId").ValueKind);
        Assert.NotEmpty(nothing.GetProperty("text").GetString()!);
        // A flag on the unknown key fails as a remote error, whose message has the words checked
        // below.
        var refused = await Assert.ThrowsAsync<StreamJsonRpc.RemoteInvocationException>(
            () => host.CallAsync("actions/flag", new { listId, keys = unknown, flagged = true }));
        Assert.Contains("nicht mehr", refused.Message);
        // An undo id that was never handed out is answered with this text.
        Assert.Equal("Nichts zum Rückgängigmachen.", (await host.CallAsync("actions/undo", new { undoId = 12345 })).GetProperty("text").GetString());
    }

    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens; the first eight are kept.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    private static int Placement(JsonElement row) => row.GetProperty("placementId").GetInt32();

    private static string Key(JsonElement row) => row.GetProperty("key").GetString()!;

    /// <summary>Adds alice's account on the first call and opens one of its folders as a list of messages; the list's id.</summary>
    private static async Task<int> OpenAsync(HostProcess host, string role, bool conversations = false)
    {
        var accounts = await host.CallAsync("accounts/list");
        // The first open in a host adds alice; each later open finds the account and uses the
        // first one listed.
        int accountId = accounts.GetArrayLength() > 0
            ? accounts[0].GetProperty("id").GetInt32()
            : (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        var open = await host.CallAsync("lists/open",
            new { source = new { kind = "account", accountId, role }, filter = (string?)null, conversations });
        return open.GetProperty("state").GetProperty("listId").GetInt32();
    }

    /// <summary>Calls a move and takes the sync/state pushes until the writes it began sending are all done.</summary>
    private static async Task<JsonElement> MoveAsync(HostProcess host, string method, object parameters)
    {
        // Drains sync/state pushes already queued: with a zero wait `Next` throws TimeoutException
        // once none is left, which ends the loop, so stale pushes cannot end the wait below.
        try { while (true) host.Next("sync/state", TimeSpan.Zero); } catch (TimeoutException) { }
        var answer = await host.CallAsync(method, parameters);
        // Returns only when a push with no writes follows one with writes: for writesTotal 0, 2,
        // 1, 0 the first 0 is ignored, 2 sets `sending`, and the last 0 returns; a move that never
        // reports writes makes `Next` time out.
        for (bool sending = false; ;)
        {
            int total = host.Next("sync/state", s_wait).GetProperty("writesTotal").GetInt32();
            if (total > 0) sending = true;
            else if (sending) return answer;
        }
    }

    /// <summary>Reads the server again and again until what it reads is as wanted, for a bounded time.</summary>
    private static async Task Until<T>(Func<Task<T>> read, Func<T, bool> wanted)
    {
        // The deadline is checked only after a read that is not yet as wanted, so at least one
        // read is always made, and a failure names the last value read.
        var until = DateTime.UtcNow + s_wait;
        T value;
        while (!wanted(value = await read()))
        {
            if (DateTime.UtcNow > until) Assert.Fail($"Still {value} after {s_wait}");
            // Two hundred milliseconds between reads of the server.
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Every plain message has this same body, which the reading test compares after trimming.
    /// </summary>
    private static MimeMessage Plain(string subject) => Message(subject, new TextPart("plain") { Text = "Hello plain" });

    /// <summary>HTML with a script, a remote image and an inline cid: image.</summary>
    private static MimeMessage Html(string subject)
    {
        // The http image is remote content that is blocked until allowed, while the cid: image
        // lies inside the message.
        var body = new BodyBuilder
        {
            HtmlBody = "<p>Hello <b>html</b></p><script>alert(1)</script>" +
                "<img src=\"http://images.example.invalid/track.png\"><img src=\"cid:logo@example.test\">",
        };
        // The Content-Id matches the cid: reference in the HTML, without angle brackets.
        body.LinkedResources.Add("logo.png", s_png, new ContentType("image", "png")).ContentId = "logo@example.test";
        return Message(subject, body.ToMessageBody());
    }

    /// <summary>
    /// Every test message is from Bob to Alice; callers change From where they need another sender.
    /// </summary>
    private static MimeMessage Message(string subject, MimeEntity body) => new()
    {
        From = { new MailboxAddress("Bob", "bob@example.test") },
        To = { new MailboxAddress("Alice", "alice@example.test") },
        Subject = subject,
        Body = body,
    };

    /// <summary>The rows of every open list, kept as the lists/changed pushes change them.</summary>
    private sealed class Lists(HostProcess host)
    {
        /// <summary>
        /// Rows by listId, built up from every lists/changed push, whichever list it is for.
        /// </summary>
        private readonly Dictionary<int, List<JsonElement>> m_rows = [];

        /// <summary>The row whose subject has that in it, waiting for the pushes to bring it.</summary>
        public JsonElement Find(int listId, string subject)
        {
            // One deadline for the whole search, however many pushes come in.
            var until = DateTime.UtcNow + s_wait;
            var wait = TimeSpan.Zero;
            while (true)
            {
                JsonElement changed;
                try
                {
                    // With a zero wait this only takes pushes already queued; with a longer wait
                    // it blocks for the next one.
                    changed = host.Next("lists/changed", wait);
                }
                catch (TimeoutException) when (wait == TimeSpan.Zero)
                {
                    // Every change pushed so far is in: the row is there, or the next change is waited for.
                    var found = Of(listId).Where(row => row.TryGetProperty("subject", out var s) && s.GetString()!.Contains(subject));
                    if (found.Any()) return found.First();
                    // Not found yet: the next round waits out the rest of the deadline for one
                    // more push.
                    wait = until - DateTime.UtcNow;
                    continue;
                }
                // After a push the wait goes back to zero, so the pushes still queued are applied
                // before the rows are searched again.
                wait = TimeSpan.Zero;
                // Every push is applied to its own list, so rows of other lists are kept for later
                // calls to `Find`.
                var rows = Of(changed.GetProperty("listId").GetInt32());
                foreach (var change in changed.GetProperty("batch").EnumerateArray())
                {
                    // A change without an index counts as index 0; a reset has none.
                    int index = change.TryGetProperty("index", out var at) ? at.GetInt32() : 0;
                    switch (change.GetProperty("kind").GetString())
                    {
                        // A reset replaces the whole list with its rows.
                        case "reset": rows.Clear(); rows.AddRange(change.GetProperty("rows").EnumerateArray()); break;
                        case "insert": rows.InsertRange(index, change.GetProperty("rows").EnumerateArray()); break;
                        case "set": rows[index] = change.GetProperty("row"); break;
                        // Removes `count` rows from `index` on: index 2 with count 3 drops rows 2,
                        // 3 and 4; kinds not named here are ignored.
                        case "remove": rows.RemoveRange(index, change.GetProperty("count").GetInt32()); break;
                    }
                }
            }
        }

        /// <summary>
        /// A list seen for the first time starts empty and is stored, so later changes add to that
        /// same list.
        /// </summary>
        private List<JsonElement> Of(int listId) => m_rows.TryGetValue(listId, out var rows) ? rows : m_rows[listId] = [];
    }

    /// <summary>Alice's mailbox as seen straight on the server.</summary>
    private static class Server
    {
        /// <summary>
        /// `FolderOfAsync` searches only these folders, in this order, and answers with the first
        /// that matches.
        /// </summary>
        private static readonly string[] s_folders = ["INBOX", "Archive", "Junk", "Trash"];

        public static Task AppendAsync(string folder, params MimeMessage[] messages) => UseAsync(async imap =>
        {
            foreach (var message in messages)
                await imap.GetFolder(folder).AppendAsync(message);
            // The zero only fits `UseAsync`'s result type and is not used.
            return 0;
        });

        /// <summary>The flags of the message of that subject in the folder.</summary>
        public static Task<MessageFlags> FlagsAsync(string folder, string subject) => UseAsync(async imap =>
        {
            var mailbox = imap.GetFolder(folder);
            await mailbox.OpenAsync(FolderAccess.ReadOnly);
            var uids = await mailbox.SearchAsync(SearchQuery.SubjectContains(subject));
            var summary = await mailbox.FetchAsync(uids, MessageSummaryItems.Flags);
            // `Single` throws unless exactly one message matches, which the tagged subjects
            // ensure.
            return summary.Single().Flags!.Value;
        });

        /// <summary>The folder holding the message of that subject; null when none does.</summary>
        public static Task<string?> FolderOfAsync(string subject) => UseAsync(async imap =>
        {
            foreach (var name in s_folders)
            {
                var folder = imap.GetFolder(name);
                await folder.OpenAsync(FolderAccess.ReadOnly);
                // The search matches the subject anywhere in it, so the tag alone tells the
                // messages apart.
                if ((await folder.SearchAsync(SearchQuery.SubjectContains(subject))).Count > 0) return name;
            }
            return (string?)null;
        });

        public static Task ExpungeAsync(string folder, string subject) => UseAsync(async imap =>
        {
            var mailbox = imap.GetFolder(folder);
            await mailbox.OpenAsync(FolderAccess.ReadWrite);
            var uids = await mailbox.SearchAsync(SearchQuery.SubjectContains(subject));
            // The messages are marked \Deleted and then only those UIDs are expunged, so nothing
            // else in the folder is removed.
            await mailbox.AddFlagsAsync(uids, MessageFlags.Deleted, true);
            await mailbox.ExpungeAsync(uids);
            return 0;
        });

        private static async Task<T> UseAsync<T>(Func<ImapClient, Task<T>> use)
        {
            // Each call opens its own connection through `Accounts.ImapAsync` and disconnects
            // cleanly after; if `use` throws, the connection is left to be disposed.
            using var imap = await Accounts.ImapAsync();
            var answer = await use(imap);
            await imap.DisconnectAsync(true);
            return answer;
        }
    }
}
