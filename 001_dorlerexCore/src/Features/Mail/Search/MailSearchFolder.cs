/*
 * Describes the folder a mail search can be limited to, as one of two cases: a folder picked by
 * its role, whose name is derived from that role, or a folder picked by a name that several
 * folders may share. Named compares its folders by id, in order.
 */
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// A mail folder a search can be limited to - either one that is known by what it
/// contains or one that is known by name
/// </summary>
public abstract record MailSearchFolder
{
    /// <summary>
    /// Being private, this constructor lets only the nested Role and Named records derive, so code
    /// that switches on the two covers every kind.
    /// </summary>
    private MailSearchFolder()
    {
    }

    /// <summary>
    /// The display name of the folder
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// A folder that is known by what it contains - the system's inbox, sent, drafts,
    /// trash and so on. Folders are renamed and nested by users, their function is not.
    /// </summary>
    /// <param name="Value">The folder that is looked for</param>
    public sealed record Role(MailFolderRole Value) : MailSearchFolder
    {
        /// <summary>
        /// The name describing the role
        /// </summary>
        public override string Name => MailFolderLabels.Label(Value);
    }

    /// <summary>
    /// Any folder, known by name
    /// </summary>
    /// <param name="Name">The name of the folder</param>
    /// <param name="Folders">The folders carrying the name</param>
    public sealed record Named(string Name, IReadOnlyList<MailFolderInfo> Folders) : MailSearchFolder
    {
        /// <inheritdoc />
        public override string Name { get; } = Name;

        /// <summary>
        /// Equal when the name and the ids of the folders match
        /// </summary>
        public bool Equals(Named? other) =>
            other is not null
            && string.Equals(Name, other.Name, StringComparison.Ordinal)
            && Folders.Select(f => f.FolderId).SequenceEqual(other.Folders.Select(f => f.FolderId));

        /// <summary>
        /// Hashing only the name and folder count agrees with Equals, since equal values share the
        /// name and, by the sequence match, the count. Lists of the same length with different ids
        /// hash alike but stay unequal.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Name, Folders.Count);
    }
}
