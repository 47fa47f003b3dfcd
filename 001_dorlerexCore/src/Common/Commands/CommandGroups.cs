/*
 * Captions under which commands are grouped, written as German words.
 */
namespace dorlerex.Core.Common.Commands;

public static class CommandGroups
{
	public const string General = "Allgemein";
	public const string Mail = "Mail";
	public const string Navigation = "Navigation";
	public const string View = "Ansicht";
}
