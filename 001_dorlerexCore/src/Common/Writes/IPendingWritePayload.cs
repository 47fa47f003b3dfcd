/*
 * Lets a stored pending write's payload name its kind for reading back.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/// <summary>The payload of a pending write, read back per <see cref="Kind"/>.</summary>
public interface IPendingWritePayload
{
	PendingWriteKind Kind { get; }
}
