/*
 * Turns a stored alias into the verb and title to show for it, looking its command up by id among
 * the given entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorlerex.Core.Common.Commands;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Der Befehl eines Alias so wie er sich gerade ausspricht: sein Verb und sein Titel.
/// </summary>
public sealed record AliasCommandLabel(string Verb, string Title)
{
    /// <summary>
    /// Der Befehl eines Alias so er sich gerade im Kontext ausspricht. Ein Alias, dessen
    /// Befehl nicht mehr gemeldet wird, trägt seine Befehls-Id und einen Hinweis als Titel.
    /// </summary>
    public static AliasCommandLabel Of(CommandAlias alias,
        IReadOnlyList<CommandEntry> entries, CommandContext context)
    {
        ArgumentNullException.ThrowIfNull(alias);
        ArgumentNullException.ThrowIfNull(entries);

        // Ids are compared ordinally, so case must match exactly, and with duplicate ids the first
        // entry in list order wins.
        var entry = entries.FirstOrDefault(candidate =>
            string.Equals(candidate.Definition.Id, alias.CommandId, StringComparison.Ordinal));

        // A missing entry falls back to the raw command id as the verb, so the alias can still be
        // listed after its command is gone.
        return entry is null
            ? new AliasCommandLabel(alias.CommandId, "Befehl gibt es nicht mehr")
            : new AliasCommandLabel(entry.Verb, entry.Title(context));
    }
}
