/*
 * Keeps a lock-guarded ledger of meeting answers sent but not yet confirmed, so reads can show a
 * pending answer over the stored one. A press calls Begin to get a request id, Target once its
 * answerable copies are known, and Settle when the response returns. A Hold scope keeps newer
 * joinings visible to NamedAfter until it is disposed. Request ids only grow, and each event maps
 * to the newest request that joined it.
 */
using System.Collections.Generic;
using System.Linq;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Which answer each event joins while one is out: a lie that quiets the list while the
/// copy disagrees does worse than keeping the truth up a moment. Pending presses pin,
/// older presses that won reads off their own copies, and the last settled answer rides
/// on after the last settles.
/// Every copy of one event is joined while an answer covering it is out: the answer is a
/// fact about the invitation, of which each copy is only one sight, so a copy arriving
/// mid-press would otherwise enter still saying what it knew before and rewrite the row
/// a beat behind the last settle. A newer press on the same event takes it over, so
/// consecutive presses end up one request's answer; and since only the newest press's
/// request is taken for a copy, its response settling late cannot take that copy off.
/// </summary>
public sealed class AnswersInFlight
{
    private readonly Lock m_lock = new();

    /// <summary>
    /// Requests still awaiting their response; Settle removes the entry, after which Target and
    /// Settle on that id throw.
    /// </summary>
    private readonly Dictionary<long, PressedAnswer> m_pressed = [];

    /// <summary>
    /// Event id to the newest request that joined it; an entry may outlive its request's settling,
    /// so NamedAfter can still compare against it.
    /// </summary>
    private readonly Dictionary<int, long> m_newest = [];

    /// <summary>
    /// Request ids pinned by Hold scopes; a list, so two holds of one id need two disposals before
    /// Prune stops counting it.
    /// </summary>
    private readonly List<long> m_holds = [];

    private long m_next = 1;

    /// <summary>
    /// Records an answer as out, joining its events. Recording instead of making the
    /// press decide keeps the ordering here where it is tested.
    /// </summary>
    public long Begin(MeetingKey key, bool isReaders, IEnumerable<int> eventIds, InvitationAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(eventIds);
        using (m_lock.EnterScope())
        {
            // Taking the id under the lock makes it larger than every id already issued, so the
            // loop below overwrites each event's entry without any comparison.
            var request = m_next++;
            m_pressed[request] = new PressedAnswer(key, isReaders, answer);
            foreach (var eventId in eventIds)
                m_newest[eventId] = request;
            return request;
        }
    }

    /// <summary>
    /// Called once the press resolves to the calendar: the copies it may answer. Events
    /// whose answer a newer press already took over keep that press's joining instead of
    /// taking on an answer already overtaken; the return is the events this request now
    /// answers, so the ledger holds no event this request has not become the newest for.
    /// </summary>
    public IReadOnlyList<int> Target(long request, IEnumerable<int> eventIds)
    {
        ArgumentNullException.ThrowIfNull(eventIds);
        using (m_lock.EnterScope())
        {
            if (!m_pressed.ContainsKey(request))
                throw new ArgumentException($"Answer {request} is not in flight.", nameof(request));

            var answered = new List<int>();
            // Distinct keeps a repeated event id from being added to the result twice.
            foreach (var eventId in eventIds.Distinct())
            {
                // Equal ids pass, so events Begin already joined are reported again, while an
                // event taken over by a newer press stays with it. Example: request 4 targets
                // event 9 after request 6 joined it, so 9 is skipped and keeps 6.
                if (!m_newest.TryGetValue(eventId, out var newer) || newer <= request)
                {
                    m_newest[eventId] = request;
                    answered.Add(eventId);
                }
            }

            return answered;
        }
    }

    /// <summary>
    /// Called when the response comes back: the events whose stored answer may now speak,
    /// ascending, for the ones whose joining is still this request's.
    /// </summary>
    public IReadOnlyList<int> Settle(long request)
    {
        using (m_lock.EnterScope())
        {
            if (!m_pressed.Remove(request))
                throw new ArgumentException($"Answer {request} is not in flight.", nameof(request));

            // Events a newer press took over are not reported, since their entry no longer holds
            // this id.
            var settled = m_newest.Where(entry => entry.Value == request).Select(entry => entry.Key).Order().ToList();
            Prune();
            return settled;
        }
    }

    /// <summary>
    /// The answer a pending press holds for an event, the newest if several: the optimistic
    /// answer flows into rows, the notification, and the panel's question while its result
    /// is in flight.
    /// </summary>
    public InvitationAnswer? For(int eventId) => LockedFor(eventId);

    /// <summary>The answer to show in place of a stored one: the pending press's if one joined the event.</summary>
    public InvitationAnswer Over(int eventId, InvitationAnswer stored) => For(eventId) ?? stored;

    /// <summary>
    /// The answer a pending press holds over the place a reader of the copy last saw it,
    /// the newest covering press if several do. A reader of the copy sees its place change
    /// when any answer on the same event settles, whichever of them holds the joining: the
    /// last press over a move leaves before its own response follows it in, and the move
    /// wakes the readers, so one still over the place names the event mid-answer the same way.
    /// </summary>
    public InvitationAnswer? For(MeetingKey shown)
    {
        ArgumentNullException.ThrowIfNull(shown);
        using (m_lock.EnterScope())
        {
            // Only pending presses are searched; keyless presses and those not for readers never
            // match, and the highest request id wins.
            return m_pressed
                .Where(entry => entry.Value.IsReaders && entry.Value.Key?.Covers(shown) == true)
                .OrderByDescending(entry => entry.Key)
                .Select(entry => (InvitationAnswer?)entry.Value.Answer)
                .FirstOrDefault();
        }
    }

    /// <summary>Holds the answers settled out of store until the returned scope ends.</summary>
    public IDisposable Hold(long request)
    {
        // The hold is recorded before the scope exists, so Prune respects it from here on; the
        // request need not still be pending.
        using (m_lock.EnterScope()) m_holds.Add(request);
        return new Held(this, request);
    }

    /// <summary>
    /// True once an answer newer than <paramref name="request"/> joined the event: the
    /// answer read off its copies is then superseded, by a press in flight or by one whose
    /// response settled after this press went out.
    /// </summary>
    public bool NamedAfter(long request, int eventId)
    {
        using (m_lock.EnterScope())
            return m_newest.TryGetValue(eventId, out var newer) && newer > request;
    }

    /// <summary>
    /// Drops what no answer can still name. A press that never settles (its process ended
    /// first) keeps its joining until one does, which is fine: those rows ride its answer
    /// exactly as rows carried one that overran the old settling window.
    /// </summary>
    private void Prune()
    {
        // With nothing pending or held, oldest is m_next, above every issued id, so every entry
        // goes. Example: pending 3 and a hold on 5 give oldest 3; a settled entry naming 2 is
        // removed, while settled 4 and 7 stay.
        var oldest = m_pressed.Keys.Concat(m_holds).DefaultIfEmpty(m_next).Min();
        foreach (var eventId in m_newest
            .Where(entry => entry.Value <= oldest && !m_pressed.ContainsKey(entry.Value))
            .Select(entry => entry.Key)
            .ToList())
            m_newest.Remove(eventId);
    }

    private void Release(long request)
    {
        using (m_lock.EnterScope())
        {
            m_holds.Remove(request);
            Prune();
        }
    }

    private InvitationAnswer? LockedFor(int eventId)
    {
        using (m_lock.EnterScope())
            return m_newest.TryGetValue(eventId, out var request) && m_pressed.TryGetValue(request, out var pressed)
                ? pressed.Answer
                : null;
    }

    private sealed record PressedAnswer(MeetingKey? Key, bool IsReaders, InvitationAnswer Answer);

    private sealed class Held(AnswersInFlight ledger, long request) : IDisposable
    {
        private int m_released;

        public void Dispose()
        {
            // Only the first Dispose releases, even across threads, so disposing twice cannot
            // remove another scope's hold on the same id.
            if (Interlocked.Exchange(ref m_released, 1) == 0)
                ledger.Release(request);
        }
    }
}
