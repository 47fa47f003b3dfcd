using System.Collections.Generic;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
///     The anchor of an invitation's series paths, as that owner's copy of it stood when its
///     mail arrived: the account and calendar that hold it, the recurring event and the
///     meeting it belongs to, and the events already stored for it.
/// </summary>
public sealed record FollowingSeries(
    string AccountEmail,
    IReadOnlyCollection<string> ReaderAddresses,
    string CalendarGoogleId,
    bool IsPrimaryCalendar,
    string? RecurringEventId,
    string PressedGoogleId,
    MeetingKey Key,
    IReadOnlyDictionary<string, int> StoredEventIds);
