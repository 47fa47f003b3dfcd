/*
 * Decides what the command line asks for next and how committed words turn into segments. Next
 * reads the prefix against the named command's descriptor and returns the verb, a parameter or a
 * value as the expectation. Resolver builds a SegmentResolver over the registry and the runnable
 * set. Without a known command it reads a word as a verb or, through Head, as a shared object.
 * With a known command it reads the word as one of that command's non-greedy keywords.
 * KeywordLeads lets a word that names such a keyword win over the positional value that Next asked
 * for.
 */
using dorlerex.Core.Features.CommandLine.Document;
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>
/// Given the prefix already on the line and the command it names, the ask: the verb, a parameter, or the value a
/// parameter still waits for.
/// </summary>
public sealed record Expectation(
    ExpectationKind Kind,
    CommandEntry? Command = null,
    ParameterDescriptor? Parameter = null,
    string? Prompt = null,
    string? ObjectNoun = null,
    bool ByPosition = false);

public static class ExpectationEngine
{
    /// <param name="line">The prefix the user has on the line.</param>
    /// <param name="command">The command already named on it, or <see langword="null"/> while the verb is unfinished.</param>
    public static Expectation Next(Document.CommandLine line, CommandEntry? command)
    {
        // With no command yet, the ask is the verb, and an object already on the line goes along
        // as ObjectNoun.
        if (command is null)
            return new(ExpectationKind.Verb, ObjectNoun: line.Object?.Argument);

        // The reading supplies the three facts used below: the named parameter still Open, the
        // Next parameter in line, and Has for what is already taken.
        CommandLineReading reading = CommandLineReading.Read(line, command.Descriptor);

        // A named parameter already opened: its value is asked for.
        if (reading.Open is { } named)
            return new(ExpectationKind.Value, command, named, named.Prompt);

        // The parameter the reading sits at: the first it has not taken. One with no declared values asks for the
        // parameter itself; one with values asks for its value by position.
        if (reading.Next is { } next && !reading.Has(next))
            return next.Value is CommandValueKind.Text
                ? new(ExpectationKind.Parameter, command, Prompt: next.Prompt)
                : new(ExpectationKind.Value, command, next, next.Prompt, ByPosition: true);

        // Reached when nothing is open and the next parameter is absent or already taken: a
        // parameter is asked for, with no particular one named.
        return new(ExpectationKind.Parameter, command);
    }

    /// <summary>
    /// Whether <paramref name="word"/> names one of the command's non-greedy parameters — taken for a keyword before it is
    /// taken for the value it would otherwise be. Only ever true while the asked value is a positional one.
    /// </summary>
    public static bool KeywordLeads(Expectation? expectation, string word) =>
        expectation is { Kind: ExpectationKind.Value, ByPosition: true } active
        && active.Command is { } command
        && word.Length > 0
        && command.Descriptor.Parameters
            .Where(parameter => !parameter.Greedy)
            .Any(parameter => parameter.Names.Any(name => string.Equals(name, word, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// How a committed word answers for itself in a prefix: a verb first, an object behind it, a keyword of the command
    /// once one is named. <see langword="null"/> is a word nothing recognises.
    /// </summary>
    public static SegmentResolver Resolver(CommandRegistry registry, IReadOnlySet<string> runnable) =>
        new((line, word) =>
            {
                // A verb on the line is resolved through ById against the runnable set; with no
                // verb, or none found, command stays null and the word is read as a head.
                CommandEntry? command = line.Verb is { } verb ? registry.ById(verb.Argument, runnable) : null;

                // No known command yet: with an object on the line, the word names the command for that object;
                // otherwise the lone word is read on its own.
                if (command is null)
                {
                    if (line.Object is { } objectSegment)
                    {
                        // Only the first match for the word under that object counts; it becomes a
                        // verb segment built from the entry's verb and command id.
                        CommandMatch? found = registry.Matching(word, runnable, objectSegment.Argument).FirstOrDefault();
                        return found is null
                            ? null
                            : [CommandSegment.Verb(found.Entry.Verb, found.Entry.Descriptor.CommandId)];
                    }

                    // With neither a command nor an object, Head decides between a command and an
                    // object from all the matches.
                    return Head(registry.Matching(word, runnable, null), word);
                }

                // A known command: a keyword the word names exactly wins over one it merely begins; otherwise the first
                // keyword the word begins.
                ParameterDescriptor? keyword = command.Descriptor.Parameters
                    .Where(parameter => !parameter.Greedy)
                    .Select(parameter => (parameter, taken: parameter.Names.FirstOrDefault(name => name.StartsWith(word, StringComparison.OrdinalIgnoreCase))))
                    .Where(found => found.taken is not null)
                    .OrderByDescending(found => word.Length > 0 && found.taken!.Equals(word, StringComparison.OrdinalIgnoreCase))
                    .Select(found => found.parameter)
                    .FirstOrDefault();

                // The word begins a keyword: it answers as that parameter.
                return keyword is null
                    ? null
                    : [CommandSegment.Parameter(keyword.Name, keyword.Key)];
            });

    /// <summary>
    /// How a lone word reads: the command it names, or the object several candidates share. One read over the candidates
    /// <see cref="CommandRegistry.Matching"/> returns.
    /// </summary>
    private static IReadOnlyList<CommandSegment>? Head(List<CommandMatch> candidates, string word)
    {
        // No candidates means the word is unrecognised and resolves to null.
        if (candidates.Count == 0)
            return null;

        // A word naming in full an object that more than one candidate shares reads as that object.
        CommandObjectDescriptor? named = candidates
            .Select(found => found.Entry.Object)
            .FirstOrDefault(item => item.Names.Any(name => name.Equals(word, StringComparison.OrdinalIgnoreCase)));

        // The word must equal one of a candidate object's names, and more than one candidate must
        // share that object's noun. Example: a word naming the object of two matched commands
        // becomes an Object segment; if only one candidate has it, the word falls through.
        if (named is not null && candidates.Count(found => string.Equals(found.Entry.Object.Noun, named.Noun, StringComparison.OrdinalIgnoreCase)) > 1)
            return [CommandSegment.Object(named.Noun)];

        // Otherwise the first candidate, in the order Matching returned them, supplies its chips.
        return candidates[0].Entry.Chips(true);
    }
}
