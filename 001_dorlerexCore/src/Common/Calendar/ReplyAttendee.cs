/*
 * Picks the participant line a reply's answer is written onto. The invitation's own entry for one
 * of the reader's addresses is preferred; otherwise a line is built from the account.
 */
using System;
using System.Collections.Generic;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// The line the reader's own answer on an invitation is set onto.
///
/// The reader's own participant wins where the invitation names one of their addresses; otherwise the
/// reply grows the account's address a line of its own.
/// </summary>
public static class ReplyAttendee
{
    /// <summary>
    /// The line the reader's answer is taken on: the reader's own participant where the invitation names it,
    /// one made from the account's address otherwise, and none where the account has no address.
    /// </summary>
    public static InvitationParticipant For(Invitation meeting, IReadOnlyCollection<string> readerAddresses, string accountEmail, string displayName)
    {
        ArgumentNullException.ThrowIfNull(meeting);
        ArgumentNullException.ThrowIfNull(readerAddresses);

        if (meeting.AttendeeFor(readerAddresses) is { } named)
        {
            return named;
        }

        // A built line carries the normalised account address, a display name only when it is
        // non-blank, and no answer yet. A null address gives null, but an empty one is not caught
        // here.
        return accountEmail is not null
            ? new InvitationParticipant(InvitationParticipant.Normalised(accountEmail), string.IsNullOrWhiteSpace(displayName) ? null : displayName, InvitationAnswer.None)
            : null;
    }
}
