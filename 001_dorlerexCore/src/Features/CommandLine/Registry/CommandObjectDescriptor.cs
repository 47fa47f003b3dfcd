using System.Collections.Generic;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// A noun: the primary a command ranges over and the letters a line writes
/// it in. An implicit noun never appears with a verb — its commands are
/// addressed by name alone — and stands for users, so help hides it.
/// </summary>
public sealed record CommandObjectDescriptor(string Noun)
{
	/// <summary>
	/// Further letters the line accepts for the noun.
	/// </summary>
	public IReadOnlyList<string> Aliases { get; init; } = [];

	/// <summary>
	/// Whether the noun is implicit.
	/// </summary>
	public bool IsImplicit { get; init; }

	/// <summary>
	/// The noun and its aliases in one sequence, the noun first.
	/// </summary>
	public IEnumerable<string> Names => [Noun, .. Aliases];
}
