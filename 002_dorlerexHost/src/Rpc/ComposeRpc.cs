/*
 * Exposes the compose feature to the client over JSON-RPC. Each method is bound to a Protocol
 * name, hands its arguments to one of the injected services and maps the result back to a wire
 * type through ComposeMapper. Every call runs inside RpcAnswers.AnswerAsync with the logger and
 * that name. Seeds for new messages, replies, forwards, opened messages, resumed drafts and
 * signatures come from ComposeSeeds; holding, saving, sending and discarding go through
 * ComposeDrafts. Attachment files go through ComposeFiles and AttachmentOpener, and server copies
 * being written are read from DraftWriteCarrier. Draft ids travel as strings, converted by
 * ComposeMapper.ToDraftId on the way in and ToWireId on the way out.
 */
using System.Collections.Immutable;

using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using ComposeSeed = dorlerex.Host.Contract.ComposeSeed;

using Microsoft.Extensions.Logging;

using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Der Schreibrahmen im Dienst: Stellen der Fenster, Lesen der Entwurfquellen, Signatur, Halten, Speichern,
/// Senden, Dateien hinein, Öffnen, Freigeben und Verwerfen.
/// </summary>
public sealed class ComposeRpc(
    ComposeSeeds             seeds,
    ComposeDrafts            drafts,
    ComposeFiles             files,
    AttachmentOpener         opener,
    DraftWriteCarrier        carrier,
    ILogger<ComposeRpc>      logger)
{
    /// <summary>
    /// Answers with the current value of seeds.WritesInWindow wrapped in an already completed task,
    /// so nothing is awaited.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposePlacement)]
    public Task<ComposePlacement> PlacementAsync() =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposePlacement,
            () => Task.FromResult(new ComposePlacement(seeds.WritesInWindow)));

    /// <summary>
    /// A null arguments dictionary becomes CommandArguments.None, so a plain new message and one
    /// started with command-line values take the same seed path; otherwise CommandLineMapper.ToCore
    /// converts the wire keys and values. A null accountId is passed on unchanged.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeNew)]
    public Task<ComposeSeed> NewAsync(
        int?                                                                         accountId,
        [CommandKeys] IReadOnlyDictionary<string, IReadOnlyList<CommandValue>>?      arguments,
        CancellationToken                                                            cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeNew,
            async () => ComposeMapper.ToSeed(await seeds.NewAsync(
                accountId, arguments is null ? CommandArguments.None : CommandLineMapper.ToCore(arguments), cancellationToken)));

    /// <summary>
    /// The message is named by list id and key; the optional placementId and the all flag go
    /// unchanged to seeds.ReplyAsync.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeReply)]
    public Task<ComposeSeed> ReplyAsync(
        int               listId,
        string            key,
        int?              placementId,
        bool              all,
        CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeReply,
            async () => ComposeMapper.ToSeed(await seeds.ReplyAsync(listId, key, placementId, all, cancellationToken)));

    /// <summary>
    /// Several placement ids can be forwarded in one call, and withAttachments is passed through
    /// unchanged.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeForward)]
    public Task<ComposeSeed> ForwardAsync(
        IReadOnlyList<int> placementIds,
        bool               withAttachments,
        CancellationToken  cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeForward,
            async () => ComposeMapper.ToSeed(await seeds.ForwardAsync(placementIds, withAttachments, cancellationToken)));

    [JsonRpcMethod(Protocol.ComposeForwardAsAttachment)]
    public Task<ComposeSeed> ForwardAsAttachmentAsync(IReadOnlyList<int> placementIds, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeForwardAsAttachment,
            async () => ComposeMapper.ToSeed(await seeds.ForwardAsAttachmentAsync(placementIds, cancellationToken)));

    [JsonRpcMethod(Protocol.ComposeOpen)]
    public Task<ComposeSeed> OpenAsync(int placementId, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeOpen,
            async () => ComposeMapper.ToSeed(await seeds.OpenAsync(placementId, cancellationToken)));

    /// <summary>
    /// Unlike OpenAsync, which takes a numeric placement id, a draft is resumed by its string id,
    /// converted by ComposeMapper.ToDraftId before the lookup.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeResume)]
    public Task<ComposeSeed> ResumeAsync(string draftId, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeResume,
            async () => ComposeMapper.ToSeed(await seeds.ResumeAsync(ComposeMapper.ToDraftId(draftId), cancellationToken)));

    /// <summary>
    /// kind is parsed into a ComposeMode by WireNames.Read, which also gets the parameter name,
    /// while the recipient fields go on as raw strings. The answer type allows a null signature.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeSignature)]
    public Task<string?> SignatureAsync(
        int               accountId,
        string            kind,
        string            to,
        string            cc,
        string            bcc,
        CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeSignature,
            () => seeds.SignatureAsync(accountId, WireNames.Read<ComposeMode>(kind, nameof(kind)), to, cc, bcc, cancellationToken));

    /// <summary>
    /// Holding returns nothing to the client, whereas saving answers with a ComposeAnswer. Both
    /// convert the wire draft with ComposeMapper.ToRequest.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeHold)]
    public Task HoldAsync(ComposeDraft draft, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeHold,
            () => drafts.HoldAsync(ComposeMapper.ToRequest(draft), cancellationToken));

    [JsonRpcMethod(Protocol.ComposeSave)]
    public Task<ComposeAnswer> SaveAsync(ComposeDraft draft, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeSave,
            async () => ComposeMapper.ToAnswer(await drafts.SaveAsync(ComposeMapper.ToRequest(draft), cancellationToken)));

    /// <summary>
    /// Takes a snapshot of carrier.CopiesBeingWritten at the moment of the call and copies each id
    /// into a new list of wire strings. An empty set gives an empty list.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeServerCopies)]
    public Task<IReadOnlyList<string>> ServerCopiesAsync() =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeServerCopies,
            () => Task.FromResult<IReadOnlyList<string>>(
                [.. carrier.CopiesBeingWritten.Select(ComposeMapper.ToWireId),]));

    [JsonRpcMethod(Protocol.ComposeSend)]
    public Task<ComposeSendState> SendAsync(ComposeDraft draft, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeSend,
            async () => ComposeMapper.ToSendState(await drafts.SendAsync(ComposeMapper.ToRequest(draft), cancellationToken)));

    /// <summary>
    /// paths are new files to add; carried are the attachments the client already holds, given with
    /// path, name and media type.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeAttach)]
    public Task<ComposeAttached> AttachAsync(
        string                                     draftId,
        IReadOnlyList<string>                      paths,
        IReadOnlyList<ComposeAttachment>           carried,
        CancellationToken                          cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeAttach, async () =>
            {
                // The carried attachments are rebuilt as ComposeFile records so that
                // ComposeIntake.Take can combine them with the new paths. It yields the files to
                // add and a text that goes back to the client as it is.
                ComposeIntakeAnswer taken = ComposeIntake.Take(
                    paths, [.. carried.Select(file => new ComposeFile(file.Path, file.Name, file.MediaType)),]);

                // Immer laufen lassen, auch wenn nichts hinzukommt.
                IReadOnlyList<ComposeFile> added = await files.CopyInAsync(
                    ComposeMapper.ToDraftId(draftId), taken.Added, cancellationToken);

                // Only the files returned by CopyInAsync are reported back, each with the path,
                // name and media type that ComposeFiles gave it.
                return new ComposeAttached(
                    [.. added.Select(file => new ComposeAttachment(file.Path, file.Name, file.MediaType)),],
                    taken.Text);
            });

    /// <summary>
    /// Takes no cancellation token, because OpenFileAsync gets only the name and path. Its result
    /// is put into words for the client by AttachmentOpenWords.Said together with the file name.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeOpenAttachment)]
    public Task<ComposeOpened> OpenAttachmentAsync(ComposeAttachment file) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeOpenAttachment, async () => new ComposeOpened(AttachmentOpenWords.Said(
                file.Name, await opener.OpenFileAsync(file.Name, file.Path))));

    /// <summary>
    /// Release goes through files and returns nothing, while Discard below goes through drafts and
    /// answers with a ComposeAnswer.
    /// </summary>
    [JsonRpcMethod(Protocol.ComposeRelease)]
    public Task ReleaseAsync(string draftId, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeRelease,
            () => files.ReleaseAsync(ComposeMapper.ToDraftId(draftId), cancellationToken));

    [JsonRpcMethod(Protocol.ComposeDiscard)]
    public Task<ComposeAnswer> DiscardAsync(string draftId, CancellationToken cancellationToken) =>
        RpcAnswers.AnswerAsync(
            logger, Protocol.ComposeDiscard,
            async () => ComposeMapper.ToAnswer(await drafts.DiscardAsync(ComposeMapper.ToDraftId(draftId), cancellationToken)));
}
