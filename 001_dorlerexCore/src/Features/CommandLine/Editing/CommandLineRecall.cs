/*
 * A closed set of results for walking the command history: Walked brings back a recalled line and
 * its bar state, while Selection carries no data.
 */
namespace dorlerex.Core.Features.CommandLine.Editing;

/// <summary>
/// An answer to the command line being walked back through its history.
/// </summary>
public abstract record CommandLineRecall
{
    /// <summary>
    /// Because the constructor is private, only the nested records can derive from this type, so a
    /// switch over them covers every case.
    /// </summary>
    private CommandLineRecall()
    {
    }

    /// <summary>A line recalled from the history, with the state of the bar it brings back.</summary>
    public sealed record Walked(int Recalled, CommandBarState State) : CommandLineRecall;

    /// <summary>One of the commands that were completed.</summary>
    public sealed record Selection : CommandLineRecall;
}
