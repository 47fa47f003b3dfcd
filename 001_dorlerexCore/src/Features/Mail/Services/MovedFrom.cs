/*
 * Builds the record of a message taken from one folder, checking first that the placement really
 * sits in the folder given, then carrying the message id along with that folder's id and account.
 * Copy and PlacementId stay null here; MailTransfer.Recorded attaches the copy afterwards.
 */
using System;

using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A message and the one place it was taken from, carrying where a copy of it now lives when the
/// server can say so.
/// </summary>
/// <param name="MessageId">The message that was in <paramref name="FromFolderId"/>.</param>
/// <param name="FromFolderId">The folder being emptied.</param>
/// <param name="AccountId"><paramref name="FromFolderId"/>'s account.</param>
/// <param name="Copy">
/// Where a copy was confirmed uploaded, or <see langword="null"/> when none was.
/// </param>
/// <param name="PlacementId">
/// The row being moved when it is exactly one row, or <see langword="null"/> when none is named.
/// </param>
public readonly record struct MovedFrom(
    int MessageId,
    int FromFolderId,
    int AccountId,
    UploadedCopy? Copy = null,
    int? PlacementId = null)
{
    /// <summary>
    /// Records <paramref name="placement"/> as taken from <paramref name="folder"/>, which must be
    /// the folder the placement is in.
    /// </summary>
    public static MovedFrom Of(MailFolderMessageEntity placement, MailFolderEntity folder)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(folder);

        // A mismatched folder would give the record the wrong FromFolderId and AccountId, so the
        // call fails instead of recording it.
        if (placement.FolderId != folder.Id)
        {
            throw new InvalidOperationException(
                $"Placement {placement.Id} is in folder {placement.FolderId}, not {folder.Id}; "
                + "recording it against the wrong folder would file the message somewhere it never was.");
        }

        // placement.Id is not kept, so PlacementId stays null; Recorded finds the placement again
        // by MessageId and FromFolderId.
        return new MovedFrom(placement.MessageId, folder.Id, folder.AccountId);
    }
}
