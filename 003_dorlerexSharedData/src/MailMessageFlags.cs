/*
 * The flags a message carries in one folder, one bit each; None is no flag at all. Stored as a
 * number in the placement row and by name inside queued flag writes.
 */
namespace dorlerex.Shared.Data;

/// <summary>Flags of a message placement.</summary>
[Flags]
public enum MailMessageFlags
{
    None = 0,
    Seen = 1,
    Answered = 2,
    Flagged = 4,
    Deleted = 8,
    Draft = 16,
    Recent = 32,
    Important = 64,
}
