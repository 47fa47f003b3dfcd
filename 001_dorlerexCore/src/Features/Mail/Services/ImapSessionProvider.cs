/*
 * Lends each account's IMAP connections to one caller at a time through a per-account pool. A
 * semaphore counts the free slots and a stack holds the free leases; every UseAsync takes one of
 * each and gives both back in its finally. A lease's client is created lazily by
 * EnsureConnectedAsync, checked with NOOP only after 45 seconds without use, and replaced whenever
 * it is found closed or not logged in. Failed work leaves a live connection in place and empties a
 * dead one's lease, so the number of leases per pool never changes. CloseAsync takes every slot of
 * a pool before disconnecting, which makes it wait for running work and keeps new work out.
 */
using System.Collections.Concurrent;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data.Entities;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Keeps the IMAP connections used for reading and changing mail, by account.
///
/// <para>
/// Each account keeps up to <see cref="WorkingConnections"/> working connections, opened
/// once on their first use and reconnected in place when the server closes one. A
/// connection that was idle for longer than <see cref="LivenessCheckAfter"/> is asked with
/// NOOP first. Waiting for a free connection is unbounded at the pool; the caller's own
/// token bounds it.
/// </para>
/// </summary>
public sealed class ImapSessionProvider : IAsyncDisposable
{
    /// <summary>Working connections per account.</summary>
    public const int WorkingConnections = 2;

    /// <summary>
    /// How long a connection must have been idle before the next use asks it with NOOP
    /// first.
    /// </summary>
    public static readonly TimeSpan LivenessCheckAfter = TimeSpan.FromSeconds(45);

    private readonly IImapConnector m_connections;
    private readonly TimeProvider m_clock;
    private readonly ILogger<ImapSessionProvider> m_logger;
    /// <summary>
    /// Pools are created on the first use of an account id and kept, so CloseAsync reaches every
    /// connection their leases open again.
    /// </summary>
    private readonly ConcurrentDictionary<int, Pool> m_pools = new();

    public ImapSessionProvider(
        IImapConnector connections,
        TimeProvider clock,
        ILogger<ImapSessionProvider> logger)
    {
        m_connections = connections;
        m_clock = clock;
        m_logger = logger;
    }

    /// <summary>
    /// Runs one piece of work on the account's connection, waiting for one of its
    /// <see cref="WorkingConnections"/> when they are all taken. The connection goes
    /// back into the pool when the work ends, successfully or not; one that failed while
    /// the connection is still alive is kept too, and one that failed with the connection
    /// gone is replaced by the next use.
    /// </summary>
    public async Task<T> UseAsync<T>(
        MailAccountEntity account,
        Func<ImapClient, CancellationToken, Task<T>> work,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(work);

        // Under contention GetOrAdd may build a spare Pool, but only one is stored and used.
        var pool = m_pools.GetOrAdd(account.Id, static _ => new Pool(WorkingConnections));
        // Blocks until one of the account's slots is free; only the caller's token ends this wait.
        await pool.Slots.WaitAsync(cancellationToken);
        // Slots and Free hold the same count because a lease is always pushed back before its slot
        // is released, so an empty stack here means that rule was broken.
        if (!pool.Free.TryPop(out var lease))
        {
            // A slot without a connection is what has to be counted before anyone waits on it
            pool.Slots.Release();
            throw new InvalidOperationException(
                $"The IMAP pool for account {account.Id} counted a free connection it does not have.");
        }

        try
        {
            // If connecting fails here, the lease is left empty; the outer finally still returns
            // it and the next use connects again.
            var client = await EnsureConnectedAsync(lease, account, cancellationToken);
            try
            {
                return await work(client, cancellationToken);
            }
            catch
            {
                // A broken connection is discarded, a healthy one is returned: what the
                // provider hands out is ready to use or gone. The check is the library's,
                // not of the connection's history: a connection ended by cancellation can
                // still be connected and authenticated, and one the next work proves to be
                // dead is handed out as it is once, then discarded when this catch sees
                // it.
                if (!client.IsConnected || !client.IsAuthenticated)
                {
                    // The lease stays in the pool, only emptied, so the next use finds a null
                    // client and connects.
                    Discard(lease);
                }

                throw;
            }
            finally
            {
                // Set on failure too, so a lease that failed but stayed connected skips the NOOP
                // when it is used again within 45 seconds.
                lease.LastUsed = m_clock.GetUtcNow();
            }
        }
        finally
        {
            // Pushing before releasing keeps the stack from being empty when a waiter wakes.
            pool.Free.Push(lease);
            pool.Slots.Release();
        }
    }

    /// <summary>Overload for work that produces no result.</summary>
    public Task UseAsync(
        MailAccountEntity account,
        Func<ImapClient, CancellationToken, Task> work,
        CancellationToken cancellationToken = default)
    {
        // Wraps the work in one that returns null, so both overloads share the same pool handling.
        return UseAsync<object?>(account, async (client, token) =>
        {
            await work(client, token);
            return null;
        }, cancellationToken);
    }

    /// <summary>
    /// Closes every connection the provider holds. Used when no account has work for them
    /// any longer, so no connection is kept open once there is nothing left to do.
    /// </summary>
    public async Task CloseAsync(CancellationToken ct = default)
    {
        foreach (var pool in m_pools.Values)
        {
            // Waiting for every slot holds new work back while the connections close,
            // and lets the work running now finish first
            var taken = 0;
            try
            {
                for (; taken < WorkingConnections; taken++)
                {
                    // Two waits per pool take every slot; each wait returns only when running work
                    // hands its slot back.
                    await pool.Slots.WaitAsync(ct);
                }
            }
            catch (OperationCanceledException) when (taken > 0)
            {
                // A close cancelled halfway gives back the slots it already took.
                pool.Slots.Release(taken);
                throw;
            }

            try
            {
                // With every slot taken, each lease in All is also in Free, so no work is holding
                // any of them.
                foreach (var lease in pool.All)
                {
                    var client = lease.Client;
                    if (client is not null && client.IsConnected)
                    {
                        try
                        {
                            // Cancellation propagates and ends the whole close; any other
                            // disconnect error is logged, and the lease is emptied anyway.
                            await client.DisconnectAsync(quit: true, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            m_logger.LogDebug(ex, "Disconnecting an IMAP session failed during shutdown");
                        }
                    }

                    Discard(lease);
                }
            }
            finally
            {
                // Slots are given back so that work already waiting on this pool can run; it gets
                // emptied leases and reconnects.
                pool.Slots.Release(WorkingConnections);
            }
        }
    }

    /// <summary>Closes every connection, as <see cref="CloseAsync"/> does.</summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
    }

    private async Task<ImapClient> EnsureConnectedAsync(
        Lease lease,
        MailAccountEntity account,
        CancellationToken cancellationToken)
    {
        var client = lease.Client;
        // Only a connection that is open and logged in is reused; anything else falls through to a
        // new connection.
        if (client is not null && client.IsConnected && client.IsAuthenticated)
        {
            // A connection that was used recently is not asked; using a connection is the
            // test of it the rest of the time.
            if (m_clock.GetUtcNow() - lease.LastUsed < LivenessCheckAfter)
            {
                return client;
            }

            try
            {
                await client.NoOpAsync(cancellationToken);
                return client;
            }
            catch (Exception ex)
            {
                // A failed NOOP is logged rather than thrown, and the connection is replaced
                // below.
                m_logger.LogInformation(
                    ex, "Held IMAP connection for account {AccountId} went away; reconnecting", account.Id);
            }
        }

        // Disposes whatever client the lease held, if any, before connecting anew.
        Discard(lease);
        lease.Client = await m_connections.ConnectImapAsync(account, cancellationToken);
        m_logger.LogInformation("Opened an IMAP session for account {AccountId}", account.Id);
        return lease.Client;
    }

    private static void Discard(Lease lease)
    {
        lease.Client?.Dispose();
        lease.Client = null;
    }

    /// <summary>One account's connections.</summary>
    private sealed class Pool
    {
        /// <summary>Taken while work waits for, or holds, a connection.</summary>
        public SemaphoreSlim Slots { get; }

        /// <summary>The connections nobody is using at the moment.</summary>
        public ConcurrentStack<Lease> Free { get; } = new();

        /// <summary>Every connection the account has, in use or not, for closing.</summary>
        public List<Lease> All { get; } = [];

        public Pool(int size)
        {
            // The slot count starts equal to the number of leases pushed below.
            Slots = new(size, size);
            for (var i = 0; i < size; i++)
            {
                var lease = new Lease();
                All.Add(lease);
                Free.Push(lease);
            }
        }
    }

    /// <summary>A slot that can hold a connection; empty until the first use of the account.</summary>
    private sealed class Lease
    {
        public ImapClient? Client { get; set; }

        /// <summary>
        /// When the connection was last used; read by the next use and missing the very
        /// first one, which always connects.
        /// </summary>
        public DateTimeOffset LastUsed { get; set; }
    }
}
