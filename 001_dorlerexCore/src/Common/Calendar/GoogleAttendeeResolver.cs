/*
 * Picks out the attendee entry on a Google event that is the reader's, by Google's self flag or by
 * comparing normalised addresses. PersonOf searches a whole list through accessor functions, so it
 * serves any attendee type; IsReader judges one entry already in hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
///     Finds the reader's own attendee entry on a Google calendar event.
/// </summary>
public static class GoogleAttendeeResolver
{
    /// <summary>
    ///     The reader's own entry among the event's attendees, or
    ///     <see langword="null"/> if the reader has none there.
    ///     <para>
    ///         Two ways to be met, in this order:
    ///         <list type="number">
    ///             <item>
    ///                 <c>self</c> marked on the entry, on any calendar.
    ///             </item>
    ///             <item>
    ///                 One of the reader's own addresses, but only on the primary calendar.
    ///             </item>
    ///         </list>
    ///     </para>
    /// </summary>
    public static T? PersonOf<T>(
        IEnumerable<T>? attendees,
        Func<T, string> email,
        Func<T, bool> isSelf,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar) where T : class
    {
        ArgumentNullException.ThrowIfNull(email);
        ArgumentNullException.ThrowIfNull(isSelf);
        ArgumentNullException.ThrowIfNull(readerAddresses);

        // A null attendee list gives null rather than an exception, though the argument checks
        // above still throw first.
        if (attendees is null)
        {
            return null;
        }

        // The copy holds the same objects, so a caller may change the entry that is returned.
        List<T> all = attendees.ToList();

        T? self = all.FirstOrDefault(isSelf);
        if (self is not null)
        {
            return self;
        }

        // Off the primary calendar only the self flag counts; a matching address alone finds
        // nothing there.
        if (!isPrimaryCalendar)
        {
            return null;
        }

        return all.FirstOrDefault(attendee =>
            IsReaderAddress(email(attendee), readerAddresses));
    }

    /// <summary>
    ///     Whether a given attendee entry is the reader's: one of the reader's own addresses,
    ///     or marked <c>self</c> on the primary calendar.
    ///     <para>
    ///         Addresses are compared in their normalised form.
    ///     </para>
    /// </summary>
    public static bool IsReader(
        string email,
        bool isSelf,
        IReadOnlyCollection<string> readerAddresses,
        bool isPrimaryCalendar)
    {
        ArgumentNullException.ThrowIfNull(readerAddresses);

        // The opposite pairing to PersonOf: an address counts on any calendar, self only on the
        // primary one.
        return IsReaderAddress(email, readerAddresses) || (isPrimaryCalendar && isSelf);
    }

    private static bool IsReaderAddress(string? email, IReadOnlyCollection<string> readerAddresses)
    {
        // A null, empty or whitespace email never matches, so such an entry is found only through
        // self.
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        string address = InvitationParticipant.Normalised(email);
        return readerAddresses.Any(candidate =>
            InvitationParticipant.Normalised(candidate) == address);
    }
}
