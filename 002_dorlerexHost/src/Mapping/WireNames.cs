/*
 * Maps enum members to and from camelCase wire names. Of converts the member's text with
 * System.Text.Json's camel-case policy, and Read parses a name back, listing the valid wire names
 * when it fails.
 */
using System.Text.Json;

namespace dorlerex.Host.Mapping;

/// <summary>
/// Reads and writes the wire names of enum members. Each wire name is the member's text in camelCase, so both directions
/// go through the one naming rule rather than a second table kept in step by hand.
/// </summary>
public static class WireNames
{
    /// <summary>
    /// Writes the wire name of a member, by the host's one naming rule.
    /// </summary>
    public static string Of<TEnum>(TEnum value) where TEnum : struct, Enum =>
        JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    /// <summary>
    /// Reads the member a wire name names back off it, ignoring case and refusing anything the enum does not define.
    /// </summary>
    public static TEnum Read<TEnum>(string name, string what) where TEnum : struct, Enum
    {
        // Ignoring case lets a camelCase wire name match its PascalCase member. TryParse also
        // accepts numeric text such as "7", so IsDefined then rejects any value that has no named
        // member.
        if (!Enum.TryParse<TEnum>(name, ignoreCase: true, out var value) || !Enum.IsDefined(value))
        {
            // The error message lists every member through Of, so it shows the same spelling the
            // interface is expected to send.
            var known = string.Join(", ", Enum.GetValues<TEnum>().Select(Of));
            throw new ArgumentException($"Unknown {what} '{name}'. Expected one of {known}.", nameof(name));
        }

        return value;
    }
}
