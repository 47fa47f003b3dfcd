/*
 * Lists the mail, folder, draft, navigation and view commands for the command bar, each with an
 * id, a German title, a group and, where needed, a condition read from CommandContext.
 * GetDefinitions is an iterator, so definitions are built anew, in this order, on every
 * enumeration. Entries without a condition pass none; gated ones depend on the selection, the list
 * state, whether a mail is shown, or the compose state. Delete alone also passes a function that
 * picks its title from the context.
 */
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.CommandLine.Definitions;

public sealed class MailCommandDefinitions : ICommandDefinitionProvider
{
    public IEnumerable<CommandDefinition> GetDefinitions()
    {
        yield return new CommandDefinition("mail.new", "Mail schreiben", "Mail");
        yield return new CommandDefinition("commandBar.search", "Mail suchen",
            "Allgemein");
        yield return new CommandDefinition("mail.openFolder", "Ordner öffnen",
            "Navigation");
        yield return new CommandDefinition("mail.folderCreate", "Ordner anlegen",
            "Mail");
        yield return new CommandDefinition("mail.folderRename", "Ordner umbenennen",
            "Mail");
        yield return new CommandDefinition("mail.folderMove", "Ordner verschieben",
            "Mail");
        yield return new CommandDefinition("mail.folderDelete", "Ordner löschen",
            "Mail");
        // Moving needs at least one selected mail.
        yield return new CommandDefinition(
            "mail.move",
            "Verschieben",
            "Mail",
            context => context.SelectionCount > 0);
        yield return new CommandDefinition(
            "mail.next",
            "Nächste Mail",
            "Navigation",
            context => context.List.HasNext);
        yield return new CommandDefinition(
            "mail.previous",
            "Vorherige Mail",
            "Navigation",
            context => context.List.HasPrevious);

        // Both reply variants hand MailAnswerRule whether OnMail is true and whether more than one
        // mail is selected; the forward variants below pass only OnMail.
        yield return new CommandDefinition(
            "mail.reply",
            "Antworten",
            "Mail",
            context => MailAnswerRule.Allows(context.OnMail, context.SelectionCount > 1));

        yield return new CommandDefinition(
            "mail.replyAll",
            "Allen antworten",
            "Mail",
            context => MailAnswerRule.Allows(context.OnMail, context.SelectionCount > 1));

        yield return new CommandDefinition(
            "mail.forward",
            "Weiterleiten",
            "Mail",
            context => MailAnswerRule.AllowsForward(context.OnMail));

        yield return new CommandDefinition(
            "mail.forwardAsAttachment",
            "Als Anhang weiterleiten",
            "Mail",
            context => MailAnswerRule.AllowsForward(context.OnMail));
        // The next four commands apply only while OnMail is true.
        yield return new CommandDefinition(
            "mail.toggleRead",
            "Gelesen / ungelesen",
            "Mail",
            context => context.OnMail);
        yield return new CommandDefinition(
            "mail.toggleFlag",
            "Markiert / nicht markiert",
            "Mail",
            context => context.OnMail);

        yield return new CommandDefinition(
            "mail.archive", "Archivieren",
            "Mail",
            context => context.OnMail);
        yield return new CommandDefinition(
            "mail.export",
            "Als .eml exportieren",
            "Mail",
            context => context.OnMail);
        // Marking all as read and emptying the trash both need List.IsFolder to be true.
        yield return new CommandDefinition(
            "mail.readAll",
            "Alle als gelesen markieren",
            "Mail",
            context => context.List.IsFolder);
        yield return new CommandDefinition(
            "mail.emptyTrash",
            "Papierkorb leeren",
            "Mail",
            context => context.List.IsFolder);
        // && binds tighter than ||, so deletion applies when OnMail is true, or to a composition
        // only once it has a saved copy.
        yield return new CommandDefinition(
            "mail.delete",
            "Löschen",
            "Mail",
            context => context.OnMail
                       || context.Target is ActionTargetKind.Composing &&
                       context.ComposeHasSavedCopy,
            DeleteTitle);
        // Undoing a move carries no condition.
        yield return new CommandDefinition("mail.undoMove", "Verschieben rückgängig", "Mail");

        // Sending and saving need compose state Open, while discarding and choosing the sender
        // below accept every state except Closed.
        yield return new CommandDefinition(
            "mail.send",
            "Absenden",
            "Mail",
            context => context.Compose is ComposeState.Open);
        yield return new CommandDefinition(
            "mail.saveDraft",
            "Als Entwurf sichern",
            "Mail",
            context => context.Compose is ComposeState.Open);
        yield return new CommandDefinition(
            "mail.discard",
            "Mail schließen",
            "Mail",
            context => context.Compose is not ComposeState.None);
        yield return new CommandDefinition(
            "mail.setSender",
            "Absender wählen",
            "Mail",
            context => context.Compose is not ComposeState.None);
        // Continuing a draft depends only on CardIsDraft, not on the compose state.
        yield return new CommandDefinition(
            "mail.editDraft",
            "Entwurf weiterschreiben",
            "Mail",
            context => context.CardIsDraft);

        yield return new CommandDefinition(
            "mail.toggleConversations",
            "Konversationen / einzelne Mails",
            "Ansicht");
        // Loading more and asking the server both read flags from the list state.
        yield return new CommandDefinition(
            "mail.loadMore",
            "Mehr laden",
            "Mail",
            context => context.List.CanLoadMore);

        yield return new CommandDefinition(
            "mail.askServer",
            "Auf dem Server suchen",
            "Mail",
            context => context.List.CanAskServer);

        yield return new CommandDefinition("mail.setFilter", "Filter setzen",
            "Mail");
        yield return new CommandDefinition("mail.setAccount", "Konto wählen",
            "Navigation");
    }

    /// <summary>
    /// Message targets get a message title, draft cards and compositions a draft title, and every
    /// other target the plain "Löschen".
    /// </summary>
    private static string DeleteTitle(CommandContext context) =>
        context.Target switch
        {
            ActionTargetKind.Message => "Nachricht löschen",
            ActionTargetKind.DraftMessage or ActionTargetKind.Composing => "Entwurf löschen",
            _ => "Löschen"
        };
}
