/*
 * Each source serves one value kind and returns candidates for a typed prefix; the lookup can be
 * cancelled.
 */
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>
/// Supplies candidates for one kind of value, keyed by the same
/// <see cref="CommandValueKind"/> a parameter declares.
/// </summary>
public interface ICompletionSource
{
	CommandValueKind Kind { get; }
	Task<IReadOnlyList<CommandCompletion>> GetAsync(string prefix, CancellationToken cancellationToken);
}
