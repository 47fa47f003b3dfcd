/*
 * An immutable record describing one command parameter: the name and key given at construction,
 * any aliases, the kind of value it takes, and flags for whether it must appear, may repeat or
 * takes the next word. Instances are built with object initializers and copied with
 * with-expressions.
 */
namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// A parameter a command takes, as it should be offered and accepted: how its name is written, and
/// what of a value it is able to take.
/// </summary>
public sealed record ParameterDescriptor(string Name, string Key)
{
    public string Name { get; init; } = Name;

    public string Key { get; init; } = Key;

    /// <summary>
    /// Defaults to an empty array, so Names yields only Name until aliases are given.
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

    public CommandValueKind Value { get; init; }

    /// <summary>Whether the parameter must be written for the command to be executed.</summary>
    public bool Required { get; init; }

    /// <summary>Whether the parameter can be written in more than one place.</summary>
    public bool Multiple { get; init; }

    /// <summary>Whether a word written after the name comes in as its value however it looks.</summary>
    public bool Greedy { get; init; }

    /// <summary>The text asked for when the written command carries no value for the parameter.</summary>
    public string? Prompt { get; init; }

    /// <summary>The name it is called by, then its aliases.</summary>
    public IEnumerable<string> Names => [Name, .. Aliases];
}
