using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace dorlerex.Host.Contract;

/// <summary>
/// What a search box sends: either a plain <see cref="Line"/> of text, or
/// the typed values per key as <see cref="Values"/>.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Line), "line")]
[JsonDerivedType(typeof(Values), "values")]
public abstract record SearchQuery
{
    /// <summary>A line of text, as given.</summary>
    public sealed record Line(string Text) : SearchQuery;

    /// <summary>The values per key.</summary>
    public sealed record Values(
        [property: CommandKeys]
        IReadOnlyDictionary<string, IReadOnlyList<CommandValue>> Arguments) : SearchQuery;
}
