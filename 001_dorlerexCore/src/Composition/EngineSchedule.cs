/*
 * Starts and stops the engine's timed and event-driven work: Start subscribes to the
 * sync-finished, list-opened and account-added events, starts the unread watcher and the idle
 * coordinator, then the two clocks. Each event handler passes its task to m_background with a
 * label instead of awaiting it, so the handler returns at once. Stop undoes the start
 * synchronously, while the watching connections are closed separately and asynchronously.
 */
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Sync;

using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Composition;

/// The clocks that start a collection, the collectors themselves, and the watchers that keep
/// the data warm once it is open.
/// <summary>
/// Started once, when the engine starts; stopped on the way out. The watching connections are
/// closed separately, in <see cref="StopWatchingAsync" />.
/// </summary>
public sealed class EngineSchedule
{
	private readonly MailSyncScheduler            m_clock;
	private readonly CalendarReminderScheduler    m_reminders;
	private readonly MailIdleCoordinator          m_watching;
	private readonly UnreadWatcher                m_unread;
	private readonly MailSyncRun                  m_syncRun;
	private readonly MailListSessions             m_lists;
	private readonly AccountService               m_accounts;
	private readonly SyncRunOrder                 m_order;
	private readonly BackgroundWork               m_background;
	/// <summary>
	/// Set by the first Start and never cleared, so the body of Start runs at most once per
	/// instance, even after Stop.
	/// </summary>
	private bool                                  m_started;

	/// Takes everything started on the way up, so the Start and Stop below read in the order
	/// they run.
	public EngineSchedule(
		MailSyncScheduler            clock,
		CalendarReminderScheduler    reminders,
		MailIdleCoordinator          watching,
		UnreadWatcher                unread,
		MailSyncRun                  syncRun,
		MailListSessions             lists,
		AccountService               accounts,
		SyncRunOrder                 order,
		BackgroundWork               background)
	{
		m_clock    = clock;
		m_reminders = reminders;
		m_watching = watching;
		m_unread   = unread;
		m_syncRun  = syncRun;
		m_lists    = lists;
		m_accounts = accounts;
		m_order    = order;
		m_background = background;
	}

	/// Starts everything the engine started, once; a second call does nothing.
	public void Start()
	{
		if (m_started)
			return;
		m_started = true;

		// The handlers are hooked before the watchers and clocks start.
		m_syncRun.Finished       += OnSyncFinished;
		m_lists.Opened           += OnListOpened;
		m_accounts.Added         += OnAccountAdded;
		m_unread.Start();
		m_watching.Start();

		// The clocks last.
		m_clock.Start();
		m_reminders.Start();
	}

	/// The clocks and the unread watcher stop, the handlers are unhooked and the running sync
	/// is cancelled.
	public void Stop()
	{
		// The clocks are disposed rather than stopped, and the handlers are removed before Cancel,
		// so a Finished event raised after that point no longer reaches OnSyncFinished.
		m_clock.Dispose();
		m_reminders.Dispose();
		m_unread.Stop();
		m_syncRun.Finished       -= OnSyncFinished;
		m_lists.Opened           -= OnListOpened;
		m_accounts.Added         -= OnAccountAdded;
		m_syncRun.Cancel();
	}

	/// The watching connections, asked to close.
	public async Task StopWatchingAsync(CancellationToken cancellationToken)
	{
		// Awaited by EngineLifetime.CloseConnectionsAsync, which runs after QuiesceAsync has
		// already called Stop.
		await m_watching.StopAsync(cancellationToken);
	}

	/// <summary>
	/// Each handler starts its task and hands it to m_background with a label describing it, and
	/// never awaits the task itself.
	/// </summary>
	private void OnSyncFinished()      { m_background.Hold(m_watching.ApplyAsync(), "the watched folders after a sync"); }
	private void OnListOpened(MailListScope scope) { m_background.Hold(m_watching.NoteOpenedAsync(scope), "the watched folders after an open"); }
	private void OnAccountAdded()      { m_background.Hold(m_order.RunForNewAccountAsync(), "the first sync of a new account"); }
}
