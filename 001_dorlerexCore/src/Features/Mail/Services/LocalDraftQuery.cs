/*
 * Reads the locally stored drafts, the account register and the pending-write queue, and turns
 * them into the drafts list, the outbox list with delivery status, an outbox count, or one draft's
 * card. InDraftsAsync and InOutboxAsync both start from the single snapshot that ReadAsync builds,
 * and OutboxFolderAsync just counts the rows InOutboxAsync returns. A draft belongs in the outbox
 * exactly when the queue holds a send write for its id. When a draft has several queued sends,
 * only the one with the highest row id is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dorlerex.Core.Common.Mail;
using dorlerex.Core.Common.Writes;
using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Shared.Data.Entities;
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

// Die Lese-Seite der rein lokalen Entwuerfe: die Zeilen fuer "Entwürfe" und den
// Postausgang, je Konto oder kontoweit, und die Karte eines lokalen Entwurfs.
// Gelesen wird aus dem Entwurf-Speicher, dem Sendeplan und den Kontodaten.
public sealed class LocalDraftQuery(LocalDrafts drafts, DraftCopyPlacements placements, AccountService accounts, PendingWrites queue, TimeProvider time)
{
    /// <summary>
    /// Die Entwuerfe-Zeilen in diesem Kontext: alle lokalen Entwuerfe ohne Sendeauftrag.
    /// Ein Entwurf, der nicht vorausliegt, bleibt nur, wenn seine Serverkopie nicht
    /// allein von ihm gehalten wird. Dazu die Serverkopien, die aufgeraeumt werden koennen.
    /// </summary>
    public async Task<LocalDraftRows> InDraftsAsync(int? accountId, CancellationToken cancellationToken = default)
    {
        (IReadOnlyList<LocalDraftEntry> scoped, IReadOnlyDictionary<Guid, PendingWriteRow> sends, IReadOnlyList<SavedDraft> removals) = await ReadAsync(accountId, cancellationToken);

        // Drafts that have a queued send belong to the outbox, so they are left out here.
        List<LocalDraftEntry> unsent = scoped.Where(entry => !sends.ContainsKey(entry.Draft.Id)).ToList();

        // Only drafts that are not ahead and do have a server copy are checked. HeldAloneAsync
        // returns the subset of those copies that no other draft holds.
        IReadOnlySet<SavedDraft> alone = await placements.HeldAloneAsync(unsent.Where(entry => !entry.Draft.IsAhead).Select(entry => entry.Draft.ServerCopy).OfType<SavedDraft>().ToList(), cancellationToken);
        // A draft that is ahead always stays. A draft that is not ahead stays only if it has a
        // server copy that another draft also holds, so one without any server copy is dropped.
        List<LocalDraftEntry> remaining = unsent.Where(entry => entry.Draft.IsAhead || (entry.Draft.ServerCopy is { } copy && !alone.Contains(copy))).ToList();

        // The copies gathered here come from the remaining drafts, from the outbox drafts, and
        // from deleted drafts. The server copies of the drafts dropped above are not included.
        var files = DraftCopies.Of(
            remaining.Concat(scoped.Where(entry => sends.ContainsKey(entry.Draft.Id))).Select(entry => entry.Draft.ServerCopy).OfType<SavedDraft>().Concat(removals));

        return new LocalDraftRows(remaining, files);
    }

    /// <summary>
    /// Die Postausgang-Zeilen in diesem Kontext: die Entwuerfe mit einem Sendeauftrag,
    /// jeweils mit dem Zustellstatus des juengsten Auftrags, neueste zuerst.
    /// </summary>
    public async Task<LocalDraftRows> InOutboxAsync(int? accountId, CancellationToken cancellationToken = default)
    {
        (IReadOnlyList<LocalDraftEntry> scoped, IReadOnlyDictionary<Guid, PendingWriteRow> sends, _) = await ReadAsync(accountId, cancellationToken);

        // Read once so that every entry's status is worked out against the same instant.
        DateTimeOffset now = time.GetUtcNow();

        // `with` replaces the placeholder status set in ReadAsync. Entries are sorted by HeldAt,
        // newest first.
        List<LocalDraftEntry> entries = scoped
            .Where(entry => sends.ContainsKey(entry.Draft.Id))
            .Select(entry => entry with { Status = OutboxReasonRule.Of(sends[entry.Draft.Id], now) })
            .OrderByDescending(entry => entry.Draft.HeldAt)
            .ToList();

        return new LocalDraftRows(entries, DraftCopies.None);
    }

    /// <summary>
    /// Der Ordnereintrag "Postausgang" mit der Zahl seiner Zeilen; null, wenn er leer ist.
    /// </summary>
    public async Task<OutboxFolderEntry?> OutboxFolderAsync(int? accountId, CancellationToken cancellationToken = default)
    {
        // Builds the full outbox list just to count it. An empty outbox, for one account or for
        // all, gives null.
        int count = (await InOutboxAsync(accountId, cancellationToken)).Entries.Count;

        return count == 0 ? null : new OutboxFolderEntry("Postausgang", count);
    }

    /// <summary>
    /// Die Karte eines LOKALEN Entwurfs: sein Absender aus seinem Konto, Empfaenger, Betreff,
    /// Text, Anhaenge, Zeit und der Zustellstatus aus dem Sendeplan ("Nicht synchronisiert",
    /// solange kein Sendeauftrag besteht). Null, wenn Entwurf oder Konto fehlen.
    /// </summary>
    public async Task<LocalDraftCard?> ViewAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        LocalDraft? draft = await drafts.GetAsync(draftId, cancellationToken);
        // Looks the account up only when the draft exists, and searches the whole register without
        // any account scope.
        MailAccountEntity? account = draft is null ? null : (await accounts.GetAccountsAsync(cancellationToken)).FirstOrDefault(candidate => candidate.Id == draft.AccountId);

        if (draft is null || account is null)
        {
            return null;
        }

        // Uses the draft's newest queued send, picked through SendsOf exactly as the lists pick
        // it.
        string status = SendsOf(await queue.SnapshotAsync(cancellationToken)).TryGetValue(draftId, out PendingWriteRow? send)
            ? OutboxReasonRule.Of(send, time.GetUtcNow())
            : "Nicht synchronisiert";

        var fields = draft.Fields;

        return new LocalDraftCard(draft.Id,
            ComposeSender.AddressOf(account),
            LocalDraftFace.RecipientsText(fields.To),
            LocalDraftFace.SubjectText(fields.Subject),
            PlainTextBody.Of(fields.Text, fields.Html),
            fields.Html,
            [.. drafts.FilesOf(draft).Select(CardFileOf)],
            MailRows.TimeText(draft.HeldAt, time.GetLocalNow().Date),
            status);
    }

    // Der eine Zustand, auf dem die Antworten rechnen: Entwuerfe im Kontext mit ihrem Absender,
    // die Sendeauftraege je Entwurf und die Serverkopien geloeschter Entwuerfe.
    private async Task<ScopeSnapshot> ReadAsync(int? accountId, CancellationToken cancellationToken)
    {
        IReadOnlyList<LocalDraft> stored = await drafts.AllAsync(cancellationToken);
        IReadOnlyList<MailAccountEntity> accountRegister = await accounts.GetAccountsAsync(cancellationToken);
        // ToDictionary throws if two accounts share an id, so account ids must be unique.
        var senders = accountRegister.ToDictionary(account => account.Id, SenderOf);

        IReadOnlyList<PendingWriteRow> pending = await queue.SnapshotAsync(cancellationToken);
        IReadOnlyDictionary<Guid, PendingWriteRow> sends = SendsOf(pending);

        // The set of stored draft ids is used to keep only delete writes whose draft has already
        // left the store.
        var held = stored.Select(draft => draft.Id).ToHashSet();
        // Rows whose subject does not read as a draft id are skipped. A null accountId keeps the
        // copies of every account.
        List<SavedDraft> removals = pending
            .Where(row => row.Payload is DraftDeleteWrite
                          && PendingWriteSubject.TryReadDraft(row.Subject, out Guid between)
                          && !held.Contains(between))
            .Select(row => ((DraftDeleteWrite)row.Payload).ToCopy())
            .Where(copy => accountId is not { } account || copy.AccountId == account)
            .ToList();

        // Drafts whose account is missing from the register are dropped, so later lookups in
        // senders cannot fail. Every entry starts out as "Nicht synchronisiert".
        return new ScopeSnapshot(
            stored
                .Where(draft => accountId is not { } account || draft.AccountId == account)
                .Where(draft => senders.ContainsKey(draft.AccountId))
                .Select(draft => new LocalDraftEntry(draft, senders[draft.AccountId], "Nicht synchronisiert"))
                .ToList(),
            sends,
            removals);
    }

    private sealed record ScopeSnapshot(
        IReadOnlyList<LocalDraftEntry> Drafts,
        IReadOnlyDictionary<Guid, PendingWriteRow> Sends,
        IReadOnlyList<SavedDraft> Removals);

    private static IReadOnlyDictionary<Guid, PendingWriteRow> SendsOf(IReadOnlyList<PendingWriteRow> rows)
    {
        // Groups send writes by draft id and keeps the highest row id in each group. For example,
        // rows 7 and 12 for the same draft give row 12.
        return rows
            .Where(row => row.Payload is SendWrite)
            .GroupBy(row => ((SendWrite)row.Payload).DraftId)
            .ToDictionary(group => group.Key, group => group.MaxBy(row => row.Id)!);
    }

    private static LocalDraftCardFile CardFileOf(ComposeFile file)
    {
        // A file that no longer exists on disk gets an empty size text but still shows as a card
        // file.
        var info = new FileInfo(file.Path);

        return new LocalDraftCardFile(file, info.Exists ? MailAttachment.SizeTextOf(info.Length) : string.Empty, AttachmentIconRule.For(file.Name));
    }

    private static string SenderOf(MailAccountEntity account)
    {
        // With an EmailHint, MimeKit formats the name together with the address. Without one, only
        // the display name is shown.
        return account.EmailHint is { } address ? new MailboxAddress(account.DisplayName, address).ToString() : account.DisplayName;
    }
}
