/*
 * Mirrors Google Calendar into the local store for every Google-authenticated mail account, and
 * carries out single-event creates, changes and deletes on Google before writing the result
 * locally. Each public entry point wraps its private pool method in Task.Run and hands that task
 * to the background tracker. A sweep walks the accounts one by one. For each account it refreshes
 * the calendar list, then pulls each calendar's events page by page through an index keyed by
 * Google event id, saving every hundred events read. Occurrences of recurring series are collected
 * along the way, and once a calendar's pages are saved, each series' start is read and
 * bulk-written onto its stored occurrences.
 */
using System.Diagnostics;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Sync;

namespace dorlerex.Core.Features.Calendars.Services;

/// <summary>
///   Compares a connected account's stored calendars against
///   Google Calendar and mirrors every change. Each public call runs
///   on the thread pool and is tracked as background work, and the
///   sweep raises Synced once every account has been compared.
/// </summary>
public sealed partial class GoogleCalendarService
{
	/// <summary>
	///   Events asked for a page. A window holding more than one
	///   comes back in several, each on the page token the page
	///   before handed on.
	/// </summary>
	private const int EventPageSize = 2500;

	/// <summary>
	///   Events read and mapped before the store is saved once, so
	///   the apply in flight is written in pieces instead of in one
	///   burst.
	/// </summary>
	private const int EventSaveBatch = 100;

	/// <summary>
	/// Builds a Google CalendarService for an account's email address; every caller disposes the
	/// service it gets.
	/// </summary>
	private readonly CalendarClients m_clients;
	/// <summary>
	/// Yields the addresses for an account id, which the event mapping is given alongside each
	/// event.
	/// </summary>
	private readonly AccountAddresses m_addresses;
	/// <summary>
	/// Every public operation, and each account within a sweep, opens and disposes its own context
	/// from this factory.
	/// </summary>
	private readonly IDbContextFactory<MailDbContext> m_dbFactory;
	private readonly BackgroundWork m_background;

	private readonly ILogger<GoogleCalendarService> m_logger;

	public GoogleCalendarService(CalendarClients clients, AccountAddresses addresses, IDbContextFactory<MailDbContext> dbFactory, BackgroundWork background, ILogger<GoogleCalendarService> logger)
	{
		m_clients = clients;
		m_addresses = addresses;
		m_dbFactory = dbFactory;
		m_background = background;
		m_logger = logger;
	}

	/// <summary>
	///   Fired once every Google account's calendars have been
	///   compared, with Google's own numbers in the store.
	/// </summary>
	public event Action? Synced;

	/// <summary>
	///   Compares every connected Google account's calendars against
	///   Google Calendar. A per-account failure lands on its own
	///   result and the rest still run.
	/// </summary>
	public Task<IReadOnlyList<AccountSyncResult>> SyncAllAsync(CancellationToken cancellationToken = default) =>
		m_background.Track( Task.Run(() => SyncAllOnPoolAsync(cancellationToken), cancellationToken ) );

	/// <summary>
	///   Creates an event on Google Calendar and mirrors it into the
	///   store at once, so the presentation reads it after the action
	///   returns without waiting for the next sweep.
	/// </summary>
	/// <returns> The stored event. </returns>
	public Task<CalendarEventEntity> CreateEventAsync(int calendarId, EventDraft draft, CancellationToken cancellationToken = default) =>
		m_background.Track( Task.Run(() => CreateEventOnPoolAsync(calendarId, draft, cancellationToken), cancellationToken ) );

	/// <summary>
	///   Changes an event on Google Calendar and reads the row back
	///   into the store, so the view a moment later has the new
	///   detail.
	/// </summary>
	/// <returns> The stored event. </returns>
	public Task<CalendarEventEntity> UpdateEventAsync(int eventId, EventDraft draft, CancellationToken cancellationToken = default) =>
		m_background.Track( Task.Run(() => UpdateEventOnPoolAsync(eventId, draft, cancellationToken), cancellationToken ) );

	/// <summary>
	///   Deletes an event from Google Calendar and removes it from
	///   the store at once.
	/// </summary>
	public Task DeleteEventAsync(int eventId, CancellationToken cancellationToken = default) =>
		m_background.Track( Task.Run(() => DeleteEventOnPoolAsync(eventId, cancellationToken), cancellationToken ) );

	private async Task<IReadOnlyList<AccountSyncResult>> SyncAllOnPoolAsync(CancellationToken cancellationToken)
	{
		await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

		var accounts = await db.MailAccounts
			.AsNoTracking()
			.Where(a => a.AuthType == MailAuthType.Google)
			.ToListAsync(cancellationToken);
		m_logger.LogInformation("Syncing calendars for {AccountCount} Google account(s)", accounts.Count);

		var results = new List<AccountSyncResult>();
		// Accounts run one after another, so a slow account delays the ones after it.
		foreach (var account in accounts)
		{
			// An account without EmailHint is named by its id, e.g. "account #7". SyncAccountAsync
			// then throws for it, and the catch below records that as a failed result.
			var name = account.EmailHint ?? $"account #{account.Id}";
			// Any exception from one account is logged and turned into a failed result carrying
			// its message, and the loop goes on with the next account.
			try
			{
				await SyncAccountAsync(account, cancellationToken);
				results.Add(new AccountSyncResult(name, true, null, null));
			}
			catch (Exception ex)
			{
				m_logger.LogError(ex, "Calendar sync failed for account {Account}", name);
				results.Add(new AccountSyncResult(name, false, ex.Message, null));
			}
		}

		m_logger.LogInformation("Synced calendars for {AccountCount} Google account(s) (pool thread {OnPool})", accounts.Count, Thread.CurrentThread.IsThreadPoolThread);
		// Raised after the loop whether or not any account failed, and on the thread running this
		// method rather than the caller's.
		Synced?.Invoke();
		return results;
	}

	private async Task<CalendarEventEntity> CreateEventOnPoolAsync(int calendarId, EventDraft draft, CancellationToken cancellationToken)
	{
		await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
		// Throws when the calendar or its account row is missing, before any call to Google is
		// made.
		var (calendar, email) = await ResolveCalendarAsync(db, calendarId, cancellationToken);
		var readerAddresses = await m_addresses.ForAsync(calendar.AccountId, cancellationToken);

		using var service = await m_clients.CreateAsync(email, cancellationToken);
		// Google receives the whole draft. The local row is then filled from the event Google
		// returns, so its Google id and stored fields are what Google accepted.
		var created = await service.Events.Insert(EventBodies.WholeOf(draft), calendar.GoogleId).ExecuteAsync(cancellationToken);
		var local = new CalendarEventEntity { CalendarId = calendar.Id, AccountId = calendar.AccountId, GoogleId = created.Id };
		GoogleEventMapping.Apply(created, local, readerAddresses, calendar.IsPrimary);
		// The row is added only after Google accepted the insert, so a failed call leaves the
		// store untouched.
		db.CalendarEvents.Add(local);
		await db.SaveChangesAsync(cancellationToken);

		m_logger.LogInformation("Created event {EventId} in calendar {Calendar} (pool thread {OnPool})", created.Id, calendar.Summary, Thread.CurrentThread.IsThreadPoolThread);
		return local;
	}

	private async Task<CalendarEventEntity> UpdateEventOnPoolAsync(int eventId, EventDraft draft, CancellationToken cancellationToken)
	{
		await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
		// A missing row throws before Google is contacted.
		var local = await db.CalendarEvents.FirstOrDefaultAsync(e => e.Id == eventId, cancellationToken) ?? throw new InvalidOperationException($"Event {eventId} not found.");
		var (calendar, email) = await ResolveCalendarAsync(db, local.CalendarId, cancellationToken);
		var readerAddresses = await m_addresses.ForAsync(calendar.AccountId, cancellationToken);

		using var service = await m_clients.CreateAsync(email, cancellationToken);
		// Only the draft's changes are sent as a patch. The full event Google returns is then
		// mapped over the tracked row, so fields the draft left out still come back from Google.
		var toApply = await service.Events.Patch(EventBodies.ChangesOf(draft), calendar.GoogleId, local.GoogleId).ExecuteAsync(cancellationToken);
		GoogleEventMapping.Apply(toApply, local, readerAddresses, calendar.IsPrimary);
		// The row is tracked by this context, so saving writes the mapped fields onto the existing
		// row.
		await db.SaveChangesAsync(cancellationToken);

		m_logger.LogInformation("Updated event {EventId} in calendar {Calendar} (pool thread {OnPool})", local.GoogleId, calendar.Summary, Thread.CurrentThread.IsThreadPoolThread);
		return local;
	}

	private async Task DeleteEventOnPoolAsync(int eventId, CancellationToken cancellationToken)
	{
		await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
		var local = await db.CalendarEvents.FirstOrDefaultAsync(e => e.Id == eventId, cancellationToken) ?? throw new InvalidOperationException($"Event {eventId} not found.");
		var (calendar, email) = await ResolveCalendarAsync(db, local.CalendarId, cancellationToken);

		using var service = await m_clients.CreateAsync(email, cancellationToken);
		// Google is asked first, and the stored row is removed only once that call returns; if it
		// throws, the row stays.
		await service.Events.Delete(calendar.GoogleId, local.GoogleId).ExecuteAsync(cancellationToken);
		db.CalendarEvents.Remove(local);
		await db.SaveChangesAsync(cancellationToken);
		m_logger.LogInformation("Deleted event {EventId} from calendar {Calendar} (pool thread {OnPool})", local.GoogleId, calendar.Summary, Thread.CurrentThread.IsThreadPoolThread);
	}

	private async Task SyncAccountAsync(MailAccountEntity account, CancellationToken cancellationToken)
	{
		// Throws before any client is built, and SyncAllOnPoolAsync records that as this account's
		// failure.
		var email = account.EmailHint ?? throw new InvalidOperationException($"Account {account.Id} has no email address.");
		using var service = await m_clients.CreateAsync(email, cancellationToken);
		var readerAddresses = await m_addresses.ForAsync(account.Id, cancellationToken);

		// One context is shared by the calendar refresh and by every calendar's event pull for
		// this account.
		await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
		// The calendar list is saved before any events are pulled, so new calendars already carry
		// store ids for their events' CalendarId.
		var calendars = await SyncCalendarsAsync(service, db, account.Id, cancellationToken);

		foreach (var calendar in calendars)
			await SyncEventsAsync(service, db, calendar, readerAddresses, cancellationToken);
	}

	private static async Task<List<CalendarEntity>> SyncCalendarsAsync(CalendarService service, MailDbContext db, int accountId, CancellationToken cancellationToken)
	{
		var remote = await ListCalendarsAsync(service, cancellationToken);
		var local = await db.Calendars
			.Where(c => c.AccountId == accountId)
			.ToListAsync(cancellationToken);

		// Calendars CalendarSyncRule rejects are neither added nor updated. Because remoteIds is
		// built from this filtered list, stored copies of them are removed below.
		var wanted = remote.Where(item => CalendarSyncRule.IsWanted(item.Id)).ToList();
		foreach (var item in wanted)
		{
			// Matches by Google id among this account's stored calendars. The list grows as new
			// ones are added.
			var calendar = local.FirstOrDefault(c => c.GoogleId == item.Id);
			if (calendar == null)
			{
				calendar = new CalendarEntity { AccountId = accountId, GoogleId = item.Id };
				db.Calendars.Add(calendar);
				local.Add(calendar);
			}

			// The display name falls back from the user's override, to Google's summary, to the
			// calendar id itself.
			calendar.Summary = item.SummaryOverride ?? item.Summary ?? item.Id;
			calendar.Description = item.Description;
			calendar.TimeZone = item.TimeZone;
			// A missing Primary flag counts as not primary.
			calendar.IsPrimary = item.Primary ?? false;
			calendar.AccessRole = item.AccessRole;
			calendar.BackgroundColor = item.BackgroundColor;
		}

		var remoteIds = wanted.Select(item => item.Id).ToHashSet();
		// The ToList snapshot is needed because local changes inside the loop. A stored calendar
		// absent from Google's list, or filtered out above, is deleted.
		foreach (var calendar in local.Where(c => !remoteIds.Contains(c.GoogleId)).ToList())
		{
			db.Calendars.Remove(calendar);
			local.Remove(calendar);
		}

		await db.SaveChangesAsync(cancellationToken);
		// Returns the refreshed set, new calendars included, with store ids assigned by the save
		// above.
		return local;
	}

	private static async Task<List<CalendarListEntry>> ListCalendarsAsync(CalendarService service, CancellationToken cancellationToken)
	{
		var entries = new List<CalendarListEntry>();
		string? pageToken = null;
		// The do-while makes at least one request before any token exists. The loop ends when
		// Google returns no next page token.
		do
		{
			var request = service.CalendarList.List();
			request.PageToken = pageToken;
			var page = await request.ExecuteAsync(cancellationToken);
			// A page with null Items adds nothing.
			entries.AddRange(page.Items ?? []);
			pageToken = page.NextPageToken;
		}
		while (!string.IsNullOrEmpty(pageToken));

		return entries;
	}

	private async Task<string?> PullEventsAsync(CalendarService service, MailDbContext db, CalendarEntity calendar, IReadOnlyCollection<string> readerAddresses, Dictionary<string, CalendarEventEntity> index, string? syncToken, bool fullSync, List<CalendarEventEntity> existing, CancellationToken cancellationToken)
	{
		// Only a full pull tracks which events it saw, since only then does absence mean the event
		// is gone.
		HashSet<string>? seen = fullSync ? new HashSet<string>(StringComparer.Ordinal) : null;
		// An ordinal set, so each series' master id is read once however many of its occurrences
		// arrive.
		var masters = new HashSet<string>(StringComparer.Ordinal);
		var applied = 0;
		string? pageToken = null;
		string? nextSyncToken = null;
		// One clock reading serves the whole pull, so every event in it is judged against the same
		// keep window.
		var now = DateTimeOffset.UtcNow;
		do
		{
			var request = service.Events.List(calendar.GoogleId);
			// SingleEvents expands series into occurrences. ShowDeleted makes cancelled ones
			// arrive so they can be forgotten.
			request.SingleEvents = true;
			request.ShowDeleted = true;
			request.MaxResults = EventPageSize;
			// The sync token goes only on the first request. Later pages carry only the page token
			// from the page before.
			if (pageToken is not null) request.PageToken = pageToken;
			else if (syncToken is not null) request.SyncToken = syncToken;

			var response = await request.ExecuteAsync(cancellationToken);
			// On an incremental pull the page's stored rows are looked up first, so changes land
			// on them. A full pull looks nothing up here, so an event missing from index becomes a
			// new row.
			if (!fullSync)
				await LoadNamedAsync(db, calendar, response.Items ?? [], index, cancellationToken);

			foreach (var ev in response.Items ?? [])
			{
				// Only written events count as seen and queue their series. A cancelled or
				// out-of-window event therefore never counts as seen.
				if (ApplyEventChange(db, calendar, readerAddresses, index, ev, now))
				{
					seen?.Add(ev.Id);
					if (ev.RecurringEventId is { Length: > 0 } master)
						masters.Add(master);
				}

				// Counts every event read, written or not. With 250 events, saves run after the
				// 100th and the 200th, and the last 50 stay held until a later save.
				if (++applied % EventSaveBatch == 0)
					await SaveHeldAsync(db, calendar, cancellationToken);
			}

			pageToken = response.NextPageToken;
			// Only some pages carry a sync token; a page without one keeps the last token read.
			nextSyncToken = response.NextSyncToken ?? nextSyncToken;
		}
		while (!string.IsNullOrEmpty(pageToken));

		if (seen is not null)
		{
			// Google dropping an event from its own window means it is
			// gone, and the full pull is the one watching for that. On
			// an incremental sweep absence from the page proves nothing.
			var gone = existing.Where(e => !seen.Contains(e.GoogleId)).ToList();
			// Also dropped from index, so no later lookup in this pull returns a row marked for
			// deletion.
			foreach (var ev in gone)
				index.Remove(ev.GoogleId);

			await RemoveInBatchesAsync(db, calendar, gone, cancellationToken);
		}

		// Runs after gone events are removed, so series starts land only on rows that remain.
		await WriteSeriesStartsAsync(service, db, calendar, masters, cancellationToken);
		// Null when no page carried a sync token.
		return nextSyncToken;
	}

	/// <summary>
	///   Writes each touched series' first occurrence onto every
	///   stored occurrence of that series.
	/// </summary>
	/// <remarks>
	///   The sync reads expanded occurrences, which do not carry the
	///   series' start, so the master is read once per series here
	///   and the result is threaded onto all of its occurrences,
	///   rather than fetched for each of them.
	/// </remarks>
	private async Task WriteSeriesStartsAsync(CalendarService service, MailDbContext db, CalendarEntity calendar, IReadOnlyCollection<string> masterIds, CancellationToken cancellationToken)
	{
		// Nothing to read when no written occurrence belonged to a series.
		if (masterIds.Count == 0)
			return;

		// The apply above is in flight: save its pages first, because
		// the bulk update below goes straight to the store.
		await SaveHeldAsync(db, calendar, cancellationToken);

		// One Google read per series, then one bulk update per series covering all of its stored
		// occurrences in this calendar.
		foreach (var masterId in masterIds)
		{
			var start = await ReadSeriesStartAsync(service, calendar, masterId, cancellationToken);
			// A null start skips the update, leaving the stored SeriesStart as it was.
			if (start is { } at)
				await db.CalendarEvents
					.Where(e => e.CalendarId == calendar.Id && e.RecurringEventId == masterId)
					.ExecuteUpdateAsync(setters => setters.SetProperty(e => e.SeriesStart, at), cancellationToken);
		}
	}

	/// <summary>
	///   The master's start, or null on any failure or on a master
	///   whose start Google left empty.
	/// </summary>
	/// <remarks>
	///   On null the occurrences keep what was stored before, and the
	///   next sweep reads the series again.
	/// </remarks>
	private async Task<DateTimeOffset?> ReadSeriesStartAsync(CalendarService service, CalendarEntity calendar, string masterId, CancellationToken cancellationToken)
	{
		var result = await GoogleSeriesStartReader.ReadAsync(service, calendar.GoogleId, masterId, cancellationToken);
		// A failure carried on the result is logged and becomes null, so the caller skips that
		// series and goes on with the others.
		if (result.Failure is not null)
		{
			m_logger.LogWarning(result.Failure, "Reading master {MasterId} in calendar {Calendar} failed, so its occurrences keep the series start stored before", masterId, calendar.Summary);
			return null;
		}

		if (result.Start is null)
			m_logger.LogWarning("Master {MasterId} in calendar {Calendar} carries no start, so its occurrences keep the series start stored before", masterId, calendar.Summary);

		return result.Start;
	}

	/// <summary>
	///   The calendar's whole stored set, attendees included.
	/// </summary>
	private static Task<List<CalendarEventEntity>> LoadWholeAsync(MailDbContext db, CalendarEntity calendar, CancellationToken cancellationToken) =>
		db.CalendarEvents
			.Include(e => e.Attendees)
			.Where(e => e.CalendarId == calendar.Id)
			.ToListAsync(cancellationToken);

	/// <summary>
	///   Adds the rows a page names to the index, because an
	///   incremental pull matches each changed event against what is
	///   already stored without loading the whole calendar to find it.
	/// </summary>
	private static async Task LoadNamedAsync(MailDbContext db, CalendarEntity calendar, IEnumerable<Event> items, Dictionary<string, CalendarEventEntity> index, CancellationToken cancellationToken)
	{
		// One query for the page's ids not yet in the index.
		var wanted = items.Select(ev => ev.Id).Where(id => !index.ContainsKey(id)).Distinct(StringComparer.Ordinal).ToList();
		// A page whose ids are all indexed already costs no query.
		if (wanted.Count == 0)
			return;

		// Contains becomes one IN query within this calendar. Attendees come along so MapAttendees
		// can match stored ones. Ids Google sent that are not stored stay out of the index, so
		// ApplyEventChange creates them.
		var found = await db.CalendarEvents
			.Include(e => e.Attendees)
			.Where(e => e.CalendarId == calendar.Id && wanted.Contains(e.GoogleId))
			.ToListAsync(cancellationToken);
		foreach (var alreadyStored in found)
			index[alreadyStored.GoogleId] = alreadyStored;
	}

	private async Task RemoveInBatchesAsync(MailDbContext db, CalendarEntity calendar, List<CalendarEventEntity> events, CancellationToken cancellationToken)
	{
		// Chunk yields arrays of at most EventSaveBatch rows: 230 gone events are saved as 100,
		// 100 and 30.
		foreach (var batch in events.Chunk(EventSaveBatch))
		{
			db.CalendarEvents.RemoveRange(batch);
			await SaveHeldAsync(db, calendar, cancellationToken);
		}
	}

	/// <summary>
	///   Saves what has been edited into the context so far.
	/// </summary>
	/// <returns>A task that resolves once those edits are written.</returns>
	private async Task SaveHeldAsync(MailDbContext db, CalendarEntity calendar, CancellationToken cancellationToken)
	{
		var started = Stopwatch.GetTimestamp();
		var written = await db.SaveChangesAsync(cancellationToken);
		// A save that wrote nothing is not logged, so the log shows only real writes.
		if (written == 0)
			return;

		// The elapsed time covers only the SaveChangesAsync call.
		m_logger.LogInformation("Calendar {Calendar}: saved {Rows} row(s), store held {HeldMs} ms", calendar.Summary, written, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
	}

	/// <summary>
	///   Decides what one changed event means for the store: a
	///   cancelled event is forgotten, one with no readable start or
	///   one that ended outside the keep window is left out, and the
	///   rest are written over the stored row, which is found or
	///   created to hold it.
	/// </summary>
	/// <returns>
	///   True when the event was written, so the sweep knows not to
	///   remove it as gone.
	/// </returns>
	private bool ApplyEventChange(MailDbContext db, CalendarEntity calendar, IReadOnlyCollection<string> readerAddresses, Dictionary<string, CalendarEventEntity> index, Event ev, DateTimeOffset now)
	{
		// A cancelled event is removed if stored and otherwise ignored.
		if (EventStatusWords.IsCancelled(ev.Status))
		{
			Forget(db, index, ev.Id);
			return false;
		}

		// An event whose times cannot be read is dropped too, in case a previous version was
		// stored.
		if (GoogleEventMapping.TimesOf(ev) is not { } times)
		{
			m_logger.LogWarning("Event {EventId} in calendar {Calendar} has no start and is not stored", ev.Id, calendar.Summary);
			Forget(db, index, ev.Id);
			return false;
		}

		var (start, end, allDay) = times;
		// Judged by the event's end against the now fixed for the whole pull. An event outside the
		// window is deleted if stored.
		if (!CalendarWindowRule.IsKept(end, now))
		{
			Forget(db, index, ev.Id);
			return false;
		}

		// A new row is added and indexed at once, so a later copy of the same id in this pull
		// updates it instead of adding another.
		if (!index.TryGetValue(ev.Id, out var local))
		{
			local = new CalendarEventEntity { CalendarId = calendar.Id, AccountId = calendar.AccountId, GoogleId = ev.Id };
			db.CalendarEvents.Add(local);
			index[ev.Id] = local;
		}

		// The row's fields are mapped from the times already read, then its attendees are
		// reconciled against the same event.
		GoogleEventMapping.Apply(ev, local, start, end, allDay, readerAddresses, calendar.IsPrimary);
		MapAttendees(db, local, ev);
		return true;
	}

	private static void MapAttendees(MailDbContext db, CalendarEventEntity local, Event ev)
	{
		var remote = ev.Attendees ?? [];
		// Case-insensitive on the normalised address, so one person listed twice maps to one row.
		var byAddress = new Dictionary<string, CalendarAttendeeEntity>(StringComparer.OrdinalIgnoreCase);
		for (var i = 0; i < remote.Count; i++)
		{
			var attendee = remote[i];
			var address = Address(attendee.Email);
			if (string.IsNullOrEmpty(address))
				continue;

			// Only the first listing of an address finds or creates the row and sets its Position;
			// a later duplicate only overwrites the flags. For [a, b, a] the rows are a at 0 and b
			// at 1, and a's flags come from the third entry.
			if (!byAddress.TryGetValue(address, out var entity))
			{
				entity = local.Attendees.FirstOrDefault(a => string.Equals(a.Email, address, StringComparison.OrdinalIgnoreCase));
				if (entity == null)
				{
					entity = new CalendarAttendeeEntity { AccountId = local.AccountId, Email = address };
					local.Attendees.Add(entity);
				}

				entity.Position = i;
				byAddress[address] = entity;
			}

			entity.DisplayName = attendee.DisplayName;
			entity.Response = attendee.ResponseStatus;
			entity.IsSelf = attendee.Self ?? false;
			entity.IsOptional = attendee.Optional ?? false;
			entity.IsResource = attendee.Resource ?? false;
			entity.IsOrganiser = attendee.Organizer ?? false;
		}

		// A stored attendee whose address no longer appears in the event's list is removed from
		// the collection and the context. The ToList snapshot is needed because the collection
		// changes in the loop.
		foreach (var gone in local.Attendees.Where(a => !byAddress.ContainsKey(a.Email)).ToList())
		{
			local.Attendees.Remove(gone);
			db.Remove(gone);
		}
	}

	/// <summary>
	/// Null becomes an empty string, which MapAttendees skips.
	/// </summary>
	private static string Address(string? email) => email?.Trim().ToLowerInvariant() ?? string.Empty;

	private static void Forget(MailDbContext db, Dictionary<string, CalendarEventEntity> index, string googleId)
	{
		// Does nothing for an id not in index. Otherwise it marks the row deleted and drops it
		// from index, so a later copy in the same pull would create a new row.
		if (!index.TryGetValue(googleId, out var existing))
			return;

		db.CalendarEvents.Remove(existing);
		index.Remove(googleId);
	}

	private static async Task<(CalendarEntity Calendar, string Email)> ResolveCalendarAsync(MailDbContext db, int calendarId, CancellationToken cancellationToken)
	{
		var calendar = await db.Calendars.FirstOrDefaultAsync(c => c.Id == calendarId, cancellationToken) ?? throw new InvalidOperationException($"Calendar {calendarId} not found.");
		// FirstAsync throws when the account row is missing, and a missing email throws below.
		// Callers therefore never reach Google without an address.
		var account = await db.MailAccounts.FirstAsync(a => a.Id == calendar.AccountId, cancellationToken);
		var email = account.EmailHint ?? throw new InvalidOperationException($"Account {account.Id} has no email address.");
		return (calendar, email);
	}
}
