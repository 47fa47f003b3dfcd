/*
 * Prepares drag-out files for the client in one call. The DragSubject chooses between list rows
 * and a single attachment, DragFileService writes the files, and their paths and hint text go back
 * as DragFiles.
 */
using System.Diagnostics;

using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;

using Microsoft.Extensions.Logging;

using StreamJsonRpc;

// Wegtragen: die Dateien für das Ziehen von Listenzeilen oder eines Anhangs entstehen hier, auf dem Rechner selbst.
// Zurückgegeben werden ihre Pfade und ein Hinweistext.

namespace dorlerex.Host.Rpc;

public sealed class DragRpc(
    DragFileService              files,
    ILogger<DragRpc>             logger)
{
    [JsonRpcMethod(Protocol.DragPrepare)]
    public Task<DragFiles> PrepareAsync(DragSubject subject, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.DragPrepare, async () =>
            {
                // Rows are prepared from a list id and its keys, and an attachment from a
                // placement id and its index. Any other DragSubject subtype throws
                // UnreachableException inside the lambda passed to AnswerAsync.
                DragFilesAnswer prepared = subject switch
                {
                    DragSubject.Rows rows => await files.PrepareRowsAsync(rows.ListId, rows.Keys, cancellationToken),
                    DragSubject.Attachment attachment => await files.PrepareAttachmentAsync(
                        attachment.PlacementId, attachment.Index, cancellationToken),
                    _ => throw new UnreachableException($"Unknown drag subject {subject}"),
                };
                // The service answer is copied field by field into the wire type.
                return new DragFiles(prepared.Paths, prepared.Text);
            });
}
