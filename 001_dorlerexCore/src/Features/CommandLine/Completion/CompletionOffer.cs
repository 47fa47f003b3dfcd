using System.Collections.Generic;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>What the completion sources returned for one state of the input.</summary>
/// <param name="Found">Completions the reducer offered under the expectation it derived locally.</param>
/// <param name="Failed">True when a source raised; the command line stays usable without it.</param>
public readonly record struct CompletionOffer(List<CommandCompletion> Found, bool Failed = false);
