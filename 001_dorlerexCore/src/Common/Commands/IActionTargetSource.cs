/*
 * Supplies the current target together with the layer it sits in.
 */
namespace dorlerex.Core.Common.Commands;

public interface IActionTargetSource
{
	ActionTargetLayer Layer { get; }
	IActionTarget Target { get; }
}
