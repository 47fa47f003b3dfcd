/*
 * Turns the parser's expectation at the caret into a completion offer. Verb and parameter
 * expectations are answered from the registry and the command's descriptor without awaiting
 * anything. A value expectation queries every source that serves that parameter's value kind, one
 * after another. It then merges their rows with any parameter names the typed word could also
 * start, ranking first a keyword the expectation engine says the word leads into. Cancellation
 * propagates to the caller, while any other source failure only sets the offer's Failed flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Registry;

using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>
/// Offers what the expectation invites, and consults the sources asynchronously only where a value is
/// expected, because parameter names, verbs and macros are answered locally.
/// </summary>
/// <param name="registry">Source of commands and macros.</param>
/// <param name="sources">Every completion source; each yields the kinds it serves.</param>
/// <param name="logger">Records a failed source without losing the others' results.</param>
public sealed class CompletionAggregator(
    CommandRegistry registry,
    IEnumerable<ICompletionSource> sources,
    ILogger<CompletionAggregator> logger)
{
    /// <summary>Completions the reducer offers under an expectation.</summary>
    /// <param name="expectation">What the input shows is next.</param>
    /// <param name="prefix">The word before the caret, folded.</param>
    /// <param name="context">Availability for commands and macros.</param>
    /// <param name="runnable">Macros that would bottom on an unrunnable command; the caller owns macro storage.</param>
    /// <param name="cancellationToken">Cancels an in-flight source read when input moves on.</param>
    public async Task<CompletionOffer> GetAsync(
        Expectation expectation,
        string prefix,
        CommandContext context,
        IReadOnlySet<string> runnable,
        CancellationToken cancellationToken = default)
    {
        // The prefix is trimmed once here, so every branch matches on the same word.
        var word = prefix.Trim();
        switch (expectation.Kind)
        {
            case ExpectationKind.Verb:
                // The registry filters commands and macros by the word, the runnable set and the
                // expected object noun. Each match then becomes a command or macro row.
                return new([.. registry.Matching(word, runnable, expectation.ObjectNoun).Select(match => CommandCompletion.For(match, context))]);

            case ExpectationKind.Parameter:
                // Here the expectation's Command is assumed to be set, as is Parameter in the
                // value branch.
                return new(Parameters(expectation.Command!, word));

            case ExpectationKind.Value:
                var (found, failed) = await ValuesAsync(expectation.Parameter!, word, cancellationToken);
                // Mixed: the value first, and what still leaves the expectation where the caret is.
                return new(Mixed(found, Leaving(expectation.Command!, word), Leads(expectation, word)), failed);

            // Any other expectation kind yields an empty offer, and Failed stays false.
            default:
                return new([]);
        }
    }

    /// <summary>
    /// With an empty word, only values are offered. Once something is typed, parameter names
    /// starting with it are offered too, so the user can move to another parameter.
    /// </summary>
    private static List<CommandCompletion> Leaving(CommandEntry command, string word)
        => word.Length is 0 ? [] : Parameters(command, word);

    /// <summary>
    /// With no leading keyword, the order is values then keywords. Otherwise keyword rows whose
    /// word equals the leading word go first, then values, then the remaining keywords.
    /// </summary>
    private static List<CommandCompletion> Mixed(List<CommandCompletion> values, List<CommandCompletion> keywords, string? leading)
    {
        if (leading is null)
            return [.. values, .. keywords];

        // The comparison ignores case: if the user typed "An" and a keyword row's word is "an",
        // that row is moved ahead of the values.
        var lead = keywords.Where(row => string.Equals(row.Word, leading, System.StringComparison.OrdinalIgnoreCase)).ToList();
        return [.. lead, .. values, .. keywords.Except(lead)];
    }

    /// <summary>Echoes the first word where this value would leave the expectation at the caret.</summary>
    private static string? Leads(Expectation expectation, string word)
        => ExpectationEngine.KeywordLeads(expectation, word) ? word : null;

    /// <summary>
    /// Greedy parameters are left out of name completion. Each remaining parameter is offered under
    /// the name form that matched and placed in the command's group.
    /// </summary>
    private static List<CommandCompletion> Parameters(CommandEntry command, string prefix)
        => command.Descriptor.Parameters
            .Where(parameter => !parameter.Greedy)
            .Select(parameter => (Parameter: parameter, Matched: Matches(parameter, prefix)))
            .Where(found => found.Matched is not null)
            .Select(found => CommandCompletion.For(found.Parameter, found.Matched!, command.Group))
            .ToList();

    /// <summary>
    /// An empty prefix gives the canonical name. Otherwise the first of the parameter's names that
    /// starts with the prefix wins: names "an" and "to" with prefix "t" give "to".
    /// </summary>
    private static string? Matches(ParameterDescriptor parameter, string prefix)
        => prefix.Length is 0 ? parameter.Name : parameter.Names.FirstOrDefault(name => name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sources run one at a time, and their rows are appended in the order the sources are
    /// enumerated.
    /// </summary>
    private async Task<CompletionOffer> ValuesAsync(ParameterDescriptor parameter, string prefix, CancellationToken cancellationToken)
    {
        List<CommandCompletion> completions = [];
        var failed = false;

        // Only sources whose kind equals the parameter's value kind are asked, so a parameter with
        // no matching source yields no values.
        foreach (var source in sources.Where(s => s.Kind == parameter.Value))
        {
            // Checked before each source, so a stale keystroke stops the loop before the next read
            // starts.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                completions.AddRange(await source.GetAsync(prefix, cancellationToken));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than counted as a failure, so the caller can
                // drop the superseded request.
                throw;
            }
            catch (Exception ex)
            {
                // Loses this source's rows, never the command line.
                failed = true;
                // The log names the source type and the parameter key. The loop then moves on, so
                // the other sources' rows still reach the offer.
                logger.LogError(ex, "Completion source {Source} failed for {Parameter}", source.GetType().Name, parameter.Key);
            }
        }

        // The offer carries whatever rows were collected, with Failed set if any source threw.
        return new(completions, failed);
    }
}
