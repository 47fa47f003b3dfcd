namespace dorlerex.Core.Features.CommandLine.Document;

/// <summary>
/// Splits one word of a command line into its classified segments.
/// </summary>
public delegate IReadOnlyList<CommandSegment> SegmentResolver(CommandLine line, string word);
