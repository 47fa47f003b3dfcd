/*
 * Declares the mail command vocabulary as plain data. GetObjects lists the nouns a command can
 * address, each with its English aliases. GetCommands yields one descriptor per verb and noun
 * pair, tying the words to a command id, icon, scope, Unavailable reason text and parameters. The
 * search command reuses the search grammar's own parameters, converted once in a static field
 * through ValueKindOf. Several German verbs appear under more than one noun, so the noun is all
 * that separates those commands.
 */
using System.Diagnostics;
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Core.Features.Mail.Search;

namespace dorlerex.Core.Features.CommandLine.Vocabulary;

/// <summary>
/// The mail vocabulary: one verb per command, addressed at the mail or the
/// object it works on. The words are what the grammar reads, in German with
/// English aliases.
/// </summary>
public sealed class MailVerbProvider : ICommandProvider
{
    /// <summary>
    /// Shared Unavailable texts, for commands that need a selected mail, an open compose window, a
    /// folder rather than a search, or the mail view; each is reused by every command with that
    /// precondition.
    /// </summary>
    const string NeedsMessage = "Braucht eine ausgewählte Mail";
    const string NeedsCompose = "Braucht eine offene Mail zum Schreiben";
    const string NeedsFolder = "Nur in einem Ordner, nicht in einer Suche";
    const string NeedsMailSurface = "Nur in der Mailansicht";

    /// The search grammar's own parameters, offered as command parameters.
    static readonly IReadOnlyList<ParameterDescriptor> SearchParameters =
        [.. MailSearchGrammar.Parameters.Select(parameter => new ParameterDescriptor(
            parameter.Name, parameter.Key)
        {
            Aliases = parameter.Aliases,
            Value = ValueKindOf(parameter.Value),
            Greedy = parameter == MailSearchGrammar.Text,
            Prompt = parameter.Prompt,
        })];

    /// <summary>
    /// The nouns commands are addressed at; only mail is marked IsImplicit, and alle, filter and
    /// server have no aliases. Every ObjectNoun used in GetCommands below is one of these names.
    /// </summary>
    public IEnumerable<CommandObjectDescriptor> GetObjects() =>
    [
        new("mail") {IsImplicit = true},
        new("ordner") {Aliases = ["folder"]},
        new("alle"),
        new("papierkorb") {Aliases = ["trash"]},
        new("filter"),
        new("konversationsanzeige") {Aliases = ["konversationen", "threads", "conversations"]},
        new("konto") {Aliases = ["account"]},
        new("absender") {Aliases = ["sender", "from"]},
        new("server"),
    ];

    /// <summary>
    /// An iterator, so each enumeration builds fresh descriptors in the same order; only
    /// SearchParameters is shared between them.
    /// </summary>
    public IEnumerable<CommandDescriptor> GetCommands()
    {
        // Compose has the one-letter alias n and takes optional to, cc and bcc addresses (each
        // Multiple), a subject and a sending account. None of them is Required, and the command
        // sets no Scope or Unavailable text.
        yield return new CommandDescriptor
        {
            Verb = "schreiben",
            ObjectNoun = "mail",
            Aliases = ["neu", "new", "n"],
            CommandId = "mail.new",
            Icon = "IconCompose",
            Parameters =
            [
                new ParameterDescriptor("an", "to")
                {
                    // Each parameter has a German name and an English key, and the English word is
                    // repeated as an alias so both can be typed.
                    Aliases = ["to"],
                    Value = CommandValueKind.Address,
                    Multiple = true,
                    Prompt = "An wen?",
                },
                new ParameterDescriptor("kopie", "cc")
                {
                    Aliases = ["cc"],
                    Value = CommandValueKind.Address,
                    Multiple = true,
                    Prompt = "Kopie an wen?",
                },
                new ParameterDescriptor("blindkopie", "bcc")
                {
                    Aliases = ["bcc"],
                    Value = CommandValueKind.Address,
                    Multiple = true,
                    Prompt = "Blindkopie an wen?",
                },
                new ParameterDescriptor("betreff", "subject")
                {
                    Aliases = ["subject"],
                    Prompt = "Welcher Betreff?",
                },
                new ParameterDescriptor("absender", "sender")
                {
                    Aliases = ["from", "sender"],
                    Value = CommandValueKind.SendingAccount,
                    Prompt = "Von welchem Konto senden?",
                },
            ],
        };
        // Mail search sets no Scope, its command id lies under commandBar rather than mail, and it
        // takes the converted grammar parameters as they are.
        yield return new CommandDescriptor
        {
            Verb = "suchen",
            ObjectNoun = "mail",
            Aliases = ["search"],
            CommandId = "commandBar.search",
            Icon = "IconSearch",
            Parameters = SearchParameters,
        };
        // Reply, reply-all, forward and forward-as-attachment share the list and open-message
        // scope and the NeedsMessage text; they differ only in words and command id.
        yield return new CommandDescriptor
        {
            Verb = "antworten",
            ObjectNoun = "mail",
            Aliases = ["reply"],
            CommandId = "mail.reply",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
        };
        // A two-word verb whose alias replyall is a single word.
        yield return new CommandDescriptor
        {
            Verb = "allen antworten",
            ObjectNoun = "mail",
            Aliases = ["replyall"],
            CommandId = "mail.replyAll",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
        };
        yield return new CommandDescriptor
        {
            Verb = "weiterleiten",
            ObjectNoun = "mail",
            Aliases = ["forward"],
            CommandId = "mail.forward",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
        };
        // Its first word is the whole verb of the plain forward command above, followed by als
        // anhang; the alias forwardattachment is one word.
        yield return new CommandDescriptor
        {
            Verb = "weiterleiten als anhang",
            ObjectNoun = "mail",
            Aliases = ["forwardattachment"],
            CommandId = "mail.forwardAsAttachment",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
        };
        // Sending is scoped to the open compose window alone, with NeedsCompose as its reason.
        yield return new CommandDescriptor
        {
            Verb = "senden",
            ObjectNoun = "mail",
            Aliases = ["send"],
            CommandId = "mail.send",
            Scope = ShortcutScope.ComposeOpen,
            Unavailable = NeedsCompose,
        };
        // Toggles read on the selected mail; the same verb gelesen on the noun alle is the
        // separate read-all command below.
        yield return new CommandDescriptor
        {
            Verb = "gelesen",
            ObjectNoun = "mail",
            Aliases = ["read"],
            CommandId = "mail.toggleRead",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
        };
        // Same scope and reason as toggling read, with an icon added.
        yield return new CommandDescriptor
        {
            Verb = "markieren",
            ObjectNoun = "mail",
            Aliases = ["flag"],
            CommandId = "mail.toggleFlag",
            Icon = "IconFlag",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
        };
        // Read-all is scoped to the mail list alone, and its reason text says it works only in a
        // folder, not in a search.
        yield return new CommandDescriptor
        {
            Verb = "gelesen",
            ObjectNoun = "alle",
            Aliases = ["allegelesen", "readall"],
            CommandId = "mail.readAll",
            Icon = "IconCheck",
            Scope = ShortcutScope.MailList,
            Unavailable = NeedsFolder,
        };
        // The only command whose scope spans list, open message and compose window, yet its reason
        // text still asks for a selected mail. Its alias loeschen is shared with folder delete.
        yield return new CommandDescriptor
        {
            Verb = "löschen",
            ObjectNoun = "mail",
            Aliases = ["loeschen", "delete"],
            CommandId = "mail.delete",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen | ShortcutScope.ComposeOpen,
            Unavailable = NeedsMessage,
        };
        // Empty trash addresses the papierkorb noun and, like read-all, is limited to the mail
        // list with NeedsFolder.
        yield return new CommandDescriptor
        {
            Verb = "leeren",
            ObjectNoun = "papierkorb",
            Aliases = ["empty"],
            CommandId = "mail.emptyTrash",
            Icon = "IconTrash",
            Scope = ShortcutScope.MailList,
            Unavailable = NeedsFolder,
        };
        // Its reason names the mail view rather than a selection. The aliases include zurück and
        // the ASCII spelling rueckgaengig, and the verb begins with verschieben, the mail move
        // verb.
        yield return new CommandDescriptor
        {
            Verb = "verschieben rückgängig",
            ObjectNoun = "mail",
            Aliases = ["rückgängig", "rueckgaengig", "undo", "zurück"],
            CommandId = "mail.undoMove",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMailSurface,
        };
        // Archive and export repeat the reply pattern: list or open message, NeedsMessage, and no
        // parameters.
        yield return new CommandDescriptor
        {
            Verb = "archivieren",
            ObjectNoun = "mail",
            Aliases = ["archive"],
            CommandId = "mail.archive",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
        };
        // Export, like archive, sets no icon.
        yield return new CommandDescriptor
        {
            Verb = "exportieren",
            ObjectNoun = "mail",
            Aliases = ["export"],
            CommandId = "mail.export",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
        };
        // Open folder sets no Scope and adds the Shorthand words go, gehe and g next to its ASCII
        // alias oeffnen. Its one folder parameter is Greedy but not Required.
        yield return new CommandDescriptor
        {
            Verb = "öffnen",
            ObjectNoun = "ordner",
            Aliases = ["oeffnen"],
            Shorthand = ["go", "gehe", "g"],
            CommandId = "mail.openFolder",
            Icon = "IconFolder",
            Parameters =
            [
                new ParameterDescriptor("ordner", "folder")
                {
                    Aliases = ["folder"],
                    Value = CommandValueKind.Folder,
                    Greedy = true,
                    Prompt = "Welcher Ordner?",
                },
            ],
        };
        // Move mail has the alias m, shared one-letter style with n for compose. Its single
        // destination is Required and Greedy.
        yield return new CommandDescriptor
        {
            Verb = "verschieben",
            ObjectNoun = "mail",
            Aliases = ["move", "ablegen", "m"],
            CommandId = "mail.move",
            Icon = "IconFolder",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = NeedsMessage,
            Parameters =
            [
                new ParameterDescriptor("nach", "folder")
                {
                    // The key here is folder, while the folder move command below uses
                    // folderParent for its nach parameter of the same wording.
                    Aliases = ["to", "in"],
                    Value = CommandValueKind.Folder,
                    Greedy = true,
                    Prompt = "Wohin verschieben?",
                    Required = true,
                },
            ],
        };
        // Create folder has Global scope. Its Required, Greedy name comes first and is followed by
        // the optional parent, named in with the aliases unter and parent.
        yield return new CommandDescriptor
        {
            Verb = "anlegen",
            ObjectNoun = "ordner",
            Aliases = ["create"],
            CommandId = "mail.folderCreate",
            Icon = "IconFolder",
            Scope = ShortcutScope.Global,
            Parameters =
            [
                new ParameterDescriptor("name", "folderName")
                {
                    // The name is of kind Text, whereas the parent parameter is of kind Folder.
                    Value = CommandValueKind.Text,
                    Greedy = true,
                    Prompt = "Ordnername",
                    Required = true,
                },
                new ParameterDescriptor("in", "folderParent")
                {
                    Aliases = ["unter", "parent"],
                    Value = CommandValueKind.Folder,
                    Prompt = "In welchem Ordner?",
                },
            ],
        };
        // Rename takes an existing folder and then the new name, both Required; only the name is
        // Greedy.
        yield return new CommandDescriptor
        {
            Verb = "umbenennen",
            ObjectNoun = "ordner",
            Aliases = ["rename"],
            CommandId = "mail.folderRename",
            Icon = "IconPencil",
            Scope = ShortcutScope.Global,
            Parameters =
            [
                new ParameterDescriptor("ordner", "folder")
                {
                    Aliases = ["folder"],
                    Value = CommandValueKind.Folder,
                    Prompt = "Welcher Ordner?",
                    Required = true,
                },
                new ParameterDescriptor("name", "folderName")
                {
                    Value = CommandValueKind.Text,
                    Greedy = true,
                    Prompt = "Neuer Ordnername",
                    Required = true,
                },
            ],
        };
        // Shares the verb verschieben and the alias move with mail move, so only the noun ordner
        // separates the two; both its parameters are Required.
        yield return new CommandDescriptor
        {
            Verb = "verschieben",
            ObjectNoun = "ordner",
            Aliases = ["move"],
            CommandId = "mail.folderMove",
            Icon = "IconFolder",
            Scope = ShortcutScope.Global,
            Parameters =
            [
                new ParameterDescriptor("ordner", "folder")
                {
                    // The folder being moved uses key folder, and its destination uses
                    // folderParent, the same key as the parent in create folder.
                    Aliases = ["folder"],
                    Value = CommandValueKind.Folder,
                    Prompt = "Welcher Ordner?",
                    Required = true,
                },
                new ParameterDescriptor("nach", "folderParent")
                {
                    Aliases = ["to", "in"],
                    Value = CommandValueKind.Folder,
                    Prompt = "Wohin verschieben?",
                    Required = true,
                },
            ],
        };
        // Shares löschen and loeschen with mail delete; its single Greedy folder parameter is
        // Required.
        yield return new CommandDescriptor
        {
            Verb = "löschen",
            ObjectNoun = "ordner",
            Aliases = ["loeschen"],
            CommandId = "mail.folderDelete",
            Icon = "IconTrash",
            Scope = ShortcutScope.Global,
            Parameters =
            [
                new ParameterDescriptor("ordner", "folder")
                {
                    Aliases = ["folder"],
                    Value = CommandValueKind.Folder,
                    Greedy = true,
                    Prompt = "Welchen Ordner entfernen?",
                    Required = true,
                },
            ],
        };
        // Continuing a draft has its own reason text, asking for a selected draft rather than any
        // mail.
        yield return new CommandDescriptor
        {
            Verb = "weiterschreiben",
            ObjectNoun = "mail",
            Aliases = ["entwurf", "draft"],
            CommandId = "mail.editDraft",
            Scope = ShortcutScope.MailList | ShortcutScope.MessageOpen,
            Unavailable = "Braucht einen ausgewählten Entwurf",
        };
        // Saving a draft, like closing, acts on the compose window alone with NeedsCompose.
        yield return new CommandDescriptor
        {
            Verb = "sichern",
            ObjectNoun = "mail",
            Aliases = ["save"],
            CommandId = "mail.saveDraft",
            Scope = ShortcutScope.ComposeOpen,
            Unavailable = NeedsCompose,
        };
        // Closing maps to the command id mail.discard; schliessen is the ASCII spelling of
        // schließen.
        yield return new CommandDescriptor
        {
            Verb = "schließen",
            ObjectNoun = "mail",
            Aliases = ["schliessen", "close"],
            CommandId = "mail.discard",
            Scope = ShortcutScope.ComposeOpen,
            Unavailable = NeedsCompose,
        };

        // Filter sets no Scope or Unavailable text, accepts filtern as an alias verb, and its one
        // Greedy parameter of kind Filter is optional.
        yield return new CommandDescriptor
        {
            Verb = "setzen",
            ObjectNoun = "filter",
            Aliases = ["filtern"],
            CommandId = "mail.setFilter",
            Parameters =
            [
                new ParameterDescriptor("filter", "filter")
                {
                    Value = CommandValueKind.Filter,
                    Greedy = true,
                    Prompt = "Welcher Filter?",
                },
            ],
        };

        // The account switcher.
        yield return new CommandDescriptor
        {
            Verb = "wählen",
            ObjectNoun = "konto",
            Aliases = ["waehlen"],
            CommandId = "mail.setAccount",
            Icon = "IconUser",
            Parameters =
            [
                new ParameterDescriptor("konto", "account")
                {
                    // Of kind Account with no aliases, unlike the sender switcher below, whose
                    // parameter of the same name has kind SendingAccount and key sender.
                    Value = CommandValueKind.Account,
                    Greedy = true,
                    Prompt = "Welches Konto?",
                },
            ],
        };

        // The sender switcher belongs to the open compose window.
        yield return new CommandDescriptor
        {
            Verb = "wählen",
            ObjectNoun = "absender",
            Aliases = ["waehlen"],
            CommandId = "mail.setSender",
            Icon = "IconUser",
            Scope = ShortcutScope.ComposeOpen,
            Unavailable = "Dafür muss eine Mail offen sein",
            Parameters =
            [
                new ParameterDescriptor("konto", "sender")
                {
                    // Required here, while the compose command's absender parameter, of the same
                    // kind, is optional.
                    Aliases = ["account"],
                    Value = CommandValueKind.SendingAccount,
                    Greedy = true,
                    Prompt = "Von welchem Konto senden?",
                    Required = true,
                },
            ],
        };

        // Conversation view is toggled on and off.
        yield return new CommandDescriptor
        {
            Verb = "umschalten",
            ObjectNoun = "konversationsanzeige",
            CommandId = "mail.toggleConversations",
        };
        // Asking the server takes no parameters and is scoped to the mail list; its reason text
        // says it works only in a search and only one at a time.
        yield return new CommandDescriptor
        {
            Verb = "suchen",
            ObjectNoun = "server",
            CommandId = "mail.askServer",
            Icon = "IconSearch",
            Scope = ShortcutScope.MailList,
            Unavailable = "Nur in einer Suche, und nur einmal auf einmal",
        };
    }

    /// <summary>
    /// SearchParameters calls this from a static initializer. A search value kind without an arm
    /// here therefore throws on first use of the class, wrapped in a TypeInitializationException.
    /// </summary>
    static CommandValueKind ValueKindOf(MailSearchValueKind kind) => kind switch
    {
        MailSearchValueKind.Address => CommandValueKind.Address,
        MailSearchValueKind.Date => CommandValueKind.Date,
        MailSearchValueKind.Folder => CommandValueKind.Folder,
        MailSearchValueKind.Text => CommandValueKind.Text,
        _ => throw new UnreachableException($"Unknown search value kind {kind}"),
    };
}
