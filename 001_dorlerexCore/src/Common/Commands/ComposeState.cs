/*
 * Composer state: none open, open, or busy.
 */
namespace dorlerex.Core.Common.Commands;

public enum ComposeState
{
	None,
	Open,
	Busy
}
