/*
 * Builds and reads the text keys that name an entity on a pending write: a fixed lowercase prefix
 * per kind followed by the id, so Placement(42) gives "placement:42" and Folder(7) gives
 * "folder:7". Each builder has a TryRead counterpart that checks the prefix ordinally and then
 * parses only the text after it. A subject of one kind is therefore never read as another, and
 * "Placement:42" with a capital matches nothing.
 */
using System.Globalization;

namespace dorlerex.Core.Common.Writes;

/**
 * <summary>
 *   The one shape of a <see cref="dorlerex.Shared.Data.Entities.PendingWrite.Subject"/>: an entity
 *   kind and its id, colon-joined. Known in <c>Core</c> because it is not UI's shape alone - the
 *   worker, the inbox and the read pipeline name an entity the same way - and because a second copy
 *   of the prefix strings could drift apart.
 * </summary>
 */
public static class PendingWriteSubject
{
    private const string PlacementPrefix = "placement:";
    private const string FolderPrefix = "folder:";
    private const string DraftPrefix = "draft:";

    public static string Placement(int placementId) =>
        PlacementPrefix + placementId.ToString(CultureInfo.InvariantCulture);

    public static string Folder(int folderId) =>
        FolderPrefix + folderId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The "D" format writes the hex digits in hyphen-separated groups without braces, the only
    /// form TryReadDraft accepts back.
    /// </summary>
    public static string Draft(Guid draftId) =>
        DraftPrefix + draftId.ToString("D");

    /** <summary>The placement a subject names, or <c>false</c> when it names another kind.</summary> */
    public static bool TryReadPlacement(string subject, out int placementId) =>
        TryReadId(subject, PlacementPrefix, out placementId);

    public static bool TryReadFolder(string subject, out int folderId) =>
        TryReadId(subject, FolderPrefix, out folderId);

    public static bool TryReadDraft(string subject, out Guid draftId) {
        if (!subject.StartsWith(DraftPrefix, StringComparison.Ordinal)) {
            draftId = Guid.Empty;
            return false;
        }
        // "D" only - a draft id is always its 36-digit form here, and a bare Guid.TryParse would
        // also read "{...}" and "(...)" forms that were written by nothing.
        return Guid.TryParseExact(subject.AsSpan(DraftPrefix.Length), "D", out draftId);
    }

    /// <summary>
    /// An empty remainder such as "placement:", or a number beyond int's range, makes TryParse
    /// fail, so id is then 0 and the result false.
    /// </summary>
    private static bool TryReadId(string subject, string prefix, out int id) {
        if (!subject.StartsWith(prefix, StringComparison.Ordinal)) {
            id = 0;
            return false;
        }
        // No sign, no padding: the same number must not arrive under two subjects.
        return int.TryParse(
            subject.AsSpan(prefix.Length),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out id
        );
    }
}
