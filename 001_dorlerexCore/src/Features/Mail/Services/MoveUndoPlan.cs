/*
 * Turns the record of a move into undo work. Sources are grouped by the folder they left, and
 * groups for folders that no longer exist are only counted. Each surviving group carries its
 * message ids and the server copies keyed by message id. CopiesOf later narrows a group's copies
 * to the messages an attempt actually returned, and HasWork says whether any group remains.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Sorting a move's sources into per-folder undo batches. Lives here rather than in
/// the view-model because it is plain data-in-data-out: the folder the mail left,
/// the message it was, and the copy the server made of it: and getting the
/// grouping wrong fails SILENTLY, as a message that never comes back,
/// so it gets the direct coverage a decision like this deserves.
/// </summary>
public static class MoveUndoPlan
{
    /// <param name="sources">What the move recorded: where each message came from, and the copy the server made of it if any.</param>
    /// <param name="foldersThatExist">The folders that still exist; sources from any other folder are counted as lost.</param>
    /// <exception cref="ArgumentNullException"><paramref name="sources" /> or <paramref name="foldersThatExist" /> is null.</exception>
    public static MoveUndo For(IEnumerable<MovedFrom> sources, ISet<int> foldersThatExist)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(foldersThatExist);

        var groups = new List<UndoGroup>();
        int lost = 0;
        // GroupBy keeps groups in the order their folders first appear, and keeps each group's
        // sources in input order. Take messages 1 and 2 from folder 10 (1 with a copy) and message
        // 3 from folder 20, with only folder 10 existing: the result is one group for folder 10
        // with ids [1, 2] and copies {1}, and Lost is 1.
        foreach (IGrouping<int, MovedFrom> by in sources.GroupBy(source => source.FromFolderId))
        {
            if (!foldersThatExist.Contains(by.Key))
            {
                lost += by.Count();
                continue;
            }

            // MessageIds keeps repeats, but ToDictionary throws if one folder's sources name the
            // same message id twice with a copy each time.
            groups.Add(new UndoGroup(
                FolderId: by.Key,
                MessageIds: [.. by.Select(source => source.MessageId)],
                Copies: by.Where(source => source.Copy is not null)
                    .ToDictionary(source => source.MessageId, source => source.Copy!.Value)));
        }

        return new MoveUndo(groups, lost);
    }
}

/// <summary>One source folder's share of an undo: the messages to put back, and the copies the move left behind to clean up.</summary>
/// <param name="FolderId">The source folder.</param>
/// <param name="MessageIds">Those messages, by their ID.</param>
/// <param name="Copies">Each move's copy, by the message's ID.</param>
public readonly record struct UndoGroup(
    int FolderId,
    IReadOnlyList<int> MessageIds,
    IReadOnlyDictionary<int, UploadedCopy> Copies)
{
    /// <summary>
    /// The copies to go with THESE messages: not every copy in the group, since an
    /// undo that put one message back attempts just that one.
    /// </summary>
    /// <param name="returned">The messages this attempt actually put back.</param>
    /// <exception cref="ArgumentNullException"><paramref name="returned" /> is null.</exception>
    public IReadOnlyList<UploadedCopy> CopiesOf(IEnumerable<MovedFrom> returned)
    {
        ArgumentNullException.ThrowIfNull(returned);
        // Lambdas inside a struct cannot use this, so the dictionary is read into a local that the
        // lambdas can capture.
        IReadOnlyDictionary<int, UploadedCopy> copies = Copies;
        // Distinct makes each copy appear once, and returned messages with no copy in this group
        // are skipped.
        return [.. returned.Select(source => source.MessageId).Distinct().Where(copies.ContainsKey).Select(messageId => copies[messageId])];
    }
}

/// <summary>
/// Everything an undo of a move needs: each existing source folder's share, and how
/// many recorded sources are gone for good because their folder no longer exists.
/// </summary>
public readonly record struct MoveUndo(IReadOnlyList<UndoGroup> Groups, int Lost)
{
    /// <summary>There is something to ask for: false when every source folder is gone, so an empty undo is never offered.</summary>
    public bool HasWork => Groups?.Count > 0;
}
