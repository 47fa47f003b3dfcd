/*
 * Lets the host read and set the shared account scope; both calls answer with the scope as it then
 * stands.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>The shared account scope, read and set over the connection.</summary>
public sealed class ScopeRpc(AccountScope scope, ILogger<ScopeRpc> logger)
{
	private readonly AccountScope m_scope = scope;
	private readonly ILogger<ScopeRpc> m_logger = logger;

	[JsonRpcMethod("scope/get")]
	public Task<ScopeState> GetAsync(CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"scope/get",
			async () => new ScopeState(await m_scope.GetAsync(cancellationToken))
		);

	[JsonRpcMethod("scope/set")]
	public Task<ScopeState> SetAsync(int? accountId, CancellationToken cancellationToken) =>
		RpcAnswers.AnswerAsync(
			m_logger,
			"scope/set",
			async () =>
			{
				await m_scope.SetAsync(accountId, cancellationToken);

				// Reads the scope back after setting it rather than echoing the argument, so the
				// answer reports the stored value; a null id clears the scope.
				return new ScopeState(await m_scope.GetAsync(cancellationToken));
			}
		);
}
