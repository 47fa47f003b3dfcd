/*
 * Joins the nouns and verbs that command providers declare, plus the user's aliases and recorded
 * macros, into one vocabulary that the command bar searches. Build reads the providers in two
 * passes, nouns before verbs, and then adds aliases and macros. All of these share one
 * case-insensitive set of taken words, so the earliest claim on a word wins and later clashes are
 * logged and dropped. The result is cached behind a lock and discarded when the alias or macro
 * source raises Changed. Find, FindMacro, ById, Owner and Matching all read whichever vocabulary
 * is current.
 */
using System.Globalization;
using dorlerex.Core.Common.Commands;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.CommandLine.Registry;

/// <summary>
/// What the command bar offers, asked of many providers.
///
/// A provider says what it can do; this joins those answers. What comes back understands the
/// word as written, which runs the first command that word means.
///
/// A word that something else already answers is left out, and so is a second verb naming a
/// command's id that an earlier one already names. Done here, the second vanishes from what is
/// offered instead of vanishing when it is run.
///
/// The vocabulary is built when first asked for and forgotten when the aliases or macros
/// change, so it is rebuilt on the next request rather than at the moment of the change.
/// </summary>
public sealed class CommandRegistry
{
    /// <summary>
    /// Copied into a private list at construction, so the order in which providers are asked stays
    /// fixed; that order decides which claim on a word wins.
    /// </summary>
    private readonly IReadOnlyList<ICommandProvider> m_providers;
    private readonly CommandDefinitions m_definitions;
    private readonly IAliasSource m_aliases;
    private readonly IMacroSource m_macros;
    private readonly ILogger<CommandRegistry> m_logger;
    /// <summary>
    /// Guards building and clearing the vocabulary; reads on the fast path in Entries skip it.
    /// </summary>
    private readonly object m_gate = new();

    /// <summary>
    /// Null until first asked for and again after Invalidate; otherwise a complete pair of commands
    /// and macros that is replaced whole.
    /// </summary>
    private Vocabulary? m_vocabulary;

    public CommandRegistry(
        IEnumerable<ICommandProvider> providers, CommandDefinitions definitions, IAliasSource aliases, IMacroSource macros,
        ILogger<CommandRegistry> logger)
    {
        var list = new List<ICommandProvider>();
        list.AddRange(providers);
        m_providers = list;
        m_definitions = definitions;
        m_aliases = aliases;
        m_macros = macros;
        m_logger = logger;

        // A change to either source only drops the cache; the rebuild waits for the next read of
        // Entries.
        m_aliases.Changed += Invalidate;
        m_macros.Changed += Invalidate;
    }

    /// <summary>Every command the bar knows, with the words the user gave it.</summary>
    public IReadOnlyList<CommandEntry> All => Entries.Commands;

    /// <summary>The recorded lines: each macro a command, keyed by the word the user mapped.</summary>
    public IReadOnlyList<MacroEntry> Macros => Entries.Macros;

    /// <summary>The current vocabulary, built on first use after it was forgotten.</summary>
    private Vocabulary Entries
    {
        get
        {
            // Fast path without the lock: a non-null value is always a finished vocabulary,
            // because it is assigned only after Build returns.
            var current = m_vocabulary;
            if (current is not null)
            {
                return current;
            }
            lock (m_gate)
            {
                // Checked again under the lock so that two callers who both saw null build only
                // once; the second gets the first one's result.
                if (m_vocabulary is not null)
                {
                    return m_vocabulary;
                }
                return m_vocabulary = Build();
            }
        }
    }

    /// <summary>
    ///	Forgets the vocabulary, so the next
    ///	<see cref="All"/> rebuilds it. The aliases and macros call it when they change.
    /// </summary>
    public void Invalidate()
    {
        lock (m_gate)
        {
            m_vocabulary = null;
        }
    }

    /// <summary>The command a typed word names, compared without regard to case.</summary>
    public CommandEntry? Find(string word) => Entries.Commands.FirstOrDefault(entry => entry.Names.Any(name => string.Equals(name, word, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A command looked up by its id, asked without typing it; null when it is not runnable.
    /// </summary>
    public CommandEntry? ById(string commandId, IReadOnlySet<string> runnable)
    {
        // The runnable check comes first, so an id outside the set gives null without touching the
        // vocabulary; a runnable id that no entry has also gives null.
        if (!runnable.Contains(commandId))
        {
            return null;
        }

        // Ids compare ordinally and exactly, unlike typed words, which ignore case.
        return Entries.Commands.FirstOrDefault(entry => string.Equals(entry.Definition.Id, commandId, StringComparison.Ordinal));
    }

    /// <inheritdoc cref="Find"/>
    public MacroEntry? FindMacro(string word) => Entries.Macros.FirstOrDefault(macro => string.Equals(macro.Word, word, StringComparison.OrdinalIgnoreCase));

    /// <summary>The command or macro this word runs, named for display; null when neither claims it.</summary>
    public string? Owner(string word, CommandContext context)
    {
        // A command that answers the word wins over a macro with the same word; the macro is tried
        // only when no command claims it.
        var command = Find(word);
        if (command != null)
        {
            // The verb, a space, then the context-dependent title in parentheses, for example
            // "delete (Delete message)".
            return command.Verb + " (" + command.Title(context) + ")";
        }
        var macro = FindMacro(word);
        if (macro != null)
        {
            return "dem Makro \"" + macro.Word + "\"";
        }
        return null;
    }

    /// <summary>
    /// What a prefix suggests.
    ///
    /// Without an object, the commands' names and the macros' words match. With the noun already
    /// read, only the verbs that noun takes match instead, and no macro is offered. Exact matches
    /// come first, then the rest in alphabetical order.
    /// </summary>
    public List<CommandMatch> Matching(string prefix, IReadOnlySet<string> runnable, string? objectNoun = null)
    {
        // With surrounding spaces trimmed off, an input of only spaces becomes empty, and Exactly
        // never counts an empty word as exact.
        var word = prefix.Trim();
        // Read once into a local so that the commands and the macros below come from the same
        // vocabulary even if Invalidate runs meanwhile.
        var vocabulary = Entries;
        // Only commands whose id is runnable are considered, in both branches.
        var commands = vocabulary.Commands.Where(entry => runnable.Contains(entry.Definition.Id)).ToList();
        var candidates = objectNoun is null
            ? commands
            : commands.Where(entry => string.Equals(entry.Object.Noun, objectNoun, StringComparison.OrdinalIgnoreCase)).ToList();
        // A null result from Matches or MatchesVerb drops the entry; otherwise the returned name
        // is kept as what matched.
        var direct = candidates.Select(entry => (entry,
                match: objectNoun is null ? entry.Matches(word) : entry.MatchesVerb(word)))
            .Where(found => found.match != null)
            .Select(found => new CommandMatch(found.entry, found.match!, null));

        if (objectNoun is not null)
        {
            // Sorting descending on a bool puts exact matches (true) first; ties are then ordered
            // by display text, culture-invariant and ignoring case.
            return direct.OrderByDescending(found => Exactly(found.MatchedName, word)).ThenBy(found => found.Display, Alphabetical).ToList();
        }

        // A macro is offered only when the command it plays is runnable; its word is the matched
        // name, and the macro itself goes into the third field.
        var named = vocabulary.Macros.Where(macro => runnable.Contains(macro.Command.Definition.Id) && macro.Matches(word))
            .Select(macro => new CommandMatch(macro.Command, macro.Word, macro));
        // Example: with prefix "ar", a name "ar" sorts first as exact, and "archive" follows it
        // among the others in alphabetical order.
        return direct.Concat(named).OrderByDescending(found => Exactly(found.MatchedName, word)).ThenBy(found => found.Display, Alphabetical).ToList();
    }

    /// <summary>
    /// Adds the settings' words to what each command answers to, dropping what cannot be: a
    /// word for a command the bar does not have, and one something else already claims, which
    /// that one keeps. The compiled words remain.
    /// </summary>
    private List<CommandEntry> WithGivenWords(List<CommandEntry> entries, HashSet<string> verbs)
    {
        // Collects, per command id, the alias words that survive, in the order the alias source
        // lists them.
        var given = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var alias in m_aliases.All)
        {
            // The unknown id is checked first, so an alias for a missing command never takes a
            // word in verbs.
            if (!entries.Any(entry => string.Equals(entry.Definition.Id, alias.CommandId, StringComparison.Ordinal)))
            {
                m_logger.LogWarning(
                    "The alias {Word} names {CommandId}, which the bar does not have; it is ignored", alias.Word, alias.CommandId);
            }
            else if (!verbs.Add(alias.Word))
            {
                // verbs.Add both tests and claims: the first alias with a word wins it, and a
                // later one with that word in any case is dropped.
                m_logger.LogWarning(
                    "The alias {Word} is a name something else already has; it is ignored", alias.Word);
            }
            else
            {
                if (!given.TryGetValue(alias.CommandId, out var words))
                {
                    given[alias.CommandId] = words = new List<string>();
                }
                words.Add(alias.Word);
            }
        }

        if (given.Count == 0)
        {
            // When no alias survives, the same list is returned without copying.
            return entries;
        }
        // The with expression gives a copy whose UserNames is the collected list; entries without
        // aliases pass through unchanged, in their order.
        return entries.Select(entry => given.TryGetValue(entry.Definition.Id, out var words) ? entry with { UserNames = words } : entry).ToList();
    }

    /// <summary>Culture-invariant order that ignores case.</summary>
    private static readonly StringComparer Alphabetical = StringComparer.Create(CultureInfo.InvariantCulture, true);

    /// <inheritdoc cref="Matching"/>
    private static bool Exactly(string name, string word) => word.Length > 0 && name.Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Asks every provider in turn and keeps what none of it claims twice.
    ///
    /// A noun first, as a verb is checked against the nouns it might act on.
    /// </summary>
    private Vocabulary Build()
    {
        var entries = new List<CommandEntry>();
        // One case-insensitive set of every word read without a noun: object names, shorthands,
        // verbs of implicit objects, then aliases and macros.
        var verbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        // Declared objects by noun; the first declaration of a noun wins.
        var nouns = new Dictionary<string, CommandObjectDescriptor>(StringComparer.OrdinalIgnoreCase);
        // Per noun, the verbs and verb aliases already used with it, so two verbs on one noun
        // cannot share a word while verbs on different nouns can.
        var answered = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // First pass: all objects before any verb, so each verb finds its noun whichever provider
        // declared it.
        foreach (var provider in m_providers)
        {
            foreach (var @object in provider.GetObjects())
            {
                // An object is dropped whole if any one of its names is already taken.
                var name = @object.Names.FirstOrDefault(verbs.Contains);
                if (name != null)
                {
                    m_logger.LogError(
                        "The object {Noun} claims the name {Name}, which is taken; it is ignored", @object.Noun, name);
                    continue;
                }
                if (!nouns.TryAdd(@object.Noun, @object))
                {
                    m_logger.LogError("The object {Noun} is declared more than once; the second is ignored", @object.Noun);
                    continue;
                }
                // Its names join verbs only after both checks pass, so a rejected object claims
                // nothing.
                verbs.UnionWith(@object.Names);
            }
        }

        // Second pass, in provider order: a verb is kept only if its noun exists, its command is
        // defined, its id is unclaimed and none of its words clash.
        foreach (var provider in m_providers)
        {
            foreach (var command in provider.GetCommands())
            {
                if (!nouns.TryGetValue(command.ObjectNoun, out var @object))
                {
                    m_logger.LogError(
                        "Verb {Verb} acts on {Noun}, which no provider declares; it is ignored", command.Verb, command.ObjectNoun);
                    continue;
                }

                var definition = m_definitions.Find(command.CommandId);
                if (definition is null)
                {
                    m_logger.LogError("Verb {Verb} names command {CommandId}, which nothing defined", command.Verb, command.CommandId);
                    continue;
                }
                if (!claimed.Add(command.CommandId))
                {
                    m_logger.LogError(
                        "Verb {Verb} names command {CommandId}, which another verb already names; it is ignored", command.Verb, command.CommandId);
                    continue;
                }

                if (!answered.TryGetValue(@object.Noun, out var taken))
                {
                    taken = answered[@object.Noun] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                // The verb first, then its aliases: the words typed after the noun.
                var names = new[] { command.Verb }.Concat(command.Aliases).ToArray();
                // The first clash found is the one logged: a shorthand taken anywhere, a name
                // already used on this noun, or, for an implicit object, a name taken anywhere.
                // Example: with "r" taken, a shorthand "r" rejects the verb even though its names
                // are free.
                var taking = command.Shorthand.FirstOrDefault(verbs.Contains) ??
                    names.FirstOrDefault(taken.Contains) ??
                    (@object.IsImplicit ? names.FirstOrDefault(verbs.Contains) : null);
                if (taking != null)
                {
                    m_logger.LogError(
                        "Verb {Noun} {Verb} claims the name {Name}, which is taken; it is ignored",
                        command.ObjectNoun, command.Verb, taking);
                    continue;
                }

                // Names are claimed for this noun; for an implicit object they also enter verbs,
                // since they can be typed alone.
                foreach (var name in names)
                {
                    taken.Add(name);
                    if (@object.IsImplicit)
                    {
                        verbs.Add(name);
                    }
                }
                // Shorthands enter the shared set whatever the object.
                foreach (var shorthand in command.Shorthand)
                {
                    verbs.Add(shorthand);
                }

                entries.Add(new CommandEntry(command, @object, definition));
            }
        }
        m_logger.LogInformation("Registered {Count} verb(s) for the command bar", entries.Count);

        // Aliases and then macros are checked against the same verbs set, so a built-in word beats
        // an alias and an alias beats a macro.
        var vocabulary = WithGivenWords(entries, verbs);
        return new Vocabulary(vocabulary, RecordedLines(vocabulary, verbs));
    }

    /// <summary>
    /// The recorded lines: each macro is a word paired with the id of the command it plays.
    /// A line naming a command the bar does not have, or one claiming a word something else
    /// already has, is logged and dropped, as an alias is.
    /// </summary>
    private List<MacroEntry> RecordedLines(List<CommandEntry> commands, HashSet<string> verbs)
    {
        // Each id appears at most once here, because the claimed set let each id through only
        // once, so ToDictionary meets no duplicate key.
        var runners = commands.ToDictionary(entry => entry.Definition.Id, entry => entry, StringComparer.Ordinal);
        var macros = new List<MacroEntry>();
        // Macros are read in the source's order; the first to take a word keeps it.
        foreach (var macro in m_macros.All)
        {
            if (!runners.TryGetValue(macro.CommandId, out var command))
            {
                m_logger.LogWarning(
                    "The macro {Word} plays {CommandId}, which the bar does not have; it is ignored", macro.Word, macro.CommandId);
            }
            else if (!verbs.Add(macro.Word))
            {
                m_logger.LogWarning("The macro {Word} is a name something else already has; it is ignored", macro.Word);
            }
            else
            {
                macros.Add(new MacroEntry(macro, command));
            }
        }
        return macros;
    }

    /// <summary>
    /// One vocabulary: the commands the bar means by a typed word, and the macros that word can
    /// also be. Rebuilt and replaced whole, behind <see cref="m_vocabulary"/>, since a change to
    /// either is a rebuild of both and a reader has to see the two agree.
    /// </summary>
    private sealed record Vocabulary(List<CommandEntry> Commands, List<MacroEntry> Macros);
}
