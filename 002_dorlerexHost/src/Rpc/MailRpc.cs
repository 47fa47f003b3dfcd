/*
 * Runs the sync the user asks for ("Mail abrufen") and answers with what it brought: a completed
 * run with one summary per account, or superseded when another run took its place. MailSyncPass
 * records the run in SyncStatus and announces the arrivals, as the scheduled runs do.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>The mail methods that work no list: fetching mail now. See <see cref="ListsRpc"/> for the lists.</summary>
public sealed class MailRpc(MailSyncPass sync, ILogger<MailRpc> logger)
{
    private readonly MailSyncPass m_sync = sync;
    private readonly ILogger<MailRpc> m_logger = logger;

    [JsonRpcMethod("mail/sync")]
    public Task<SyncRunAnswer> SyncAsync(CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            m_logger,
            "mail/sync",
            async () => SyncRunMapper.ToAnswer(await m_sync.RunAsync(cancellationToken)));
}
