/*
 * Defines the two Enter outcomes, tagged in JSON by a "kind" property of "invoke" or "stay" so the
 * receiver can switch on it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// The verdict of resolving ENTER against the command line: INVOKE a concrete command (its id plus its grouped
/// arguments), or STAY to keep editing.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Invoke), "invoke")]
[JsonDerivedType(typeof(Stay), "stay")]
public abstract record CommandLineRun
{
    /// <summary>
    /// Each argument key maps to a list, so one key can hold several values; the property: target
    /// puts CommandKeys on the generated property.
    /// </summary>
    public sealed record Invoke(string CommandId, [property: CommandKeys] IReadOnlyDictionary<string, IReadOnlyList<CommandValue>> Arguments) : CommandLineRun;

    /// <summary>
    /// Carries only the command bar state, with no command id.
    /// </summary>
    public sealed record Stay(CommandBarState State) : CommandLineRun;
}
