/*
 * Builds a display-only view of held intents for mail placements by replaying rows in id order. It
 * records four things for each placement: the flag values it wishes for, the folder it is leaving
 * for, whether that move goes into the bin, and any move it undoes. Later rows override earlier
 * ones for the same flag or move, except that a delete-forever sticks. The view then reads
 * Leaving, DestinationOf, IntoBin, Undoing, HeldFlags and Apply instead of the queue itself.
 */
using System.Collections;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// What the view should show for mail whose committed state and queued intent disagree, without
/// committing anything to do so.
/// </summary>
public sealed class PendingWriteOverlay
{
    /// <summary>
    /// For each placement, the latest held value of each flag; a flag missing from the inner map
    /// keeps its committed value.
    /// </summary>
    private readonly Dictionary<int, Dictionary<MailMessageFlags, bool>> m_flags = new();
    /// <summary>
    /// A null value marks a delete-forever. The placement is hidden, and later moves or undos of it
    /// are ignored.
    /// </summary>
    private readonly Dictionary<int, int?> m_leaving = new();
    private readonly HashSet<int> m_intoBin = [];
    private readonly Dictionary<int, MoveUndoWrite> m_undoing = new();

    /// <summary>Folds the queue's held intents, oldest first, into what they mean to display.</summary>
    public PendingWriteOverlay(IEnumerable<PendingWriteRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Ordering by id lets later intents overwrite earlier ones. Rows whose subject does not
        // read as a placement are skipped.
        foreach (PendingWriteRow row in rows.OrderBy(row => row.Id))
        {
            if (PendingWriteSubject.TryReadPlacement(row.Subject, out int placementId))
            {
                Lay(placementId, row.Payload);
            }
        }
    }

    /// <summary>True when nothing the overlay changes shows anywhere.</summary>
    public bool IsEmpty => m_flags.Count == 0 && m_leaving.Count == 0;

    /// <summary>Every placement a held move has taken for display already.</summary>
    public IReadOnlyCollection<int> Leaving => m_leaving.Keys;

    /// <summary>The placements a held move took for the bin's views of them.</summary>
    public IReadOnlyCollection<int> IntoBin => m_intoBin;

    /// <summary>How each moving placement's list shows a held move's landing.</summary>
    public IReadOnlyDictionary<int, MoveUndoWrite> Undoing => m_undoing;

    /// <summary>Every flag state a held change wishes for, which a committed row may not show.</summary>
    public IReadOnlyList<(int PlacementId, MailMessageFlags Flag, bool Value)> HeldFlags
        => [.. m_flags.SelectMany(
            placement => placement.Value.Select(held => (placement.Key, held.Key, held.Value)))];

    /// <summary>Where a held move takes the placement, when one has provider identity already.</summary>
    public int? DestinationOf(int placementId) => m_leaving.GetValueOrDefault(placementId);

    /// <summary>The flags a committed placement shows with every held change to it applied.</summary>
    public MailMessageFlags Apply(int placementId, MailMessageFlags flags)
    {
        // Each held value goes through With one flag at a time, so only held bits change and every
        // other bit stays as committed. For example, a committed Seen with a held Seen false shows
        // without Seen.
        if (m_flags.TryGetValue(placementId, out Dictionary<MailMessageFlags, bool>? held))
        {
            foreach ((MailMessageFlags flag, bool value) in held)
            {
                flags = flags.With(flag, value);
            }
        }

        return flags;
    }

    /// <summary>Folds one held intent for a placement into what is shown.</summary>
    private void Lay(int placementId, IPendingWritePayload payload)
    {
        switch (payload)
        {
            case FlagWrite flags:
                // The inner map is created on the first flag change, so placements with no flag
                // intents stay out of m_flags and do not affect IsEmpty.
                if (!m_flags.TryGetValue(placementId, out Dictionary<MailMessageFlags, bool>? held))
                {
                    held = new Dictionary<MailMessageFlags, bool>();
                    m_flags[placementId] = held;
                }

                foreach (MailMessageFlags flag in Enum.GetValues<MailMessageFlags>())
                {
                    // Set is checked first, so a flag named in both Set and Cleared of one row is
                    // held true. Flags in neither keep any earlier held value. None is skipped
                    // because HasFlag(None) is always true.
                    if (flag != MailMessageFlags.None && flags.Set.HasFlag(flag))
                    {
                        held[flag] = true;
                    }
                    else if (flag != MailMessageFlags.None && flags.Cleared.HasFlag(flag))
                    {
                        held[flag] = false;
                    }
                }
                break;
            case MoveWrite move:
                // This is skipped once a delete-forever has stored null. For example, a
                // delete-forever followed by a move of the same placement still leaves it hidden.
                if (!m_leaving.ContainsKey(placementId) || m_leaving[placementId] is not null)
                {
                    m_leaving[placementId] = move.DestinationFolderId;
                    // A later move that does not go into the bin removes the mark, so IntoBin
                    // reflects only the latest move.
                    if (move.IntoBin)
                    {
                        m_intoBin.Add(placementId);
                    }
                    else
                    {
                        m_intoBin.Remove(placementId);
                    }
                }
                break;
            case MoveUndoWrite undo:
                if (!m_leaving.ContainsKey(placementId) || m_leaving[placementId] is not null)
                {
                    m_leaving[placementId] = undo.FromFolderId;
                    // An undo never counts as going into the bin. The undo record is kept so the
                    // list can show where the placement lands.
                    m_intoBin.Remove(placementId);
                    m_undoing[placementId] = undo;
                }
                break;
            case DeleteForeverWrite:
                // A bin message deleted for good vanishes now; No destination means the view
                // hides the row instead of showing it somewhere.
                m_leaving[placementId] = null;
                m_intoBin.Remove(placementId);
                break;
        }
    }
}
