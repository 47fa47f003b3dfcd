/*
 * Bit flags, so one move can report several shortfalls together; None means none.
 */
namespace dorlerex.Core.Features.Mail.Services;

[Flags]
public enum MailMoveShortfallFlags
{
	None = 0,
	NotInView = 1 << 0,
	Gone = 1 << 1,
	NoDestination = 1 << 2,
	AlreadyThere = 1 << 3,
	DestinationAccountGone = 1 << 4,
	NotAccepted = 1 << 5,
	SourceKept = 1 << 6,
}
