/*
 * Opens a read transaction so that several queries on one context see the same state of the
 * database; disposing it ends the transaction. The transaction is deferred: it takes no write lock,
 * so writers on other connections carry on, and under WAL the view is fixed by the first read.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace dorlerex.Shared.Data;

/// <summary>One consistent view of the database for several queries.</summary>
public static class DatabaseReadSnapshot
{
    public static async Task<IAsyncDisposable> BeginAsync(MailDbContext db, CancellationToken cancellationToken)
    {
        await db.Database.OpenConnectionAsync(cancellationToken);
        var transaction = ((SqliteConnection)db.Database.GetDbConnection()).BeginTransaction(deferred: true);
        await db.Database.UseTransactionAsync(transaction, cancellationToken);
        return new ReadTransaction(db, transaction);
    }

    private sealed class ReadTransaction(MailDbContext db, SqliteTransaction transaction) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await db.Database.UseTransactionAsync(null);
            await transaction.DisposeAsync();
            await db.Database.CloseConnectionAsync();
        }
    }
}
