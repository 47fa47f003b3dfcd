using Google.Apis.Calendar.v3.Data;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Google's Calendar writes one account's answer to an invitation, on the event of that
/// occurrence that the account has in its own calendar.
/// </summary>
public interface IGoogleInvitationCalendar
{
	/// <summary>Writes the account's own current answer on the event the account has in its calendar.</summary>
	Task<GoogleAnswerResult> AnswerAsync(
		string accountEmail,
		AnswerTarget target,
		IReadOnlyCollection<string> readerAddresses,
		InvitationAnswer answer,
		DeliveryStages stages,
		CancellationToken cancellationToken = default);

	/// <summary>The event of this occurrence that one of the account's calendars holds, if any is findable.</summary>
	Task<AnswerTarget?> FindAsync(
		string accountEmail,
		AccountCalendar calendar,
		MeetingKey key,
		DeliveryStages? stages,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Every occurrence of one recurring event, with the exceptions and the cancelled ones.
	/// </summary>
	Task<IReadOnlyList<Event>> OccurrencesAsync(
		string accountEmail,
		string calendarId,
		string masterId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Writes the answer on one occurrence of a recurring event. Returns whether it was written.
	/// </summary>
	Task<bool> AnswerOccurrenceAsync(
		string accountEmail,
		string calendarId,
		Event occurrence,
		IReadOnlyCollection<string> readerAddresses,
		bool isPrimaryCalendar,
		InvitationAnswer answer,
		CancellationToken cancellationToken = default);
}
