/*
 * Describes one attendee or organiser. The address is kept without its mailto scheme and is
 * lower-cased, while the answer is held as an InvitationAnswer. FromCalendarAddress is the way in
 * from ICS text and CalendarAddress is the way back out. DisplayName uses the same name-or-address
 * fall-back as InvitationLabels.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// One attendee or the organiser of an event, as an invitation message names it.
/// </summary>
/// <remarks>
/// An ICS address is written <c>mailto:someone@example.org</c>; the scheme is part of the syntax rather than of the
/// address, so stripping it on the way in and putting it back on the way out keeps every display of the address free
/// of something nobody typed.
/// </remarks>
public sealed record InvitationParticipant(string Address, string? Name, InvitationAnswer Answer)
{
    /// <summary>
    /// This one constant is used both for stripping and for restoring the scheme. It is matched in
    /// any case on the way in and always written in lower case on the way out.
    /// </summary>
    private const string MailtoScheme = "mailto:";

    /// <summary>
    /// How the person reads on one line, so no two front ends pick a different fall-back.
    /// </summary>
    public string DisplayName => InvitationLabels.NameOr(Name, Address) ?? Address;

    /// <summary>
    /// The address written as an ICS URI, with the scheme restored.
    /// </summary>
    public string CalendarAddress => MailtoScheme + Address;

    /// <summary>
    /// Trims and lower-cases an address, so two spellings of one address compare equal.
    /// </summary>
    public static string Normalised(string address)
    {
        // Lower-casing uses the invariant culture, so the result does not depend on the user's
        // locale.
        return address.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Reads an address back out of its ICS URI form, or <c>null</c> for anything that is not one.
    /// </summary>
    /// <remarks>
    /// Not every party in an invitation is named by an address — <c>CAL-ADDRESS</c> also allows a URI of any other
    /// scheme — and a recipient with no address to be reached at has nothing for it to be answered at.
    /// </remarks>
    public static string? FromCalendarAddress(string value)
    {
        var trimmed = value.Trim();
        // The scheme is matched without regard to case, so "MAILTO:" is accepted. A value with any
        // other scheme gives null.
        if (!trimmed.StartsWith(MailtoScheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, " MAILTO: A@B " is trimmed to "MAILTO: A@B", cut after the scheme to "
        // A@B", and normalised to "a@b".
        var address = Normalised(trimmed[MailtoScheme.Length..]);
        // A value that is just "mailto:", or the scheme followed only by spaces, leaves nothing
        // behind and gives null.
        return address.Length == 0 ? null : address;
    }
}
