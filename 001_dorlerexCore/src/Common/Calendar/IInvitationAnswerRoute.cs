/*
 * Contract for answering an invitation in steps. It finds the target for a request, delivers the
 * answer there in stages, looks up the following series, and reads back answers already known.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>Finds where an invitation is answered and delivers the answer there.</summary>
public interface IInvitationAnswerRoute
{
	Task<AnswerTarget?> FindAsync(AnswerRequest request, CancellationToken cancellationToken = default);

	Task<AnswerDelivery> DeliverAsync(
		AnswerRequest request,
		AnswerTarget? target,
		DeliveryStages stages,
		CancellationToken cancellationToken = default);

	Task<FollowingSeries?> FollowingAsync(AnswerRequest request, CancellationToken cancellationToken = default);

	Task<IReadOnlyDictionary<int, InvitationAnswer>> TruthAsync(AnswerTarget target, CancellationToken cancellationToken = default);

	/// <summary>
	/// Returns the meeting's key together with the answer known for it at the given time.
	/// </summary>
	Task<(MeetingKey?, KnownAnswer)> KnownAsync(
		int accountId,
		Invitation meeting,
		DateTimeOffset now,
		CancellationToken cancellationToken = default);
}
