/*
 * Adds an account of the local test servers to a running Host over the wire, as the user interface's
 * "add account" form does: alice's IMAP (TLS on connect) and submission servers on "localhost", whose
 * certificate the system trusts; and Google accounts under a test profile, against the Google stand-in. Shared by the
 * job tests that need an account.
 */
namespace dorlerex.Tests.Jobs;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using dorlerex.Tests.Host;
using MailKit.Net.Imap;

public static class Accounts
{
    /// <summary>The server form for one of the local mailboxes (alice, bob, carol).</summary>
    public static object Servers(string user = "alice", string? password = null) => new
    {
        address = $"{user}@example.test",
        incomingHost = "localhost",
        incomingPort = 993,
        incomingUseSsl = true,
        outgoingHost = "localhost",
        outgoingPort = 465,
        outgoingUseSsl = true,
        password = password ?? $"{user}-pass",
    };

    /// <summary>A test's own IMAP client, signed in to one of the local mailboxes (the local CA publishes no revocation list).</summary>
    public static async Task<ImapClient> ImapAsync(string user = "alice")
    {
        var imap = new ImapClient { CheckCertificateRevocation = false };
        await imap.ConnectAsync("localhost", 993, true);
        await imap.AuthenticateAsync($"{user}@example.test", $"{user}-pass");
        return imap;
    }

    /// <summary>Adds alice's account through accounts/addImap; the account's summary (its id under "id").</summary>
    public static Task<JsonElement> AddAliceAsync(HostProcess host) => AddAsync(host, "alice");

    /// <summary>Adds one of the local mailboxes through accounts/addImap; the account's summary.</summary>
    public static Task<JsonElement> AddAsync(HostProcess host, string user) =>
        host.CallAsync("accounts/addImap", new
        {
            draft = new
            {
                displayName = char.ToUpperInvariant(user[0]) + user[1..],
                signature = new { text = "", onReply = false, onForward = false, externalOnly = false },
                servers = Servers(user),
            },
        });
}

/// <summary>
/// The Google stand-in on a free loopback port, with a test profile that points a Host at it and names
/// <see cref="Address"/>: the profile's token file bears the access token the stand-in knows an account by. Given
/// <c>tokenHolder</c>, the stand-in knows that token as that other address's, as a Google that signs in someone else.
/// </summary>
public sealed class GoogleStandIn : IAsyncDisposable
{
    public const string Address = "dorlerex.test@gmail.com";
    public const string ClientSecret = """{"installed":{"client_id":"test.apps.googleusercontent.com","client_secret":"test","project_id":"dorlerex-test"}}""";
    private const string Token = "test-access-token";

    private readonly Process m_process;
    private readonly string m_folder;

    private GoogleStandIn(Process process, string folder)
    {
        m_process = process;
        m_folder = folder;
    }

    public string ProfilePath => Path.Combine(m_folder, "profile.json");

    /// <summary>Starts the stand-in with the accounts' data (its --data file) and waits until it answers.</summary>
    public static async Task<GoogleStandIn> StartAsync(JsonObject? data = null, string tokenHolder = Address)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dorlerex-tests", "google-" + Guid.NewGuid().ToString("N"))).FullName;
        var token = new JsonObject
        {
            ["access_token"] = Token, ["token_type"] = "Bearer", ["expires_in"] = 3153600000, ["refresh_token"] = "test-refresh",
            ["IssuedUtc"] = DateTime.UtcNow,
        }.ToJsonString();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "tokens")).FullName, Address + ".json"), token);
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "known")).FullName, tokenHolder + ".json"), token);
        File.WriteAllText(Path.Combine(folder, "data.json"), (data ?? []).ToJsonString());
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        File.WriteAllText(Path.Combine(folder, "profile.json"), $$$"""
            {"allowedRecipients":["@example.test","{{{Address}}}"],"google":{"accounts":["{{{Address}}}"],"tokens":"tokens","endpoint":"http://127.0.0.1:{{{port}}}/"}}
            """);

        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "GoogleStandIn.dll"), "--port", $"{port}",
                     "--tokens", Path.Combine(folder, "known"), "--data", Path.Combine(folder, "data.json") })
        {
            start.ArgumentList.Add(argument);
        }
        var standIn = new GoogleStandIn(Process.Start(start)!, folder);
        using var http = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try
            {
                await http.GetAsync($"http://127.0.0.1:{port}/v1/userinfo");
                return standIn;
            }
            catch (HttpRequestException) when (tries < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>A Host under the profile; <paramref name="withClientSecret"/> puts the client secret in its data folder.</summary>
    public HostProcess StartHost(bool withClientSecret = true) => HostProcess.Start(ProfilePath, data =>
    {
        if (withClientSecret)
        {
            File.WriteAllText(Path.Combine(data, "google_client_secret.json"), ClientSecret);
        }
    });

    public async ValueTask DisposeAsync()
    {
        m_process.Kill(entireProcessTree: true);
        await m_process.WaitForExitAsync();
        m_process.Dispose();
        try { Directory.Delete(m_folder, recursive: true); } catch (IOException) { }
    }
}
