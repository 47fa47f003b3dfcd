/*
 * Tracks which meeting each displayed placement shows, so that an answer change can find every
 * placement to refresh. Every read and write goes through one lock, so calls may come from several
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// The invitation behind each invitation placement currently shown.
///
/// Keyed by the placement rather than the message: a shared invitation sits in two folders under two
/// messages, and each placement is recorded on its own.
/// </summary>
public sealed class ShownInvitations
{
    private readonly System.Threading.Lock m_lock = new();
    private readonly Dictionary<int, MeetingKey> m_shown = [];

    /// <summary>Records the invitation a placement is shown behind.</summary>
    public void Show(int placementId, MeetingKey meeting)
    {
        ArgumentNullException.ThrowIfNull(meeting);

        using (m_lock.EnterScope())
        {
            // Showing a placement again replaces its earlier meeting. Entries are never removed
            // here.
            m_shown[placementId] = meeting;
        }
    }

    /// <summary>The placements showing a meeting the change covers.</summary>
    public IReadOnlyList<int> PlacementsCovered(AnswerChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        using (m_lock.EnterScope())
        {
            // The list is built inside the lock, so the result is a snapshot unaffected by later
            // Show calls. Whether a placement is included is decided by change.Covers on the
            // stored key.
            var covered = new List<int>();

            // Ordered by placement id, so the result does not depend on the dictionary's order.
            covered.AddRange(m_shown.Where(entry => change.Covers(entry.Value)).Select(entry => entry.Key).Order());

            return covered.AsReadOnly();
        }
    }
}
