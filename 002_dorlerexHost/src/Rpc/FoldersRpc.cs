/*
 * Serves the folder list and folder writes to the client. The list combines the stored folders
 * from MailFolderQuery, unified folders from UnifiedFolderRule and an outbox entry from
 * LocalDraftQuery. Create, rename, move and delete go to MailFolderActionService, and each result
 * is mapped to a FolderWriteAnswer. A delete also has its own question call, which returns a
 * FolderDeleteQuestion.
 */
using System.Collections.Immutable;

using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;

using Microsoft.Extensions.Logging;

using StreamJsonRpc;

// Das Ordnerverzeichnis: die Liste kommt aus der lokalen Ablage, ergänzt um die vereinten Ordner und den Postausgang;
// Anlegen, Umbenennen, Verschieben und Löschen tut der Schreibdienst.

namespace dorlerex.Host.Rpc;

public sealed class FoldersRpc(
    MailFolderQuery          folders,
    LocalDraftQuery          localDrafts,
    MailFolderActionService  writes,
    ILogger<FoldersRpc>     logger)
{
    [JsonRpcMethod(Protocol.FoldersList)]
    public Task<IReadOnlyList<FolderSummary>> ListFoldersAsync(int? accountId, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.FoldersList, async () =>
            {
                // known is read once and used twice: filtered into the listed folders, and passed
                // whole to UnifiedFolderRule.Of.
                List<MailFolderInfo> known = await folders.GetFoldersAsync(cancellationToken);
                // With no account id every folder passes; with one, only that account's folders
                // remain, so an accountId of 2 keeps just the folders whose AccountId is 2.
                IEnumerable<FolderSummary> listed = known
                                                    .Where(folder => !accountId.HasValue || folder.AccountId == accountId)
                                                    .Select(folder => folder.ToSummary());
                // Unified folders appear only in the all-accounts view; asking for a single
                // account gives none.
                IEnumerable<FolderSummary> unified = accountId.HasValue
                    ? []
                    : UnifiedFolderRule.Of(known).Select(entry => entry.ToSummary());
                // The outbox lookup gets the same possibly null accountId, and a null answer
                // leaves the outbox out of the list.
                OutboxFolderEntry? outbox = await localDrafts.OutboxFolderAsync(accountId, cancellationToken);
                IEnumerable<FolderSummary> outboxView = outbox is not null
                    ? [outbox.ToSummary(accountId)]
                    : [];
                // The result order is fixed: unified folders first, then the stored folders, and
                // the outbox last.
                return (IReadOnlyList<FolderSummary>)[.. unified, .. listed, .. outboxView];
            });

    /// <summary>
    /// A null parent stays null through the ?. call. The German text passed to AnswerAsync names
    /// the action that failed, as it does for rename, move and delete.
    /// </summary>
    [JsonRpcMethod(Protocol.FoldersCreate)]
    public Task<FolderWriteAnswer> CreateAsync(
        int? accountId, FolderTarget? parent, string name, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.FoldersCreate, "Anlegen fehlgeschlagen",
            async () => (await writes.CreateAsync(
                accountId, parent?.ToTarget(), name, cancellationToken)).ToAnswer());

    [JsonRpcMethod(Protocol.FoldersRename)]
    public Task<FolderWriteAnswer> RenameAsync(FolderTarget folder, string name, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.FoldersRename, "Umbenennen fehlgeschlagen",
            async () => (await writes.RenameAsync(folder.ToTarget(), name, cancellationToken)).ToAnswer());

    /// <summary>
    /// A null into is passed on as null rather than rejected here.
    /// </summary>
    [JsonRpcMethod(Protocol.FoldersMove)]
    public Task<FolderWriteAnswer> MoveAsync(
        FolderTarget folder, FolderTarget? into, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.FoldersMove, "Verschieben fehlgeschlagen",
            async () => (await writes.MoveAsync(
                folder.ToTarget(), into?.ToTarget(), cancellationToken)).ToAnswer());

    /// <summary>
    /// The question comes from AskToRemoveAsync and is mapped with ToQuestion. Unlike the writes,
    /// AnswerAsync is called here without a failure text.
    /// </summary>
    [JsonRpcMethod(Protocol.FoldersDeleteQuestion)]
    public Task<FolderDeleteQuestion> DeleteQuestionAsync(FolderTarget folder, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.FoldersDeleteQuestion,
            async () => (await writes.AskToRemoveAsync(
                folder.ToTarget(), cancellationToken)).ToQuestion());

    /// <summary>
    /// Deleting uses the same FolderTarget conversion as the question, so both calls name the same
    /// folder.
    /// </summary>
    [JsonRpcMethod(Protocol.FoldersDelete)]
    public Task<FolderWriteAnswer> DeleteAsync(FolderTarget folder, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.FoldersDelete, "Löschen fehlgeschlagen",
            async () => (await writes.RemoveAsync(
                folder.ToTarget(), cancellationToken)).ToAnswer());
}
