/*
 * Answers a single client request for a locally held draft: the string id is converted with
 * ComposeMapper.ToDraftId, LocalDraftQuery looks it up, and DraftsMapper.ToView shapes the wire
 * view.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;

using Microsoft.Extensions.Logging;

using StreamJsonRpc;

// Lokal liegende Entwürfe: das Lesen eines einzelnen Entwurfs.

namespace dorlerex.Host.Rpc;

public sealed class DraftsRpc(
    LocalDraftQuery                  drafts,
    ILogger<DraftsRpc>              logger)
{
    /// <summary>
    /// A null result from ViewAsync is turned into an InvalidOperationException, so the client
    /// never gets a null view.
    /// </summary>
    [JsonRpcMethod(Protocol.DraftsView)]
    public Task<LocalDraftView> ViewAsync(string draftId, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.DraftsView, async () => DraftsMapper.ToView(
                await drafts.ViewAsync(ComposeMapper.ToDraftId(draftId), cancellationToken)
                    ?? throw new InvalidOperationException("Diese Nachricht liegt nicht mehr auf dem Server. Bitte aktualisieren (F5).")));
}
