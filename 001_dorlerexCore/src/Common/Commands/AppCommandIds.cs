/*
 * Central list of command identifiers as string constants, each made of a dotted area prefix and
 * an action name. The prefix groups them: shell for window and program commands, mail for message
 * and folder work, and commandBar for the command line itself. Because they are const, their
 * values are compiled into every piece of code that uses them.
 */
namespace dorlerex.Core.Common.Commands;

public static class AppCommandIds
{
	/// <summary>
	/// Shell commands: panels, theme, views, files, window and program lifetime.
	/// </summary>
	public const string ToggleSidebar = "shell.toggleSidebar";
	public const string ToggleCalendar = "shell.toggleCalendar";
	public const string ToggleTheme = "shell.toggleTheme";
	public const string ShowShortcuts = "shell.showShortcuts";
	public const string OpenSettings = "shell.openSettings";
	public const string ShowMail = "shell.showMail";
	public const string ShowCalendar = "shell.showCalendar";
	public const string ShowTasks = "shell.showTasks";
	public const string ShowAbout = "shell.about";
	public const string OpenDataFolder = "shell.dataFolder";
	public const string OpenLogFile = "shell.logFile";
	public const string CloseWindow = "shell.closeWindow";
	public const string Minimise = "shell.minimise";
	public const string Quit = "shell.quit";
	public const string Restart = "shell.restart";
	/// <summary>
	/// Mail commands. The text after the dot does not always match the constant's name; CloseMail
	/// is mail.discard and MoveTo is mail.move.
	/// </summary>
	public const string NewMail = "mail.new";
	public const string Sync = "mail.sync";
	public const string Reply = "mail.reply";
	public const string ReplyAll = "mail.replyAll";
	public const string Forward = "mail.forward";
	public const string ForwardAsAttachment = "mail.forwardAsAttachment";
	public const string Send = "mail.send";
	public const string ToggleRead = "mail.toggleRead";
	public const string ToggleFlag = "mail.toggleFlag";
	public const string ReadAll = "mail.readAll";
	public const string EmptyTrash = "mail.emptyTrash";
	public const string Delete = "mail.delete";
	public const string UndoMove = "mail.undoMove";
	public const string Archive = "mail.archive";
	public const string OpenFolder = "mail.openFolder";
	public const string MoveTo = "mail.move";
	public const string NextMessage = "mail.next";
	public const string PreviousMessage = "mail.previous";
	public const string EditDraft = "mail.editDraft";
	public const string SaveDraft = "mail.saveDraft";
	public const string CloseMail = "mail.discard";
	public const string ToggleConversations = "mail.toggleConversations";
	public const string LoadMore = "mail.loadMore";
	public const string AskServer = "mail.askServer";
	public const string SetFilter = "mail.setFilter";
	public const string SetAccount = "mail.setAccount";
	public const string SetSender = "mail.setSender";
	public const string Export = "mail.export";
	/// <summary>
	/// Folder management shares the mail prefix and folds the verb into one camel-case word.
	/// </summary>
	public const string FolderCreate = "mail.folderCreate";
	public const string FolderRename = "mail.folderRename";
	public const string FolderMove = "mail.folderMove";
	public const string FolderDelete = "mail.folderDelete";
	/// <summary>
	/// Command-bar commands, including saving and recording macros.
	/// </summary>
	public const string OpenCommandBar = "commandBar.open";
	public const string OpenSearch = "commandBar.search";
	public const string SaveMacro = "commandBar.saveMacro";
	public const string RecordMacro = "commandBar.recordMacro";
}
