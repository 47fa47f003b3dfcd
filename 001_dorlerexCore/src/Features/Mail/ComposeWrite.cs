/*
 * None, the zero value, means the write slot is free.
 */
namespace dorlerex.Core.Features.Mail;

/// <summary>What the composer's single write slot is carrying right now, if anything.</summary>
public enum ComposeWrite
{
	None,
	Saving,
	Sending,
	Discarding,
}
