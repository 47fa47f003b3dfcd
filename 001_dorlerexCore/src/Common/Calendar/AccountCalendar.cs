namespace dorlerex.Core.Common.Calendar;

/// <summary>One Google calendar an account can write to. The account’s primary
/// calendar arrives with ’IsPrimary’ set; others carry ’false’.</summary>
/// <param name="GoogleId">The id Google stores for the calendar.</param>
/// <param name="IsPrimary">Whether this is the account’s primary calendar.</param>
public sealed record AccountCalendar(string GoogleId, bool IsPrimary);
