/*
 * Describes one command in the terms the command line matches against: the words that name it, its
 * arguments, the screens it is offered on, and why it may be unavailable. Names gathers every word
 * that calls the command, in order: verb, then aliases, then shorthand. Parameter and Greedy map
 * what the reader typed onto a named or an unnamed argument. IsInScope decides whether the command
 * appears on the active screens. All values are set at init, and the computed members re-read the
 * lists each time they are used.
 */
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// One command, in the terms the command line knows - the record everything that answers to words is built over.
/// </summary>
public sealed record CommandDescriptor
{
    /// <summary>The verb the reader types first, like <c>list</c>.</summary>
    public required string Verb { get; init; }

    /// <summary>The noun the verb acts on, like <c>labels</c>.</summary>
    public required string ObjectNoun { get; init; }

    /// <summary>The id of the existing <c>M:</c> command this runs.</summary>
    public required string CommandId { get; init; }

    /// <summary>
    /// Other ways of typing the verb.
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = [];

    /// <summary>
    /// Single-letter shorthands like <c>y</c>, for when the reader has decided the
    /// keystrokes are worth less than the act.
    /// </summary>
    public IReadOnlyList<string> Shorthand { get; init; } = [];

    /// <summary>
    /// The icon the command is drawn with, or <see langword="null"/> when none is set.
    /// </summary>
    public string? Icon { get; init; }

    /// <summary>
    /// The command's arguments.
    /// </summary>
    public IReadOnlyList<ParameterDescriptor> Parameters { get; init; } = [];

    /// <summary>
    /// The screens the command is offered on; <see cref="ShortcutScope.Global"/> unless set.
    /// </summary>
    public ShortcutScope Scope { get; init; } = ShortcutScope.Global;

    /// <summary>
    /// Why the command cannot run right now. <see langword="null"/> when it can.
    /// </summary>
    public string? Unavailable { get; init; }

    /// <summary>Every word that names it - verb, aliases, shorthand.</summary>
    public IEnumerable<string> Names => [Verb, .. Aliases, .. Shorthand];

    /// <summary>The argument an unnamed value lands in - the one with <see cref="ParameterDescriptor.Greedy"/> set.</summary>
    public ParameterDescriptor? Greedy => Parameters.FirstOrDefault(p => p.Greedy);

    /// <summary>
    /// The argument a name belongs to - any of the names it goes by, ignoring case.
    /// </summary>
    /// <param name="word">What the reader typed before the colon.</param>
    /// <returns>The argument, or <see langword="null"/> when no argument goes by that name.</returns>
    public ParameterDescriptor? Parameter(string word)
    {
        // Every name of every argument is compared without regard to case, so "TO" finds an
        // argument named "to". The first match in Parameters order wins, so if two arguments share
        // a name the earlier one is returned.
        return Parameters.FirstOrDefault(p =>
            p.Names.Any(name => string.Equals(name, word, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Whether the command is offered while a scope is active - whether its scope
    /// shares any flag with the active ones.
    /// </summary>
    /// <param name="active">The scopes the command line is offering.</param>
    /// <returns>Whether the command is alive on that screen.</returns>
    public bool IsInScope(ShortcutScope active)
    {
        // A flags test. A command scoped to two screens is offered when either one is active. A
        // Scope with no bits set, or an active value of zero, is never offered.
        return (Scope & active) != 0;
    }
}
