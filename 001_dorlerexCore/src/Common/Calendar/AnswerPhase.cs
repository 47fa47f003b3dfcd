/*
 * States an answer can be in: applied, confirmed, rolled back.
 */
namespace dorlerex.Core.Common.Calendar;

public enum AnswerPhase
{
	Applied,
	Confirmed,
	RolledBack
}
