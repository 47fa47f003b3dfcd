/*
 * Turns the locally stored copies of an invitation into the target an answer is posted for: one
 * event, or a series master covering every matching copy in one calendar. OwnCopies narrows the
 * rows first. For, ForPressed and Shown then pick a copy, and Recorded reads the server-side
 * answer to resume from. Wherever one copy must be chosen, ranking is by EventId, so ties go to
 * the lowest id.
 */
using System.Collections.Generic;
using System.Linq;
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// What one answer talks about: the copies of the invitation the answer writes on the
/// server and mirrors on every local copy. The panel's press and its scope choices both
/// resolve to one of these, so the panel and the fanning backend answer with the same
/// reading of their copies.
/// </summary>
public sealed record AnswerTarget(
    string CalendarGoogleId,
    bool IsPrimaryCalendar,
    string EventGoogleId,
    string? RecurringEventId,
    bool IsSeriesMaster,
    IReadOnlyList<int> EventIds);

/// <summary>
/// Reads an answer's target out of the copies of the invitation on the machine. Its own
/// home, separate from the socket-backed backend service so the fanning reads as plainly
/// testable as the posting inside it.
/// </summary>
public static class AnswerTargetRule
{
    /// <summary>
    /// The copies of a meeting the answer reading is taken over: primary calendar copies
    /// the user was written as a non-organizer, of any generation. A cancelled copy keeps
    /// its RSVP, so the detail still rides on the response a press's revival posts;
    /// whether the invitation is still wanted is the organizer's business by then, so the
    /// socket's revival of it fails the way an outdated version's does.
    /// </summary>
    public static IReadOnlyList<StoredCopy> OwnCopies(IEnumerable<StoredCopy> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // A row qualifies only on the primary calendar with a non-blank OwnResponse; whether it
        // may answer is checked later by ForEvent and Series.
        return rows.Where(row => row.IsPrimaryCalendar && !string.IsNullOrWhiteSpace(row.OwnResponse)).ToList();
    }

    /// <summary>
    /// The answer an own copy shows answers for: its event, or, for a recurring
    /// invitation, the whole series - the occurrence the copy is of, else the master it
    /// recurs from, else the master it is. Null when no copy may answer it.
    /// </summary>
    public static AnswerTarget? For(IReadOnlyList<StoredCopy> own, MeetingKey key)
    {
        ArgumentNullException.ThrowIfNull(own);
        ArgumentNullException.ThrowIfNull(key);

        if (key.Occurrence is { } occurrence)
        {
            // With an occurrence named, only a copy of that occurrence counts; no match gives null
            // rather than falling back to the series.
            var occurrenceCopy = InAnswerOrder(own).FirstOrDefault(copy => copy.RecurrenceId == occurrence);
            return occurrenceCopy is null ? null : ForEvent(occurrenceCopy);
        }

        var first = InAnswerOrder(own).FirstOrDefault();
        if (first is null)
            return null;

        var master = first.RecurringEventId;
        // A recurring copy answers for its whole series, and the lowest-id copy decides which
        // series and calendar.
        return master is null ? ForEvent(first) : Series(first, master, own);
    }

    /// <summary>
    /// The answer of one copy's own event: null when the copy was written a reader, the
    /// server refuses those posts for either of them. A recurring copy's target is its own
    /// occurrence, with or without the scope's confirmation.
    /// </summary>
    public static AnswerTarget? ForEvent(StoredCopy row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The target carries only this copy's EventId and is never marked as the series master,
        // even for an occurrence.
        return row.MayAnswer
            ? new AnswerTarget(row.CalendarGoogleId, row.IsPrimaryCalendar, row.GoogleId, row.RecurringEventId,
                IsSeriesMaster: false, [row.EventId])
            : null;
    }

    /// <summary>
    /// The target of a press on one copy, given the copies the shown row was read over:
    /// a press on an occurrence of a series answers the scope named, the master's target
    /// being the server's "all occurrences". Null when the copy may not answer.
    /// </summary>
    public static AnswerTarget? ForPressed(StoredCopy pressed, IReadOnlyList<StoredCopy> copies, AnswerScope? scope)
    {
        ArgumentNullException.ThrowIfNull(pressed);
        ArgumentNullException.ThrowIfNull(copies);

        var master = pressed.RecurringEventId;
        if (master is null)
            return ForEvent(pressed);

        // Scope matters only for recurring copies: Occurrence and Following both answer the pressed
        // occurrence alone, Series fans out over the copies, and a missing scope throws instead of
        // guessing.
        return scope switch
        {
            null => throw new ArgumentException("A press on an occurrence of a series needs a scope.", nameof(scope)),
            AnswerScope.Occurrence or AnswerScope.Following => ForEvent(pressed),
            AnswerScope.Series => Series(pressed, master, copies),
            _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, "Not a scope an answer can have.")
        };
    }

    /// <summary>
    /// The copy a reader has on screen for a meeting key: among its occurrence's copies, or
    /// all copies when the key names none, the soonest one still ahead, else the latest one.
    /// </summary>
    public static StoredCopy? Shown(IReadOnlyList<StoredCopy> own, MeetingKey key, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(own);
        ArgumentNullException.ThrowIfNull(key);

        // An occurrence key restricts the search to that occurrence's copies; an empty set ends in
        // null.
        var copies = key.Occurrence is { } occurrence
            ? own.Where(copy => copy.RecurrenceId == occurrence).ToList()
            : own.ToList();
        // OrderBy is stable, so copies with equal Start keep their EventId order. Example: starts
        // at 8, 12 and 20 with now at 10 give the 12 copy; with now at 21, the 20 copy.
        return InAnswerOrder(copies.Where(copy => copy.Start >= now)).OrderBy(copy => copy.Start).FirstOrDefault()
            ?? InAnswerOrder(copies).OrderByDescending(copy => copy.Start).FirstOrDefault();
    }

    /// <summary>
    /// The answer a server record names for a meeting key: its own occurrence row's, else
    /// its master's - what the next answer resumes from, thickened by the caller with what
    /// joined while it was out. Records are read verbatim, 0 words included: a recorded
    /// decline is still the honest answer to resume from.
    /// </summary>
    public static InvitationAnswer Recorded(IEnumerable<OwnInvitationAnswerEntity> records, MeetingKey key)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(key);

        // Records match by account and by Uid compared ordinally; among duplicates, the first in
        // input order wins.
        var meeting = records.Where(record => record.AccountId == key.AccountId
            && string.Equals(record.Uid, key.Uid, StringComparison.Ordinal)).ToList();
        // An occurrence key falls back to the master record when its own occurrence has none, and
        // None comes only when the master is missing too.
        if (key.Occurrence is { } occurrence
            && meeting.FirstOrDefault(record => record.RecurrenceId == occurrence) is { } ownOccurrence)
            return InvitationAnswers.Read(ownOccurrence.Answer);
        return meeting.FirstOrDefault(record => record.RecurrenceId is null) is { } master
            ? InvitationAnswers.Read(master.Answer)
            : InvitationAnswer.None;
    }

    private static AnswerTarget? Series(StoredCopy first, string master, IEnumerable<StoredCopy> copies)
    {
        // The series is refused outright when the deciding copy may not answer, whatever the other
        // copies allow.
        if (!first.MayAnswer)
            return null;

        // Only copies in the deciding copy's calendar that recur from the same master are
        // gathered, including that copy itself, with ids sorted ascending.
        var ids = copies.Where(copy => copy.CalendarId == first.CalendarId
            && string.Equals(copy.RecurringEventId, master, StringComparison.Ordinal)).Select(copy => copy.EventId).Order().ToList();
        // The posted event id is the master's and RecurringEventId is left null, matching
        // IsSeriesMaster.
        return new AnswerTarget(first.CalendarGoogleId, first.IsPrimaryCalendar, master, RecurringEventId: null, IsSeriesMaster: true, ids);
    }

    /// <summary>
    /// A series copies in the order their headers are decoded: by Id, which is what
    /// Google's response and the fan ride on, so the reading stays visibly the one
    /// instead of inheriting whatever order the calendar table is asked for them in.
    /// </summary>
    private static IOrderedEnumerable<StoredCopy> InAnswerOrder(IEnumerable<StoredCopy> copies) =>
        copies.OrderBy(copy => copy.EventId);
}
