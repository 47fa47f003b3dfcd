/*
 * Whether remote content may load. Unknown, the zero value, is what a message has until someone
 * decides. Stored as a number.
 */
namespace dorlerex.Shared.Data.Entities;

/// <summary>A decision on remote content.</summary>
public enum RemoteContentVerdict
{
    Unknown = 0,
    Allow = 1,
}
