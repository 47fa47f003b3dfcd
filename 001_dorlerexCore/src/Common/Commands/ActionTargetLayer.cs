/*
 * Where an action target sits; the values are explicit and ten apart, with Card above Surface.
 */
namespace dorlerex.Core.Common.Commands;

public enum ActionTargetLayer
{
	/// <summary>The main surface — a message in the current reading, or a draft in the open composer.</summary>
	Surface = 0,

	/// <summary>Its card (side panel) — a message card, or the composing message editor.</summary>
	Card = 10
}
