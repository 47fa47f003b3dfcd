using System.Globalization;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Features.Mail.Rendering;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using RemoteState = dorlerex.Host.Contract.RemoteState;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>The message pane: body text, conversation, HTML, inline parts, remote decisions, export, the read dwell and the dark-rewrite setting.</summary>
public sealed class MessagesRpc(
	MessageBodyService bodies,
	MessageExportService export,
	ConversationReader conversations,
	MessageContent content,
	ListReadDwell dwell,
	ISettingsStore settings,
	ILogger<MessagesRpc> logger
)
{
	/// <summary>
	/// Fields hold the constructor's services unchanged; the class keeps no other state, so
	/// concurrent requests share only what these services share.
	/// </summary>
	private readonly MessageBodyService m_bodies = bodies;
	private readonly MessageExportService m_export = export;
	private readonly ConversationReader m_conversations = conversations;
	private readonly MessageContent m_content = content;
	private readonly ListReadDwell m_dwell = dwell;
	/// <summary>
	/// Read only by reading/darkRewrite; when the setting is absent the answer is true because of
	/// the default passed there.
	/// </summary>
	private readonly ISettingsStore m_settings = settings;
	/// <summary>
	/// Passed to every AnswerAsync call, so a failed request is logged under this class's category
	/// together with its method name.
	/// </summary>
	private readonly ILogger<MessagesRpc> m_logger = logger;

	/// <summary>A message's body text.</summary>
	[JsonRpcMethod("messages/bodyText")]
	public Task<BodyText> BodyTextAsync(int placementId, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"messages/bodyText",
			async () => new BodyText(await m_bodies.GetBodyTextAsync(placementId, cancellationToken))
		);

	/// <summary>The thread around a message.</summary>
	[JsonRpcMethod("messages/conversation")]
	public Task<ConversationView> ConversationAsync(int listId, string key, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"messages/conversation",
			async () => MessageMapper.ToView(await m_conversations.ReadAsync(listId, key, CultureInfo.CurrentCulture, cancellationToken))
		);

	/// <summary>The whole HTML document of a message.</summary>
	[JsonRpcMethod("messages/html")]
	public Task<MessageHtml> HtmlAsync(int placementId, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"messages/html",
			async () => MessageMapper.ToHtml(await m_content.DocumentAsync(placementId, cancellationToken))
		);

	/// <summary>An inline part; null when the document has no such part.</summary>
	[JsonRpcMethod("messages/part")]
	public Task<Contract.InlinePart?> PartAsync(int placementId, string contentId, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"messages/part",
			async () => (await m_content.PartAsync(placementId, contentId, cancellationToken)) is { } part ? MessageMapper.ToPart(part) : null
		);

	/// <summary>Write the message out to a file - the path is returned when it could be written.</summary>
	[JsonRpcMethod("messages/export")]
	public Task<string> ExportAsync(int placementId, string path, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"messages/export",
			"Export fehlgeschlagen",
			async () =>
			{
				// The path is returned only after the write has finished; if it throws, the caller
				// gets an InvalidOperationException with the original as its inner exception
				// instead of a path.
				await m_export.ExportToFileAsync(placementId, path, cancellationToken);
				// Echoes the caller's own path unchanged, so the answer confirms the target rather
				// than naming a new one.
				return path;
			}
		);

	/// <summary>Allow remote content for the given scope.</summary>
	[JsonRpcMethod("messages/allowRemote")]
	public Task<RemoteState> AllowRemoteAsync(int placementId, string scope, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"messages/allowRemote",
			async () => MessageMapper.ToRemote(await m_content.AllowRemoteAsync(placementId, MessageMapper.ToScope(scope), cancellationToken))
		);

	/// <summary>Arm the dwell timer for the message now shown.</summary>
	[JsonRpcMethod("reading/opened")]
	public Task<bool> OpenedAsync(int listId, string key) =>
		RpcAnswers.AnswerAsync(m_logger, "reading/opened", () => Task.FromResult(m_dwell.Opened(listId, key)));

	/// <summary>Whether enough dwell time has passed for the message shown.</summary>
	[JsonRpcMethod("reading/shown")]
	public Task<bool> ShownAsync(int listId, string key, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(m_logger, "reading/shown", () => m_dwell.ShownAsync(listId, key, cancellationToken));

	/// <summary>Whether the message now on screen is readable for the dwell.</summary>
	[JsonRpcMethod("reading/readable")]
	public Task<bool> ReadableAsync(int listId, string key) =>
		RpcAnswers.AnswerAsync(m_logger, "reading/readable", () => Task.FromResult(m_dwell.Readable(listId, key)));

	/// <summary>Forget the dwell timer.</summary>
	[JsonRpcMethod("reading/left")]
	public Task<bool> LeftAsync() =>
		RpcAnswers.AnswerAsync(m_logger, "reading/left", () => Task.FromResult(m_dwell.Left()));

	/// <summary>Whether a displayed dark document is rewritten.</summary>
	[JsonRpcMethod("reading/darkRewrite")]
	public Task<bool> DarkRewriteAsync() =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"reading/darkRewrite",
			() => Task.FromResult(m_settings.GetBool("ui.mail.darkRewrite", fallback: true))
		);
}
