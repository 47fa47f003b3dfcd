/*
 * Defines the two recall outcomes, written to JSON with a "kind" tag of "walked" or "selection".
 */
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// The verdict of recalling a command line: WALKED to a recalled entry together with the resulting command bar state,
/// or SELECTION.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Walked), "walked")]
[JsonDerivedType(typeof(Selection), "selection")]
public abstract record CommandLineRecall
{
    /// <summary>
    /// Carries the Recalled number and a CommandBarState beside the tag.
    /// </summary>
    public sealed record Walked(int Recalled, CommandBarState State) : CommandLineRecall;

    /// <summary>
    /// Holds no data, so its JSON is only the kind tag.
    /// </summary>
    public sealed record Selection : CommandLineRecall;
}
