/*
 * What closing the account pools rests on: a close that is cancelled while it waits gives back the
 * slots it already took, and a connection opened while a close runs is still closed by the next one.
 * The connections come from a connector that makes unconnected clients and records when one is let go.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Common.Mail;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Shared.Data.Entities;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging.Abstractions;

public sealed class ImapSessionProviderTests
{
    private readonly Connector m_connector = new();
    private readonly ImapSessionProvider m_sessions;

    public ImapSessionProviderTests() =>
        m_sessions = new ImapSessionProvider(m_connector, TimeProvider.System, NullLogger<ImapSessionProvider>.Instance);

    [Fact]
    public async Task Close_CancelledWhileWaiting_GivesBackTheSlotsItTook()
    {
        var account = new MailAccountEntity { Id = 1 };
        var running = new TaskCompletionSource();
        var work = m_sessions.UseAsync(account, (_, _) => running.Task);
        using var cancel = new CancellationTokenSource();

        var close = m_sessions.CloseAsync(cancel.Token);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => close);
        running.SetResult();
        await work;

        using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await m_sessions.CloseAsync(bounded.Token);
    }

    [Fact]
    public async Task Close_LeavesNoConnectionOpenedWhileItRanOutOfTheNextClose()
    {
        var running = new TaskCompletionSource();
        var work = m_sessions.UseAsync(new MailAccountEntity { Id = 1 }, (_, _) => running.Task);
        var close = m_sessions.CloseAsync();

        await m_sessions.UseAsync(new MailAccountEntity { Id = 2 }, (_, _) => Task.CompletedTask);
        running.SetResult();
        await work;
        await close;
        await m_sessions.CloseAsync();

        Assert.Equal(2, m_connector.Opened.Count);
        Assert.All(m_connector.Opened, client => Assert.True(client.LetGo));
    }

    private sealed class Connector : IImapConnector
    {
        public List<Client> Opened { get; } = [];

        public Task<ImapClient> ConnectImapAsync(MailAccountEntity account, CancellationToken cancellationToken = default)
        {
            var client = new Client();
            lock (Opened)
                Opened.Add(client);
            return Task.FromResult<ImapClient>(client);
        }
    }

    private sealed class Client : ImapClient
    {
        public bool LetGo { get; private set; }

        protected override void Dispose(bool disposing)
        {
            LetGo = true;
            base.Dispose(disposing);
        }
    }
}
