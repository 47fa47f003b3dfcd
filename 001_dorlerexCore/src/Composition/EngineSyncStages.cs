/*
 * Implements ISyncStages by running the mail pass, the calendar sync and the tasks sync, each
 * wrapped by CarryOnAsync. Whatever a stage's work does, its task ends normally, so a caller
 * awaiting the stages in turn always reaches the next one.
 */
using Microsoft.Extensions.Logging;

using dorlerex.Core.Common.Sync;

using dorlerex.Core.Features.Calendars.Services;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Core.Features.Tasks.Services;

namespace dorlerex.Core.Composition;

/// <summary>
/// The three stages of the order behind Sync Now, wired to the services that make up each
/// half. Whatever fails or stops is logged and left out; the stage stands either way.
/// </summary>
public sealed class EngineSyncStages : ISyncStages
{
	private readonly MailSyncPass             m_mail;
	private readonly GoogleCalendarService    m_calendars;
	private readonly GoogleTasksService       m_tasks;
	private readonly ILogger<EngineSyncStages> m_logger;

	public EngineSyncStages(
		MailSyncPass              mail,
		GoogleCalendarService     calendars,
		GoogleTasksService        tasks,
		ILogger<EngineSyncStages> logger)
	{
		m_mail      = mail;
		m_calendars = calendars;
		m_tasks     = tasks;
		m_logger    = logger;
	}

	/// <inheritdoc />
	public Task SyncMailAsync(bool asked) => CarryOnAsync("mail", async () =>
	{
		await m_mail.RunAsync();
	});

	/// <inheritdoc />
	public Task SyncCalendarsAsync() => CarryOnAsync("calendars", async () =>
	{
		await m_calendars.SyncAllAsync();
	});

	/// <inheritdoc />
	public Task SyncTasksAsync() => CarryOnAsync("tasks", async () =>
	{
		await m_tasks.SyncAllAsync();
	});

	/// <summary>
	/// Awaits the work and catches every exception, cancellation included, so nothing the work
	/// throws faults or cancels the returned task.
	/// </summary>
	private async Task CarryOnAsync(string half, Func<Task> work)
	{
		try
		{
			await work();
		}
		catch (Exception exception)
		{
			// For example, if the calendar service's SyncAllAsync throws, the warning is logged
			// with Half set to calendars and the stage still completes.
			m_logger.LogWarning(exception, "The {Half} half of a full sync failed", half);
		}
	}
}
