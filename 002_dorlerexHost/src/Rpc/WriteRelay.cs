/*
 * Relays what becomes of queued writes to the shell. From WriteWorker: a write taken back, an
 * account whose writes wait for it to sign in again (worded with the account's address, read
 * through BackgroundWork), and an undone move that left messages in both accounts; for a send
 * write, its landing, deferral or refusal also goes out as the draft's send state. From
 * DraftWriteCarrier: a draft's server copy starting or stopping being written, raised under the
 * carrier's lock, so the handler only enqueues. The five queues are started before the handlers
 * are hooked on, and the handlers are removed before StopAsync stops the queues.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Notifications;
using dorlerex.Core.Common.Writes;
using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Queued writes and the drafts they carry, relayed to the UI as they land, wait or are taken back.
/// </summary>
public sealed class WriteRelay : IHostRelay
{
    private readonly WriteWorker m_writes;
    private readonly DraftWriteCarrier m_drafts;
    private readonly AccountService m_accounts;
    private readonly BackgroundWork m_background;

    private readonly NotificationQueue<WriteTakenBack> m_takenBack;
    private readonly NotificationQueue<WritesWaitingForSignIn> m_signIn;
    private readonly NotificationQueue<WriteLeftInBothAccounts> m_inBoth;
    private readonly NotificationQueue<ComposeServerCopy> m_serverCopies;
    private readonly NotificationQueue<ComposeSendState> m_sends;

    public WriteRelay(
        WriteWorker writes,
        DraftWriteCarrier drafts,
        AccountService accounts,
        BackgroundWork background,
        ILogger<WriteRelay> logger)
    {
        m_writes = writes;
        m_drafts = drafts;
        m_accounts = accounts;
        m_background = background;

        m_takenBack = new NotificationQueue<WriteTakenBack>(Notifications.WriteTakenBack, logger);
        m_signIn = new NotificationQueue<WritesWaitingForSignIn>(Notifications.WritesWaitingForSignIn, logger);
        m_inBoth = new NotificationQueue<WriteLeftInBothAccounts>(Notifications.WriteLeftInBothAccounts, logger);
        m_serverCopies = new NotificationQueue<ComposeServerCopy>(Notifications.ComposeServerCopy, logger);
        m_sends = new NotificationQueue<ComposeSendState>(Notifications.ComposeSendState, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_takenBack.Start(rpc);
        m_signIn.Start(rpc);
        m_inBoth.Start(rpc);
        m_serverCopies.Start(rpc);
        m_sends.Start(rpc);

        m_writes.WriteTakenBack += OnTakenBack;
        m_writes.WriteLanded += OnLanded;
        m_writes.WriteDeferred += OnDeferred;
        m_writes.WritesWaitForSignIn += OnWaitForSignIn;
        m_writes.UndoLeftInBothAccounts += OnLeftInBothAccounts;
        m_drafts.ServerCopyWriting += OnServerCopyWriting;
    }

    public async Task StopAsync()
    {
        m_writes.WriteTakenBack -= OnTakenBack;
        m_writes.WriteLanded -= OnLanded;
        m_writes.WriteDeferred -= OnDeferred;
        m_writes.WritesWaitForSignIn -= OnWaitForSignIn;
        m_writes.UndoLeftInBothAccounts -= OnLeftInBothAccounts;
        m_drafts.ServerCopyWriting -= OnServerCopyWriting;

        await m_takenBack.StopAsync();
        await m_signIn.StopAsync();
        await m_inBoth.StopAsync();
        await m_serverCopies.StopAsync();
        await m_sends.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    private void OnTakenBack(int accountId, IPendingWritePayload payload, string? message)
    {
        // Without a message (taken back because another row landed) the words stand alone;
        // with one, it is quoted after them, as a refused send's state does.
        string words = PendingWriteWords.TakenBack(payload);
        string text = message is null ? words : FailureText.Quoting(FailureText.Reason(words) ?? words, message);
        m_takenBack.Post(new WriteTakenBack(accountId, text));

        if (payload is SendWrite send)
            m_sends.Post(ComposeMapper.ToSendState(SendStateRule.Refused(send.DraftId, message ?? "")));
    }

    private void OnLanded(int accountId, IPendingWritePayload payload)
    {
        if (payload is SendWrite send)
            m_sends.Post(ComposeMapper.ToSendState(SendStateRule.Landed(send.DraftId)));
    }

    private void OnDeferred(int accountId, IPendingWritePayload payload, string reason)
    {
        if (payload is SendWrite send)
            m_sends.Post(ComposeMapper.ToSendState(SendStateRule.Deferred(send.DraftId)));
    }

    private void OnWaitForSignIn(int accountId)
        => m_background.Hold(PostSignInAsync(accountId), "the sign-in notice of account " + accountId);

    private async Task PostSignInAsync(int accountId)
    {
        // The sentence names the account by its address, or by its name where it has none; an
        // account removed meanwhile has nothing left waiting.
        var account = (await m_accounts.GetAccountsAsync()).FirstOrDefault(candidate => candidate.Id == accountId);
        if (account is not null)
        {
            m_signIn.Post(new WritesWaitingForSignIn(
                accountId, PendingWriteWords.WaitingForSignIn(ComposeSender.AddressOf(account))));
        }
    }

    private void OnLeftInBothAccounts(int accountId, int count)
    {
        string subject = count == 1 ? "Die Nachricht" : $"{count} Nachrichten";
        m_inBoth.Post(new WriteLeftInBothAccounts(accountId, count, MailMoveWords.InBothAccounts(subject, count)));
    }

    private void OnServerCopyWriting(Guid draftId, bool writing)
        => m_serverCopies.Post(new ComposeServerCopy(ComposeMapper.ToWireId(draftId), writing));
}
