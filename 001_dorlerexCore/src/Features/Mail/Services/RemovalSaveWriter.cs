/*
 * Wraps SaveChangesAsync so that a concurrency conflict made up only of deletions is absorbed: the
 * conflicting entries are detached and the save runs again, until it succeeds or fails for some
 * other reason.
 */
namespace dorlerex.Core.Features.Mail.Services;

using Microsoft.EntityFrameworkCore;

/// <summary>Saves a set of removals whose rows may already be gone.</summary>
public static class RemovalSaveWriter
{
    /// <summary>
    /// Saves the set; a conflict that holds only removals is detached and the
    /// save is tried again.
    /// </summary>
    /// <remarks>
    /// A row that is already gone needs no deleting, so its entry is detached
    /// and the rest is saved. A conflict that involves other changes still
    /// propagates.
    /// </remarks>
    public static async Task SaveAsync(
        DbContext db,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Every retry follows the detaching of at least one conflicting entry, so each pass has
        // fewer tracked changes than the one before.
        while (true)
        {
            try
            {
                await db.SaveChangesAsync(cancellationToken);
                return;
            }
            catch (DbUpdateConcurrencyException conflict) when (OnlyRemovals(conflict))
            {
                foreach (Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry in conflict.Entries)
                {
                    // A detached entry leaves the change tracker, so the next SaveChangesAsync no
                    // longer issues its delete.
                    entry.State = EntityState.Detached;
                }
            }
        }
    }

    /// <summary>
    /// An exception with no entries is not counted as removals-only, so it propagates instead of
    /// looping.
    /// </summary>
    private static bool OnlyRemovals(DbUpdateConcurrencyException conflict)
        => conflict.Entries.Count > 0
            && conflict.Entries.All(entry => entry.State == EntityState.Deleted);
}
