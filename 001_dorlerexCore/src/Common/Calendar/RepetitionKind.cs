/*
 * Where an event stands: single, first, or a later repetition.
 */
namespace dorlerex.Core.Common.Calendar;

public enum RepetitionKind
{
	Single,
	First,
	Later
}
