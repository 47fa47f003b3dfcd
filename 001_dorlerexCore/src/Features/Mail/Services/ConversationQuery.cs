/*
 * Reads pages of the mail list from the database in three shapes: one row per placement, one row
 * per message, or one row per conversation. Each shape first picks a page of ids in SQL with the
 * filter applied. It then reads that page's placements through the shared Projection and passes
 * them through CarryDestinationsAsync, so a pending move shows its destination folder. The
 * per-message and conversation shapes also call FoldersAsync, whose FoldFolders holds the
 * placement tests used in SQL and the voices and labels that Deduplicate and Labelled read in
 * memory. FoldAsync finally pairs each thread's labelled members with its SendersAsync list and
 * collapses them, keeping the page order.
 */
using System.Linq.Expressions;
using dorlerex.Core.Common.Data;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Conversation view's query layer. One conversation row per thread; the
/// underlying messages come back as nested members.
///
/// Every placement-level fact the fold reads — which folder a message stands
/// in, its folder's name, where it awaits moving to — is taken through
/// <see cref="MailWriteOverlay"/>, so a write the screen already carried is
/// reflected before synthesis catches up.
///
/// The fold is per-conversation not per-message, so <see cref="MailFilterRule.Predicate"/>
/// cannot narrow each conversation's own messages to the ones that satisfy it.
/// <see cref="MailFilterRule.GroupPredicate"/> makes the same question of the
/// grouped set, so a message that matches the filter drags its whole
/// conversation into the list rather than just itself.
/// </summary>
public static class ConversationQuery
{
    /// <summary>A folder whose messages are messages someone sent or is writing rather than received.</summary>
    private static readonly Expression<Func<MailFolderEntity, bool>> OutgoingFolder =
        folder => folder.IsSent || folder.IsDrafts;

    /// <summary>Compiled <see cref="OutgoingFolder"/>, for folders already read.</summary>
    private static readonly Func<MailFolderEntity, bool> IsOutgoingFolder = OutgoingFolder.Compile();

    /// <summary>
    /// One placement as a list entry: its message's headers, the placement's
    /// flags, and whether its folder is outgoing or a drafts folder. The
    /// conversation-level columns start out empty.
    /// </summary>
    public static readonly Expression<Func<MailFolderMessageEntity, MailListEntry>> Projection =
        PredicateBuilder.Bind(
            (MailFolderMessageEntity p, bool outgoing) => new MailListEntry(
                p.Message.ThreadId,
                p.Id,
                p.MessageId,
                p.Message.EnvelopeMessageId,
                p.Message.AccountId,
                p.FolderId,
                p.Message.From,
                p.Message.To,
                p.Message.Cc,
                p.Message.Bcc,
                p.Message.ListIdHeader,
                p.Message.DeliveredTo,
                p.Message.Subject,
                p.Message.PreviewText,
                p.Message.Date,
                p.Message.HasAttachments,
                p.Flags,
                outgoing,
                p.Folder.IsDrafts,
                "",
                1,
                "",
                "",
                null),
            PredicateBuilder.Compose((MailFolderMessageEntity p) => p.Folder, OutgoingFolder));

    /// <summary>
    /// One page in date order, one row per placement — the "every message" view.
    ///
    /// A placement's destination folder is carried onto the entry, replacing
    /// the folder of the placement it stands on.
    /// </summary>
    public static async Task<List<MailListEntry>> FlatAsync(
        MailDbContext db,
        IQueryable<MailFolderMessageEntity> scope,
        MailWriteOverlay writes,
        MailFilter filter,
        MailHeldRow held,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // The filter runs before paging, so skip and take count only matching placements; ordering
        // by date and then by placement id gives every row a fixed place, so pages neither repeat
        // nor drop rows when dates tie.
        var entries = await scope.Where(MailFilterRule.Predicate(filter, held))
            .AsNoTracking()
            .OrderByDescending(p => p.Message.Date)
            .ThenByDescending(p => p.Id)
            .Skip(skip)
            .Take(take)
            .Select(Projection)
            .ToListAsync(cancellationToken);
        // Destinations are applied after paging, so the page is still chosen by the folder each
        // placement currently stands in; only the row's folder, outgoing and draft columns change.
        return await CarryDestinationsAsync(db, entries, writes, cancellationToken);
    }

    /// <summary>
    /// One page in date order, one row per message even when it stands in the
    /// same folder more than once (a self-addressed copy). Which of its
    /// placements is shown is chosen by <see cref="Deduplicate"/>.
    /// </summary>
    public static async Task<List<MailListEntry>> DistinctMessagesAsync(
        MailDbContext db,
        IQueryable<MailFolderMessageEntity> scope,
        IQueryable<int> scopeFolders,
        MailWriteOverlay writes,
        MailFilter filter,
        MailHeldRow held,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Projecting to message id and date before Distinct makes a message with several
        // placements in the scope count once towards skip and take; the date belongs to the
        // message, so each id gives exactly one pair.
        var page = await scope.Where(MailFilterRule.Predicate(filter, held))
            .Select(p => new { p.MessageId, p.Message.Date })
            .Distinct()
            .OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.MessageId)
            .Skip(skip)
            .Take(take)
            .Select(x => x.MessageId)
            .ToListAsync(cancellationToken);
        // An empty page returns at once, before any further query.
        if (page.Count == 0) return [];

        // Reads every placement of the page's messages under the overlay's StandsAnywhere test,
        // not only those in the scope, so Deduplicate can choose among all of a message's copies.
        var entries = await db.MailFolderMessages.AsNoTracking()
            .Where(p => page.Contains(p.MessageId))
            .Where(writes.StandsAnywhere())
            .Select(Projection)
            .ToListAsync(cancellationToken);
        // Destinations are carried before deduplication, so the voice ranking sees the folder each
        // row will show.
        entries = await CarryDestinationsAsync(db, entries, writes, cancellationToken);

        // Only the Voices of the result are read here, to rank each message's placements.
        var folders = await FoldersAsync(db, scopeFolders, writes, cancellationToken);
        // Deduplicate re-sorts newest first, but it breaks date ties by placement id, not by the
        // message id used for paging.
        return Deduplicate(entries, folders.Voices).ToList();
    }

    /// <summary>
    /// One page of conversations, newest first.
    ///
    /// The page is chosen by grouping every counted placement of the scope's
    /// threads by thread, dating each conversation by its newest undrafted
    /// member (or its newest member when all of them are drafts); then only
    /// that page's messages are read, deduplicated and labelled per thread,
    /// and collapsed into one row together with the conversation's senders.
    /// </summary>
    public static async Task<List<MailListEntry>> FoldAsync(
        MailDbContext db,
        IQueryable<MailFolderMessageEntity> scope,
        IQueryable<int> scopeFolders,
        MailWriteOverlay writes,
        MailFilter filter,
        MailHeldRow held,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Folders are read first because their Counts and Undrafted tests are built into the
        // paging query below.
        var folders = await FoldersAsync(db, scopeFolders, writes, cancellationToken);

        // Left unexecuted so that it becomes a subquery: any thread with at least one placement in
        // the scope is a candidate.
        var shown = scope.Select(p => p.Message.ThreadId).Distinct();

        // The candidate threads' placements are narrowed by Counts before grouping, so both the
        // group filter and the date see only counted placements, which may lie outside the scope
        // itself.
        var threadIds = await db.MailFolderMessages
            .Where(p => shown.Contains(p.Message.ThreadId))
            .Where(folders.Counts)
            .GroupBy(p => p.Message.ThreadId)
            .Where(MailFilterRule.GroupPredicate(filter, held))
            .Select(g => new
            {
                ThreadId = g.Key,
                Date = g.AsQueryable().Where(folders.Undrafted).Max(p => (DateTimeOffset?)p.Message.Date)
                    ?? g.Max(p => p.Message.Date),
            })
            .OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.ThreadId)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
        // An empty page returns at once, before the members and senders are read.
        if (threadIds.Count == 0) return [];

        // The dictionary built below keeps no order, so this list preserves the page's date order
        // for the final step.
        var ordered = threadIds.Select(x => x.ThreadId).ToList();
        // Uses the same Counts test as the paging query, so the members read are the ones that
        // dated and filtered each thread.
        var entries = await db.MailFolderMessages.AsNoTracking()
            .Where(p => ordered.Contains(p.Message.ThreadId))
            .Where(folders.Counts)
            .Select(Projection)
            .ToListAsync(cancellationToken);
        // Carried before deduplication, so voices and labels are read off the destination folder.
        entries = await CarryDestinationsAsync(db, entries, writes, cancellationToken);

        // Within each thread, one entry is kept per message, and then members outside the scope
        // are labelled.
        var byThread = entries.GroupBy(m => m.ThreadId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<MailListEntry>)Labelled(Deduplicate(group, folders.Voices), folders));

        // Senders come from every message of the page's threads, not only counted placements, each
        // marked by the Outgoing test.
        var senders = await SendersAsync(db, ordered, folders.Outgoing, cancellationToken);

        // A thread whose counted placements are gone by the second read is skipped by ContainsKey
        // rather than failing the lookup; a thread missing from senders gets an empty list.
        return ordered
            .Where(byThread.ContainsKey)
            .Select(threadId => ConversationFold.Collapse(byThread[threadId], senders.GetValueOrDefault(threadId, [])))
            .ToList();
    }

    /// <summary>
    /// Who sent each member of these conversations, oldest first, each marked
    /// by whether the message stands anywhere that <paramref name="outgoing"/>
    /// accepts — so a person's own mail reads as theirs.
    ///
    /// Whether a message was sent is read off where it STANDS, not where it
    /// was filed on arrival, because an archived sent message is stored in
    /// folders that are not the Sent folder and must still be credited to the
    /// person who sent it.
    /// </summary>
    public static async Task<Dictionary<int, IReadOnlyList<ConversationSender>>> SendersAsync(
        MailDbContext db,
        List<int> threadIds,
        Expression<Func<MailFolderMessageEntity, bool>> outgoing,
        CancellationToken cancellationToken = default)
    {
        // The outgoing test runs as a per-message subquery in SQL; the date ordering survives the
        // in-memory GroupBy, which keeps element order within each group, so each sender list is
        // oldest first.
        var members = await db.MailMessages.AsNoTracking()
            .Where(m => threadIds.Contains(m.ThreadId))
            .OrderBy(m => m.Date)
            .Select(m => new
            {
                m.ThreadId,
                Sender = new ConversationSender(m.From, m.Placements.AsQueryable().Where(outgoing).Any()),
            })
            .ToListAsync(cancellationToken);

        // A thread with no messages gets no key, which is why FoldAsync reads it with
        // GetValueOrDefault.
        return members
            .GroupBy(entry => entry.ThreadId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<ConversationSender>)group.Select(e => e.Sender).ToList());
    }

    /// <summary>
    /// What the fold reads off the folders: how far the scope reaches, which
    /// placements count towards a conversation, which of them are past the
    /// compose gesture, which stand in an outgoing folder, and how each folder
    /// speaks and is labelled.
    /// </summary>
    public static async Task<FoldFolders> FoldersAsync(
        MailDbContext db,
        IQueryable<int> scopeFolders,
        MailWriteOverlay writes,
        CancellationToken cancellationToken = default)
    {
        // The scope's folder ids are materialised once, for set lookups in memory and as a plain
        // list for StandsIn.
        var folders = await scopeFolders.ToListAsync(cancellationToken);
        var inScope = folders.ToHashSet();
        // Every folder is read, not only the scope's: counting may reach any folder, and every
        // folder needs a voice and a label.
        var behaviours = await db.MailFolders.AsNoTracking().ToListAsync(cancellationToken);

        var reach = ReachOf(behaviours, inScope);
        // The reach decides which placements count. Everything counts every standing placement,
        // EverythingButTrashAndJunk drops trash and junk folders, and ItsOwn keeps only the
        // scope's folders. Any other reach keeps the scope's folders plus every Sent folder.
        var counts = reach switch
        {
            ConversationReach.Everything => writes.StandsAnywhere(),
            ConversationReach.EverythingButTrashAndJunk => writes.StandsIn(IdsOf(behaviours,
                f => !f.IsTrash && !f.IsJunk)),
            ConversationReach.ItsOwn => writes.StandsIn(folders),
            _ => writes.StandsIn(IdsOf(behaviours, f => inScope.Contains(f.Id) || f.IsSent)),
        };

        // Drafts folders are taken from all folders, so inDrafts matches a draft wherever it
        // stands.
        var draftIds = IdsOf(behaviours, f => f.IsDrafts);
        var inDrafts = writes.StandsIn(draftIds);
        // An expression rather than a delegate, so that it translates to a correlated subquery. It
        // is true when none of the message's counted placements stands in a drafts folder.
        Expression<Func<MailFolderMessageEntity, bool>> noCountedDraft =
            p => !p.Message.Placements.AsQueryable().Where(counts).Where(inDrafts).Any();

        // Undrafted: outside Drafts, and either in the scope or of a message
        // none of whose counted placements is a draft.
        var undrafted = PredicateBuilder.And(
            PredicateBuilder.Not(writes.StandsIn(draftIds)),
            PredicateBuilder.Or(writes.StandsIn(folders), noCountedDraft));

        // Voices and labels are keyed by folder id for every folder. Readers fall back to
        // Elsewhere and an empty label for an id not found here.
        var voices = behaviours.ToDictionary(f => f.Id, f =>
            PlacementVoiceRule.Voice(inScope.Contains(f.Id), f.IsDrafts, f.IsSent, f.IsTrash, f.IsAllMail));
        // The label is built from the folder's role, its name as read through the overlay, and
        // whether it is an All Mail folder.
        var labels = behaviours.ToDictionary(f => f.Id, f =>
            MailFolderLabels.Label(MailFolderRoles.RoleOf(f), writes.NameOf(f), f.IsAllMail));

        // The outgoing folders are picked in memory with the compiled test, then wrapped in the
        // overlay's StandsIn, so SendersAsync gets an expression the database can run.
        return new FoldFolders(
            reach, counts, undrafted, writes.StandsIn(IdsOf(behaviours, IsOutgoingFolder)), voices, labels);
    }

    /// <summary>The reach of the scope, for the header's folder choice.</summary>
    public static async Task<ConversationReach> ReachAsync(
        MailDbContext db,
        IQueryable<int> scopeFolders,
        CancellationToken cancellationToken = default)
    {
        // Computes the same reach as FoldersAsync, without building the placement tests.
        var folders = await scopeFolders.ToListAsync(cancellationToken);
        var behaviours = await db.MailFolders.AsNoTracking().ToListAsync(cancellationToken);
        return ReachOf(behaviours, folders.ToHashSet());
    }

    /// <summary>
    /// Carries each entry whose placement awaits a move onto its destination
    /// folder: the row wears that folder, with its outgoing and draft standing,
    /// rather than the one still holding the letter.
    ///
    /// The destination folders are read once, not once per entry.
    /// </summary>
    public static async Task<List<MailListEntry>> CarryDestinationsAsync(
        MailDbContext db,
        List<MailListEntry> entries,
        MailWriteOverlay writes,
        CancellationToken cancellationToken = default)
    {
        // OfType<int> drops entries with no pending move, whose destination is null; Distinct
        // keeps the id list short.
        var destinations = entries
            .Select(entry => writes.DestinationOf(entry.PlacementId))
            .OfType<int>()
            .Distinct()
            .ToList();
        // With no pending move, the list is returned as it is and no query is made.
        if (destinations.Count == 0) return entries;

        // All destination folders are fetched in one query and keyed by id for the lookups below.
        var folders = await db.MailFolders.AsNoTracking()
            .Where(f => destinations.Contains(f.Id))
            .ToDictionaryAsync(f => f.Id, cancellationToken);

        return entries.Select(entry =>
        {
            var destination = writes.DestinationOf(entry.PlacementId);
            // A destination that is not found among the folders read leaves the entry on the
            // folder it stands in.
            if (!destination.HasValue || !folders.TryGetValue(destination.Value, out var folder))
                return entry;
            // The with expression makes a new entry that differs only in its folder, outgoing and
            // draft columns.
            return entry with
            {
                FolderId = folder.Id,
                IsOutgoing = IsOutgoingFolder(folder),
                IsDraft = folder.IsDrafts,
            };
        }).ToList();
    }

    /// <summary>
    /// How far the scope reaches, read off the first folder in the scope; a
    /// scope without folders reaches everything.
    /// </summary>
    private static ConversationReach ReachOf(List<MailFolderEntity> folders, HashSet<int> inScope)
    {
        // List.Find returns the first match in the order the folders were read, so in a scope of
        // several folders only that one decides the reach.
        var anchor = folders.Find(f => inScope.Contains(f.Id));
        return anchor is not null
            ? ConversationReachRule.Of(MailFolderRoles.RoleOf(anchor), anchor.IsAllMail)
            : ConversationReach.Everything;
    }

    /// <summary>
    /// Turns a test over folders that are already loaded into the list of their ids, for StandsIn.
    /// </summary>
    private static List<int> IdsOf(
        List<MailFolderEntity> folders, Func<MailFolderEntity, bool> which) =>
        folders.Where(which).Select(f => f.Id).ToList();

    /// <summary>
    /// Keeps one entry per message — the placement whose folder's voice ranks
    /// first, the lowest placement id breaking ties — newest first.
    /// </summary>
    /// <param name="messages">The placements to reduce.</param>
    /// <param name="voices">
    /// How each folder speaks; a folder missing from it counts as
    /// <see cref="PlacementVoice.Elsewhere"/>.
    /// </param>
    public static IReadOnlyList<MailListEntry> Deduplicate(
        IEnumerable<MailListEntry> messages, IReadOnlyDictionary<int, PlacementVoice> voices)
    {
        // Placements are ranked by the voice's enum order. For example, two copies with equal
        // voices and placement ids 7 and 4 keep 4. The survivors are then sorted newest first, and
        // equal dates put the higher placement id first.
        return messages
            .GroupBy(m => m.MessageId)
            .Select(group => group
                .OrderBy(m => voices.GetValueOrDefault(m.FolderId, PlacementVoice.Elsewhere))
                .ThenBy(m => m.PlacementId)
                .First())
            .OrderByDescending(m => m.Date)
            .ThenByDescending(m => m.PlacementId)
            .ToList();
    }

    /// <summary>Labels every member that does not stand in the scope itself with its folder's label.</summary>
    public static IReadOnlyList<MailListEntry> Labelled(
        IReadOnlyList<MailListEntry> messages, FoldFolders folders)
    {
        // Entries in the scope keep the empty folder label given by Projection.
        var labelled = new List<MailListEntry>();
        // A folder with no voice counts as Elsewhere and so gets labelled; a folder with no label
        // gets an empty one.
        labelled.AddRange(messages.Select(message =>
            folders.Voices.GetValueOrDefault(message.FolderId, PlacementVoice.Elsewhere) != PlacementVoice.InScope
                ? message with { FolderLabel = folders.Labels.GetValueOrDefault(message.FolderId, "") }
                : message));
        // Returned as a read-only view over the new list, so callers cannot add or remove members.
        return labelled.AsReadOnly();
    }
}

/// <summary>
/// What the fold reads off the folders: the scope's reach, the placement tests
/// it filters by, and each folder's voice and label.
/// </summary>
public sealed record FoldFolders(
    ConversationReach Reach,
    Expression<Func<MailFolderMessageEntity, bool>> Counts,
    Expression<Func<MailFolderMessageEntity, bool>> Undrafted,
    Expression<Func<MailFolderMessageEntity, bool>> Outgoing,
    IReadOnlyDictionary<int, PlacementVoice> Voices,
    IReadOnlyDictionary<int, string> Labels);
