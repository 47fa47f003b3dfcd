/*
 * Carries the placement id, uid and folder name as properties as well as in its message, so a
 * handler can tell which placement went missing without parsing text.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A message's placement, by the uid under which it was listed, is no longer in its folder.
/// </summary>
public sealed class MailMessageMissingException : Exception
{
    public int PlacementId { get; }
    public long Uid { get; }
    public string FolderName { get; }

    public MailMessageMissingException(int placementId, long uid, string folderName)
        : base($"Placement {placementId} (uid {uid}) is no longer in '{folderName}'.")
    {
        PlacementId = placementId;
        Uid = uid;
        FolderName = folderName;
    }
}
