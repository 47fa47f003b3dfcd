/*
 * Builds one System.Text.Json settings object, created once when the class is first used and
 * shared by every caller, so both processes read and write contract records alike.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace dorlerex.Host.Contract;

/// <summary>The JSON settings both ends share on the wire. Property names follow camelCase, and
/// enumerations travel under their camelCase names as text.
///
/// The reflection-based resolver is set explicitly; the host is not trimmed or AOT-compiled, so the
/// analysis warnings for it are suppressed in this file.</summary>
#pragma warning disable IL2026 // RequiresUnreferencedCode: not trimmed or AOT-compiled
#pragma warning disable IL3050 // RequiresDynamicCode: not trimmed or AOT-compiled
public static class ContractJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        // Never ignoring means null and default values are still written; nullable annotations
        // make non-nullable members reject null.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            RespectNullableAnnotations = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
        // Freezing the shared instance makes any later change throw InvalidOperationException.
        options.MakeReadOnly();
        return options;
    }
}
#pragma warning restore IL3050
#pragma warning restore IL2026
