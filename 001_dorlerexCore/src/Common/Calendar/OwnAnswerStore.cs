/*
 * Persists the reader's own answers. Each call creates and disposes its own context from the
 * factory, so nothing is shared between calls. WriteAsync upserts one row per account, uid and
 * occurrence. ReadAsync loads every row for the account and uid, and leaves
 * AnswerTargetRule.Recorded to choose the one that applies to the key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Remembers the answers a person has given themselves, per meeting and occurrence.
///
/// A meeting's stored participants are stamped by its organiser and rewritten whenever a newer copy of
/// the meeting arrives, so the answer they hold is only the one each new version happens to stamp. The
/// answer you gave lives here, one row per account, meeting and occurrence, and is read back for a
/// meeting from every row the account keeps for it.
/// </summary>
public sealed class OwnAnswerStore
{
    private readonly IDbContextFactory<MailDbContext> m_dbFactory;

    public OwnAnswerStore(IDbContextFactory<MailDbContext> dbFactory)
    {
        m_dbFactory = dbFactory;
    }

    /// <summary>Records <paramref name="answer"/> as the answer given to <paramref name="key"/>, taken at <paramref name="at"/>.</summary>
    public async Task WriteAsync(MeetingKey key, InvitationAnswer answer, DateTimeOffset at, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Only answers that map to a PartStat word can be stored. The check runs before any
        // database work, so an invalid answer writes nothing.
        var word = InvitationAnswers.ToPartStat(answer)
                   ?? throw new ArgumentOutOfRangeException(nameof(answer), answer, "Not an answer a person can give.");

        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // RecurrenceId is part of the match, so a series answer (null) and an answer for one
        // occurrence live in separate rows.
        var row = await db.OwnInvitationAnswers.FirstOrDefaultAsync(
            row => row.AccountId == key.AccountId && row.Uid == key.Uid && row.RecurrenceId == key.Occurrence,
            cancellationToken);

        if (row is null)
        {
            row = new OwnInvitationAnswerEntity { AccountId = key.AccountId, Uid = key.Uid, RecurrenceId = key.Occurrence };
            db.OwnInvitationAnswers.Add(row);
        }

        // A repeated write for the same key overwrites both answer and time, so the last write
        // wins.
        row.Answer = word;
        row.AnsweredAt = at;

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>What a person has answered for <paramref name="key"/> themselves.</summary>
    public async Task<InvitationAnswer> ReadAsync(MeetingKey key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);

        await using var db = await m_dbFactory.CreateDbContextAsync(cancellationToken);

        // Every occurrence row and the series row are fetched without tracking, since they are
        // only read. The choice among them is left to Recorded.
        var recorded = await db.OwnInvitationAnswers.AsNoTracking()
            .Where(row => row.AccountId == key.AccountId && row.Uid == key.Uid)
            .ToListAsync(cancellationToken);

        return AnswerTargetRule.Recorded(recorded, key);
    }
}
