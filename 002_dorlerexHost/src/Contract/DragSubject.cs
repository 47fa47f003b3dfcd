/*
 * Describes a drag as one of two records; System.Text.Json writes and reads a "kind" property,
 * "rows" or "attachment", to choose the derived record.
 */
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>What the user is dragging out of k-mail; <c>kind</c> tells the variants apart on the wire.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Rows), "rows")]
[JsonDerivedType(typeof(Attachment), "attachment")]
public abstract record DragSubject
{
    /// <summary>Messages of a list, named by their keys.</summary>
    public sealed record Rows(int ListId, IReadOnlyList<string> Keys) : DragSubject;
    /// <summary>
    /// An attachment named by a placement id and its index there, sent with kind "attachment".
    /// </summary>
    public sealed record Attachment(int PlacementId, int Index) : DragSubject;
}
