/*
 * Checks and persists alias additions and removals, returning an AliasEdit instead of throwing.
 * AddAsync checks in order: the trimmed word's shape, whether the command id exists in the
 * registry, and whether the word is free in the context. Only then does it store the alias.
 * RemoveAsync looks the alias up first so that a failure message can name its word.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Legt Aliase an und entfernt sie. Lehnt ab, bevor gespeichert wird: ein Wort, das nicht
/// genau eins ist, einen Befehl, den es nicht gibt, und ein Wort, das im Kontext schon
/// vergeben ist.
/// </summary>
public sealed class AliasEditing(AliasStore aliases, CommandRegistry registry)
{
    public async Task<AliasEdit> AddAsync(CommandContext context, string word,
        string commandId, CancellationToken cancellationToken = default)
    {
        // The word is trimmed first, so ' foo ' is validated, checked for ownership and stored as
        // 'foo'.
        var trimmed = word.Trim();
        if (!AliasStore.IsWord(trimmed))
        {
            return new AliasEdit.Refused("Ein Alias ist genau ein Wort, ohne Leerzeichen.");
        }
        // The id must match a registered definition ordinally, so 'Shell.Quit' is refused when
        // only 'shell.quit' exists.
        if (!registry.All.Any(entry => entry.Definition.Id.Equals(commandId, StringComparison.Ordinal)))
        {
            return new AliasEdit.Refused("Diesen Befehl gibt es nicht.");
        }

        var owner = registry.Owner(trimmed, context);
        if (owner is not null)
        {
            return new AliasEdit.Refused(CommandWordText.Taken(trimmed, owner));
        }

        var added = await aliases.AddAsync(trimmed, commandId, cancellationToken);
        // A null result from the store becomes a refusal naming the word.
        return added is null ? new AliasEdit.Refused(CommandWordText.NotStored(trimmed))
            : new AliasEdit.Added(added);
    }

    public async Task<AliasEdit> RemoveAsync(int id,
        CancellationToken cancellationToken = default)
    {
        var held = aliases.All.FirstOrDefault(alias => alias.Id == id);
        // An id that is not held counts as already removed, so a repeated removal returns Removed
        // and not an error.
        if (held is null)
        {
            return new AliasEdit.Removed();
        }
        return await aliases.RemoveAsync(id, cancellationToken)
            ? new AliasEdit.Removed()
            : new AliasEdit.Refused(CommandWordText.NotRemoved(held.Word));
    }
}

/// <summary>
/// Was das Anlegen oder Entfernen am Vokabular geändert hat oder warum es nicht geschah.
/// </summary>
public abstract record AliasEdit
{
    /// <summary>
    /// The private constructor keeps Added, Removed and Refused as the only cases, so a switch over
    /// them covers every outcome.
    /// </summary>
    private AliasEdit()
    {
    }

    /// <summary>Ein Alias wurde gespeichert.</summary>
    public sealed record Added(CommandAlias Alias) : AliasEdit;

    /// <summary>Der Alias ist fort.</summary>
    public sealed record Removed : AliasEdit;

    /// <summary>
    /// Das Anlegen oder Entfernen geht so nicht: das Wort ist nicht genau eins, den Befehl gibt
    /// es nicht, das Wort ist schon vergeben, oder das Speichern oder Entfernen schlug fehl.
    /// </summary>
    public sealed record Refused(string Message) : AliasEdit;
}
