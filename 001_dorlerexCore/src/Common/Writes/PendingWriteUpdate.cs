using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Writes;

/**
 * <summary>
 *   What one <see cref="PendingWrite"/> write-back edit carries across the seam: the subjects it
 *   updates and the kinds they are expected to hold.
 * </summary>
 */
public sealed record PendingWriteUpdate(IReadOnlyList<string> Subjects, IReadOnlySet<PendingWriteKind> Kinds);
