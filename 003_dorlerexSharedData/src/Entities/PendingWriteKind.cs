/*
 * What a queued write does. Stored by name, so a stored row stays readable as long as its name
 * still exists here.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>The kind of a pending write.</summary>
public enum PendingWriteKind
{
    Flag,
    Move,
    MoveUndo,
    DeleteForever,
    DraftSave,
    DraftDelete,
    Send,
    FolderCreate,
    FolderRename,
    FolderMove,
    FolderDelete,
}
