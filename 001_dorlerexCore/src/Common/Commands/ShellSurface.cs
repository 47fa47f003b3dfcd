/*
 * The main surfaces; anything that is neither mail nor calendar counts as Other.
 */
namespace dorlerex.Core.Common.Commands;

public enum ShellSurface
{
	Other,
	Mail,
	Calendar
}
