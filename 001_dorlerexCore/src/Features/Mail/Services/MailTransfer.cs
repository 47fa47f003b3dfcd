/*
 * Settles a two-phase move: the upload phase yields a MailUploadOutcome whose Copies are keyed by
 * placement Id, and the removal phase yields the MovedFrom records it actually removed. Recorded
 * stamps each removed source with its confirmed copy, Ended counts how many left and how many are
 * now in both places, and Stranded lists the copies no recorded source claims. Stranded needs
 * Recorded's output, because a source without Copy claims nothing. Partial outcomes combine with
 * +, and TakenBack adjusts a split outcome after messages are taken back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>One uploaded copy of a message.</summary>
/// <param name="FolderId">Where the copy is.</param>
/// <param name="Uid">The server-confirmed placement identifier under <paramref name="UidValidity"/>.</param>
/// <param name="UidValidity">What <paramref name="Uid"/> counts in.</param>
public readonly record struct UploadedCopy(int FolderId, long Uid, long UidValidity);

/// <summary>
/// One message that was supposed to be uploaded and was not, with why.
/// </summary>
public readonly record struct UploadFailure(int PlacementId, Exception Failure);

/// <summary>
/// What the upload phase produced: the confirmed copies by placement, the placements whose upload
/// could not be confirmed, and the failures.
/// </summary>
public sealed record MailUploadOutcome(
    IReadOnlyDictionary<int, UploadedCopy> Copies,
    IReadOnlyList<int> Unconfirmed,
    IReadOnlyList<UploadFailure> Failures)
{
    /// <summary>
    /// The first upload failure, if any, so the caller can still report the real cause.
    /// </summary>
    public Exception? FirstFailure => Failures.Count > 0 ? Failures[0].Failure : null;
}

/// <summary>
/// The outcome of a move: what was taken from where, how many messages left their source, how
/// many are now in both places, and why the move did not fully happen.
/// </summary>
public readonly record struct MailMoveOutcome(
    IReadOnlyList<MovedFrom> Sources,
    int Moved,
    int InBothPlaces,
    MailMoveShortfallFlags Shortfall = MailMoveShortfallFlags.None,
    Exception? Failure = null)
{
    /// <summary>
    /// A counts-only outcome with no sources, so CanBeTakenBack is false for it.
    /// </summary>
    public MailMoveOutcome(int moved, int inBothPlaces)
        : this(Array.Empty<MovedFrom>(), moved, inBothPlaces, MailMoveShortfallFlags.None, null)
    {
    }

    /// <summary>
    /// Moved is the number of sources; a null list gives Moved 0 and leaves Sources null, which
    /// Equals, GetHashCode and + treat as empty.
    /// </summary>
    public MailMoveOutcome(IReadOnlyList<MovedFrom> sources)
        : this(sources, sources is null ? 0 : sources.Count, 0, MailMoveShortfallFlags.None, null)
    {
    }

    public static MailMoveOutcome Because(MailMoveShortfallFlags why) =>
        new(Array.Empty<MovedFrom>(), 0, 0, why);

    public static MailMoveOutcome Nothing { get; } =
        new(Array.Empty<MovedFrom>(), 0, 0, MailMoveShortfallFlags.None);

    /// <summary>
    /// Deleted(3) gives Moved 3 with no sources; Deleted(0) or a negative count reports Gone
    /// instead of an empty success.
    /// </summary>
    public static MailMoveOutcome Deleted(int removed) =>
        removed > 0 ? new(removed, 0) : Because(MailMoveShortfallFlags.Gone);

    /// <summary>
    /// True only when Sources is non-null and non-empty; a null Sources fails the pattern.
    /// </summary>
    public bool CanBeTakenBack => Sources is { Count: > 0 };

    /// <summary>
    /// Replaces record equality, which would compare the Sources lists by reference, with an
    /// element-wise comparison in which null and empty are equal. Failure is still compared with
    /// object.Equals.
    /// </summary>
    public bool Equals(MailMoveOutcome other)
    {
        return Moved == other.Moved
            && InBothPlaces == other.InBothPlaces
            && Shortfall == other.Shortfall
            && Equals(Failure, other.Failure)
            && (Sources ?? Array.Empty<MovedFrom>()).SequenceEqual(other.Sources ?? Array.Empty<MovedFrom>());
    }

    /// <summary>
    /// Hashes each source in order so that outcomes Equals calls equal get the same hash, with null
    /// Sources hashing like an empty list.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Moved);
        hash.Add(InBothPlaces);
        hash.Add(Shortfall);
        hash.Add(Failure);
        foreach (var moved in Sources ?? Array.Empty<MovedFrom>())
        {
            hash.Add(moved);
        }

        return hash.ToHashCode();
    }

    public bool IsSplit => InBothPlaces > 0;

    /// <summary>
    /// Combines two partial outcomes: sources are concatenated first then second, counts add,
    /// shortfall flags are OR'd, and the first outcome's failure wins. For example, (Moved 2,
    /// InBoth 1, SourceKept) + (Moved 3, InBoth 0, Gone) gives Moved 5, InBoth 1, SourceKept|Gone.
    /// </summary>
    public static MailMoveOutcome operator +(MailMoveOutcome first, MailMoveOutcome second)
    {
        var sources = first.Sources ?? Array.Empty<MovedFrom>();
        var otherSources = second.Sources ?? Array.Empty<MovedFrom>();

        return new MailMoveOutcome(
            [.. sources, .. otherSources],
            first.Moved + second.Moved,
            first.InBothPlaces + second.InBothPlaces,
            first.Shortfall | second.Shortfall,
            first.Failure ?? second.Failure);
    }
}

/// <summary>
/// The settlement arithmetic between the upload phase and the removal phase.
/// </summary>
public static class MailTransfer
{
    /// <summary>
    /// The outcome of removing what was uploaded, given how far that removal got and what the
    /// uploads confirmed on their way past.
    /// </summary>
    /// <remarks>
    /// What was counted in <paramref name="confirmed"/> but is absent from
    /// <paramref name="removed"/> is in both places, as is everything
    /// <paramref name="unconfirmed"/>.
    /// </remarks>
    public static MailMoveOutcome Ended(int confirmed, int unconfirmed, IReadOnlyList<MovedFrom> removed)
    {
        ArgumentNullException.ThrowIfNull(removed);

        // Confirmed uploads beyond what was removed are in both places, plus every unconfirmed
        // one: confirmed 5, unconfirmed 2 and 3 removed gives 2 + 2 = 4. Max keeps a removal count
        // above confirmed from going negative.
        var inBoth = Math.Max(0, confirmed - removed.Count) + unconfirmed;
        // SourceKept is set only when no upload was either confirmed or unconfirmed, so nothing is
        // known to have reached the target; otherwise any shortfall shows in InBothPlaces.
        var shortfall = confirmed == 0 && unconfirmed == 0
            ? MailMoveShortfallFlags.SourceKept
            : MailMoveShortfallFlags.None;
        return new MailMoveOutcome(removed, removed.Count, inBoth, shortfall);
    }

    /// <summary>
    /// The attempted placements whose upload was confirmed, in the order they were attempted:
    /// only those may leave their source.
    /// </summary>
    public static IReadOnlyList<int> Removable(IReadOnlyList<int> attempted, IReadOnlyCollection<int> confirmed) =>
        [.. attempted.Where(confirmed.Contains)];

    /// <summary>
    /// Put where each removed message ended up on it. A removed message without a confirmed
    /// upload is an error, because there is no copy of that one.
    /// </summary>
    public static IReadOnlyList<MovedFrom> Recorded(
        IReadOnlyList<MovedFrom> removed,
        IEnumerable<MailFolderMessageEntity> attempted,
        IReadOnlyDictionary<int, UploadedCopy> uploaded)
    {
        ArgumentNullException.ThrowIfNull(removed);
        ArgumentNullException.ThrowIfNull(attempted);
        ArgumentNullException.ThrowIfNull(uploaded);

        // Keyed by message and folder, the same pair a MovedFrom carries; two attempted placements
        // with the same pair make ToDictionary throw.
        var placements = attempted.ToDictionary(
            placement => (placement.MessageId, placement.FolderId));
        var recorded = new List<MovedFrom>(removed.Count);
        foreach (var moved in removed)
        {
            // A removed source with no matching attempted placement throws KeyNotFoundException
            // instead of being skipped.
            var placement = placements[(moved.MessageId, moved.FromFolderId)];
            if (!uploaded.TryGetValue(placement.Id, out var copy))
            {
                throw new InvalidOperationException(
                    $"Placement {placement.Id} was removed without a confirmed upload.");
            }

            // The copy is looked up by placement Id, the key the upload phase used, and set on a
            // new record; the input list is left unchanged.
            recorded.Add(moved with { Copy = copy });
        }

        return recorded;
    }

    /// <summary>
    /// The uploads that no recorded move claims as its copy.
    /// </summary>
    public static IReadOnlyList<UploadedCopy> Stranded(
        IReadOnlyDictionary<int, UploadedCopy> uploaded,
        IReadOnlyList<MovedFrom> recorded)
    {
        ArgumentNullException.ThrowIfNull(uploaded);
        ArgumentNullException.ThrowIfNull(recorded);

        // Copies are compared by value (folder, Uid, UidValidity); sources with no Copy add null,
        // which matches no upload.
        var moved = recorded.Select(source => source.Copy).ToHashSet();
        // An UploadedCopy missing from `moved` was never claimed by any move.
        return [.. uploaded.Values.Where(copy => !moved.Contains(copy))];
    }

    /// <summary>
    /// The outcome once <paramref name="takenBack"/> of a split's messages are no longer in two
    /// places; when any were taken back, the source is marked as kept.
    /// </summary>
    public static MailMoveOutcome TakenBack(MailMoveOutcome split, int takenBack) =>
        split with
        {
            InBothPlaces = Math.Max(0, split.InBothPlaces - takenBack),
            Shortfall = takenBack > 0
                ? split.Shortfall | MailMoveShortfallFlags.SourceKept
                : split.Shortfall,
        };
}
