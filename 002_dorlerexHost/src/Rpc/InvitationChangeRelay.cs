/*
 * Turns each invitation answer change from InvitationAnswerFlow into notices for the shell. Every
 * placement that ShownInvitations reports as covered by the change gets a MessagesChanged notice.
 * If the change has a toast group key, an InvitationsChanged notice is posted as well. The two
 * queues are started before the handler is hooked on, and StopAsync unhooks it before stopping
 * them.
 */
using dorlerex.Core.Common.Calendar;
using dorlerex.Host.Contract;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>Card and toast refreshes in the background. See <see cref="AnswerChange"/>.</summary>
public sealed class InvitationChangeRelay : IHostRelay
{
    private readonly InvitationAnswerFlow m_flow;
    private readonly ShownInvitations m_shown;

    private readonly NotificationQueue<MessagesChanged> m_cards;
    private readonly NotificationQueue<InvitationsChanged> m_toasts;

    public InvitationChangeRelay(
        InvitationAnswerFlow flow,
        ShownInvitations shown,
        ILogger<InvitationChangeRelay> logger)
    {
        m_flow = flow;
        m_shown = shown;

        m_cards = new NotificationQueue<MessagesChanged>(Notifications.MessagesChanged, logger);
        m_toasts = new NotificationQueue<InvitationsChanged>(Notifications.InvitationsChanged, logger);
    }

    public void Start(JsonRpc rpc)
    {
        m_cards.Start(rpc);
        m_toasts.Start(rpc);
        // Subscribing last means OnChanged never posts to a queue that has not been started on
        // this connection.
        m_flow.Changed += OnChanged;
    }

    public async Task StopAsync()
    {
        m_flow.Changed -= OnChanged;
        await m_cards.StopAsync();
        await m_toasts.StopAsync();
    }

    public async ValueTask DisposeAsync()
        => await StopAsync();

    private void OnChanged(AnswerChange change)
    {
        foreach (int placementId in m_shown.PlacementsCovered(change))
            m_cards.Post(new MessagesChanged(placementId));

        // A null toast key means the change has no toast to refresh, so only the cards get
        // notices.
        string? groupKey = change.Toast;
        if (groupKey is not null)
            m_toasts.Post(new InvitationsChanged(groupKey));
    }
}
