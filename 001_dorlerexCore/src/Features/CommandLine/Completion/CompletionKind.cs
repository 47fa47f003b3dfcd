/*
 * Verb, Parameter and Value mirror ExpectationKind; Macro has no counterpart there.
 */
namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>What a completion offers: a command's verb, a parameter, a value, or a macro.</summary>
public enum CompletionKind
{
	Verb,
	Parameter,
	Value,
	Macro,
}
