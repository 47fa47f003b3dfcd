/*
 * Replays queued pending writes, in id order, into three tables of each folder's future state: its
 * name, its parent and whether it is deleted. Rows whose subject does not read as a folder are
 * skipped, and payloads other than folder create, rename, move and delete leave no trace. Later
 * rows overwrite earlier ones, so only the last name and the last parent per folder survive.
 * Hidden then walks each stored folder upward through planned and stored parents to find those
 * under a planned deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// The folder plan a set of pending writes reads out to: through the pendings it says what the
/// folders will be, once their remote counterparts have been made.
/// </summary>
public sealed class PendingFolderOverlay
{
    readonly Dictionary<int, string> m_names = new();
    /// <summary>
    /// No entry means the parent is unchanged; an entry whose FolderId is null means the folder is
    /// planned at a root.
    /// </summary>
    readonly Dictionary<int, FolderParent> m_parents = new();
    /// <summary>
    /// Entries are only ever added, so a delete stays in force whatever rows follow it.
    /// </summary>
    readonly HashSet<int> m_deleted = new();

    /// <summary>
    /// Reads a set of pending writes out to the folder plan they describe.
    /// </summary>
    /// <param name="rows">
    /// Pending writes; they are applied in the order of their ids, so a later one overrides an
    /// earlier one. Anything among them that is not a folder's is skipped.
    /// </param>
    public PendingFolderOverlay(IEnumerable<PendingWriteRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Sorting by Id makes queue order decide, whatever order the caller passes. For example, a
        // rename to A with id 3 and a rename to B with id 7 leave B.
        foreach (var row in rows.OrderBy(row => row.Id))
        {
            if (PendingWriteSubject.TryReadFolder(row.Subject, out int folderId))
            {
                Lay(folderId, row.Payload);
            }
        }
    }

    /// <summary>
    /// True when the pendings say nothing about any folder at all.
    /// </summary>
    public bool IsEmpty
        => m_names.Count == 0 && m_parents.Count == 0 && m_deleted.Count == 0;

    /// <summary>
    /// The folders the pendings delete.
    /// </summary>
    public IReadOnlyCollection<int> Deleted => m_deleted;

    /// <summary>
    /// Gets the name a folder is to end up with, or null when the pendings say nothing about
    /// its name.
    /// </summary>
    public string? NameOf(int folderId) => m_names.GetValueOrDefault(folderId);

    /// <summary>
    /// Gets the folder a folder is to end up in, or null when the pendings say nothing about
    /// its place. A parent whose folder id is null means the pendings put it at a root.
    /// </summary>
    public FolderParent? ParentOf(int folderId)
        => m_parents.TryGetValue(folderId, out var parent) ? parent : null;

    /// <summary>
    /// The folders that the pendings plan to destroy, either directly or through a containing
    /// folder also planned for destruction.
    /// </summary>
    /// <param name="storedParents">Stored parent folder ids by folder id for the account.</param>
    /// <returns>
    /// The folders whose plan resolves through a planned destruction. Folders already absent from
    /// the stored tree are not returned because there is no row to hide.
    /// </returns>
    public IReadOnlySet<int> Hidden(IReadOnlyDictionary<int, int?> storedParents)
    {
        ArgumentNullException.ThrowIfNull(storedParents);
        var hidden = new HashSet<int>();
        // With no planned deletes nothing can be hidden, so the walk over every stored folder is
        // skipped.
        if (m_deleted.Count == 0)
        {
            return hidden;
        }

        foreach (int folderId in storedParents.Keys)
        {
            if (IsInDeletedBranch(folderId, storedParents))
            {
                hidden.Add(folderId);
            }
        }

        return hidden;
    }

    bool IsInDeletedBranch(int folderId, IReadOnlyDictionary<int, int?> storedParents)
    {
        // seen stops the walk if parents form a cycle. For example, folder 1 planned into 2 while
        // 2 is stored under 1; such a folder counts as not hidden.
        var seen = new HashSet<int>();
        int? current = folderId;
        while (current is int id)
        {
            if (!seen.Add(id))
            {
                break;
            }

            if (m_deleted.Contains(id))
            {
                return true;
            }

            // A planned parent wins over the stored one, so a folder moved out of a deleted branch
            // is not hidden and one moved into it is. An id missing from storedParents yields null
            // and ends the walk.
            current = ParentOf(id) is FolderParent parent
                ? parent.FolderId
                : storedParents.GetValueOrDefault(id);
        }

        return false;
    }

    void Lay(int folderId, IPendingWritePayload payload)
    {
        switch (payload)
        {
            // A create sets both name and parent, so a later rename or move overrides only its own
            // part.
            case FolderCreateWrite create:
                m_names[folderId] = create.Name;
                m_parents[folderId] = new FolderParent(create.ParentFolderId);
                break;

            case FolderRenameWrite rename:
                m_names[folderId] = rename.Name;
                break;

            case FolderMoveWrite move:
                m_parents[folderId] = new FolderParent(move.IntoFolderId);
                break;

            case FolderDeleteWrite:
                m_deleted.Add(folderId);
                break;
        }
    }
}

/// <summary>
/// Where the pendings put a folder.
/// </summary>
/// <param name="FolderId">The folder a folder is in, or null for a root.</param>
public readonly record struct FolderParent(int? FolderId);
