/*
 * Waiting is the zero value; Sent and Refused are the endings.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Where the transmission step settled a queued send.</summary>
public enum SendPhase
{
	Waiting,
	Sent,
	Refused,
}
