/*
 * Only the mail stage takes a flag, asked, which the cycle passes through.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>
/// How a cycle reaches the three services' own syncs without knowing them: mail, the
/// calendars, the tasks — separate calls instead of one aggregate.
/// </summary>
public interface ISyncStages
{
	Task SyncMailAsync(bool asked);
	Task SyncCalendarsAsync();
	Task SyncTasksAsync();
}
