/*
 * Drives the engine through three calls made in turn: Prepare readies the database, search index
 * and settings, Start launches the sweeps of the last session's leftovers and the long-running
 * services, and shutdown runs QuiesceAsync and then CloseConnectionsAsync. Every shutdown step
 * goes through ShutdownStep.RunAsync with a label, the logger and the caller's token. Each step is
 * awaited before the next begins, so the order written in the methods is the order things stop.
 * The services are handed in from outside and only referenced here; this class creates none of
 * them.
 */
using Microsoft.Extensions.Logging;

using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Data;
using dorlerex.Core.Common.Lifetime;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Common.Sync;

using dorlerex.Core.Common.Calendar;

using dorlerex.Core.Features.CommandLine.Registry;

using dorlerex.Core.Features.Mail.Rendering;
using dorlerex.Core.Features.Mail.Search;
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Composition;

/// The start and the stop of the engine, in one place.
///
/// Prepare runs before anything asks for a service. Start launches the background services and
/// the schedule. QuiesceAsync stops the schedule, the answer follow-up, the draft copy clock and
/// the write worker, lets the background work settle, drains the settings and command writes,
/// and stops the backfill. CloseConnectionsAsync then closes the watching connections and the
/// IMAP sessions.
public sealed class EngineLifetime
{
	private readonly DatabaseMigrator      m_migrator;
	private readonly MailSearchIndex       m_searchIndex;
	private readonly ISettingsStore        m_settings;
	private readonly OpenedAttachmentStore m_openedAttachments;
	private readonly LocalDrafts           m_localDrafts;
	private readonly MailBackfillService   m_backfill;
	private readonly WriteWorker           m_writes;
	private readonly DraftServerCopyClock  m_draftCopies;
	/// <summary>
	/// Receives the sweeps and loads Start launches without awaiting, and the tasks the schedule's event
	/// handlers hand off; its SettleAsync is one of the QuiesceAsync steps.
	/// </summary>
	private readonly BackgroundWork        m_background;
	private readonly StoreWriteQueue       m_storeWrites;
	private readonly ImapSessionProvider   m_sessions;
	private readonly EngineSchedule        m_schedule;
	private readonly InvitationAnswerFlow  m_answers;
	private readonly RemoteContentPolicy   m_remoteContent;
	private readonly AliasStore            m_aliases;
	private readonly MacroStore            m_macros;
	private readonly ILogger<EngineLifetime> m_logger;

	/// Takes the services the start and the stop drive, so the order of shutdown knows them by
	/// name.
	public EngineLifetime(
		DatabaseMigrator                            migrator,
		MailSearchIndex                             searchIndex,
		ISettingsStore                              settings,
		OpenedAttachmentStore                       openedAttachments,
		LocalDrafts                                 localDrafts,
		MailBackfillService                         backfill,
		WriteWorker                                 writes,
		DraftServerCopyClock                        draftCopies,
		BackgroundWork                              background,
		StoreWriteQueue                             storeWrites,
		ImapSessionProvider                         sessions,
		EngineSchedule                              schedule,
		InvitationAnswerFlow                        answers,
		RemoteContentPolicy                         remoteContent,
		AliasStore                                  aliases,
		MacroStore                                  macros,
		ILogger<EngineLifetime>                     logger)
	{
		m_migrator         = migrator;
		m_searchIndex      = searchIndex;
		m_settings         = settings;
		m_openedAttachments = openedAttachments;
		m_localDrafts      = localDrafts;
		m_backfill         = backfill;
		m_writes           = writes;
		m_draftCopies      = draftCopies;
		m_background       = background;
		m_storeWrites      = storeWrites;
		m_sessions         = sessions;
		m_schedule         = schedule;
		m_answers          = answers;
		m_remoteContent    = remoteContent;
		m_aliases          = aliases;
		m_macros           = macros;
		m_logger           = logger;
	}

	/// Everything a service could be handed — the store, the search index, the settings — is
	/// made ready here, before anything asks for it.
	public void Prepare()
	{
		// Runs synchronously, in this order; if the migration throws, Prepare ends before the
		// index or the settings are touched.
		m_migrator.Run();
		m_searchIndex.Ensure();
		m_settings.Load();
	}

	/// Sweeps what the last session left behind and starts the background services and the
	/// schedule.
	public void Start()
	{
		// Last session's attachment copies are swept at the start of every session.
		m_background.Hold(Task.Run(m_openedAttachments.ClearLeftovers), "the attachments the last session opened");
		// Draft folders left by the last session that no longer hold a message.
		m_background.Hold(m_localDrafts.SweepAsync(), "the draft folders no message holds");
		// The stored answers about remote content, per sender and per message.
		m_background.Hold(m_remoteContent.LoadAsync(), "the remote content answers");
		// The stored aliases and macros of the command bar.
		m_background.Hold(m_aliases.LoadAsync(), "the command aliases");
		m_background.Hold(m_macros.LoadAsync(), "the command macros");
		// The backfill first.
		m_backfill.Start();
		// Deferred operations waiting to be sent.
		m_writes.Start();
		// The server-side draft copies' clock.
		m_draftCopies.Start();
		// The clocks, the unread count, and the idle connection.
		m_schedule.Start();
	}

	/// The graceful half of shutdown, every step of which the caller is awaiting: the schedule,
	/// the answer follow-up, the draft copy clock, the write worker, then what is left settled,
	/// the settings and command writes drained, and the backfill stopped.
	public async Task QuiesceAsync(CancellationToken cancellationToken)
	{
		// The only synchronous step, done before anything is awaited: the schedule's event
		// handlers, which hand tasks to m_background, are unhooked here, before the background
		// work is settled further down.
		m_schedule.Stop();

		// The discard parameter lets a method that takes no token fit the same step shape as the
		// others, which pass their StopAsync or DrainAsync method directly.
		await ShutdownStep.RunAsync(m_logger, "the answers to later occurrences",
			_ => m_answers.StopFollowingAnswersAsync(), cancellationToken);
		await ShutdownStep.RunAsync(m_logger, "the draft copy clock", m_draftCopies.StopAsync, cancellationToken);
		await ShutdownStep.RunAsync(m_logger, "the write worker", m_writes.StopAsync, cancellationToken);
		// Comes after the answer follow-up, draft copy clock and write worker are stopped, and
		// before the store writes are drained.
		await ShutdownStep.RunAsync(m_logger, "the background work", m_background.SettleAsync, cancellationToken);
		await ShutdownStep.RunAsync(m_logger, "the settings and command writes", m_storeWrites.DrainAsync,
			cancellationToken);
		// The backfill is the first service Start starts and the last this method stops.
		await ShutdownStep.RunAsync(m_logger, "the backfill", m_backfill.StopAsync, cancellationToken);
	}

	/// The watching connections, then the IMAP sessions.
	public async Task CloseConnectionsAsync(CancellationToken cancellationToken)
	{
		// The watching connections are closed before the IMAP sessions, each as its own labelled
		// step awaited in turn.
		await ShutdownStep.RunAsync(m_logger, "the watching connections", m_schedule.StopWatchingAsync,
			cancellationToken);
		await ShutdownStep.RunAsync(m_logger, "the IMAP sessions", m_sessions.CloseAsync, cancellationToken);
	}
}
