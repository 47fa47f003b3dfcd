/*
 * What a command acts on; None, the zero value, means nothing.
 */
namespace dorlerex.Core.Common.Commands;

public enum ActionTargetKind
{
	None,
	Message,
	DraftMessage,
	Composing
}
