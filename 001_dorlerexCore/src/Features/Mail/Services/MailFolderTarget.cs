/*
 * Parses command text into either a role target or a folder-id target, and renders each one back
 * to text. Parse trims the input, reads the "folder:" form as a positive integer id, and reads
 * anything else as a role name. Written produces a spelling that Parse accepts again.
 */
using System.Globalization;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// What a list or command-pane operand names, on its way down to a <see cref="MailListScope"/>:
/// a <see cref="MailFolderRole"/> (<c>Inbox</c>, <c>Sent</c> … — it retargets onto whatever
/// folder holds the role now), or an explicit folder (<c>folder:17</c>).
/// </summary>
public abstract record MailFolderTarget
{
    private const string FolderPrefix = "folder:";

    /// <summary>"Inbox" and "folder:17" are the two spellings; role names are the finite half.</summary>
    public static bool TryParse(string written, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MailFolderTarget? target)
    {
        target = Parse(written);
        return target is not null;
    }

    public static MailFolderTarget? Parse(string written)
    {
        // Null, empty and whitespace-only input all give null, and TryParse reports this as false.
        if (string.IsNullOrWhiteSpace(written))
        {
            return null;
        }

        var text = written.Trim();

        // The prefix match is case-sensitive, so "Folder:17" falls through to role parsing and is
        // rejected there.
        if (text.StartsWith(FolderPrefix, StringComparison.Ordinal))
        {
            // NumberStyles.None allows only digits. "folder: 17", "folder:+5" and "folder:0" all
            // give null, and so does a number too large for int.
            return int.TryParse(text[FolderPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var folderId)
                && folderId > 0
                ? new Folder(folderId)
                : null;
        }

        // Enum.TryParse here is case-sensitive and also accepts numeric strings. IsDefined rejects
        // numbers that match no role, while "Folder" is accepted as a role.
        return Enum.TryParse<MailFolderRole>(text, out var value) && Enum.IsDefined(value)
            ? new Role(value)
            : null;
    }

    /// <summary>The spelling <see cref="Parse"/> reads back — for echoing a retargeted command.</summary>
    public abstract string Written { get; }

    /// <summary>A role: resolved against folder flags when anything asks, so one target keeps
    /// naming "whatever holds this" across a re-scope.</summary>
    public sealed record Role(MailFolderRole Value) : MailFolderTarget
    {
        /// <summary>
        /// The enum name matches Parse's case-sensitive role parsing, so it reads back as the same
        /// role.
        /// </summary>
        public override string Written => Value.ToString();
    }

    /// <summary>A concrete folder — only as current as the row the caller captured it from.</summary>
    public sealed record Folder(int FolderId) : MailFolderTarget
    {
        /// <summary>
        /// For example, Folder(17) renders as "folder:17", which Parse reads back as Folder(17).
        /// </summary>
        public override string Written => $"{FolderPrefix}{FolderId.ToString(CultureInfo.InvariantCulture)}";
    }
}
