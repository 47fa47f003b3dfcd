/*
 * Finds the folder each queued write delivers into and, when a queued folder create is taken back,
 * gathers every queued row that depends on it. TakenBackWith tests each row by its subject folder
 * and by the destination its decoded payload writes into. Each folder create it picks up widens
 * the set of folders it checks.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>What a folder write puts where. A move lands a message in its destination; a folder create lands in its parent; a folder move lands in the folder it moves into. Kept apart from the store, which reads no row bytes, for the tests.</summary>
public static class PendingWriteFolders
{
    /// <summary>The folder a write delivers to, or <c>null</c> when it delivers to none.</summary>
    public static int? WrittenInto(IPendingWritePayload? payload) => payload switch
    {
        MoveWrite move => move.DestinationFolderId,
        MoveUndoWrite undo => undo.MovedToFolderId,
        FolderCreateWrite create => create.ParentFolderId,
        FolderMoveWrite move => move.IntoFolderId,
        _ => null,
    };

    /// <summary>A cancelled create plus the rows that concern a folder it added or deliver into one, transitively: a folder create among them adds its own folder to the walk. Returns those rows and the folders involved.</summary>
    public static (List<PendingWriteEntity> Traces, HashSet<int> Folders) TakenBackWith(PendingWriteEntity create, IReadOnlyList<PendingWriteEntity> rows)
    {
        // Throws if the create's subject names no folder; after this, the set grows only through
        // folder creates that the walk picks up.
        var folders = new HashSet<int> { FolderOf(create) };
        var traces = new List<PendingWriteEntity> { create };

        // Rows already taken, by id.
        var ids = new HashSet<long> { create.Id };
        // Passes repeat until one finds nothing new. Example: taking back the create of folder 7
        // takes a create of folder 9 whose parent is 7, which adds 9, so the next pass takes a
        // move into 9.
        var grew = true;
        while (grew)
        {
            // Rows already taken, the create included, are skipped, so no row is listed twice and
            // the loop ends once every matching row is in.
            var found = rows.Where(row =>
                !ids.Contains(row.Id)
                && NeedsAny(row, folders)).ToList();
            grew = found.Count > 0;
            foreach (var row in found)
            {
                traces.Add(row);
                ids.Add(row.Id);
                if (row.Kind == PendingWriteKind.FolderCreate)
                    folders.Add(FolderOf(row));
            }
        }
        return (traces, folders);
    }

    private static bool NeedsAny(PendingWriteEntity row, HashSet<int> folders)
    {
        if (PendingWriteSubject.TryReadFolder(row.Subject, out var subject) && folders.Contains(subject))
            return true;

        // Payloads that WrittenInto maps to no folder can match only by their subject.
        return WrittenInto(PendingWritePayloadJson.Read(row.Kind, row.Payload)) is { } destination && folders.Contains(destination);
    }

    private static int FolderOf(PendingWriteEntity create) =>
        PendingWriteSubject.TryReadFolder(create.Subject, out var id) ? id
            : throw new InvalidOperationException($"Folder create {create.Id} on {create.Subject}, which names no folder.");
}
