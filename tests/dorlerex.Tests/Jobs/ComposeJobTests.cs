/*
 * The compose jobs, driven over the wire from the Host's start as the user interface drives them, with alice's account
 * on the local dovecot and postfix: writing and sending (read back from bob's inbox and alice's Sent folder over IMAP),
 * the test profile's recipient guard, replies and forwards, drafts here and on the server, the Outbox, and the
 * recipient line. The mailboxes are shared by every test, so each message carries a subject of its own.
 */
namespace dorlerex.Tests.Jobs;

using System.Text;
using System.Text.Json;
using dorlerex.Core.Common.TestRun;
using dorlerex.Tests.Host;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

/// <summary>
/// No class fixture: each fact starts its own Host and sets the settings it relies on, such as
/// mail.send.hold, itself.
/// </summary>
public sealed class ComposeJobTests
{
    /// <summary>
    /// The default bound for notifications and server searches: 30 seconds.
    /// </summary>
    private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task NewAndSend_DeliversToBob_FilesACopyInSent_AndFollowsTheSendState()
    {
        await using var host = HostProcess.Start();
        // The signature goes on replies but not on forwards, and only on mail to recipients
        // outside the account's domain.
        var id = (await AddAliceAsync(host, new { text = "Gruß, Alice", onReply = true, onForward = false, externalOnly = true }))
            .GetProperty("id").GetInt32();
        var subject = $"send-{Guid.NewGuid():N}";

        // Compose opens outside a separate window until the setting turns that on.
        Assert.False((await host.CallAsync("compose/placement")).GetProperty("inWindow").GetBoolean());
        await host.CallAsync("settings/set", new { key = "mail.compose.window", value = new { kind = "toggle", on = true } });
        Assert.True((await host.CallAsync("compose/placement")).GetProperty("inWindow").GetBoolean());

        // With accountId null the Host chooses the account; with one account it is this one, as
        // asserted below.
        var seed = await host.CallAsync("compose/new", new
        {
            accountId = (int?)null,
            arguments = new Dictionary<string, object[]>
            {
                ["to"] = [new { kind = "text", text = "bob@example.test" }],
                ["subject"] = [new { kind = "text", text = subject }],
            },
        });
        Assert.Equal("new", seed.GetProperty("mode").GetString());
        Assert.Equal(id, seed.GetProperty("accountId").GetInt32());
        Assert.Equal("bob@example.test", seed.GetProperty("to").GetString());
        Assert.Equal(subject, seed.GetProperty("subject").GetString());

        // The signature is for mail leaving the domain only, and not under forwards.
        Assert.Equal(JsonValueKind.Null, (await SignatureAsync(host, id, "new", "bob@example.test")).ValueKind);
        Assert.Equal("Gruß, Alice", (await SignatureAsync(host, id, "reply", "dana@elsewhere.test")).GetString());
        Assert.Equal(JsonValueKind.Null, (await SignatureAsync(host, id, "forward", "dana@elsewhere.test")).ValueKind);

        // Hold choice "5" delays the send; the queued answer reports it as 5000 ms.
        await host.CallAsync("settings/set", new { key = "mail.send.hold", value = new { kind = "choice", id = "5" } });
        var draftId = seed.GetProperty("draftId").GetString()!;
        var queued = await host.CallAsync("compose/send", new { draft = Draft(draftId, id, "bob@example.test", subject, "Hallo Bob") });

        // The first answer only queues the send; the phase is "waiting" until the hold has passed.
        Assert.Equal("waiting", queued.GetProperty("phase").GetString());
        Assert.Equal(5000, queued.GetProperty("heldMs").GetInt32());
        // Other send states are skipped until this draft reports "sent".
        var sent = NextSendState(host, draftId, "sent");
        Assert.Equal("Gesendet.", sent.GetProperty("text").GetString());
        // Read back from bob's inbox over IMAP; the body is trimmed before comparing.
        Assert.Equal("Hallo Bob", (await FindAsync("bob", "INBOX", subject))?.TextBody?.Trim());
        // A copy of the sent message is filed in alice's Sent folder.
        var filed = await FindAsync("alice", "Sent", subject);
        Assert.Equal("bob@example.test", filed?.To.Mailboxes.Single().Address);
    }

    [Fact]
    public async Task Send_UnderTheTestProfile_RefusesARecipientItDoesNotAllow_NamingIt_AndSendsNothing()
    {
        // A profile file under a path of its own, so parallel runs do not share it.
        var profile = Path.Combine(Path.GetTempPath(), "dorlerex-tests", $"profile-{Guid.NewGuid():N}.json");
        Directory.CreateDirectory(Path.GetDirectoryName(profile)!);
        // "@example.test" allows every address of that domain.
        File.WriteAllText(profile, """{"allowedRecipients":["@example.test"]}""");
        // This Host runs under the test profile, so its sends pass through the recipient guard.
        await using var host = HostProcess.Start(profile);
        var id = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        // Hold "0" sends without a delay, so the refusal follows at once.
        await host.CallAsync("settings/set", new { key = "mail.send.hold", value = new { kind = "choice", id = "0" } });
        var subject = $"refused-{Guid.NewGuid():N}";
        var draftId = (await host.CallAsync("compose/new", new { accountId = (int?)id, arguments = (object?)null }))
            .GetProperty("draftId").GetString()!;

        // One allowed recipient and one outside the profile, in a single "to" field.
        await host.CallAsync("compose/send", new { draft = Draft(draftId, id, "bob@example.test, mallory@elsewhere.test", subject, "Hallo") });

        // The refusal arrives as a send state, not as an exception from compose/send.
        var refused = NextSendState(host, draftId, "refused");
        Assert.Contains("mallory@elsewhere.test", refused.GetProperty("text").GetString());
        // Only the refused address is named; the allowed one is not.
        Assert.DoesNotContain("bob@example.test", refused.GetProperty("text").GetString());
        // The draft stays here to be mended, and neither bob nor the Sent folder got anything.
        Assert.Equal(subject, (await host.CallAsync("drafts/view", new { draftId })).GetProperty("subject").GetString());
        // Bob's inbox is watched for 2 seconds; a zero wait makes FindAsync search Sent only once.
        Assert.Null(await FindAsync("bob", "INBOX", subject, TimeSpan.FromSeconds(2)));
        Assert.Null(await FindAsync("alice", "Sent", subject, TimeSpan.Zero));
        File.Delete(profile);
    }

    [Fact]
    public async Task ReplyAndForward_DeriveFromTheMessage_AndPeopleCompleteFromWhatTheCacheKnows()
    {
        // An original with a Cc, a Message-Id, one References entry, a two-line text body and one
        // text attachment, to check every field that replies and forwards derive.
        var subject = $"original-{Guid.NewGuid():N}";
        var original = new MimeMessage();
        original.From.Add(MailboxAddress.Parse("bob@example.test"));
        original.To.Add(MailboxAddress.Parse("alice@example.test"));
        original.Cc.Add(MailboxAddress.Parse("carol@example.test"));
        original.Subject = subject;
        original.MessageId = $"{Guid.NewGuid():N}@example.test";
        original.References.Add("root@example.test");
        var body = new BodyBuilder { TextBody = "Erste Zeile\nZweite Zeile" };
        body.Attachments.Add("notes.txt", Encoding.UTF8.GetBytes("Notizen"));
        original.Body = body.ToMessageBody();
        // Appended straight over IMAP before the Host starts.
        using (var client = await Accounts.ImapAsync("alice"))
        {
            await client.Inbox.AppendAsync(new AppendRequest(original));
        }
        await using var host = HostProcess.Start();
        var id = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        // RowAsync waits until the synced inbox row of this subject shows up in a list.
        var (listId, row) = await RowAsync(host, id, "inbox", subject);
        var key = row.GetProperty("key").GetString();
        var placementId = row.GetProperty("placementId").GetInt32();

        // The reply names its placement; the reply-all passes a null placementId, leaving the Host
        // to use the list id and row key.
        var reply = await host.CallAsync("compose/reply", new { listId, key, placementId = (int?)placementId, all = false });
        var replyAll = await host.CallAsync("compose/reply", new { listId, key, placementId = (int?)null, all = true });

        // A plain reply goes to the sender only, with an empty Cc; reply-all keeps carol in Cc,
        // and the account's own address is in neither field.
        Assert.Equal(("reply", "bob@example.test", ""),
            (reply.GetProperty("mode").GetString(), reply.GetProperty("to").GetString(), reply.GetProperty("cc").GetString()));
        Assert.Equal(("replyAll", "bob@example.test", "carol@example.test"),
            (replyAll.GetProperty("mode").GetString(), replyAll.GetProperty("to").GetString(), replyAll.GetProperty("cc").GetString()));
        Assert.Equal($"Re: {subject}", replyAll.GetProperty("subject").GetString());
        // The quoted text gets "> " before each line, and the HTML body is quoted in a blockquote.
        Assert.Contains("> Zweite Zeile", reply.GetProperty("text").GetString());
        Assert.Contains("<blockquote>", reply.GetProperty("html").GetString());
        // In-Reply-To is the original's Message-Id; References is the original's References
        // followed by its Message-Id, in that order.
        Assert.Equal(original.MessageId, reply.GetProperty("inReplyTo").GetString());
        Assert.Equal(["root@example.test", original.MessageId], reply.GetProperty("references").EnumerateArray().Select(each => each.GetString()));
        // The reply remembers the placement it answers.
        Assert.Equal(placementId, reply.GetProperty("answeredPlacementId").GetInt32());

        var forward = await host.CallAsync("compose/forward", new { placementIds = new[] { placementId }, withAttachments = true });
        var bare = await host.CallAsync("compose/forward", new { placementIds = new[] { placementId }, withAttachments = false });

        Assert.Equal($"Fwd: {subject}", forward.GetProperty("subject").GetString());
        Assert.Contains("Zweite Zeile", forward.GetProperty("text").GetString());
        // The forward's attachment is a local file the Host wrote, holding the bytes of the
        // original attachment.
        Assert.Equal("Notizen", File.ReadAllText(forward.GetProperty("attachments").EnumerateArray().Single().GetProperty("path").GetString()!));
        Assert.Empty(bare.GetProperty("attachments").EnumerateArray());
        // Even without attachments, the forward records the original's Message-Id.
        Assert.Equal(original.MessageId, bare.GetProperty("forwardedMessageIds").EnumerateArray().Single().GetString());

        // Forwarded as an attachment, the original travels whole as a message/rfc822 part.
        var attached = await host.CallAsync("compose/forwardAsAttachment", new { placementIds = new[] { placementId } });
        // A single attachment, the whole original.
        var file = attached.GetProperty("attachments").EnumerateArray().Single();
        Assert.Equal("message/rfc822", file.GetProperty("mediaType").GetString());
        await host.CallAsync("settings/set", new { key = "mail.send.hold", value = new { kind = "choice", id = "0" } });
        var draftId = attached.GetProperty("draftId").GetString()!;
        // Sent with the rfc822 file as its only attachment, under the "Fwd:" subject the Host
        // derived.
        await host.CallAsync("compose/send", new
        {
            draft = Draft(draftId, id, "bob@example.test", attached.GetProperty("subject").GetString()!, "Siehe Anhang",
                [new { path = file.GetProperty("path").GetString(), name = file.GetProperty("name").GetString(), mediaType = "message/rfc822" }]),
        });
        NextSendState(host, draftId, "sent");
        // Read back from bob's inbox, the single attachment must still be a message/rfc822 part.
        var part = (await FindAsync("bob", "INBOX", $"Fwd: {subject}"))?.Attachments.Single();
        Assert.True(part?.ContentType.IsMimeType("message", "rfc822"));
        // InnerOf reads the carried message whichever MIME shape the part came in.
        Assert.Equal(original.MessageId, InnerOf(part!).MessageId);

        // "caro" completes to carol, who only appeared in the Cc of the synced message.
        var people = await host.CallAsync("people/complete", new { text = "caro", limit = 5 });
        Assert.Contains(people.EnumerateArray(), person => person.GetProperty("address").GetString() == "carol@example.test");
    }

    [Fact]
    public async Task Drafts_HeldHere_SavedToTheServer_Resumed_WithFilesAttachedAndReleased_AndDiscardedBothPlaces()
    {
        await using var host = HostProcess.Start();
        var id = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        var subject = $"draft-{Guid.NewGuid():N}";
        var draftId = (await host.CallAsync("compose/new", new { accountId = (int?)id, arguments = (object?)null }))
            .GetProperty("draftId").GetString()!;

        // Hold keeps the draft on this machine; nothing is sent or written to the server.
        await host.CallAsync("compose/hold", new { draft = Draft(draftId, id, "bob@example.test", subject, "Erster Stand") });
        // The draft card shows recipients behind "An: ".
        var card = await host.CallAsync("drafts/view", new { draftId });
        // Resuming reopens the same draft id in mode "draft" with its subject and text.
        var resumed = await host.CallAsync("compose/resume", new { draftId });

        Assert.Equal(("An: bob@example.test", "Erster Stand"), (card.GetProperty("recipients").GetString(), card.GetProperty("text").GetString()));
        Assert.Equal(("draft", draftId, subject),
            (resumed.GetProperty("mode").GetString(), resumed.GetProperty("draftId").GetString(), resumed.GetProperty("subject").GetString()));
        Assert.Equal("Erster Stand", resumed.GetProperty("text").GetString());

        // The picked file lies outside the data directory, so the copy the Host makes can be told
        // apart from it.
        var picked = Path.Combine(host.DataDirectory, "..", $"notes-{Guid.NewGuid():N}.txt");
        File.WriteAllText(picked, "Notizen");
        // The second path does not exist: the readable file is copied into the data directory, and
        // the missing one only yields a message.
        var attach = await host.CallAsync("compose/attach", new { draftId, paths = new[] { picked, picked + ".gone" }, carried = Array.Empty<object>() });
        var copy = attach.GetProperty("added").EnumerateArray().Single();
        var copyPath = copy.GetProperty("path").GetString()!;
        Assert.StartsWith(host.DataDirectory, copyPath);
        Assert.Equal("Notizen", File.ReadAllText(copyPath));
        Assert.Contains("lässt sich nicht lesen", attach.GetProperty("text").GetString());
        // Attaching nothing while carrying the copy gives no message (text null).
        var nothing = await host.CallAsync("compose/attach", new { draftId, paths = Array.Empty<string>(), carried = new[] { copy } });
        Assert.Equal(JsonValueKind.Null, nothing.GetProperty("text").ValueKind);
        // A text attachment opens without the refusal about programs.
        var opened = await host.CallAsync("compose/openAttachment", new { file = copy });
        Assert.DoesNotContain("Programm", opened.GetProperty("text").ToString());
        // The same copy under the name run.bat is refused, so the check goes by the file name, not
        // by the media type or the contents.
        var refused = await host.CallAsync("compose/openAttachment", new { file = new { path = copyPath, name = "run.bat", mediaType = "text/plain" } });
        Assert.Equal("\"run.bat\" ist ein Programm und wird nicht geöffnet. Speichern geht.", refused.GetProperty("text").GetString());

        var files = new object[] { new { path = copyPath, name = copy.GetProperty("name").GetString(), mediaType = "text/plain" } };
        // Saving writes the draft with its attachment to the server's Drafts folder.
        var saved = await host.CallAsync("compose/save", new { draft = Draft(draftId, id, "bob@example.test", subject, "Zweiter Stand", files) });
        Assert.Equal("Als Entwurf gesichert.", saved.GetProperty("text").GetString());
        // Two serverCopy notifications for this draft: the write starting (writing true), then the
        // write ended (writing false).
        Assert.True(NextServerCopy(host, draftId).GetProperty("writing").GetBoolean());
        Assert.False(NextServerCopy(host, draftId).GetProperty("writing").GetBoolean());
        // Once the write has ended, the draft id is not listed by compose/serverCopies.
        Assert.DoesNotContain(draftId, (await host.CallAsync("compose/serverCopies")).EnumerateArray().Select(each => each.GetString()));
        // The server copy holds the second text and the attachment under the copy's name.
        var onServer = await FindAsync("alice", "Drafts", subject);
        Assert.Equal("Zweiter Stand", onServer?.TextBody?.Trim());
        Assert.Equal(copy.GetProperty("name").GetString(), onServer?.Attachments.Single().ContentDisposition?.FileName);

        // A file attached since the save is let go; the one the draft holds stays.
        var second = Path.ChangeExtension(picked, ".md");
        File.WriteAllText(second, "Mehr");
        // The saved file is carried and a new one is added; [0] is the copy the Host made of the
        // .md file.
        var later = (await host.CallAsync("compose/attach", new { draftId, paths = new[] { second }, carried = files }))
            .GetProperty("added")[0].GetProperty("path").GetString()!;
        // The picked .md file is deleted right away; only the Host's copy matters below.
        File.Delete(second);
        // Release lets go of the file attached since the save and keeps the one the saved draft
        // holds.
        await host.CallAsync("compose/release", new { draftId });
        Assert.False(File.Exists(later));
        Assert.True(File.Exists(copyPath));

        // Discarding answers with a null draftId and removes the draft here and on the server.
        var discarded = await host.CallAsync("compose/discard", new { draftId });
        Assert.Equal(JsonValueKind.Null, discarded.GetProperty("draftId").ValueKind);
        // Viewing a discarded draft fails.
        await Assert.ThrowsAnyAsync<Exception>(() => host.CallAsync("drafts/view", new { draftId }));
        Assert.True(await GoneAsync("alice", "Drafts", subject));
        File.Delete(picked);
    }

    [Fact]
    public async Task Open_TakesUpADraftFromTheServer_AndDiscardTakesItOffTheServer()
    {
        var subject = $"server-draft-{Guid.NewGuid():N}";
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse("alice@example.test"));
        message.To.Add(MailboxAddress.Parse("carol@example.test"));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = "Noch nicht fertig" };
        using (var client = await Accounts.ImapAsync("alice"))
        {
            // The draft goes into Drafts with the \Draft flag before the Host starts, so it
            // arrives only through sync.
            await (await client.GetFolderAsync("Drafts")).AppendAsync(new AppendRequest(message) { Flags = MessageFlags.Draft });
        }
        await using var host = HostProcess.Start();
        var id = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        // Waits for the folder with the drafts role to list the row.
        var (_, row) = await RowAsync(host, id, "drafts", subject);

        // Opening the row takes the server draft up as a compose seed.
        var seed = await host.CallAsync("compose/open", new { placementId = row.GetProperty("placementId").GetInt32() });

        // saved is true because the draft already exists on the server.
        Assert.Equal(("draft", true, "carol@example.test"),
            (seed.GetProperty("mode").GetString(), seed.GetProperty("saved").GetBoolean(), seed.GetProperty("to").GetString()));
        Assert.Equal("Noch nicht fertig", seed.GetProperty("text").GetString()?.Trim());
        // Discarding a draft taken from the server removes it there too.
        await host.CallAsync("compose/discard", new { draftId = seed.GetProperty("draftId").GetString() });
        Assert.True(await GoneAsync("alice", "Drafts", subject));
    }

    [Fact]
    public async Task Send_ThatCannotReachPostfix_WaitsInTheOutbox_AndGoesWhenItCan()
    {
        await using var host = HostProcess.Start();
        // Server settings whose outgoing port (2465) the test counts as unreachable, so every send
        // attempt fails to connect.
        var unreachable = new
        {
            address = "alice@example.test", incomingHost = "localhost", incomingPort = 993, incomingUseSsl = true,
            outgoingHost = "localhost", outgoingPort = 2465, outgoingUseSsl = true, password = "alice-pass",
        };
        // Added with an empty signature, so the body arrives as written.
        var id = (await host.CallAsync("accounts/addImap", new { draft = new { displayName = "Alice", signature = NoSignature, servers = unreachable } }))
            .GetProperty("id").GetInt32();
        await host.CallAsync("settings/set", new { key = "mail.send.hold", value = new { kind = "choice", id = "0" } });
        var subject = $"outbox-{Guid.NewGuid():N}";
        var draftId = (await host.CallAsync("compose/new", new { accountId = (int?)id, arguments = (object?)null }))
            .GetProperty("draftId").GetString()!;

        // With hold "0" the send is tried at once and cannot connect.
        await host.CallAsync("compose/send", new { draft = Draft(draftId, id, "bob@example.test", subject, "Aus dem Postausgang") });

        // The failed send waits in the Outbox with a message saying it goes once connected.
        Assert.Equal("Wird gesendet, sobald dorlerex verbunden ist.", NextSendState(host, draftId, "waiting").GetProperty("text").GetString());
        // The Outbox for all accounts (accountId null), unfiltered and not grouped into
        // conversations.
        var outbox = await host.CallAsync("lists/open", new { source = new { kind = "outbox", accountId = (int?)null }, filter = (string?)null, conversations = (bool?)false });
        Assert.Equal("Postausgang", outbox.GetProperty("title").GetString());
        // The first lists/changed batch after opening must contain the waiting draft's row.
        var rows = host.Next("lists/changed", s_wait).GetProperty("batch")[0].GetProperty("rows").EnumerateArray();
        Assert.Contains(rows, each => each.TryGetProperty("draftId", out var shown) && shown.GetString() == draftId);

        // Restoring the working servers lets the queued send go out without a new compose/send.
        await host.CallAsync("accounts/update", new { accountId = id, update = new { displayName = "Alice", signature = NoSignature, servers = Accounts.Servers() } });

        // Given 90 seconds instead of the default 30.
        NextSendState(host, draftId, "sent", TimeSpan.FromSeconds(90));
        Assert.Equal("Aus dem Postausgang", (await FindAsync("bob", "INBOX", subject))?.TextBody?.Trim());
    }

    [Fact]
    public async Task RecipientLine_AppliesTheChipGestures()
    {
        await using var host = HostProcess.Start();
        // Every chip gesture is one people/line call: an op, the current line state, and an
        // optional text or number.
        Task<JsonElement> Line(string op, object? line, string? text = null, int? number = null) =>
            host.CallAsync("people/line", new { op, line, text, number });
        // State passes the Host's last answer back as the next call's line; a null selection stays
        // null.
        static object State(JsonElement answer) => new
        {
            addresses = answer.GetProperty("addresses"), editAt = answer.GetProperty("editAt").GetInt32(),
            selected = answer.GetProperty("selected").ValueKind == JsonValueKind.Null ? (int?)null : answer.GetProperty("selected").GetInt32(),
        };
        static string[] Addresses(JsonElement answer) => [.. answer.GetProperty("addresses").EnumerateArray().Select(each => each.GetString()!)];

        // Reading the typed text marks "car", the unfinished piece after the last comma, as being
        // edited and asks for completion.
        var read = await Line("read", null, "bob@example.test, car", 1);
        Assert.Equal(("car", true), (read.GetProperty("editing").GetString(), read.GetProperty("wantsHelp").GetBoolean()));

        // Seeding splits the text into chips, drops the repeated bob, and ends with an empty entry
        // to type into.
        var seeded = await Line("seed", null, "bob@example.test, Carol <carol@example.test>, bob@example.test");
        Assert.Equal(["bob@example.test", "Carol <carol@example.test>", ""], Addresses(seeded));
        // "before" describes the chips; the named address shows its display name.
        Assert.Equal("Carol", seeded.GetProperty("before")[1].GetProperty("display").GetString());

        // Edit fills the empty entry; commit turns it into a chip and opens a new empty entry at
        // index 3.
        var edited = await Line("edit", State(seeded), "dana@example.test");
        var committed = await Line("commit", State(edited));
        Assert.Equal(["bob@example.test", "Carol <carol@example.test>", "dana@example.test", ""], Addresses(committed));
        Assert.Equal(3, committed.GetProperty("editAt").GetInt32());

        // Two steps of -1 from the entry being edited at 3 go to 2, then to 1, selecting carol's
        // chip.
        var stepped = await Line("step", State(await Line("step", State(committed), number: -1)), number: -1);
        Assert.Equal(1, stepped.GetProperty("selected").GetInt32());
        Assert.True(stepped.GetProperty("before")[1].GetProperty("selected").GetBoolean());
        // Deselecting clears the selection back to null.
        Assert.Equal(JsonValueKind.Null, (await Line("deselect", State(stepped))).GetProperty("selected").ValueKind);

        // "without" 0 removes chip 0, bob.
        var without = await Line("without", State(committed), number: 0);
        Assert.Equal(["Carol <carol@example.test>", "dana@example.test", ""], Addresses(without));
        // "reopen" 0 takes chip 0 back into editing: editAt 0 holds its text, and the empty
        // trailing entry is gone.
        var reopened = await Line("reopen", State(without), number: 0);
        Assert.Equal((0, "Carol <carol@example.test>"), (reopened.GetProperty("editAt").GetInt32(), reopened.GetProperty("editing").GetString()));
        Assert.Equal(["Carol <carol@example.test>", "dana@example.test"], Addresses(reopened));
    }

    [Fact]
    public async Task Send_WithoutARecipient_IsRefusedBeforeAnythingIsQueued()
    {
        await using var host = HostProcess.Start();
        var id = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
        var draftId = (await host.CallAsync("compose/new", new { accountId = (int?)id, arguments = (object?)null }))
            .GetProperty("draftId").GetString()!;

        // A recipient line of only a space fails the send call itself, with the reason in the
        // exception.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => host.CallAsync("compose/send", new { draft = Draft(draftId, id, " ", "leer", "Hallo") }));

        Assert.Contains("Bitte mindestens einen Empfänger angeben.", refused.Message);
        // No Outbox folder appears, so nothing was queued.
        Assert.DoesNotContain((await host.CallAsync("folders/list", new { accountId = (int?)null })).EnumerateArray(),
            folder => folder.GetProperty("kind").GetString() == "outbox");
    }

    [Fact]
    public void RecipientGuard_RefusesEveryAddressTheProfileDoesNotAllow_OnceEach_AndWithoutAProfileAllowsAll()
    {
        var path = Path.Combine(Path.GetTempPath(), "dorlerex-tests", $"profile-{Guid.NewGuid():N}.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """{"allowedRecipients":["@example.test","dana@elsewhere.test"]}""");
        // The file is deleted right after reading, and the guard is used afterwards, so it does
        // not depend on the file still being there.
        var guard = new RecipientGuard(TestProfile.Read(path));
        File.Delete(path);

        // Allowed: an address in the allowed domain, and the listed address in other letter case.
        guard.Check(["bob@example.test", "DANA@elsewhere.test"]);
        var refused = Assert.Throws<RecipientRefusedException>(() =>
            guard.Check(["bob@example.test", "eve@elsewhere.test", "EVE@elsewhere.test", "bob@example.test.evil", "carol"]));

        // Refused addresses are listed once each, in the order first seen and ignoring case, with
        // the first spelling kept; an address that only contains the domain inside another one is
        // refused, and so is one without any domain.
        Assert.Equal(["eve@elsewhere.test", "bob@example.test.evil", "carol"], refused.Addresses);
        Assert.Contains("eve@elsewhere.test", refused.Message);
        // Without a profile every address is allowed.
        new RecipientGuard(null).Check(["eve@elsewhere.test"]);
    }

    /// <summary>
    /// The signature of an account that should add none.
    /// </summary>
    private static readonly object NoSignature = new { text = "", onReply = false, onForward = false, externalOnly = false };

    /// <summary>Adds alice's account with a signature of its own, as the add-account form does.</summary>
    private static Task<JsonElement> AddAliceAsync(HostProcess host, object signature) =>
        host.CallAsync("accounts/addImap", new { draft = new { displayName = "Alice", signature, servers = Accounts.Servers() } });

    /// <summary>
    /// Cc and Bcc are empty, so only "to" decides whether the mail leaves the domain.
    /// </summary>
    private static Task<JsonElement> SignatureAsync(HostProcess host, int accountId, string kind, string to) =>
        host.CallAsync("compose/signature", new { accountId, kind, to, cc = "", bcc = "" });

    /// <summary>The compose form as the window sends it: plain text, no threading.</summary>
    private static object Draft(string draftId, int accountId, string to, string subject, string text, object[]? attachments = null) => new
    {
        draftId, accountId, to, cc = "", bcc = "", subject, format = "plain", html = "", text,
        attachments = attachments ?? [], inReplyTo = (string?)null, references = Array.Empty<string>(),
        forwardedMessageIds = Array.Empty<string>(),
    };

    /// <summary>The draft's next compose/sendState in that phase, passing over the others.</summary>
    private static JsonElement NextSendState(HostProcess host, string draftId, string phase, TimeSpan? wait = null)
    {
        // One deadline for all notifications; each Next gets what is left of it, never less than
        // zero.
        var until = DateTime.UtcNow + (wait ?? s_wait);
        while (true)
        {
            var state = host.Next("compose/sendState", until - DateTime.UtcNow is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero);
            if (state.GetProperty("draftId").GetString() == draftId && state.GetProperty("phase").GetString() == phase)
            {
                return state;
            }
        }
    }

    /// <summary>
    /// Skips server copies of other drafts; unlike NextSendState, each wait gets the full 30
    /// seconds, with no overall deadline.
    /// </summary>
    private static JsonElement NextServerCopy(HostProcess host, string draftId)
    {
        while (true)
        {
            var copy = host.Next("compose/serverCopy", s_wait);
            if (copy.GetProperty("draftId").GetString() == draftId)
            {
                return copy;
            }
        }
    }

    /// <summary>
    /// Waits for the account's folder of that role to be synced, then opens it as a list until the row of that subject
    /// is in it; the open list's id and the row.
    /// </summary>
    private static async Task<(int ListId, JsonElement Row)> RowAsync(HostProcess host, int accountId, string role, string subject)
    {
        var until = DateTime.UtcNow + s_wait;
        // The folder may not be listed before it is synced, and the row may not be in the first
        // batch, so the loop tries again every 500 ms until the deadline.
        while (DateTime.UtcNow < until)
        {
            var folder = (await host.CallAsync("folders/list", new { accountId })).EnumerateArray()
                .FirstOrDefault(each => each.TryGetProperty("role", out var named) && named.GetString() == role);
            if (folder.ValueKind == JsonValueKind.Object)
            {
                var opened = await host.CallAsync("lists/open", new
                {
                    source = new { kind = "folder", folderId = folder.GetProperty("folderId").GetInt32() }, filter = (string?)null, conversations = (bool?)false,
                });
                var listId = opened.GetProperty("state").GetProperty("listId").GetInt32();
                // Only changes that carry rows are searched for the subject.
                var row = host.Next("lists/changed", s_wait).GetProperty("batch").EnumerateArray()
                    .SelectMany(change => change.TryGetProperty("rows", out var rows) ? rows.EnumerateArray() : Enumerable.Empty<JsonElement>())
                    .FirstOrDefault(each => each.TryGetProperty("subject", out var named) && named.GetString() == subject);
                if (row.ValueKind == JsonValueKind.Object)
                {
                    return (listId, row);
                }
                // The list is closed before trying again, so open lists do not pile up.
                await host.CallAsync("lists/close", new { listId });
            }
            await Task.Delay(500);
        }
        throw new TimeoutException($"No {subject} in the {role} folder within {s_wait}:\n{host.Errors}");
    }

    /// <summary>The message a message/rfc822 part carries, whether it came whole or in base64.</summary>
    private static MimeMessage InnerOf(MimeEntity part)
    {
        // A message/rfc822 part that MimeKit parsed whole comes as a MessagePart.
        if (part is MessagePart whole)
        {
            return whole.Message!;
        }
        // Otherwise it is a plain part whose encoded content is decoded into memory.
        using var decoded = new MemoryStream();
        ((MimePart)part).Content!.DecodeTo(decoded);
        // Rewinds the stream before parsing it.
        decoded.Position = 0;
        return MimeMessage.Load(decoded);
    }

    /// <summary>The message of that subject in the user's folder, waiting at most the given time for it; null if none came.</summary>
    private static async Task<MimeMessage?> FindAsync(string user, string folder, string subject, TimeSpan? wait = null)
    {
        using var client = await Accounts.ImapAsync(user);
        var mailbox = await client.GetFolderAsync(folder);
        var until = DateTime.UtcNow + (wait ?? s_wait);
        while (true)
        {
            // Reopening each round lets the new search see messages delivered since the last one.
            await mailbox.OpenAsync(FolderAccess.ReadOnly);
            var found = await mailbox.SearchAsync(SearchQuery.SubjectContains(subject));
            if (found.Count > 0)
            {
                // The last of the matches is returned if several messages share the subject.
                return await mailbox.GetMessageAsync(found[^1]);
            }
            await mailbox.CloseAsync();
            // A zero wait searches once and returns null on a miss.
            if (DateTime.UtcNow >= until)
            {
                return null;
            }
            await Task.Delay(250);
        }
    }

    /// <summary>Whether the user's folder lets go of every message of that subject within the wait.</summary>
    private static async Task<bool> GoneAsync(string user, string folder, string subject)
    {
        using var client = await Accounts.ImapAsync(user);
        var mailbox = await client.GetFolderAsync(folder);
        var until = DateTime.UtcNow + s_wait;
        while (DateTime.UtcNow < until)
        {
            await mailbox.OpenAsync(FolderAccess.ReadOnly);
            // Messages flagged as deleted but not yet expunged count as gone.
            if ((await mailbox.SearchAsync(SearchQuery.SubjectContains(subject).And(SearchQuery.NotDeleted))).Count == 0)
            {
                return true;
            }
            await mailbox.CloseAsync();
            await Task.Delay(250);
        }
        return false;
    }
}
