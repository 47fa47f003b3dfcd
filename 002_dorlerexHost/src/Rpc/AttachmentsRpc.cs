/*
 * Answers the front end's attachment calls: each method passes a placement id and an attachment
 * index to ReceivedAttachments and turns the result into a contract record. The work goes to
 * RpcAnswers.AnswerAsync as a lambda, together with the logger and the method's own name, so the
 * service is only called when AnswerAsync invokes that lambda.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
namespace dorlerex.Host.Rpc;
/// <summary>
/// I/we serve the attachment methods.
/// </summary>
public sealed class AttachmentsRpc
{
    private readonly ReceivedAttachments m_attachments;
    private readonly ILogger<AttachmentsRpc> m_logger;
    public AttachmentsRpc(ReceivedAttachments attachments, ILogger<AttachmentsRpc> logger)
    {
        m_attachments = attachments;
        m_logger = logger;
    }
    [JsonRpcMethod("attachments/open")]
    public Task<AttachmentOpened> OpenAsync(
        int placementId, int index, CancellationToken cancellationToken) => RpcAnswers.AnswerAsync(m_logger, "attachments/open", async () => new AttachmentOpened(await m_attachments.OpenAsync(placementId, index, cancellationToken)));
    [JsonRpcMethod("attachments/save")]
    public Task<AttachmentSaved> SaveAsync(
        int placementId, int index, string path, CancellationToken cancellationToken) => RpcAnswers.AnswerAsync(m_logger, "attachments/save", async () =>
        {
            (var saved, var reason) = await m_attachments.SaveAsync(placementId, index, path, cancellationToken);
            return new AttachmentSaved(saved, reason);
        });
    /// <summary>
    /// Open wraps the service result in AttachmentOpened as it is, while part converts it with
    /// MessageMapper.ToPart before it goes out.
    /// </summary>
    [JsonRpcMethod("attachments/part")]
    public Task<InlinePart> PartAsync(
        int placementId, int index, CancellationToken cancellationToken) => RpcAnswers.AnswerAsync(m_logger, "attachments/part", async () => MessageMapper.ToPart(await m_attachments.PartAsync(placementId, index, cancellationToken)));
}
