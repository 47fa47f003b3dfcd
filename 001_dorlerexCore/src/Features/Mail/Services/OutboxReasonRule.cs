/*
 * Turns the state of a pending send into a short German reason for the Outbox.
 */
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Why a message of the Outbox is still in it.
/// </summary>
public static class OutboxReasonRule
{
	public static string Of(PendingWriteRow send, DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(send, nameof(send));

		// The first matching arm wins, so the order matters: a waiting or held send whose next attempt is
		// still ahead reads "Sendet in Kürze" even if it has failed before, and one with a past or
		// missing next attempt and at least one attempt reads "Wartet auf Verbindung".
		return send switch
		{
			{ State: PendingWriteState.Sending } => "Wird gesendet",
			{ State: PendingWriteState.AwaitingSignIn } => "Wartet auf Anmeldung",
			{ State: PendingWriteState.Waiting or PendingWriteState.Held, NextAttempt: { } next } when next > now => "Sendet in Kürze",
			{ Attempts: > 0 } => "Wartet auf Verbindung",
			_ => "Wird gesendet"
		};
	}
}
