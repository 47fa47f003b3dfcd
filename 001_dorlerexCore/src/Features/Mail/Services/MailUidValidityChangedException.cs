/*
 * Reports that a folder's UIDVALIDITY no longer matches the value a move was built against, so the
 * UIDs cached for its placements cannot be matched to server messages. The constructor stores the
 * folder name and both values and builds a message that names all three. Done stays zero unless
 * the thrower sets it in an object initializer.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A moving folder's UID bookkeeping changed under the move (UIDVALIDITY), so the cached
/// UIDs of its placements no longer identify the server's messages.
/// </summary>
/// <param name="folderName">The server folder whose UIDVALIDITY changed</param>
/// <param name="expected">The value the move was built against</param>
/// <param name="actual">What the server reports now</param>
public sealed class MailUidValidityChangedException : Exception
{
    /// <summary>The server folder whose UIDVALIDITY changed</summary>
    public string FolderName { get; }

    /// <summary>The validity the move was built against</summary>
    public long Expected { get; }

    /// <summary>The validity the server reports now</summary>
    public long Actual { get; }

    /// <summary>How much of the move had already completed</summary>
    public int Done { get; init; }

    public MailUidValidityChangedException(string folderName, long expected, long actual)
        : base($"Folder '{folderName}' changed UIDVALIDITY from {expected} to {actual}; its cached UIDs are void.")
    {
        FolderName = folderName;
        Expected = expected;
        Actual = actual;
    }
}
