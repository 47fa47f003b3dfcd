/*
 * Completes mail filters by listing every MailFilter value with its label, keeping those whose
 * label contains the prefix case-insensitively. Each completion's value is the enum name. The
 * result is returned as an already completed task.
 */
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Core.Features.Mail;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>
/// Completes the mail filters, matched against their labels.
/// </summary>
public sealed class FilterCompletionSource : ICompletionSource
{
    public CommandValueKind Kind => CommandValueKind.Filter;

    public Task<IReadOnlyList<CommandCompletion>> GetAsync(string prefix, CancellationToken cancellationToken)
    {
        // An empty prefix keeps every filter; unlike the date source, the prefix is not trimmed,
        // so a stray space can rule out every label.
        IReadOnlyList<CommandCompletion> candidates = Enum.GetValues<MailFilter>()
            .Select(filter => (filter, label: MailFilterLabels.Label(filter)))
            .Where(row => prefix.Length == 0 || row.label.Contains(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(row => new CommandCompletion(row.filter.ToString(), row.label, "Filter", "Mail", null, null, true, ""))
            .ToList();

        // Nothing is awaited, and the cancellation token is never consulted.
        return Task.FromResult(candidates);
    }
}
