/*
 * Forwards account-scope changes to the host as ScopeState notifications, in the order they
 * happen, through a NotificationQueue; it starts and stops in the same order as ReminderRelay.
 */
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>Account-scope changes, relayed to the host as notifications.</summary>
public sealed class ScopeChangeRelay(AccountScope scope, ILogger<ScopeChangeRelay> logger) : IHostRelay, IAsyncDisposable
{
	private readonly AccountScope m_scope = scope;
	private readonly NotificationQueue<ScopeState> m_queue = new(Notifications.ScopeChanged, logger);

	/// <summary>The relay subscribes only now, on the connection.</summary>
	public void Start(JsonRpc rpc)
	{
		m_queue.Start(rpc);
		m_scope.Changed += OnChanged;
	}

	/// <summary>Subscription first, so nothing is queued once <see cref="StopAsync"/> returned.</summary>
	public async Task StopAsync()
	{
		m_scope.Changed -= OnChanged;

		await m_queue.StopAsync();
	}

	public async ValueTask DisposeAsync()
	{
		await StopAsync();
	}

	private void OnChanged(int? accountId)
	{
		// A null id, meaning no scope, is sent as is; because ScopeState has a member, every
		// change is queued and none is collapsed.
		m_queue.Post(new ScopeState(accountId));
	}
}
