/*
 * Bundles one command's descriptor, object and definition, and answers every naming question the
 * command line asks about it. Names puts the registry's names first and the user's macro names
 * after them. That order decides which name wins when several start with the same text. Matches,
 * MatchesVerb, IsNamedBy and IsNamedFirstBy all compare without regard to case, so "ver" and "VER"
 * find the same names. Chips always builds its segments from the registry verb and noun, so text
 * typed through an alias never reaches the editor. IsApplicable requires both the descriptor's
 * scope and the definition to accept the context, and Reason falls back to "Hier nicht möglich"
 * when the descriptor gives no explanation.
 */
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Document;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// Es kann mehrere Entries mit demselben Befehl geben<br/>
/// aber nicht mit demselben Objekt
/// </summary>
public sealed record CommandEntry(
    CommandDescriptor  Descriptor,
    /// <summary>Das betroffene Objekt (abgeleitet aus der Command-Klasse), z.B. "Mail" oder "Konto"</summary>
    CommandObjectDescriptor Object,
    /// <summary>Der dauerhaft bindbare Befehl (z.B. "Autocomplete.ApplySuggestion"</summary>
    CommandDefinition Definition,
    /// <summary>Per Makro hinzugekommene Schreibweisen (ohne Rang, immer hinter allen Regeln)</summary>
    IReadOnlyList<string>? UserNames = null)
{
    /// <summary>Ausgeschriebener Befehl, z.B. "Verschieben"</summary>
    public string Verb => Descriptor.Verb;

    /// <summary>Voller Kopf, z.B. "Mail Verschieben"</summary>
    public string Head => Object.Noun + " " + Verb;

    /// <summary>Bezeichnung des Befehls für die <see cref="CommandContext"/>, in der man ihn aufruft</summary>
    public string Title(CommandContext context) => Definition.TitleIn(context);

    /// <summary>Bezeichnung der Befehlsgruppe, bestimmt die Farbe des Bubble</summary>
    public string? Group => Definition.Group;

    /// <summary>
    /// Name(n) die der Befehl in der CmdLine akzeptiert<br/><br/>
    /// Abkürzungen und Schreibweisen aus Makros sind anderes:<br/>
    /// <br/>
    /// Einmal werden sie nicht von der App(Registry) vorgegeben, sondern vom User gesetzt, sie sind also nicht unbedingt immer vorhanden<br/><br/>
    /// Sie haben nicht gleichen Rank, dürfen nicht ambigue machen und sind auch nicht verfügbar wenn man nur das Verb schreibt und noch nichts von der Abkürzung bei der App ist
    /// </summary>
    public IEnumerable<string> Names => UserNames is { Count: > 0 } extra
        ? [..Descriptor.Names, ..extra]
        : Descriptor.Names;

    /// <summary>
    /// Welchen Namen man für diese Eingabe meint: <br/><br/>
    /// Man kann es auf zwei Arten schreiben:
    ///  - "Mail Verschieben" → <see cref="Head" /> (Objekt ist für die Eingabe da)
    ///  - "Verschieben"      → <see cref="Verb" /> (es soll nur dieser Befehl angezeigt werden)
    ///
    /// Ist man mitten im <see cref="Verb"/> (sind links vom Cursor noch Buchstaben) liefert es den vorhandenen Namen zurück
    /// </summary>
    public string? Matches(string prefix)
    {
        // With nothing typed yet, the full head such as "Mail Verschieben" is offered, so the
        // suggestion shows the object before any letter exists.
        if (prefix.Length is 0) return Head;
        // Verb names are searched before the object's names, and within them registry names come
        // before user names. The first hit is returned in its stored spelling, not as typed. For
        // example, "ver" against ["Verschieben"] returns "Verschieben". A prefix that starts no
        // verb name but starts one of the object's names returns that object name. When neither
        // list matches, the result is null.
        return Names.FirstOrDefault(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            ?? Object.Names.FirstOrDefault(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Erste Schreibweise des Verbs, die auf die Eingabe passt ("Konto anl" → "Anlegen")</summary>
    public string? MatchesVerb(string prefix)
        => prefix.Length is 0
        ? Verb
        : Names.FirstOrDefault(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Ist <paramref name="word"/> eine seiner Schreibweisen</summary>
    public bool IsNamedBy(string word) => Names.Contains(word, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ist <paramref name="word"/> eine seiner Schreibweisen ALS ERSTES Wort — die anderen
    /// setzen das Objekt davor.
    /// </summary>
    public bool IsNamedFirstBy(string word)
        => Object.IsImplicit ? IsNamedBy(word) : Descriptor.Shorthand.Concat(UserNames ?? []).Contains(word, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Die Stücke so, wie der Editor sie braucht: erst das Objekt, dann das Verb.<br/>
    /// Der Editor fügt nicht selbst ein — er malt und meldet, was unter die Maus geriet.<br/>
    /// <br/>
    /// Alias ist nur Eingabe-Kurzweise, in der Zeile steht immer der wahre Name.
    /// </summary>
    public IReadOnlyList<CommandSegment> Chips(bool atArticle = true)
        => !atArticle
        ? [CommandSegment.Verb(Verb, Descriptor.CommandId)]
        : [CommandSegment.Object(Object.Noun), CommandSegment.Verb(Verb, Descriptor.CommandId)];

    /// <summary>
    /// Ist der Befehl im Bereich des Kontexts und lässt die Definition ihn dort zu
    /// </summary>
    public bool IsApplicable(CommandContext context) => Descriptor.IsInScope(context.Scopes)
                                                        && Definition.Applies(context);

    /// <summary>Warum der Befehl hier nicht möglich ist — steht im eingeklappten Bubble.</summary>
    public string Reason => Descriptor.Unavailable ?? "Hier nicht möglich";
}
