/*
 * Identifies a meeting, or one occurrence of it, within an account. Covers works in one direction
 * only: a series key covers its occurrences, but not the reverse. Overlaps checks both ways. The
 * two Of factories build keys from stored events and received invitations, and return null where
 * no match is possible.
 */
using System;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// What a meeting is: the account it belongs to, the id it is known by, and the occurrence asked after.
///
/// A missing occurrence asks after the series as a whole and covers every occurrence of it.
/// </summary>
public sealed record MeetingKey(int AccountId, string Uid, DateTimeOffset? Occurrence)
{
    /// <summary>Whether <paramref name="shown"/> is, or is part of, the meeting this asks after.</summary>
    public bool Covers(MeetingKey shown)
    {
        ArgumentNullException.ThrowIfNull(shown);

        // Uids compare ordinally, so uids differing only in case are different meetings.
        if (AccountId != shown.AccountId || !string.Equals(Uid, shown.Uid, StringComparison.Ordinal))
        {
            return false;
        }

        // A series key (null occurrence) covers every occurrence of the same uid. Occurrences
        // compare by instant, so 10:00+02:00 equals 08:00+00:00.
        return Occurrence is null || Occurrence == shown.Occurrence;
    }

    /// <summary>Whether either of the two is, or is part of, the meeting the other asks after.</summary>
    public bool Overlaps(MeetingKey other)
    {
        ArgumentNullException.ThrowIfNull(other);

        return Covers(other) || other.Covers(this);
    }

    /// <summary>What the event stored exists as, or <see langword="null"/> when its source gave it
    /// no id, in which case nothing else can match it either.</summary>
    public static MeetingKey? Of(CalendarEventEntity ev)
    {
        ArgumentNullException.ThrowIfNull(ev);

        return string.IsNullOrWhiteSpace(ev.ICalUid) ? null : new MeetingKey(ev.AccountId, ev.ICalUid, ev.RecurrenceId);
    }

    /// <summary>What the invitation being answered is; an occurrence is only where it names one.</summary>
    public static MeetingKey? Of(int accountId, Invitation meeting)
    {
        ArgumentNullException.ThrowIfNull(meeting);

        // && binds before ||. An invitation naming a RecurrenceId whose Occurrence is unresolved
        // yields null, so it is never widened into a key for the whole series.
        return string.IsNullOrWhiteSpace(meeting.Uid) || meeting.RecurrenceId is not null && meeting.Occurrence is not { } occurrence
            ? null
            : new MeetingKey(accountId, meeting.Uid, meeting.Occurrence);
    }
}
