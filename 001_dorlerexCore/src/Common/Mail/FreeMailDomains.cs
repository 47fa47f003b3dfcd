/*
 * Answers whether a domain belongs to a free-mail provider, using a list embedded in the assembly.
 * The list is read once, on first use, into a frozen case-insensitive set that every later lookup
 * shares.
 */
using System.Collections.Frozen;
using System.IO;

namespace dorlerex.Core.Common.Mail;

/// <summary>
/// The domains of free mail providers, read from an embedded list.
/// </summary>
public static class FreeMailDomains
{
    /// <summary>
    /// Tells whether the <paramref name="domain"/> is on the embedded list.
    /// </summary>
    /// <param name="domain">A domain without an at sign.</param>
    public static bool Contains(string domain)
    {
        ArgumentNullException.ThrowIfNull(domain);

        // The domain is compared whole and is not trimmed here.
        return Domains.Value.Contains(domain);
    }

    private const string ResourceName = "dorlerex.Core.Common.Mail.free-mail-domains.txt";

    /// <summary>
    /// Lazy defers the resource read to the first Contains call and runs it once, even under
    /// concurrent first calls.
    /// </summary>
    private static readonly Lazy<FrozenSet<string>> Domains = new(Read);

    private static FrozenSet<string> Read()
    {
        // The resource name must match the assembly's manifest name exactly, or the first lookup
        // throws.
        using var resource = typeof(FreeMailDomains).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The resource {ResourceName} is not embedded.");
        using var reader = new StreamReader(resource);

        var entries = new List<string>();

        while (reader.ReadLine() is { } line)
        {
            var entry = line.Trim();

            // Blank lines and lines starting with '#' after trimming are skipped.
            if (entry.Length > 0 && !entry.StartsWith('#'))
            {
                entries.Add(entry);
            }
        }

        // Lookups ignore case, so "Example.COM" matches an entry "example.com".
        return entries.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }
}
