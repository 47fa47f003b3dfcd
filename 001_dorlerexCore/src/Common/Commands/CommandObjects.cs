/*
 * Object words are lower-case German nouns, some with umlauts such as tastaturkürzel and über, so
 * matching typed input against them has to handle non-ASCII letters. Filter is spelled the same as
 * the filter parameter key.
 */
namespace dorlerex.Core.Common.Commands;

/// <summary>The object words a command line names its commands' targets with.</summary>
public static class CommandObjects
{
	public const string Mail = "mail";
	public const string Folder = "ordner";
	/// <summary>
	/// alle names every message rather than a single mail.
	/// </summary>
	public const string AllMessages = "alle";
	public const string Trash = "papierkorb";
	public const string Filter = "filter";
	public const string ConversationView = "konversationsanzeige";
	public const string Account = "konto";
	public const string Sender = "absender";
	public const string Server = "server";
	public const string Settings = "einstellungen";
	public const string Shortcuts = "tastaturkürzel";
	/// <summary>
	/// ordnerleiste and seitenbereich name the two side panels.
	/// </summary>
	public const string Sidebar = "ordnerleiste";
	public const string SidePanel = "seitenbereich";
	public const string Calendar = "kalender";
	public const string MailView = "mailansicht";
	public const string Theme = "thema";
	public const string DataFolder = "datenordner";
	public const string Log = "log";
	public const string About = "über";
	public const string Window = "fenster";
	public const string Program = "programm";
	public const string Macro = "makro";
}
