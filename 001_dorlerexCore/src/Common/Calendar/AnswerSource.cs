/*
 * Who an answer came from: nobody, the organiser, or the reader.
 */
namespace dorlerex.Core.Common.Calendar;

public enum AnswerSource
{
	None,
	Organiser,
	Reader
}
