/*
 * Walks a typed line's segments once, in order, handing each argument or flag value to a parameter
 * through local helpers that share the growing value list, the open parameter and a stray marker;
 * the result keeps the final open parameter, the one the next value would fill, all pairs and the
 * values nothing claimed.
 */
using System.Collections.Generic;
using System.Linq;
using dorlerex.Core.Features.CommandLine.Document;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// One line read against its command. Which parameter a value fills depends
/// on what the line holds, so the grammar is settled once, here. Engine,
/// factory and guide read the same line the same way.
/// </summary>
public sealed record CommandLineReading(ParameterDescriptor? Open,
	ParameterDescriptor? Next,
	IReadOnlyList<KeyValuePair<string, string>> Values,
	IReadOnlyList<string> Unclaimed)
{
	/// <summary>
	/// Whether the line holds a value for the parameter.
	/// </summary>
	public bool Has(ParameterDescriptor parameter)
	{
		return Holds(Values, parameter);
	}

	static bool Holds(IEnumerable<KeyValuePair<string, string>> values, ParameterDescriptor parameter)
	{
		// Keys compare ordinally, so case must match exactly.
		return values.Any(value => string.Equals(value.Key, parameter.Key, System.StringComparison.Ordinal));
	}

	/// <summary>
	/// Reads a line the way it was typed: a value goes to the open
	/// parameter, else to the greedy one once it holds a value, then to the
	/// first the line holds none of; a repeatable stays open, and a
	/// stranded parameter's value belongs to nothing.
	/// </summary>
	public static CommandLineReading Read(Document.CommandLine line, CommandDescriptor descriptor)
	{
		var values = new List<KeyValuePair<string, string>>();
		var unclaimed = new List<string>();
		ParameterDescriptor? open = null;
		// Set when a parameter segment names nothing the command knows; the very next value is
		// then unclaimed and the marker clears.
		var stray = false;

		void Add(string value)
		{
			var target = stray ? null : Target();
			stray = false;
			if (target is null)
			{
				unclaimed.Add(value);
				return;
			}

			values.Add(new KeyValuePair<string, string>(target.Key, value));
			open = target.Multiple ? target : null;
		}

		ParameterDescriptor? Target()
		{
			if (open is not null)
				return open;
			// A greedy parameter wins over empty ones once filled: with parameters a, b and greedy
			// a, values x, y, z give a=x, a=y, a=z, leaving b empty.
			if (descriptor.Greedy is { } greedy && Holds(values, greedy))
				return greedy;
			return descriptor.Parameters.FirstOrDefault(parameter => !Holds(values, parameter));
		}

		foreach (var segment in line.Segments)
			switch (segment.Kind)
			{
				case CommandSegmentKind.Parameter:
					open = descriptor.Parameter(segment.Display);
					stray = open is null;
					break;
				case CommandSegmentKind.Value:
				case CommandSegmentKind.Text:
					Add(segment.Argument);
					break;
			}

		// A stray ending leaves no next parameter, since the next value would go unclaimed.
		return new CommandLineReading(open, stray ? null : Target(), values, unclaimed);
	}
}
