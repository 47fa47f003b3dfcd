/*
 * Anything a command can act on, identified only by its kind.
 */
namespace dorlerex.Core.Common.Commands;

public interface IActionTarget
{
	ActionTargetKind Kind { get; }
}
