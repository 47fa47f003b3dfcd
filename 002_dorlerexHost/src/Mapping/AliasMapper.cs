/*
 * Builds the alias rows the palette shows and the answers to alias edits. Each row takes its verb
 * and title from AliasCommandLabel.Of, using the full command entries and the current context.
 * ToAnswer receives the row builder as a delegate, so the caller decides which entries and context
 * label an added alias. Every method is static.
 */
using System.Diagnostics;
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;
using CommandContext = dorlerex.Core.Common.Commands.CommandContext;

namespace dorlerex.Host.Mapping;

/// <summary>Turns alias machinery into the shapes the seam carries.</summary>
public static class AliasMapper
{
    /// <summary>The aliases that exist, labelled the way the registry shows its own.</summary>
    /// <remarks>
    ///     An alias of an alias lists no verb, because the word does not name one command —
    ///     exactly the rule the TUI's registry lines use, so the palette and the registry say the
    ///     same thing about the same word.
    /// </remarks>
    public static IReadOnlyList<AliasRowView> ToRows(IReadOnlyList<CommandAlias> aliases, IReadOnlyList<CommandEntry> entries, CommandContext context)
    {
        ArgumentNullException.ThrowIfNull(aliases);
        ArgumentNullException.ThrowIfNull(entries);

        List<AliasRowView> rows = [];
        
        // Rows are sorted by word under the current culture, so the order follows the user's
        // locale. Words that compare equal keep their input order, because OrderBy is stable.
        rows.AddRange(aliases.OrderBy(alias => alias.Word, StringComparer.CurrentCulture)
            .Select(alias => ToRow(alias, entries, context)));

        return rows;
    }

    /// <summary>One alias, labelled.</summary>
    public static AliasRowView ToRow(CommandAlias alias, IReadOnlyList<CommandEntry> entries, CommandContext context)
    {
        ArgumentNullException.ThrowIfNull(alias);
        ArgumentNullException.ThrowIfNull(entries);

        // Verb and Title come from the label, while the alias's own CommandId is passed on
        // unchanged beside them.
        var label = AliasCommandLabel.Of(alias, entries, context);
        return new AliasRowView(alias.Id, alias.Word, alias.CommandId, label.Verb, label.Title);
    }
    
    /// <summary>The result of an add or a remove, with the alias as the shell paints it.</summary>
    public static AliasEditAnswer ToAnswer(AliasEdit edit, Func<CommandAlias, AliasRowView> row)
    {
        ArgumentNullException.ThrowIfNull(edit);
        ArgumentNullException.ThrowIfNull(row);

        // Only Added carries a row, built by the caller's delegate. Removed carries nothing,
        // Refused carries the refusal message, and any other kind throws.
        return edit switch
        {
            AliasEdit.Added added => new AliasEditAnswer.Added(row(added.Alias)),
            AliasEdit.Removed => new AliasEditAnswer.Removed(),
            AliasEdit.Refused refused => new AliasEditAnswer.Refused(refused.Message),
            _ => throw new UnreachableException($"Unknown alias edit {edit}")
        };
    }
}
