/*
 * A compose draft kept on this machine: its fields as JSON, its revision, and the copy last saved
 * on the server (its account, UID with UIDVALIDITY, and Message-ID) with the revision it holds. The
 * copy's account can differ from the draft's when the draft changed sender after the copy.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A local draft row.</summary>
public class LocalDraftEntity
{
    /// <summary>Assigned by the caller.</summary>
    public Guid Id { get; set; }
    public int AccountId { get; set; }
    public string Fields { get; set; } = string.Empty;
    public int Revision { get; set; }
    public DateTimeOffset HeldAt { get; set; }
    public int? ServerCopyAccountId { get; set; }
    public long? ServerCopyUid { get; set; }
    public long? ServerCopyUidValidity { get; set; }
    public string? ServerCopyMessageId { get; set; }
    public int? ServerCopyRevision { get; set; }
    public DateTimeOffset? ServerCopyAt { get; set; }
    public int? ServerCopyRefusedRevision { get; set; }
}
