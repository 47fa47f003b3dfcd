/*
 * Reads and checks the Google object of a test profile and turns it into a record, refusing any
 * property other than accounts, tokens and endpoint. Read checks the object's shape first. It then
 * calls three helpers in order: accounts, token folder, endpoint. Each helper throws a TestProfile
 * fault that names the profile path, so the first bad value stops the read.
 */
using System.Text.Json;

namespace dorlerex.Core.Common.TestRun;

/// <summary>
/// Where the recorded Google exchanges live and the accounts whose journey along them is pinned.
/// </summary>
/// <param name="Accounts">The Google accounts the cassettes replay, each with an owner credential.</param>
/// <param name="TokenFolder">Where their owner credentials are held, a profile-relative path resolved to an absolute one.</param>
/// <param name="Endpoint">
/// The loopback address the cassettes are served at, or <see langword="null"/> when the profile names none.
/// </param>
public sealed record TestProfileGoogleSection(
    IReadOnlyList<string> Accounts,
    string TokenFolder,
    Uri Endpoint
) {
    public const string Property = "google";

    private const string AccountsProperty = "accounts";
    private const string TokensProperty = "tokens";
    private const string EndpointProperty = "endpoint";

    /// <summary>
    /// The allow-list Read checks every property name against; adding a property means adding its
    /// name here too.
    /// </summary>
    private static readonly string[] Properties = [AccountsProperty, TokensProperty, EndpointProperty];

    /// <summary>
    /// Only these two host names pass; any other loopback spelling is refused. The check ignores
    /// case, so LOCALHOST is accepted.
    /// </summary>
    private static readonly string[] LoopbackHosts = ["127.0.0.1", "localhost"];

    internal static TestProfileGoogleSection? Read(string profilePath, JsonElement section) {
        if (section.ValueKind != JsonValueKind.Object) {
            throw TestProfile.Fault(profilePath, $"'{Property}' is not an object");
        }

        // The first unrecognised name is reported, and the read stops before any value is checked.
        var unknown = section.EnumerateObject().Select(property => property.Name)
            .FirstOrDefault(name => !Properties.Contains(name));
        if (unknown is not null) {
            throw TestProfile.Fault(profilePath, $"'{Property}' has an unknown property '{unknown}'");
        }

        return new TestProfileGoogleSection(
            AccountsOf(profilePath, section),
            TokenFolderOf(profilePath, section),
            EndpointOf(profilePath, section)!
        );
    }

    private static List<string> AccountsOf(string profilePath, JsonElement section) {
        if (!section.TryGetProperty(AccountsProperty, out var element) || element.ValueKind != JsonValueKind.Array) {
            throw TestProfile.Fault(profilePath, $"'{Property}' holds no '{AccountsProperty}' array");
        }

        var accounts = new List<string>();
        foreach (var item in element.EnumerateArray()) {
            // A non-string item becomes null here and takes the same path as a malformed address.
            var address = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            if (address is null || !TestProfile.IsFullAddress(address)) {
                // The index in the message is accounts.Count, which equals the failing item's
                // position because every earlier item was added; a third item of 42 reads "Google
                // account 2 (42)".
                throw TestProfile.Fault(
                    profilePath,
                    $"Google account {accounts.Count} ({item.GetRawText()}) is not a full address"
                );
            }

            accounts.Add(address);
        }

        // An empty array gets past the loop, so emptiness is refused separately here.
        if (accounts.Count == 0) {
            throw TestProfile.Fault(profilePath, $"'{Property}.{AccountsProperty}' holds no account");
        }

        return accounts;
    }

    private static string TokenFolderOf(string profilePath, JsonElement section) {
        if (!section.TryGetProperty(TokensProperty, out var element)
            || element.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(element.GetString())) {
            throw TestProfile.Fault(profilePath, $"'{Property}' holds no '{TokensProperty}' folder");
        }

        // A relative tokens value resolves against the profile's own folder, not the working
        // folder: for /work/run.json, "google" becomes /work/google.
        var root = Path.GetDirectoryName(profilePath) ?? Directory.GetCurrentDirectory();
        var path = Path.GetFullPath(element.GetString()!, root);

        // The folder must already exist when the profile is read; it is never created.
        return Directory.Exists(path)
            ? path
            : throw TestProfile.Fault(profilePath, $"the Google token folder '{path}' does not exist");
    }

    private static Uri? EndpointOf(string profilePath, JsonElement section) {
        // Only a missing property yields null; an explicit JSON null has no string, so it reaches
        // the throw below.
        if (!section.TryGetProperty(EndpointProperty, out var element)) {
            return null;
        }

        var raw = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttp
               && LoopbackHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)
               && raw!.EndsWith('/')
               && uri.Query.Length == 0
               && uri.Fragment.Length == 0
            ? uri
            : throw TestProfile.Fault(
                profilePath,
                $"the Google endpoint {element.GetRawText()} is not an http address on 127.0.0.1 or localhost "
                + "ending in '/'"
            );
    }
}
