namespace dorlerex.Tests.Jobs;

using System.Text.Json;
using dorlerex.Tests.Host;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Xunit.Abstractions;

public sealed class ComposeJobTests(ITestOutputHelper output)
{
    private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task Explore()
    {
        await using var host = HostProcess.Start();
        async Task<JsonElement> Call(string method, object? p = null)
        {
            try
            {
                var r = await host.CallAsync(method, p);
                output.WriteLine($"{method} => {r}");
                return r;
            }
            catch (Exception e)
            {
                output.WriteLine($"{method} !! {e.GetType().Name}: {e.Message}");
                return default;
            }
        }
        try
        {
            var id = (await Accounts.AddAliceAsync(host)).GetProperty("id").GetInt32();
            var subject = $"draft-{Guid.NewGuid():N}";
            var seed = await Call("compose/new", new { accountId = (int?)id, arguments = (object?)null });
            var draftId = seed.GetProperty("draftId").GetString();
            object Draft(string text, object[] attachments) => new
            {
                draftId, accountId = id, to = "bob@example.test", cc = "", bcc = "",
                subject, format = "plain", html = "", text, attachments,
                inReplyTo = (string?)null, references = Array.Empty<string>(), forwardedMessageIds = Array.Empty<string>(),
            };
            await Call("compose/hold", new { draft = Draft("Erster Stand", []) });
            await Call("drafts/view", new { draftId });
            await Call("compose/resume", new { draftId });
            var file = Path.Combine(host.DataDirectory, "..", $"notes-{Guid.NewGuid():N}.txt");
            File.WriteAllText(file, "Notizen");
            var attached = await Call("compose/attach", new { draftId, paths = new[] { file }, carried = Array.Empty<object>() });
            var added = attached.GetProperty("added")[0];
            await Call("compose/openAttachment", new { file = added });
            await Call("compose/openAttachment", new { file = new { path = file, name = "x.bat", mediaType = "text/plain" } });
            var attachments = new object[] { new { path = added.GetProperty("path").GetString(), name = added.GetProperty("name").GetString(), mediaType = added.GetProperty("mediaType").GetString() } };
            await Call("compose/save", new { draft = Draft("Zweiter Stand", attachments) });
            await Call("compose/serverCopies");
            for (var i = 0; i < 2; i++)
            {
                try { output.WriteLine("serverCopy: " + host.Next("compose/serverCopy", TimeSpan.FromSeconds(15))); } catch (Exception e) { output.WriteLine(e.Message); }
            }
            output.WriteLine("server draft: " + (await FindAsync("alice", "Drafts", subject))?.TextBody);
            await Call("drafts/view", new { draftId });
            await Call("compose/discard", new { draftId });
            await Task.Delay(3000);
            output.WriteLine("server draft after discard: " + (await FindAsync("alice", "Drafts", subject, TimeSpan.FromSeconds(1)))?.TextBody);
            await Call("drafts/view", new { draftId });
            await Call("compose/release", new { draftId });
            output.WriteLine("folder: " + Directory.Exists(Path.GetDirectoryName(added.GetProperty("path").GetString())));
        }
        finally
        {
            output.WriteLine(host.Errors);
            await host.StopAsync(s_wait);
            foreach (var log in Directory.GetFiles(host.DataDirectory, "*.log*", SearchOption.AllDirectories))
                output.WriteLine(File.ReadAllText(log));
        }
    }

    /// <summary>Opens a user's mailbox on dovecot.</summary>
    private static async Task<ImapClient> ImapAsync(string user)
    {
        var client = new ImapClient { CheckCertificateRevocation = false };
        await client.ConnectAsync("localhost", 993, SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync($"{user}@example.test", $"{user}-pass");
        return client;
    }

    /// <summary>The message of that subject in the user's folder, waiting for it to arrive; null if it does not.</summary>
    private static async Task<MimeMessage?> FindAsync(string user, string folder, string subject, TimeSpan? wait = null)
    {
        using var client = await ImapAsync(user);
        var until = DateTime.UtcNow + (wait ?? s_wait);
        do
        {
            var mailbox = await client.GetFolderAsync(folder);
            await mailbox.OpenAsync(FolderAccess.ReadOnly);
            var found = await mailbox.SearchAsync(SearchQuery.SubjectContains(subject));
            if (found.Count > 0) return await mailbox.GetMessageAsync(found[0]);
            await mailbox.CloseAsync();
            await Task.Delay(250);
        }
        while (DateTime.UtcNow < until);
        return null;
    }
}
