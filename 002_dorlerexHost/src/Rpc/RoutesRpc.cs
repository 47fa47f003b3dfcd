/*
 * Turns a notification's route string into the list, and optionally the message, the interface
 * should open. The route is resolved to a RouteTarget and each kind gets its own answer. Inbox and
 * message targets consult the shared account scope, and opening a message from another account
 * switches that scope first, which ScopeChangeRelay then reports to the host. Missing messages or
 * events give a Gone answer with a fixed text, and any other target gives Nothing.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>Opening a notification's target - answered with the list and message to show.</summary>
public sealed class RoutesRpc(RouteTargets targets, AccountScope scope, ILogger<RoutesRpc> logger)
{
	private readonly RouteTargets m_targets = targets;
	private readonly AccountScope m_scope = scope;
	private readonly ILogger<RoutesRpc> m_logger = logger;

	/// <summary>
	/// Any target kind not matched below falls to Nothing, so an unknown route opens nothing
	/// instead of failing the request.
	/// </summary>
	[JsonRpcMethod("routes/open")]
	public Task<RouteAnswer> OpenAsync(string route, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"routes/open",
			async () =>
			{
				RouteTarget target = await m_targets.ResolveAsync(route, cancellationToken);

				switch(target)
				{
					case RouteTarget.Inbox:
						return await InboxAsync(cancellationToken);
					case RouteTarget.Message message:
						return await MessageAsync(message, cancellationToken);
					case RouteTarget.Gone:
						return new RouteAnswer.Gone("Die Nachricht liegt nicht mehr vor.");
					case RouteTarget.Event timedEvent:
						// An event answer carries the id and date straight through and leaves the
						// account scope untouched.
						return new RouteAnswer.Event(timedEvent.EventId, timedEvent.Date);
					case RouteTarget.EventGone:
						return new RouteAnswer.Gone("Der Termin ist nicht mehr da.");
					default:
						return new RouteAnswer.Nothing();
				}
			}
		);

	/// <summary>The inbox of the scoped account, or the unified inbox without a scope.</summary>
	private async Task<RouteAnswer> InboxAsync(CancellationToken cancellationToken)
	{
		string inbox = WireNames.Of(MailFolderRole.Inbox);
		// With scope 3 the answer is Account(3, inbox); with no scope it is the unified inbox.
		ListSource source = await m_scope.GetAsync(cancellationToken) is { } accountId
			? new ListSource.Account(accountId, inbox)
			: new ListSource.Unified(inbox);

		return new RouteAnswer.List(source, null, null);
	}

	/// <summary>An inbox message opens in the unified inbox when no account is scoped; otherwise in its account's own folder, switching the scope to that account first.</summary>
	private async Task<RouteAnswer> MessageAsync(RouteTarget.Message message, CancellationToken cancellationToken)
	{
		int? scopeId = await m_scope.GetAsync(cancellationToken);
		// No scope and an inbox message gives the unified list; no scope and a message in another
		// folder role falls through, and since null differs from any account id the scope is set
		// to the message's account.
		bool listed = scopeId is null && message.Folder.Role == MailFolderRole.Inbox;

		if(listed)
		{
			return new RouteAnswer.List(
				new ListSource.Unified(WireNames.Of(MailFolderRole.Inbox)),
				message.PlacementId,
				message.ThreadId
			);
		}

		if(scopeId != message.Folder.AccountId)
		{
			// Set only when it differs, so opening a message of the account already scoped leaves
			// the scope as it is.
			await m_scope.SetAsync(message.Folder.AccountId, cancellationToken);
		}

		// The scope is already switched when this answer is returned, so the list it names belongs
		// to the account now in scope.
		return new RouteAnswer.List(FolderMapper.SourceOf(message.Folder.Scope), message.PlacementId, message.ThreadId);
	}
}
