/*
 * Same three positions as the first three CompletionKind values.
 */
namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>
/// Distinguishes the positions a word can be in.
/// </summary>
public enum ExpectationKind
{
	Verb,
	Parameter,
	Value,
}
