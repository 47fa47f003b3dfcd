/*
 * Defines the seed a command line is opened on as one of three shapes. A `kind` property holding
 * `command`, `object` or `macro` lets System.Text.Json choose the derived record when reading and
 * write the matching value when writing.
 */
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>Something the command line is already known to be about, before anything is typed.</summary>
/// <remarks>
/// Three shapes, all of them things the rest of the screen already knows — a command (opened from a message
/// it selects, say), an object (a view's `object` segment, `:Searches`), or a macro (recalled by number).
/// Handing this over is what stops the command line from having to ask the host anything: it was never a
/// question the host had a better answer to — only one the command line can't answer.
///
/// Polymorphic JSON, same as `FormControlSpec`: three different things, and a record can't be two shapes at once.
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Command), "command")]
[JsonDerivedType(typeof(Object), "object")]
[JsonDerivedType(typeof(Macro), "macro")]
public abstract record CommandLineSeed
{
    /// <summary>
    /// `property:` puts `CommandKeys` on the generated Keys property rather than on the constructor
    /// parameter.
    /// </summary>
    public sealed record Command(string CommandId, [property: CommandKeys] IReadOnlyList<string> Keys) : CommandLineSeed;

    /// <summary>
    /// Inside CommandLineSeed, `Object` names this record, not System.Object.
    /// </summary>
    public sealed record Object(string Noun) : CommandLineSeed;

    /// <summary>
    /// A macro is carried by its number alone, and nothing here checks that such a macro exists.
    /// </summary>
    public sealed record Macro(int Id) : CommandLineSeed;
}
