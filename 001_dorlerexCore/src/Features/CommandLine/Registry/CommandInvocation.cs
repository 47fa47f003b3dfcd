/*
 * Turns a parsed command line into keyed argument text, leftover text that no parameter claimed,
 * and required parameters that are still empty. Values and Unreadable are not stored. Each access
 * runs every written argument through CommandValueReader again and splits the results by whether a
 * value came back. IsComplete and Refusal judge the result, and Refusal yields exactly one message
 * with a fixed priority: unclaimed text first, then the first unreadable value, then the missing
 * fields.
 */
using System.Diagnostics;
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Document;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Every key in Arguments must name one of Parameters, otherwise reading the values throws
/// InvalidOperationException.
/// </summary>
public sealed record CommandInvocation(
    /// <summary>Des Befehls <see cref="CommandDescriptor.CommandId"/></summary>
    string CommandId,
    CommandArguments Arguments,
    IReadOnlyList<ParameterDescriptor> Parameters,
    /// <summary>Was keiner Kennung folgte - was man dort geschrieben hat, ohne dass es dazugehört</summary>
    IReadOnlyList<string> Unclaimed,
    /// <summary>Welche Parameter fehlen noch - der Editor nimmt sie als fiktive Prompts vorweg</summary>
    IReadOnlyList<ParameterDescriptor> Absent)
{
    /// <summary>Der Befehl ist vollständig angegeben</summary>
    public bool IsComplete => Unclaimed.Count is 0 && Unreadable.Count is 0 && Absent.Count is 0;

    /// <summary>
    /// Von jedem Parameter geschriebene Werte, als <see cref="CommandValue"/>.<br/>
    /// <br/>
    /// Was sich nicht lesen ließ, fehlt hier und steht in <see cref="Unreadable"/>.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CommandValue>> Values => Readings()
        .Where(reading => reading.Value is not null)
        .GroupBy(reading => reading.Parameter.Key)
        .ToDictionary(group => group.Key, group => (IReadOnlyList<CommandValue>)group.Select(reading => reading.Value!).ToList());

    /// <summary>Geschriebene Werte, die sich nicht lesen ließen — z.B. „Kein Ordner namens ...".</summary>
    public IReadOnlyList<UnreadValue> Unreadable
    {
        get
        {
            // Only readings that produced no value and whose text is not blank are listed. Blank
            // text that could not be read therefore appears neither here nor in Values.
            var unreadable = new List<UnreadValue>();
            unreadable.AddRange(from reading in Readings()
                where reading.Value is null && !string.IsNullOrWhiteSpace(reading.Written)
                select new UnreadValue(reading.Parameter, reading.Written));

            // A fresh list is built on every access, so the reader runs again each time.
            return [..unreadable];
        }
    }

    public static CommandInvocation? From(Document.CommandLine line, CommandEntry entry)
    {
        // A line without a verb cannot be an invocation, so the result is null.
        if (line.Verb is null) return null;
        var reading = CommandLineReading.Read(line, entry.Descriptor);
        // The reading's results are copied into lists so the buffer tail can still be appended.
        var values = new List<KeyValuePair<string, string>>(reading.Values);
        var unclaimed = new List<string>(reading.Unclaimed);

        //Was noch im Puffer steht, gehört zum nächsten Parameter oder bleibt übrig
        if(line.Buffer.Trim() is { Length: > 0 } tail)
        {
            // The trimmed buffer goes to the parameter the reading expects next. For example, a
            // buffer of "  Archiv " with such a parameter adds that parameter's key with "Archiv".
            // Without an expected parameter, the text counts as unclaimed.
            if(reading.Next is { } next) values.Add(new(next.Key, tail));
            else unclaimed.Add(tail);
        }

        // A required parameter counts as absent unless some value has exactly its key, compared
        // case-sensitively, and non-blank text. Text that is present but unreadable therefore
        // shows up under Unreadable, not here.
        var absent = entry.Descriptor.Parameters
            .Where(parameter => parameter is { Required: true })
            .Where(parameter => !values.Any(value => string.Equals(value.Key, parameter.Key, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(value.Value)))
            .ToList();

        return new CommandInvocation(
            entry.Descriptor.CommandId,
            CommandArguments.From(values),
            entry.Descriptor.Parameters,
            unclaimed,
            absent);
    }
    
    /// <summary>
    /// Warum der Befehl so nicht ausgeführt werden kann — in Benutzersprache.
    /// <br/><br/>
    /// Genau eine Aussage; leer, wenn nichts zu beanstanden ist.
    /// </summary>
    public string? Refusal(CommandEntry entry)
    {
        // Checking unclaimed text first keeps the answer to a single statement, even when values
        // are also missing or unreadable.
        if (Unclaimed.Count > 0)
        {
            // gierige Parameter zählen nicht als mögliche Empfänger
            var receivers = entry.Descriptor.Parameters
                .Where(parameter => parameter is { Greedy: false })
                .Select(parameter => parameter.Name)
                .ToList();
            // When there are no non-greedy parameters, the message only says the verb takes
            // nothing further. Otherwise the unclaimed pieces are joined with spaces and the
            // possible fields are listed. For example, ["foo", "bar"] with one receiver "Ziel"
            // gives "\"foo bar\" gehört zu keinem Feld. Möglich: Ziel".
            return receivers.Count switch {
                0 => $"\"{entry.Verb}\" nimmt nichts weiter an",
                _ => $"\"{string.Join(" ", Unclaimed)}\" gehört zu keinem Feld. " +
                     $"Möglich: {string.Join(", ", receivers)}",
            };
        }

        // Only the first unreadable value is reported.
        if (Unreadable is [var unread, ..]) return Unknown(unread);
        // Missing non-greedy parameters are listed by name, while greedy ones use their prompt and
        // fall back to the name.
        if (Absent is [_, ..]) return "Fehlt noch: " + string.Join(", ", Absent.Select(parameter => parameter is { Greedy: false }
            ? parameter.Name
            : parameter.Prompt ?? parameter.Name));
        // When nothing is wrong, the result is the empty string, not null.
        return "";
    }

    /// <summary>
    /// Picks a phrase from the parameter's value kind and appends the trimmed text. For example,
    /// Folder with " Archiv " gives "Kein Ordner namens \"Archiv\"". Any kind other than these four
    /// throws UnreachableException.
    /// </summary>
    private static string Unknown(UnreadValue unread) => unread.Parameter.Value switch {
        CommandValueKind.Folder        => "Kein Ordner",
        CommandValueKind.Account       => "Kein Konto",
        CommandValueKind.SendingAccount => "Kein Absenderkonto",
        CommandValueKind.Filter        => "Kein Filter",
        _                              => throw new UnreachableException($"No refusal for {unread.Parameter.Value}"),
    } + $" namens \"{unread.Written.Trim()}\"";

    /// <summary>
    /// Jeder geschriebene Wert mit seinem Parameter und dem, was sich daraus lesen ließ
    /// </summary>
    private IEnumerable<(ParameterDescriptor Parameter, string Written, CommandValue? Value)> Readings()
    {
        // A key can carry several written values, and each one is read separately.
        foreach (var key in Arguments.Keys)
        {
            // An argument whose key matches no parameter stops the enumeration with
            // InvalidOperationException.
            var parameter = Parameters.FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.Ordinal))
                ?? throw new InvalidOperationException($"{CommandId} has no parameter {key}");
            // Values are read lazily and again on every enumeration, so Values, Unreadable and
            // Refusal each repeat the work.
            foreach (var written in Arguments.All(key))
                yield return (parameter, written, CommandValueReader.Read(parameter.Value, written));
        }
    }
}
