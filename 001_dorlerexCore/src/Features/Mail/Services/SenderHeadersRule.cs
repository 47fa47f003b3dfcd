/*
 * A child or childless row shows its own From, and a parent row joins its children's distinct From
 * values with commas.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// Die Absender, die eine Zeile in der Liste zeigt
public static class SenderHeadersRule
{
    public static string For(MailListEntry entry, bool isChild)
    {
        ArgumentNullException.ThrowIfNull(entry);

        if (isChild || entry.Children.Count == 0)
            return entry.From;

        return string.Join(", ",
            entry.Children.Select(child => child.From).Distinct(StringComparer.Ordinal));
    }
}
