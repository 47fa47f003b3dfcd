/*
 * Builds the starting state of the compose window for each way of writing: a fresh message, a
 * reply or reply-all drawn from a conversation, a forward of one message inline or of several as
 * attached messages, a draft reopened from the server, or a locally kept draft resumed. Each
 * public path settles on a draft, a sending-account preference and an optional notice. It then
 * passes through SeedAsync, which gives the draft an id and lays its attachments out as files, and
 * SeedLaidOutAsync, which picks the sender and signature and packs the seed. Local drafts skip
 * SeedAsync because their files already exist. Failures other than cancellation, argument errors
 * and compose errors are rewrapped as compose errors carrying German user text.
 */
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Common.Files;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Notifications;
using dorlerex.Core.Common.Settings;
using dorlerex.Core.Features.Accounts;
using dorlerex.Core.Features.Accounts.Services;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Turns a request to write a message into the state the window starts from: the message to reply to, the
/// draft to carry on, the answer or forward built from one, or the draft to pick up again. A <see cref="ComposeSeed"/> is the answer.
/// </summary>
public sealed class ComposeSeeds(AccountService accounts, AccountAddresses addresses, ISettingsStore settings,
    MailQueryService query, MessageBodyService bodies, MailListSessions lists, ComposeDrafts drafts, LocalDrafts local,
    ComposeFiles files, ILogger<ComposeSeeds> logger)
{
    /// <summary>
    /// Shown whenever the placement, its server uid or the message itself can no longer be found,
    /// and also when a wrapped failure is a missing-message exception.
    /// </summary>
    private const string MessageGone = "Diese Nachricht liegt nicht mehr auf dem Server. Bitte aktualisieren (F5).";

    private readonly AccountService m_accounts = accounts;
    private readonly AccountAddresses m_addresses = addresses;
    private readonly ISettingsStore m_settings = settings;
    private readonly MailQueryService m_query = query;
    private readonly MessageBodyService m_bodies = bodies;
    private readonly MailListSessions m_lists = lists;
    private readonly ComposeDrafts m_drafts = drafts;
    private readonly LocalDrafts m_local = local;
    private readonly ComposeFiles m_files = files;
    private readonly ILogger<ComposeSeeds> m_logger = logger;

    /// <summary>
    /// Read from settings on every access; false unless the setting has been turned on.
    /// </summary>
    public bool WritesInWindow { get { return m_settings.GetBool("mail.compose.window", false); } }

    /// <summary>
    /// The standing sender setting, 0 when unset; every sending-account rule below receives it
    /// together with the account the message belongs to.
    /// </summary>
    private int StandingSenderChoice { get { return m_settings.GetInt("mail.send.account", 0); } }

    /// <summary>
    /// The command arguments feed both the draft and, later in SeedLaidOutAsync, the sender choice,
    /// where an account named in them wins over every other preference.
    /// </summary>
    public Task<ComposeSeed> NewAsync(int? accountId, CommandArguments arguments, CancellationToken cancellationToken = default)
    {
        var rule = SendingAccountRule.ForNewMail(StandingSenderChoice, accountId);
        return SeedAsync(ComposeMode.New, DraftFromCommand.For(arguments), rule, arguments, resumed: null, notice: null, cancellationToken);
    }

    public async Task<ComposeSeed> ReplyAsync(int listId, string key, int? placementId, bool all, CancellationToken cancellationToken = default)
    {
        var mode = all ? ComposeMode.ReplyAll : ComposeMode.Reply;

        // The conversation is loaded before the try, so a failure while loading it reaches the
        // caller unwrapped.
        var entries = await m_lists.Get(listId).ConversationAsync(key, cancellationToken);
        try
        {
            // Without a placement, the first entry of the conversation is the one answered.
            var picked = placementId ?? entries[0].PlacementId;
            var selected = IndexOf(entries, picked);
            // When the picked placement is not in the loaded conversation, its own entry is looked
            // up for the account, and a missing one ends in the message-gone error.
            var accountId = selected >= 0 ? entries[selected].AccountId : (await EntryAsync(picked, cancellationToken)).AccountId;
            var own = await m_addresses.ForAsync(accountId, cancellationToken);

            // ReplyDerivation receives cards carrying sender, outgoing and draft flags, the index
            // of the picked entry (or -1), and the account's own addresses, and it loads bodies
            // through the body service as needed; its source message and answered placement drive
            // the reply builder.
            var derived = await ReplyDerivation.FromAsync(mode, [.. entries.Select(CardOf)], selected, picked, own,
                m_bodies.GetMimeMessageAsync, cancellationToken);
            var draft = ReplyBuilder.Build(derived.Source, mode, own, derived.AnsweredPlacementId);

            var rule = SendingAccountRule.ForNewMail(StandingSenderChoice, accountId);
            return await SeedAsync(mode, draft, rule, CommandArguments.None, resumed: null, notice: null, cancellationToken);
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            throw Failed(ComposeWords.AnswerFailed, ex);
        }
    }

    public async Task<ComposeSeed> ForwardAsync(IReadOnlyList<int> placementIds, bool withAttachments, CancellationToken cancellationToken = default)
    {
        // Checked before any lookup, so an empty list is a caller error rather than a compose
        // failure.
        if (placementIds.Count == 0) throw new ArgumentException("A forward names at least one message.", nameof(placementIds));

        // Every id counts as one message for the rule; the several-messages path forwards them as
        // attachments, the single path forwards inline.
        return SelectedMessagesRule.AreSeveral(placementIds.Select(static _ => 1))
            ? await ForwardSeveralAsync(placementIds, cancellationToken)
            : await ForwardOneAsync(placementIds[0], withAttachments, cancellationToken);
    }

    public async Task<ComposeSeed> ForwardAsAttachmentAsync(IReadOnlyList<int> placementIds, CancellationToken cancellationToken = default)
    {
        if (placementIds.Count == 0) throw new ArgumentException("A forward names at least one message.", nameof(placementIds));

        // Always takes the attachment path, even for a single message.
        return await ForwardSeveralAsync(placementIds, cancellationToken);
    }

    public async Task<ComposeSeed> OpenAsync(int placementId, CancellationToken cancellationToken = default)
    {
        var entry = await EntryAsync(placementId, cancellationToken);
        // This check sits outside the try, so a placement that is not a draft stays a caller
        // error.
        if (!entry.IsDraft) throw new ArgumentException($"Placement {placementId} is not a draft.", nameof(placementId));

        var envelopeId = entry.EnvelopeMessageId;
        // A draft whose envelope id is carried by a local draft object is resumed from that
        // object, with its saved fields and files, instead of being read back from the server.
        if (envelopeId is not null)
        {
            var carried = await m_local.CarryingAsync(entry.AccountId, envelopeId, cancellationToken);
            if (carried is not null)
            {
                m_logger.LogInformation("Resuming the draft at placement {PlacementId} from its local object {DraftId}",
                    placementId, carried.Id);
                return await SeedLocalAsync(carried, cancellationToken);
            }
        }

        try
        {
            // A placement without a server uid is treated as gone.
            var uid = await m_query.GetPlacementUidAsync(placementId, cancellationToken)
                ?? throw new ComposeException(MessageGone, null);

            var message = await m_bodies.GetMimeMessageAsync(placementId, cancellationToken);
            // The server copy is identified by account, uid and Message-ID, which is empty when
            // the message has none. m_drafts.Carry turns it into the id the seed reuses, so the
            // seed counts as saved.
            var saved = new SavedDraft(entry.AccountId, uid, message.MessageId ?? string.Empty);
            m_logger.LogInformation("Resuming the draft at placement {PlacementId} as {Saved}", placementId, saved);

            return await SeedAsync(ComposeMode.Draft, DraftFromMessage.Read(message),
                SendingAccountRule.ForResumedDraft(StandingSenderChoice, entry.AccountId),
                CommandArguments.None, resumed: m_drafts.Carry(saved), notice: null, cancellationToken);
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            throw Failed(ComposeWords.OpenFailed, ex);
        }
    }

    public async Task<ComposeSeed> ResumeAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs before the local draft is read; its failures become an open failure, while
            // cancellation and argument errors pass through unchanged.
            await m_drafts.TakeBackSendAsync(draftId, cancellationToken);
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            throw Failed(ComposeWords.OpenFailed, ex);
        }

        // An id with no local draft object left is reported as gone.
        var local = await m_local.GetAsync(draftId, cancellationToken)
            ?? throw new ComposeException(MessageGone, null);

        return await SeedLocalAsync(local, cancellationToken);
    }

    /// <summary>
    /// Recomputes the signature when the window changes sender, kind or recipients; an unknown
    /// account id is a caller error.
    /// </summary>
    public async Task<string?> SignatureAsync(int accountId, ComposeMode kind, string to, string cc, string bcc,
        CancellationToken cancellationToken = default)
    {
        var accounts = await m_accounts.GetAccountsAsync(cancellationToken);
        var account = accounts.FirstOrDefault(each => each.Id == accountId)
            ?? throw new ArgumentException($"Account {accountId} does not exist.", nameof(accountId));

        return SignatureOf(account, kind, to, cc, bcc);
    }

    /// <summary>
    /// Resumes what <see cref="LocalDrafts"/> saved, with the files it keeps for that draft.
    /// </summary>
    private Task<ComposeSeed> SeedLocalAsync(LocalDraft local, CancellationToken cancellationToken)
    {
        // Local drafts already own their files, so the laid-out step is called directly, with the
        // stored id and saved set to true.
        var rule = SendingAccountRule.ForResumedDraft(StandingSenderChoice, local.AccountId);
        return SeedLaidOutAsync(ComposeMode.Draft, local.Fields.ToDraft(), rule, CommandArguments.None,
            local.Id, saved: true, m_local.FilesOf(local), notice: null, cancellationToken);
    }

    private async Task<ComposeSeed> ForwardOneAsync(int placementId, bool withAttachments, CancellationToken cancellationToken)
    {
        try
        {
            var entry = await EntryAsync(placementId, cancellationToken);
            var source = await m_bodies.GetMimeMessageAsync(placementId, cancellationToken);

            var markup = await ForwardedMarkup.FromAsync(source, cancellationToken);
            IReadOnlyList<PickedFile> attachments = withAttachments ? await ForwardedFiles.ReadAsync(source, cancellationToken) : [];

            var rule = SendingAccountRule.ForNewMail(StandingSenderChoice, entry.AccountId);
            return await SeedAsync(ComposeMode.Forward, ReplyBuilder.BuildForward(source, markup, attachments), rule,
                CommandArguments.None, resumed: null, notice: null, cancellationToken);
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            throw Failed(ComposeWords.AnswerFailed, ex);
        }
    }

    private async Task<ComposeSeed> ForwardSeveralAsync(IReadOnlyList<int> placementIds, CancellationToken cancellationToken)
    {
        // Entries are looked up one at a time outside the try, so the first missing placement
        // stops the forward with the message-gone error.
        var entries = new List<MailListEntry>(placementIds.Count);
        foreach (var placementId in placementIds)
        {
            entries.Add(await EntryAsync(placementId, cancellationToken));
        }

        ForwardCarry carried;
        try
        {
            carried = await ForwardedMessageReader.ReadAsync([.. entries.Select(entry => new ForwardPick(entry.MessageId, entry.Subject))],
                m_bodies.OpenRawAsync, cancellationToken);
        }
        catch (Exception ex) when (IsFailure(ex))
        {
            throw Failed(ComposeWords.ForwardFailed, ex);
        }

        // A size overflow, or no message held locally, refuses the forward. When only some
        // messages are missing, the forward goes ahead with a notice naming their subjects.
        if (carried.TooLarge) throw new ComposeException(ComposeWords.ForwardTooLarge, null);
        if (carried.Messages.Count == 0) throw new ComposeException(ComposeWords.NoneHeldLocally, null);

        // The account of the first picked message is the one asked for as sender.
        var rule = SendingAccountRule.ForNewMail(StandingSenderChoice, entries[0].AccountId);
        return await SeedAsync(ComposeMode.Forward, ReplyBuilder.BuildForwardAsAttachments(carried.Messages), rule,
            CommandArguments.None, resumed: null, carried.Missing.Count > 0 ? ComposeWords.NotHeldLocally(carried.Missing) : null, cancellationToken);
    }

    private async Task<ComposeSeed> SeedAsync(ComposeMode mode, MailDraft draft, int? preferredAccountId,
        CommandArguments asked, Guid? resumed, string? notice, CancellationToken cancellationToken)
    {
        // A new draft gets a fresh id; a resumed draft keeps its own id and is marked saved.
        var draftId = resumed ?? Guid.NewGuid();

        // Attachments are written out under the draft id and then cleared from the draft, so the
        // seed carries them only as files.
        var files = draft.Attachments.Count > 0
            ? await m_files.LayOutAsync(draftId, draft.Attachments, cancellationToken)
            : [];

        return await SeedLaidOutAsync(mode, draft with { Attachments = [] }, preferredAccountId, asked, draftId, saved: resumed.HasValue, files,
            notice, cancellationToken);
    }

    private async Task<ComposeSeed> SeedLaidOutAsync(ComposeMode mode, MailDraft draft, int? preferredAccountId,
        CommandArguments asked, Guid draftId, bool saved, IReadOnlyList<ComposeFile> files, string? notice,
        CancellationToken cancellationToken)
    {
        var accounts = await m_accounts.GetAccountsAsync(cancellationToken);

        var senders = accounts.Select(ComposeSender.Of).ToList();
        // Sender order: an account named by the command, else the preferred account if it is among
        // the senders, else the first sender, else null when there are none. For senders 3 and 7,
        // preferred 5 and no command, 3 is chosen.
        var fromCommand = SendingAccountRule.NamedByCommand(asked, senders.Select(sender => sender.AccountId));
        var accountId = fromCommand
            ?? (senders.Any(sender => sender.AccountId == preferredAccountId) ? preferredAccountId : senders.FirstOrDefault()?.AccountId);

        // For a draft, the signature kind follows from whether it answers or forwards messages;
        // every other mode is its own kind.
        var kind = mode == ComposeMode.Draft
            ? SignatureRule.KindOfDraft(draft.AnsweredMessageId, draft.ForwardedMessageIds)
            : mode;
        var account = accounts.FirstOrDefault(account => account.Id == accountId);
        // Drafts get no fresh signature, and neither does a seed that has no account.
        var signature = mode == ComposeMode.Draft || account is null
            ? null
            : SignatureOf(account, mode, draft.To, draft.Cc, draft.Bcc);

        // The HTML setting defaults to true when unset.
        return new ComposeSeed(draftId, saved, accountId, senders, mode, m_settings.GetBool("mail.compose.html", true),
            draft, files, kind, signature, notice);
    }

    /// <summary>
    /// The rule receives the account's signature, the kind, the address hint (empty when missing),
    /// and the addresses parsed from To, Cc and Bcc together.
    /// </summary>
    private static string? SignatureOf(Shared.Data.Entities.MailAccountEntity account, ComposeMode kind, string to, string cc, string bcc) =>
        SignatureRule.For(AccountSignature.Of(account), kind, account.EmailHint ?? string.Empty,
            MailAddresses.ParseFields([to, cc, bcc]).Select(recipient => recipient.Address));

    private async Task<MailListEntry> EntryAsync(int placementId, CancellationToken cancellationToken) =>
        await m_query.GetPlacementEntryAsync(placementId, cancellationToken)
            ?? throw new ComposeException(MessageGone, null);

    private static ReplyCard CardOf(MailListEntry entry) => new(entry.PlacementId, new ReplyCandidate(entry.From, entry.IsOutgoing, entry.IsDraft));

    /// <summary>
    /// A linear search that returns -1 when the placement is absent, which ReplyAsync treats as
    /// outside the conversation.
    /// </summary>
    private static int IndexOf(IReadOnlyList<MailListEntry> entries, int placementId)
    {
        for (var index = 0; index < entries.Count; index++)
        {
            if (entries[index].PlacementId == placementId) return index;
        }

        return -1;
    }

    /// <summary>
    /// These exceptions already carry their meaning, so the catch filters let them through
    /// unchanged.
    /// </summary>
    private static bool IsFailure(Exception ex) =>
        ex is not OperationCanceledException and not ArgumentException and not ComposeException;

    /// <summary>
    /// A missing-message exception maps to the message-gone text; any other failure pairs the
    /// action prefix with the exception message.
    /// </summary>
    private static ComposeException Failed(string action, Exception ex) => ex is MailMessageMissingException
        ? new ComposeException(MessageGone, ex)
        : new ComposeException(FailureText.Quoting(action, ex.Message), ex);
}
