/*
 * Finds an online meeting link in an event's fields. It tries the conference entry points first,
 * then the Hangouts link, then URLs in the location, and last the description. A link counts only
 * if it contains one of a fixed list of meeting hosts.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace dorlerex.Core.Features.Calendars.Services;

// Picks one link out of what a calendar provider may return, without a
// second request: order is def truth first, the body only as a fallback.
public static partial class MeetingLink
{
    public static string? Find(IEnumerable<string>? conferenceUris, string? hangoutLink, string? location, string? description)
    {
        if (conferenceUris != null)
        {
            foreach (var uri in conferenceUris)
                if (Known(uri))
                    return uri.Trim();
        }

        if (Known(hangoutLink))
            return hangoutLink!.Trim();

        return InText(location) ?? InText(description);
    }

    // The meeting services people actually paste into a description, not
    // arbitrary links.
    private static readonly string[] Hosts =
    [
        "meet.google.com",
        "teams.microsoft.com",
        "teams.live.com",
        "zoom.us",
        "webex.com",
        "whereby.com",
        "meet.jit.si",
        "gotomeeting.com",
    ];

    private static string? InText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        foreach (Match match in UrlPattern().Matches(text))
        {
            var candidate = match.Value.TrimEnd('.', ',', ')', '>', ']', ';', '"', '\'');
            if (Known(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// The host may appear anywhere in the string and is compared without regard to case, so a
    /// known host in a path or query also matches.
    /// </summary>
    private static bool Known(string? url) =>
        !string.IsNullOrWhiteSpace(url)
        && Hosts.Any(host => url.Trim().Contains(host, StringComparison.OrdinalIgnoreCase));

    [GeneratedRegex(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();
}
