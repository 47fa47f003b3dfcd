namespace dorlerex.Host.Contract;

using System.Text.Json.Serialization;

/// <summary>
/// The answer to a request to give an alias a command: what changed,
/// or why nothing did.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Added), "added")]
[JsonDerivedType(typeof(Removed), "removed")]
[JsonDerivedType(typeof(Refused), "refused")]
public abstract record AliasEditAnswer
{
    /// <summary>The command is now reachable by the alias.</summary>
    /// <param name="Alias">
    /// The alias now listing the command.
    /// </param>
    public sealed record Added(AliasRowView Alias)
        : AliasEditAnswer;

    /// <summary>The alias no longer reaches its command.</summary>
    public sealed record Removed : AliasEditAnswer;

    /// <summary>Nothing changed, and <see cref="Message"/> says why.</summary>
    /// <param name="Message">Why the change was refused.</param>
    public sealed record Refused(string Message) : AliasEditAnswer;
}
