/*
 * Checks a macro's name and committed line before handing them to MacroStore, and turns a stored
 * macro back into editor segments through the registry. SaveAsync checks the trimmed word, then
 * the committed line, then the word's owner in CommandRegistry. It then adds or updates through
 * the store and answers with the macro as the store's in-memory copy now holds it. RemoveAsync and
 * LineOf look macros up by id in that same copy, so they see only what the store has loaded or
 * applied.
 */
namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// The wire between the editor and the macro store: committed segments become a
/// stored line, and an editor opened on a stored one gets its segments back.
///
/// A macro's name may be any word that no other command holds. The collision check
/// is the registry's, and it leaves a macro's own name alone.
/// </summary>
public sealed class MacroEditing
{
    private readonly MacroStore m_macros;
    private readonly CommandRegistry m_registry;

    public MacroEditing(MacroStore macros, CommandRegistry registry)
    {
        m_macros = macros;
        m_registry = registry;
    }

    /// <summary>Stores a committed line under a word — a new line, or the stored line it edits.</summary>
    public async Task<MacroEdit> SaveAsync(
        Common.Commands.CommandContext context,
        int? id,
        string word,
        Document.CommandLine line,
        CancellationToken cancellationToken = default)
    {
        string trimmed = word.Trim();
        if (!AliasStore.IsWord(trimmed))
        {
            return new MacroEdit.Refused("Ein Makro braucht genau ein Wort als Namen.");
        }

        // Only the committed form is checked and stored, and the refusals below run on it, not on
        // the line as passed in.
        Document.CommandLine committed = line.Committing();
        if (committed.Segments.Count == 0)
        {
            return new MacroEdit.Refused("Die Zeile ist leer.");
        }

        if (committed.Verb is null)
        {
            return new MacroEdit.Refused("Die Zeile nennt keinen Befehl.");
        }

        // Example: when editing id 7, held as "archiv", and saving it as "Archiv", IsOwnWord is
        // true and the registry is never asked.
        if (!IsOwnWord(id, trimmed))
        {
            string? owner = m_registry.Owner(trimmed, context);
            if (owner is not null)
                return new MacroEdit.Refused(CommandWordText.Taken(trimmed, owner));
        }

        // An edit answers with its own id only when UpdateAsync reports true. A new line takes the
        // id of the macro AddAsync returns. A false or null from either path leaves stored null.
        int? stored = id is { } editing
            ? await m_macros.UpdateAsync(editing, trimmed, committed.Segments, cancellationToken)
                ? editing
                : null
            : (await m_macros.AddAsync(trimmed, committed.Segments, cancellationToken))?.Id;

        if (stored is int mid)
        {
            // The answer is read back from the store's in-memory copy, which the store's add and
            // update change before they return. A macro not found there is reported as not stored.
            CommandMacro? macro = m_macros.All.FirstOrDefault(macro => macro.Id == mid);
            if (macro is not null)
                return new MacroEdit.Saved(macro);
        }

        return new MacroEdit.Refused(CommandWordText.NotStored(trimmed));
    }

    /// <summary>Removes a stored line.</summary>
    public async Task<MacroEdit> RemoveAsync(int id, CancellationToken cancellationToken = default)
    {
        // An id the store does not hold counts as already removed, so removing twice answers
        // Removed both times. The word is read first because the refusal message needs it.
        CommandMacro? held = m_macros.All.FirstOrDefault(macro => macro.Id == id);
        if (held is null)
            return new MacroEdit.Removed();

        return await m_macros.RemoveAsync(id, cancellationToken)
            ? new MacroEdit.Removed()
            : new MacroEdit.Refused(CommandWordText.NotRemoved(held.Word));
    }

    /// <summary>The committed line a stored line plays back as.</summary>
    public MacroPlayback LineOf(int id)
    {
        CommandMacro? held = m_macros.All.FirstOrDefault(macro => macro.Id == id);
        // The registry is asked by word, not by id.
        MacroEntry? entry = held is null ? null : m_registry.FindMacro(held.Word);
        // A missing macro, a missing registry entry and any problem from MacroPlayback.Of all end
        // in this one generic refusal with no segments. The specific problem text from Of is not
        // passed on.
        if (entry is null || MacroPlayback.Of(entry) is not { CanPlay: true } playback)
        {
            return new MacroPlayback(
                [], "Diese Zeile lässt sich nicht mehr aufbauen. Sie kann neu geschrieben werden.");
        }

        return playback;
    }

    private bool IsOwnWord(int? id, string word)
    {
        // Only an edit of a macro still held can keep its word. A new line, or an id the store no
        // longer holds, always goes through the owner check. The match ignores case, so "Archiv"
        // matches the lower-cased "archiv".
        if (id is int editing)
        {
            CommandMacro? held = m_macros.All.FirstOrDefault(macro => macro.Id == editing);
            if (held is not null)
                return string.Equals(held.Word, word, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }
}

/// <summary>A stored line brought back to the segments it records, or not brought back.</summary>
public sealed record MacroPlayback(
    System.Collections.Immutable.ImmutableList<Document.CommandSegment> Segments,
    string? Problem)
{
    /// <summary>Whether the line can be opened in the editor.</summary>
    public bool CanPlay => Problem is null;

    /// <summary>
    /// Rebuilds a stored macro's segments against its command's current fields. A
    /// field cut from the command since the line was stored cannot be rebuilt — the
    /// line would play back as something else — so the line is refused as a whole.
    /// </summary>
    public static MacroPlayback Of(MacroEntry entry)
    {
        CommandDescriptor descriptor = entry.Command.Descriptor;
        var segments = System.Collections.Immutable.ImmutableList.CreateBuilder<Document.CommandSegment>();
        foreach (var segment in entry.Macro.Segments)
        {
            switch (segment.Kind)
            {
                case Document.CommandSegmentKind.Verb:
                    // The verb is rebuilt from the command's current verb and id, whatever the
                    // stored verb segment showed.
                    segments.Add(Document.CommandSegment.Verb(descriptor.Verb, descriptor.CommandId));
                    break;

                case Document.CommandSegmentKind.Parameter:
                    // Fields are matched by Key against the stored segment's Id, and their display
                    // comes fresh from the current Name, so a renamed field that keeps its key
                    // still plays. One field gone refuses the whole line, which is named by its
                    // stored display.
                    var parameter = descriptor.Parameters.FirstOrDefault(p => p.Key == segment.Id);
                    if (parameter is null)
                    {
                        return new MacroPlayback(
                            [],
                            $"\"{entry.Word}\" passt nicht mehr: {descriptor.Verb} hat kein Feld "
                            + $"\"{segment.Display}\" mehr.");
                    }

                    segments.Add(Document.CommandSegment.Parameter(parameter.Name, parameter.Key));
                    break;

                default:
                    segments.Add(segment);
                    break;
            }
        }

        // A line stored without any verb segment would pass the loop above, so it is refused here.
        if (!segments.Any(segment => segment.Kind == Document.CommandSegmentKind.Verb))
            return new MacroPlayback([], $"\"{entry.Word}\" nennt keinen Befehl mehr.");

        return new MacroPlayback(segments.ToImmutable(), null);
    }
}
