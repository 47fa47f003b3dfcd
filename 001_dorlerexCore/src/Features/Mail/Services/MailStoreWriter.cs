/*
 * Records a chunk of fetched message summaries for one folder in the local store, and separately
 * rewrites only the flags of messages already placed there. WriteChunkAsync opens a context and a
 * transaction, loads the folder and hands off to WriteAsync. WriteAsync looks up existing messages
 * and placements and lets ResolveIdentities choose the identity key for each arrival. It then
 * creates any missing messages and placements and passes the messages to ThreadAssembler, before a
 * single save and commit. A key is either the plain identity or a second-copy key built by
 * SecondCopy, and the lookups and the resolution both depend on that format.
 */
using dorlerex.Core.Common.Sync;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MailKit;

namespace dorlerex.Core.Features.Mail.Services;

// Writes arrived envelopes into the local store, once per (account, folder), in one transaction each.

public sealed class MailStoreWriter
{
    readonly IDbContextFactory<MailDbContext> m_dbFactory;
    readonly ILogger<MailStoreWriter> m_logger;

    public MailStoreWriter(IDbContextFactory<MailDbContext> dbFactory, ILogger<MailStoreWriter> logger)
    {
        m_dbFactory = dbFactory;
        m_logger = logger;
    }

    public async Task WriteChunkAsync(
        int accountId,
        int folderId,
        long uidValidity,
        IReadOnlySet<long> serverUids,
        IList<IMessageSummary> summaries,
        CancellationToken cancellationToken = default)
    {
        if (summaries.Count == 0)
        {
            return;
        }
        // The context and transaction live only for this chunk; if anything throws before
        // CommitAsync, the uncommitted transaction is rolled back on disposal, so a chunk is
        // stored whole or not at all.
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // FirstAsync throws if no folder has this id, which ends the chunk before anything is
        // written.
        var folder = await db.MailFolders.FirstAsync(f => f.Id == folderId, cancellationToken);
        await WriteAsync(db, accountId, folder, uidValidity, serverUids, summaries, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    // A flag change alters nothing the thread or the time order depends on, so it skips the transaction
    // a full envelope write pays.
    public async Task ApplyFlagsAsync(int folderId, IList<IMessageSummary> updates, CancellationToken cancellationToken = default)
    {
        if (updates.Count == 0)
        {
            return;
        }
        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);
        // ToDictionary throws if two updates share a uid; each update's flags replace the stored
        // flags outright rather than being merged into them.
        var byUid = updates.ToDictionary(summary => (long)summary.UniqueId.Id, summary => MapFlags(summary.Flags));
        var uids = byUid.Keys.ToList();
        // Only placements in this folder whose uid is among the updates are touched; a uid with no
        // stored placement is ignored and no row is created for it.
        var placements = await db.MailFolderMessages
            .Where(p => p.FolderId == folderId && uids.Contains(p.ImapUid))
            .ToListAsync(cancellationToken);
        foreach (var placement in placements)
        {
            placement.Flags = byUid[placement.ImapUid];
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    async Task WriteAsync(
        MailDbContext db,
        int accountId,
        MailFolderEntity folder,
        long uidValidity,
        IReadOnlySet<long> serverUids,
        IList<IMessageSummary> summaries,
        CancellationToken cancellationToken)
    {
        // arrivals keeps the order of summaries, so index i in arrivals, identities and summaries
        // always refers to the same message.
        var arrivals = summaries
            .Select(summary => (Identity: MessageIdentity.From(summary, folder.ServerId, uidValidity), Uid: (long)summary.UniqueId.Id))
            .ToList();

        // An identity may be spoken for by a second copy of the message under a second uid, so the
        // lookup is of both the canonical one and those second forms the store may already hold.
        var candidates = arrivals.SelectMany(arrival => new[] { arrival.Identity, SecondCopy(arrival.Identity, arrival.Uid) }).Distinct(StringComparer.Ordinal).ToList();
        // Keyed by IdentityKey, so an arrival matches an existing message under either its plain
        // or its second-copy key; messages of other accounts never match.
        var known = await db.MailMessages
            .Where(m => m.AccountId == accountId && candidates.Contains(m.IdentityKey))
            .ToDictionaryAsync(m => m.IdentityKey, cancellationToken);

        // Also the placements of messages already known, whatever uid they were placed under.
        var knownIds = known.Values.Select(m => m.Id).ToList();
        var uids = arrivals.Select(arrival => arrival.Uid).ToList();
        var existing = await db.MailFolderMessages
            .Where(p => p.FolderId == folder.Id && (uids.Contains(p.ImapUid) || knownIds.Contains(p.MessageId)))
            .ToListAsync(cancellationToken);
        // placedAt gives the uid each known message currently holds in this folder, which claim
        // uses to decide who keeps a plain identity.
        var placedAt = existing.ToDictionary(p => p.MessageId, p => p.ImapUid);

        var identities = ResolveIdentities(arrivals, known, placedAt, serverUids);
        var second = identities.Where((identity, i) => identity != arrivals[i].Identity).Count();
        if (second > 0)
        {
            // Two copies under two uids carry the same Message-Id; the second stands beside the first
            // rather than being taken for it.
            m_logger.LogInformation("{Count} message(s) in {Folder} repeat a Message-Id another copy in the same folder already carries, and are stored as messages of their own", second, folder.ServerId);
        }

        var existingByUid = existing.ToDictionary(p => p.ImapUid);
        var existingById = existing.ToDictionary(p => p.MessageId);

        var pending = new List<(MailMessageEntity Message, IReadOnlyList<string> Tokens)>(summaries.Count);
        for (var i = 0; i < summaries.Count; i++)
        {
            var summary = summaries[i];
            var identity = identities[i];
            var uid = arrivals[i].Uid;
            var flags = MapFlags(summary.Flags);

            if (!known.TryGetValue(identity, out var message))
            {
                message = FromEnvelope(accountId, identity, summary);
                db.MailMessages.Add(message);
                known[identity] = message;
            }
            pending.Add((message, MessageThread.TokensFrom(summary, identity)));

            // Lookup is by uid first, then by message id; a message created in this chunk still
            // has Id 0 until SaveChanges, so it never matches by id. Example: a message held at
            // uid 13 that arrives again at uid 15 and keeps its plain identity finds the uid-13
            // placement through existingById.
            var placement = existingByUid.GetValueOrDefault(uid)
                ?? (message.Id != 0 ? existingById.GetValueOrDefault(message.Id) : null);
            if (placement == null)
            {
                placement = new MailFolderMessageEntity { Message = message, Folder = folder, ImapUid = uid };
                db.MailFolderMessages.Add(placement);
            }
            // Overwriting ImapUid moves a placement found by message id onto the arrival's uid, as
            // in the uid 13 to 15 case.
            placement.ImapUid = uid;
            placement.Flags = flags;
        }

        // Threading runs after every message and placement has been added to the context but
        // before anything is saved, inside the caller's transaction.
        await ThreadAssembler.AssignAsync(db, accountId, pending, cancellationToken);
    }

    // Resolve every arrival to the identity it is stored under.  Within a group of arrivals sharing an
    // identity, one copy claims the plain identity and the others are stored as second copies under
    // their own uid.
    static List<string> ResolveIdentities(
        IReadOnlyList<(string Identity, long Uid)> arrivals,
        IReadOnlyDictionary<string, MailMessageEntity> known,
        IReadOnlyDictionary<int, long> placedAt,
        IReadOnlySet<long> serverUids)
    {
        // With no server uids this is long.MaxValue, so a held uid counts as still answered and a
        // placed copy that did not arrive always keeps its identity.
        var oldestAnswered = serverUids.Count == 0 ? long.MaxValue : serverUids.Min();
        var result = new string[arrivals.Count];
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var i = 0; i < arrivals.Count; i++)
        {
            (var plain, var uid) = arrivals[i];
            var second = SecondCopy(plain, uid);
            if (known.ContainsKey(second))
            {
                // This copy is spoken for under its own uid.
                result[i] = second;
                continue;
            }
            // Arrivals not already known under their second-copy key are grouped by plain
            // identity, so copies within one chunk compete for it in claim.
            if (!groups.TryGetValue(plain, out var group))
            {
                groups[plain] = group = new();
            }
            group.Add(i);
        }

        foreach ((var identity, var indices) in groups)
        {
            var claimed = claim(identity, indices);
            foreach (var index in indices)
            {
                // A claim of -1 matches no index, so every arrival in that group is stored under
                // its own second-copy key.
                result[index] = index == claimed ? identity : SecondCopy(identity, arrivals[index].Uid);
            }
        }

        return [.. result];

        // The copy already placed under its uid keeps the identity.  If the placed copy is not among the
        // arrivals and its uid is still one the server answers for (or older than any it answers for),
        // no arrival takes the identity; otherwise the lowest uid does.
        int claim(string identity, List<int> indices)
        {
            // Example with serverUids {12, 15} and a message placed at uid 13 that arrives only at
            // uid 15: 13 is not an arrival uid, not below 12 and not answered, so uid 15 claims
            // the identity. Had it been placed at uid 10, then 10 < 12 returns -1 and the arrival
            // becomes a second copy.
            if (known.TryGetValue(identity, out var message) && placedAt.TryGetValue(message.Id, out var held))
            {
                var i = indices.FirstOrDefault(i => arrivals[i].Uid == held, -1);
                if (i >= 0)
                {
                    return i;
                }
                if (held < oldestAnswered || serverUids.Contains(held))
                {
                    return -1;
                }
            }
            // MinBy returns the first index with the smallest uid.
            return indices.MinBy(i => arrivals[i].Uid);
        }
    }

    /// <summary>
    /// Invariant culture keeps the key the same under any locale, e.g. the identity followed by #42
    /// for uid 42.
    /// </summary>
    static string SecondCopy(string identity, long uid)
        => identity + "#" + uid.ToString(System.Globalization.CultureInfo.InvariantCulture);

    static MailMessageEntity FromEnvelope(int accountId, string identity, IMessageSummary summary)
    {
        // A summary without an envelope yields an empty subject, sender and recipient list, and a
        // null Message-Id, Cc and Bcc.
        var envelope = summary.Envelope;
        return new MailMessageEntity
        {
            AccountId = accountId,
            IdentityKey = identity,
            EnvelopeMessageId = envelope?.MessageId,
            Subject = envelope?.Subject ?? string.Empty,
            From = envelope?.From?.ToString() ?? string.Empty,
            To = envelope?.To?.ToString() ?? string.Empty,
            Cc = envelope?.Cc?.ToString(),
            Bcc = envelope?.Bcc?.ToString(),
            ListIdHeader = MessageDelivery.ListIdHeader(summary),
            DeliveredTo = MessageDelivery.DeliveredTo(summary),
            Date = summary.Date,
            HasAttachments = MessageAttachments.Has(summary.Body),
            PreviewText = summary.PreviewText,
        };
    }

    static MailMessageFlags MapFlags(MessageFlags? flags)
    {
        // A summary fetched without flags maps to None, and both callers then store that as
        // cleared flags.
        if (flags == null)
        {
            return MailMessageFlags.None;
        }
        var value = flags.Value;
        var mapped = MailMessageFlags.None;
        // Only these six flags are carried over; any other bit in value is dropped.
        if (value.HasFlag(MessageFlags.Seen))
        {
            mapped |= MailMessageFlags.Seen;
        }
        if (value.HasFlag(MessageFlags.Answered))
        {
            mapped |= MailMessageFlags.Answered;
        }
        if (value.HasFlag(MessageFlags.Draft))
        {
            mapped |= MailMessageFlags.Draft;
        }
        if (value.HasFlag(MessageFlags.Flagged))
        {
            mapped |= MailMessageFlags.Flagged;
        }
        if (value.HasFlag(MessageFlags.Deleted))
        {
            mapped |= MailMessageFlags.Deleted;
        }
        if (value.HasFlag(MessageFlags.Recent))
        {
            mapped |= MailMessageFlags.Recent;
        }
        return mapped;
    }
}
