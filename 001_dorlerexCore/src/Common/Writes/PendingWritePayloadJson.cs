/*
 * Turns queued payloads into the text stored in a row and back, through one shared options object,
 * so both directions agree on camel-case names, enum names and required constructor parameters.
 * Write serializes by the payload's runtime type, so the concrete record's properties are stored
 * rather than only the interface's. The JSON carries no type tag: the row's kind alone decides
 * which record Read parses into, so a row's kind and payload must always be written together.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>
/// The column's format, in one place: both ends of the queue read and write through this.
/// </summary>
public static class PendingWritePayloadJson
{
    /// <summary>
    /// One static instance, because System.Text.Json caches type metadata per options object and
    /// makes the options read-only after first use.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Derived, read-only properties are left out of the stored JSON.
        IgnoreReadOnlyProperties = true,
        // A stored payload missing a required constructor parameter fails to read instead of
        // being given a default.
        RespectRequiredConstructorParameters = true,
        // Enums are stored by name, not by number.
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The JSON that is stored in a row for this payload.</summary>
    public static string Write(IPendingWritePayload payload) => JsonSerializer.Serialize(payload, payload.GetType(), Options);

    /// <summary>Parses <paramref name="json"/> as the payload for <paramref name="kind"/>.</summary>
    /// <exception cref="NotSupportedException">The stored kind has no payload record.</exception>
    /// <exception cref="JsonException">The column does not hold the payload its kind says it should.</exception>
    public static IPendingWritePayload Read(PendingWriteKind kind, string json) => kind switch
    {
        PendingWriteKind.Flag => Deserialize<FlagWrite>(json),
        PendingWriteKind.Move => Deserialize<MoveWrite>(json),
        PendingWriteKind.MoveUndo => Deserialize<MoveUndoWrite>(json),
        PendingWriteKind.DeleteForever => Deserialize<DeleteForeverWrite>(json),
        PendingWriteKind.DraftSave => Deserialize<DraftSaveWrite>(json),
        PendingWriteKind.DraftDelete => Deserialize<DraftDeleteWrite>(json),
        PendingWriteKind.Send => Deserialize<SendWrite>(json),
        PendingWriteKind.FolderCreate => Deserialize<FolderCreateWrite>(json),
        PendingWriteKind.FolderRename => Deserialize<FolderRenameWrite>(json),
        PendingWriteKind.FolderMove => Deserialize<FolderMoveWrite>(json),
        PendingWriteKind.FolderDelete => Deserialize<FolderDeleteWrite>(json),
        _ => throw new NotSupportedException($"No payload record for the kind {kind}."),
    };

    /// <summary>
    /// A stored JSON null literal deserializes to null. It is turned into a JsonException, so
    /// callers see a single exception type for bad content.
    /// </summary>
    private static T Deserialize<T>(string json) where T : class, IPendingWritePayload
        => JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException("A null where a " + typeof(T).Name + " was stored.");
}
