/*
 * Serves completion queries from a cached address book that is rebuilt from the mail store only
 * when the stored message count differs from the count it was last built from. MatchingAsync moves
 * the work onto the thread pool and hands that task to BackgroundWork. The pooled work fetches the
 * people through PeopleAsync under a one-at-a-time gate, then filters them with
 * AddressBook.Matching. m_people and m_builtFrom are shared by every call and written only while
 * the gate is held, and each check opens a short-lived context of its own from the factory.
 */
namespace dorlerex.Core.Features.Contacts.Completion;

using System.Threading;
using dorlerex.Core.Common.Async;
using dorlerex.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// The address book behind compose and edit: every correspondent mail has named, offered back as the person is typed.
/// Built from the stored headers rather than per keystroke, over a context of its own.
/// </summary>
/// <see cref="AddressBook"/>
public sealed class AddressBookSource(IDbContextFactory<MailDbContext> dbFactory, BackgroundWork background,
                                      ILogger<AddressBookSource> logger)
{
    /// <summary>
    /// A count of one serializes the count check and any rebuild, so two quick keystrokes cannot
    /// both refold the store at once.
    /// </summary>
    private readonly SemaphoreSlim m_gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// This list is replaced whole and never changed in place, so a caller still reading the
    /// previous list is not affected by a rebuild.
    /// </summary>
    private List<KnownAddress> m_people = [];
    /// <summary>
    /// This stays null until the first successful build, so the first call always builds, even when
    /// the store holds zero messages.
    /// </summary>
    private int? m_builtFrom;

    /// <summary>
    /// The people this could be completing to.
    /// </summary>
    /// <param name="typed">Whatever is in the field, matched against names and addresses.</param>
    /// <param name="take">How many to offer, since the dropdown has room for a screenful and not a directory.</param>
    /// <seealso cref="AddressBook.Matching"/>
    public Task<IReadOnlyList<KnownAddress>> MatchingAsync(string typed, int take,
                                                           CancellationToken cancellationToken = default)
    {
        // Passing the token to Task.Run as well means a query that is already cancelled never
        // starts.
        return background.Track(Task.Run(() => MatchingOnPoolAsync(typed, take, cancellationToken),
                                         cancellationToken));
    }

    private async Task<IReadOnlyList<KnownAddress>> MatchingOnPoolAsync(string typed, int take,
                                                                        CancellationToken cancellationToken)
    {
        List<KnownAddress> people = await PeopleAsync(cancellationToken);

        // Materializing the list gives the log a count and stops the lazy filter from running
        // again on every enumeration.
        IReadOnlyList<KnownAddress> matched = AddressBook.Matching(people, typed, take).ToList();

        logger.LogDebug("Matched {Count} of {People} people (pool thread {OnPool})", matched.Count, people.Count,
                        Thread.CurrentThread.IsThreadPoolThread);

        return matched;
    }

    /// <summary>
    /// Refolds from storage only when the stored message count has moved; otherwise the people already folded are reused.
    /// </summary>
    private async Task<List<KnownAddress>> PeopleAsync(CancellationToken cancellationToken)
    {
        // The wait sits before the try block, so a cancellation here never reaches the finally and
        // never releases a gate that was not taken.
        await m_gate.WaitAsync(cancellationToken);

        try
        {
            await using MailDbContext context = await dbFactory.CreateDbContextAsync(cancellationToken);

            // Only the count is compared, so one deletion balanced by one arrival leaves the count
            // equal and the cached people are reused.
            int messages = await context.MailMessages.CountAsync(cancellationToken);

            if (messages == m_builtFrom)
            {
                return m_people;
            }

            // Newest first matters because Better keeps the earlier name on ties. The projection
            // loads only the four header columns and the date.
            var headers =
                await context.MailMessages.OrderByDescending(message => message.Date)
                       .Select(message => new
                                        {
                                            message.From, message.To, message.Cc, message.Bcc, message.Date
                                        })
                       .ToListAsync(cancellationToken);

            // Each message becomes four pairs, one per header, all carrying the message's date.
            m_people = AddressBook.Build(headers.SelectMany(row => new[]
                                                                   {
                                                                       (row.From, row.Date), (row.To, row.Date),
                                                                       (row.Cc, row.Date), (row.Bcc, row.Date)
                                                                   }));

            // This is recorded only after Build succeeds; if the query or Build throws, the old
            // value stays and the next call tries the rebuild again.
            m_builtFrom = messages;

            logger.LogInformation("Address book built from {Messages} message(s): {People} people", messages,
                                  m_people.Count);

            return m_people;
        }
        finally
        {
            m_gate.Release();
        }
    }
}
