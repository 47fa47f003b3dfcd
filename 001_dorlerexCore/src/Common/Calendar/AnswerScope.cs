/*
 * Ordered from narrowest to widest: occurrence, following ones, whole series.
 */
namespace dorlerex.Core.Common.Calendar;

/// <summary>Which occurrences of a recurring event an answer covers.</summary>
public enum AnswerScope
{
	Occurrence,
	Following,
	Series
}
