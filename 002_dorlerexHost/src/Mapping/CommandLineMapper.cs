/*
 * Converts command-line data in both directions between the wire contract and the domain. ToCore
 * methods read the front end's context, line, completion, seed, values and arguments, and ToWire
 * methods write bar state, runs, values, recall, command state and catalogue rows back. Enums
 * cross by member name through Carry, which refuses any name the target lacks, and scope names
 * fold into one flag set through ScopeFlags. Hierarchies are switched case by case, and an
 * unmatched subtype ends in UnreachableException. Folder and filter values are handed to
 * ActionMapper, MailPageMapper and WireNames. Every public method rejects a null argument up
 * front, except the nullable completion and seed readers, which pass null through.
 */
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Completion;
using dorlerex.Core.Features.CommandLine.Document;
using dorlerex.Core.Features.CommandLine.Editing;
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Mapping;

/// Mapping between the command-line contract and the command-line domain.
public static class CommandLineMapper
{
    /// <summary>
    /// Copies the running command ids into a set compared ordinally, so duplicates collapse and
    /// "Send" and "send" stay distinct; an empty list gives an empty set.
    /// </summary>
    public static IReadOnlySet<string> ToRunnable(IReadOnlyList<string> runnable)
    {
        ArgumentNullException.ThrowIfNull(runnable);
        return new HashSet<string>(runnable, StringComparer.Ordinal);
    }

    /// The domain context, read from the wire. The two enums agree on their names, so the
    /// mapping carries them over by name — this is where the contract answers for that.
    public static Core.Common.Commands.CommandContext ToCore(Contract.CommandContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Arguments go positionally into the domain constructor, so their order must follow it.
        // Any scope name or enum name the domain lacks throws ArgumentException here, before a
        // context exists. The list flags are copied field by field into a fresh CommandListState.
        return new Core.Common.Commands.CommandContext(
            ToScopes(context.Scopes),
            Carry<Contract.ActionTargetKind, Core.Common.Commands.ActionTargetKind>(context.Target),
            context.SelectionCount,
            Carry<Contract.ComposeState, Core.Common.Commands.ComposeState>(context.Compose),
            context.ComposeHasSavedCopy,
            context.CardIsDraft,
            new Core.Common.Commands.CommandListState(context.List.HasNext, context.List.HasPrevious, context.List.IsFolder, context.List.CanLoadMore, context.List.CanAskServer),
            Carry<Contract.ShellSurface, Core.Common.Commands.ShellSurface>(context.Front),
            context.HasRecording,
            ToRunnable(context.Running));
    }

    public static Core.Features.CommandLine.Document.CommandLine ToCore(Contract.CommandLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Carry matches by the ToString name, case-sensitively, and then demands IsDefined. A
        // value with no name, whose ToString is a number like "7", or a flag combination like "A,
        // B", can parse and is still refused unless the target defines it. Display and id are
        // copied unchanged.
        IEnumerable<Core.Features.CommandLine.Document.CommandSegment> segments = line.Segments.Select(segment =>
            new Core.Features.CommandLine.Document.CommandSegment(Carry<Contract.CommandSegmentKind, Core.Features.CommandLine.Document.CommandSegmentKind>(segment.Kind), segment.Display, segment.Id));
        // Building from Empty keeps the result independent of any other line. The segments are
        // appended in wire order, and the buffer is set last.
        return Core.Features.CommandLine.Document.CommandLine.Empty.AddRange(segments).WithBuffer(line.Buffer);
    }

    /// <summary>
    /// A null row maps to null rather than throwing. Kind and CommandId are set as initializers,
    /// not through the constructor.
    /// </summary>
    public static Core.Features.CommandLine.Completion.CommandCompletion? ToCore(Contract.CommandCompletion? row) =>
        row is null
            ? null
            : new Core.Features.CommandLine.Completion.CommandCompletion(row.Word, row.Display, row.Title, row.Group, row.Icon, row.Hint, row.IsApplicable, row.Reason)
            {
                Kind = Carry<Contract.CompletionKind, Core.Features.CommandLine.Completion.CompletionKind>(row.Kind),
                CommandId = row.CommandId,
            };

    public static Core.Features.CommandLine.Editing.CommandLineSeed? ToCore(Contract.CommandLineSeed? seed) =>
        seed switch
        {
            null => null,
            Contract.CommandLineSeed.Command open => new Core.Features.CommandLine.Editing.CommandLineSeed.Command(
                open.CommandId, open.Keys, []),
            Contract.CommandLineSeed.Object targeted => new Core.Features.CommandLine.Editing.CommandLineSeed.Object(targeted.Noun),
            Contract.CommandLineSeed.Macro => throw new ArgumentException("A macro seed is laid down from the store, not opened by the engine.", nameof(seed)),
            _ => throw new System.Diagnostics.UnreachableException($"Unknown seed {seed}"),
        };

    public static Core.Features.CommandLine.Registry.CommandValue ToCore(Contract.CommandValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return value switch
        {
            Contract.CommandValue.OfText text => new Core.Features.CommandLine.Registry.CommandValue.OfText(text.Text),
            Contract.CommandValue.OfFolder folder => new Core.Features.CommandLine.Registry.CommandValue.OfFolder(ActionMapper.ToTarget(folder.Folder)),
            Contract.CommandValue.OfAccount account => new Core.Features.CommandLine.Registry.CommandValue.OfAccount(account.AccountId),
            Contract.CommandValue.OfFilter filter => new Core.Features.CommandLine.Registry.CommandValue.OfFilter(MailPageMapper.ToFilter(filter.Filter)),
            _ => throw new System.Diagnostics.UnreachableException($"Unknown command value {value}"),
        };
    }

    /// The invocation's arguments. Each value travels as its written form.
    public static CommandArguments ToCore(IReadOnlyDictionary<string, IReadOnlyList<Contract.CommandValue>> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Flattens each name's list into one pair per value and keeps only the value's Written
        // form, so the typed kind is dropped here. For example, name "to" with two values yields
        // two pairs, both keyed "to"; a name with an empty list contributes nothing.
        return CommandArguments.From(arguments.SelectMany(pair =>
            pair.Value.Select(value => KeyValuePair.Create(pair.Key, ToCore(value).Written))));
    }

    public static Contract.CommandBarState ToWire(Core.Features.CommandLine.Editing.CommandBarState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return new Contract.CommandBarState(
            ToWire(state.Line),
            state.Caret,
            [.. state.Candidates.Select(row => ToWire(row))],
            state.Placeholder,
            state.Looking,
            state.Message);
    }

    public static Contract.CommandLineRun ToWire(Core.Features.CommandLine.Editing.CommandLineRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        return run switch
        {
            Core.Features.CommandLine.Editing.CommandLineRun.Invoke invoke => new Contract.CommandLineRun.Invoke(
                invoke.Invocation.CommandId,
                invoke.Invocation.Values.ToDictionary(
                    pair => pair.Key,
                    pair => (IReadOnlyList<Contract.CommandValue>)([.. pair.Value.Select(ToWire)]),
                    StringComparer.Ordinal)),
            Core.Features.CommandLine.Editing.CommandLineRun.Stay stay => new Contract.CommandLineRun.Stay(ToWire(stay.State)),
            _ => throw new System.Diagnostics.UnreachableException($"Unknown run {run}"),
        };
    }

    public static Contract.CommandValue ToWire(Core.Features.CommandLine.Registry.CommandValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return value switch
        {
            Core.Features.CommandLine.Registry.CommandValue.OfText text => new Contract.CommandValue.OfText(text.Text),
            Core.Features.CommandLine.Registry.CommandValue.OfFolder folder => new Contract.CommandValue.OfFolder(ActionMapper.ToWire(folder.Folder)),
            Core.Features.CommandLine.Registry.CommandValue.OfAccount account => new Contract.CommandValue.OfAccount(account.AccountId),
            Core.Features.CommandLine.Registry.CommandValue.OfFilter filter => new Contract.CommandValue.OfFilter(WireNames.Of(filter.Filter)),
            _ => throw new System.Diagnostics.UnreachableException($"Unknown command value {value}"),
        };
    }

    public static Contract.CommandLineRecall ToWire(Core.Features.CommandLine.Editing.CommandLineRecall recall)
    {
        ArgumentNullException.ThrowIfNull(recall);
        return recall switch
        {
            Core.Features.CommandLine.Editing.CommandLineRecall.Walked walked => new Contract.CommandLineRecall.Walked(walked.Recalled, ToWire(walked.State)),
            Core.Features.CommandLine.Editing.CommandLineRecall.Selection => new Contract.CommandLineRecall.Selection(),
            _ => throw new System.Diagnostics.UnreachableException($"Unknown recall {recall}"),
        };
    }

    public static Contract.CommandState ToWire(Core.Common.Commands.CommandState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return new Contract.CommandState(state.Id, state.Applies, state.Title);
    }

    /// One command's catalogue row — id, title, group, and the phrase the registry
    /// path matches against, without executing anything.
    public static Contract.CommandRow ToWire(Core.Features.CommandLine.Registry.CommandRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return new Contract.CommandRow(row.Id, row.Title, row.Group, row.Phrase);
    }

    /// The single-bit shortcut scopes a scope name is matched against; a name that matches
    /// none of them is refused.
    private static readonly IReadOnlyList<ShortcutScope> ScopeFlags =
        Enum.GetValues<ShortcutScope>().Where(scope => System.Numerics.BitOperations.IsPow2((uint)scope)).ToList();

    private static ShortcutScope ToScopes(IReadOnlyList<string> names)
    {
        // Starts from Global and ORs in one flag per name, so an empty list gives Global alone and
        // a repeated name changes nothing. With two names whose flags are 2 and 8, the result is
        // Global | 2 | 8.
        ShortcutScope scopes = ShortcutScope.Global;
        foreach (string name in names)
        {
            // Matching is case-insensitive against each flag's wire name. On a miss,
            // FirstOrDefault yields default(ShortcutScope), None, which is taken as no match.
            ShortcutScope scope = ScopeFlags.FirstOrDefault(candidate => string.Equals(WireNames.Of(candidate), name, StringComparison.OrdinalIgnoreCase));
            if (scope == ShortcutScope.None)
            {
                // The error lists every single-bit flag's wire name, so the caller sees the
                // accepted spellings.
                string known = string.Join(", ", ScopeFlags.Select(WireNames.Of));
                throw new ArgumentException($"Unknown scope '{name}'. Expected one of {known}.", nameof(names));
            }

            scopes |= scope;
        }

        return scopes;
    }

    private static Contract.CommandLine ToWire(Core.Features.CommandLine.Document.CommandLine line)
    {
        List<Contract.CommandSegment> segments = [];
        // Mirrors the reading direction: kinds cross by name, display and id pass as they are, and
        // the buffer travels beside the segments.
        segments.AddRange(line.Segments.Select(segment =>
            new Contract.CommandSegment(Carry<Core.Features.CommandLine.Document.CommandSegmentKind, Contract.CommandSegmentKind>(segment.Kind), segment.Display, segment.Id)));
        return new Contract.CommandLine(segments, line.Buffer);
    }

    /// <summary>
    /// Carries the same fields as the reading direction, with Kind and CommandId passed
    /// positionally at the end.
    /// </summary>
    private static Contract.CommandCompletion ToWire(Core.Features.CommandLine.Completion.CommandCompletion row) =>
        new(row.Word, row.Display, row.Title, row.Group, row.Icon, row.Hint, row.IsApplicable, row.Reason,
            Carry<Core.Features.CommandLine.Completion.CompletionKind, Contract.CompletionKind>(row.Kind),
            row.CommandId);

    /// Carries an enum value over to the member of the same name in the other domain's enum;
    /// a name the target does not define is refused.
    private static TTo Carry<TFrom, TTo>(TFrom value)
        where TFrom : struct, System.Enum
        where TTo : struct, System.Enum =>
        System.Enum.TryParse(value.ToString(), out TTo mapped) && System.Enum.IsDefined(mapped)
            ? mapped
            : throw new ArgumentException($"{typeof(TFrom).Name} {value} has no member of that name in {typeof(TTo).Name}.");
}
