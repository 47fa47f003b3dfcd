/*
 * Routes message actions from the user interface to MailActionService and maps each result to an
 * ActionAnswer through ActionMapper. Messages are addressed by a list id plus a set of string
 * keys, which each method passes on unchanged. These calls use the RpcAnswers.AnswerAsync form
 * that takes no failure message text. Permanent deletion is split into two calls: deleteQuestion
 * asks MailDeleteQuestions what to confirm, and deleteForever carries the deletion out.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using dorlerex.Shared.Data;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

public sealed class ActionsRpc
{
    private readonly MailActionService m_actions;
    /// <summary>
    /// Told about every explicit read or unread marking made through seen, before the flag change
    /// is sent.
    /// </summary>
    private readonly ListReadDwell m_dwell;
    private readonly MailDeleteQuestions m_questions;
    private readonly MailFolderQuery m_folders;
    private readonly ILogger<ActionsRpc> m_logger;

    public ActionsRpc(
        MailActionService actions,
        ListReadDwell dwell,
        MailDeleteQuestions questions,
        MailFolderQuery folders,
        ILogger<ActionsRpc> logger)
    {
        m_actions = actions;
        m_dwell = dwell;
        m_questions = questions;
        m_folders = folders;
        m_logger = logger;
    }

    [JsonRpcMethod("actions/flag")]
    public Task<ActionAnswer> FlagAsync(int listId, IReadOnlyList<string> keys, bool flagged, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/flag",
            async () => ActionMapper.ToAnswer(await m_actions.FlagAsync(listId, keys, MailMessageFlags.Flagged, flagged, cancellationToken)));
    }

    [JsonRpcMethod("actions/seen")]
    public Task<ActionAnswer> SeenAsync(int listId, IReadOnlyList<string> keys, bool seen, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/seen",
            async () =>
            {
                // Called before the flag change and for both values of seen, so the dwell record
                // is updated even when the FlagAsync that follows throws.
                m_dwell.Marked(listId, keys);
                return ActionMapper.ToAnswer(await m_actions.FlagAsync(listId, keys, MailMessageFlags.Seen, seen, cancellationToken));
            });
    }

    [JsonRpcMethod("actions/archive")]
    public Task<ActionAnswer> ArchiveAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/archive",
            async () => ActionMapper.ToAnswer(await m_actions.ArchiveAsync(listId, keys, cancellationToken)));
    }

    [JsonRpcMethod("actions/trash")]
    public Task<ActionAnswer> TrashAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/trash",
            async () => ActionMapper.ToAnswer(await m_actions.TrashAsync(listId, keys, cancellationToken)));
    }

    [JsonRpcMethod("actions/restore")]
    public Task<ActionAnswer> RestoreAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/restore",
            async () => ActionMapper.ToAnswer(await m_actions.RestoreAsync(listId, keys, cancellationToken)));
    }

    [JsonRpcMethod("actions/move")]
    public Task<ActionAnswer> MoveAsync(int listId, IReadOnlyList<string> keys, FolderTarget target, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/move",
            async () => ActionMapper.ToAnswer(await m_actions.FileAsync(listId, keys, ActionMapper.ToTarget(target), cancellationToken)));
    }

    [JsonRpcMethod("actions/targets")]
    public Task<IReadOnlyList<MoveDestination>> TargetsAsync(CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/targets",
            async () =>
            {
                List<MailFolderInfo> folders = await m_folders.GetFoldersAsync(cancellationToken);
                // Reduces the raw folder list to what AddressableFolders.From returns; only those
                // folders become move destinations.
                IReadOnlyList<AddressableFolder> addressable = AddressableFolders.From(folders);
                // The cast gives the collection expression its target type so that the lambda's
                // result matches the declared IReadOnlyList return.
                return (IReadOnlyList<MoveDestination>)[.. addressable.Select(ActionMapper.ToDestination)];
            });
    }

    [JsonRpcMethod("actions/deleteQuestion")]
    public Task<DeleteQuestion> DeleteQuestionAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/deleteQuestion",
            async () => ActionMapper.ToQuestion(await m_questions.AskAsync(listId, keys, cancellationToken)));
    }

    [JsonRpcMethod("actions/deleteForever")]
    public Task<ActionAnswer> DeleteForeverAsync(int listId, IReadOnlyList<string> keys, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/deleteForever",
            async () => ActionMapper.ToAnswer(await m_actions.DeleteForeverAsync(listId, keys, cancellationToken)));
    }

    [JsonRpcMethod("actions/undo")]
    public Task<ActionAnswer> UndoAsync(int? undoId)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "actions/undo",
            async () => ActionMapper.ToAnswer(await m_actions.UndoAsync(undoId)));
    }
}
