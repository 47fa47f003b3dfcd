/*
 * Forwards reminders the scheduler raises to the host as ReminderDue notifications. Each event is
 * mapped and posted to a NotificationQueue, so the raiser only enqueues and reminders go out in
 * the order they fired. Start starts the pump, then subscribes; StopAsync unsubscribes, then waits
 * for the queue to drain.
 */
using dorlerex.Core.Common.Notifications;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>Reminders that came due, relayed to the host as notifications.</summary>
public sealed class ReminderRelay(CalendarReminderScheduler reminders, ILogger<ReminderRelay> logger)
	: IHostRelay, IAsyncDisposable
{
	private readonly CalendarReminderScheduler m_reminders = reminders;
	private readonly NotificationQueue<ReminderDue> m_queue = new(Notifications.ReminderDue, logger);

	/// <summary>The relay subscribes only now, on the connection.</summary>
	public void Start(JsonRpc rpc)
	{
		m_queue.Start(rpc);
		m_reminders.Reminded += OnReminded;
	}

	/// <summary>Subscription first, so nothing is queued once <see cref="StopAsync"/> returned.</summary>
	public async Task StopAsync()
	{
		m_reminders.Reminded -= OnReminded;

		await m_queue.StopAsync();
	}

	public async ValueTask DisposeAsync()
	{
		// Disposal is stopping; the queue ignores a second stop and removing an absent handler
		// changes nothing.
		await StopAsync();
	}

	private void OnReminded(SystemNotification notification)
	{
		// Mapping runs on the thread that raised the event; only the send is deferred to the pump.
		m_queue.Post(ReminderMapper.ToDue(notification));
	}
}
