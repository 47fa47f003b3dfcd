/*
 * Finds, one id per call, the newest placement whose message has no raw body yet. The search is
 * optionally limited to messages dated on or after a cut-off, and it passes over ids the caller
 * wants skipped.
 */
using Microsoft.EntityFrameworkCore;
using dorlerex.Shared.Data;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The question the background backfill (<see cref="MailBackfillService"/>) asks the
/// cache each round: which placement next still has no raw body, and whether it still
/// lies inside the configured cache depth (<see cref="MailCacheDepth"/>).
/// </summary>
public static class MailBackfillQuery
{
    /// <remarks>
    /// How many placement ids one round reads at a time.
    /// </remarks>
    public const int PageSize = 32;

    /// <summary>
    /// The newest placement still to be filled, skipping
    /// <paramref name="skip"/> — placements an earlier round already tried and failed on.
    /// </summary>
    public static async Task<int?> NextAsync(
        MailDbContext db,
        DateTimeOffset? since,
        IReadOnlySet<int> skip,
        CancellationToken cancellationToken)
    {
        // AsNoTracking because only ids are read; a null RawKey marks a body as still missing.
        var pending = db.MailFolderMessages
            .AsNoTracking()
            .Where(p => p.Message.RawKey == null);
        if (since is { } start)
        {
            pending = pending.Where(p => p.Message.Date >= start);
        }

        // Id breaks ties between equal dates so that Skip and Take pages stay stable from one
        // query to the next.
        var ordered = pending
            .OrderByDescending(p => p.Message.Date)
            .ThenBy(p => p.Id)
            .Select(p => p.Id);

        var offset = 0;
        while (true)
        {
            // Skipped ids are filtered in memory one page at a time. If the 40 newest ids are all
            // skipped, the first page of 32 yields nothing, and the second page, at offset 32,
            // returns its first id not in skip.
            var page = await ordered.Skip(offset).Take(PageSize).ToListAsync(cancellationToken);
            foreach (var id in page)
            {
                if (!skip.Contains(id))
                {
                    return id;
                }
            }

            // A short page means the end of the pending set was reached without a usable id, so
            // nothing is left to fill.
            if (page.Count < PageSize)
            {
                return null;
            }

            offset += PageSize;
        }
    }
}
