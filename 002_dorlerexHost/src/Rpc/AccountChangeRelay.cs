/*
 * Relays AccountService's Added, Updated and Removed events and AccountHealth's Changed event to
 * the shell as AccountsChanged notices, each tagged with the reason that matches its event. The
 * queue is started before the handlers are hooked on, and they are removed before StopAsync stops
 * it.
 */
using dorlerex.Core.Common.Sync;
using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Says to the UI that the account list, or the health of an account, has changed.
/// </summary>
public sealed class AccountChangeRelay : IHostRelay
{
    private readonly AccountService m_accounts;
    private readonly AccountHealth m_health;
    private readonly NotificationQueue<AccountsChanged> m_queue;

    public AccountChangeRelay(AccountService accounts, AccountHealth health, ILogger<AccountChangeRelay> logger)
    {
        m_accounts = accounts;
        m_health = health;
        m_queue = new NotificationQueue<AccountsChanged>(Notifications.AccountsChanged, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_queue.Start(rpc);
        m_accounts.Added += OnAdded;
        m_accounts.Updated += OnUpdated;
        m_accounts.Removed += OnRemoved;
        m_health.Changed += OnHealthChanged;
    }

    public async Task StopAsync()
    {
        m_accounts.Added -= OnAdded;
        m_accounts.Updated -= OnUpdated;
        m_accounts.Removed -= OnRemoved;
        m_health.Changed -= OnHealthChanged;
        await m_queue.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    private void OnAdded()
        => m_queue.Post(new AccountsChanged(AccountsChangeReason.Added));

    private void OnUpdated()
        => m_queue.Post(new AccountsChanged(AccountsChangeReason.Updated));

    private void OnRemoved()
        => m_queue.Post(new AccountsChanged(AccountsChangeReason.Removed));

    private void OnHealthChanged()
        => m_queue.Post(new AccountsChanged(AccountsChangeReason.Health));
}
