/*
 * Models a parsed calendar file as a tree of components, each holding its properties in order and
 * its sub-components. Lookups upper-case the requested name and compare it exactly, so they match
 * only names stored upper-case.
 */
namespace dorlerex.Core.Common.Calendar;

public sealed record IcsComponent(
    string Name,
    IReadOnlyList<IcsProperty> Properties,
    IReadOnlyList<IcsComponent> Children)
{
    /// <summary>
    /// Returns the first matching property in stored order, or null.
    /// </summary>
    public IcsProperty? First(string name)
    {
        var wanted = name.ToUpperInvariant();

        foreach (var property in Properties)
            if (property.Name == wanted)
                return property;

        return null;
    }

    public IEnumerable<IcsProperty> All(string name)
    {
        var wanted = name.ToUpperInvariant();
        return Properties.Where(property => property.Name == wanted);
    }

    /// <summary>The first sub-component with that name, depth-first.</summary>
    public IcsComponent? Child(string name)
    {
        var wanted = name.ToUpperInvariant();

        foreach (var child in Children)
        {
            if (child.Name == wanted)
                return child;

            // A child's own subtree is searched before its later siblings.
            if (child.Child(wanted) is { } nested)
                return nested;
        }

        return null;
    }
}

public sealed record IcsProperty(
    string Name,
    IReadOnlyDictionary<string, string> Parameters,
    string Value)
{
    /// <summary>A parameter by name, or null when the property has none of that name.</summary>
    public string? Parameter(string name)
        => Parameters.TryGetValue(name.ToUpperInvariant(), out var value) ? value : null;

    /// <summary>
    /// A missing parameter never equals a non-null expected value.
    /// </summary>
    public bool ParameterIs(string name, string expected)
        => string.Equals(Parameter(name), expected, StringComparison.OrdinalIgnoreCase);
}
