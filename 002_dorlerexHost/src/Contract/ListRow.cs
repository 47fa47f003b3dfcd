using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// <para>
/// One row in the conversation list — a thread, optionally expanded into its messages, or a saved
/// draft. The host owns the ordering and the folder-grouping headings (<see cref="Heading"/>); the
/// client only renders what it is sent.
/// </para>
/// <para>
/// Empty-list lead-outs are a client concern, not rows: whether the list is empty depends on UI state
/// (search, filters) the client alone holds, so the client decides which headline to show.
/// </para>
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Heading), "heading")]
[JsonDerivedType(typeof(Conversation), "conversation")]
[JsonDerivedType(typeof(Message), "message")]
[JsonDerivedType(typeof(LocalDraft), "localDraft")]
public abstract record ListRow
{
    /// <summary>A folder-grouping header, ordered within its pane group.</summary>
    public sealed record Heading(string Key, string Text) : ListRow;

    /// <summary>
    /// A collapsed thread — one multi-select target — or, when expanded, the top line of its
    /// individually selectable message list.
    /// </summary>
    public sealed record Conversation(
        string Key,
        int ThreadId,
        int PlacementId,
        int AccountId,
        int FolderId,
        string Identity,
        string? SenderHeaders,
        string Initials,
        int Hue,
        string Subject,
        string Preview,
        string Time,
        int Count,
        bool Unread,
        bool Flagged,
        bool HasAttachments,
        bool IsDraft,
        string FolderLabel,
        bool Open,
        ConversationTopFace Top) : ListRow;

    /// <summary>
    /// One message in an expanded thread: <c>Child</c> marks replies; <c>Top</c> flags the message
    /// serving as the collapsed row's face.
    /// </summary>
    public sealed record Message(
        string Key,
        int ThreadId,
        int PlacementId,
        int AccountId,
        int FolderId,
        string Identity,
        string? SenderHeaders,
        string Initials,
        int Hue,
        string Subject,
        string Preview,
        string Time,
        bool Unread,
        bool Flagged,
        bool HasAttachments,
        bool IsDraft,
        string FolderLabel,
        bool Child,
        ConversationTopFace Top) : ListRow;

    /// <summary>
    /// A saved local draft — not a thread or mail message, so none of the mail identity shape
    /// applies. It stays distinct from Drafts folder mail: that is read from the server, and saving
    /// it discards the local copy. Only the draft's own account is kept; the folder stays the local
    /// draft store.
    /// </summary>
    public sealed record LocalDraft(
        string Key,
        string DraftId,
        int AccountId,
        string Identity,
        string Initials,
        int Hue,
        string Subject,
        string Preview,
        string Time,
        bool HasAttachments,
        string? Status) : ListRow;
}
