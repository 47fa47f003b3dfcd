/*
 * Listens to the pending-write queue from construction on and sorts each update's subjects.
 * Placement ids are gathered into one list, folder subjects mark folders as written, and draft
 * subjects count only when the update includes a Send. Relevant updates then raise
 * PlacementsChanged and note changed counts.
 */
using dorlerex.Core.Common.Writes;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// Turns changes in the pending-write queue into notices about changed placements, written
/// folders and folder counts.
public sealed class PendingWriteChanges
{
    private readonly MailFolderQuery m_folders;

    public PendingWriteChanges(PendingWrites queue, MailFolderQuery folders)
    {
        m_folders = folders;
        // The handler is attached for the queue's lifetime and is not detached here.
        queue.Changed += OnQueueChanged;
    }

    public event Action<IReadOnlyList<int>>? PlacementsChanged;

    private void OnQueueChanged(PendingWriteUpdate update)
    {
        var placements = new List<int>();
        bool foldersTouched = false;
        bool draftTouched = false;

        // Each subject takes the first branch it reads as, with placement tried first.
        foreach (string subject in update.Subjects)
        {
            if (PendingWriteSubject.TryReadPlacement(subject, out int placementId))
            {
                placements.Add(placementId);
            }
            else if (PendingWriteSubject.TryReadFolder(subject, out _))
            {
                foldersTouched = true;
            }
            else if (PendingWriteSubject.TryReadDraft(subject, out _)
                && update.Kinds.Contains(PendingWriteKind.Send))
            {
                // A sent draft changes the counts of the folders that list it.
                draftTouched = true;
            }
        }

        // Updates with no relevant subject raise nothing at all.
        if (placements.Count == 0 && !foldersTouched && !draftTouched)
        {
            return;
        }

        if (foldersTouched)
        {
            m_folders.NoteFoldersWritten();
        }

        if (placements.Count > 0)
        {
            PlacementsChanged?.Invoke(placements);
        }

        // Counts are noted for every relevant update, after folders and placements have been
        // reported.
        m_folders.NoteCountsChanged();
    }
}
