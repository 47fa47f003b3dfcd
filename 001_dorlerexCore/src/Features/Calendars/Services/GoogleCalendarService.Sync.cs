/*
 * The event half of a calendar sweep. A calendar is pulled whole the first time this process sees
 * it: every stored event is indexed, Google's whole window is read, and what Google no longer
 * holds is removed. Google ends that pull with a sync token, which is kept in memory by calendar,
 * so each later sweep asks only for what changed since. A token Google no longer honours (410
 * Gone) is dropped and the calendar is pulled whole again.
 */
using System.Collections.Concurrent;
using System.Net;
using Google;
using Google.Apis.Calendar.v3;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Calendars.Services;

public sealed partial class GoogleCalendarService
{
	/// <summary>
	///   The sync token each calendar's last pull ended on, by
	///   store id. Held for the life of the process, so the first
	///   sweep after a start pulls every calendar whole.
	/// </summary>
	private readonly ConcurrentDictionary<int, string> m_syncTokens = new();

	/// <summary>
	///   Brings one calendar's stored events in line with Google:
	///   only the changes when a sync token is held, else the whole
	///   window.
	/// </summary>
	private async Task SyncEventsAsync(CalendarService service, MailDbContext db, CalendarEntity calendar, IReadOnlyCollection<string> readerAddresses, CancellationToken cancellationToken)
	{
		string? nextSyncToken = null;
		var pulled = false;
		if (m_syncTokens.TryGetValue(calendar.Id, out var syncToken))
		{
			// An incremental pull starts from an empty index; LoadNamedAsync fills it page by page
			// with the rows the changes name.
			try
			{
				nextSyncToken = await PullEventsAsync(service, db, calendar, readerAddresses, new Dictionary<string, CalendarEventEntity>(StringComparer.Ordinal), syncToken, fullSync: false, [], cancellationToken);
				pulled = true;
			}
			catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.Gone)
			{
				// Google refuses an expired token on the first page, before anything is applied;
				// the whole pull below replaces it.
			}
		}

		if (!pulled)
		{
			// A full pull indexes the whole stored set, so every event Google sends lands on its
			// row and every row Google leaves out can be told gone.
			var existing = await LoadWholeAsync(db, calendar, cancellationToken);
			var index = existing.ToDictionary(e => e.GoogleId, StringComparer.Ordinal);
			nextSyncToken = await PullEventsAsync(service, db, calendar, readerAddresses, index, syncToken: null, fullSync: true, existing, cancellationToken);
		}

		// The last events read are still held; the token is kept only once they are written.
		await SaveHeldAsync(db, calendar, cancellationToken);
		if (nextSyncToken is null)
			m_syncTokens.TryRemove(calendar.Id, out _);
		else
			m_syncTokens[calendar.Id] = nextSyncToken;
	}
}
