/*
 * Parameter keys are short strings whose text can differ from the constant's name: SettingsSection
 * is "section" and WindowSize is "size". Three keys concern folders.
 */
namespace dorlerex.Core.Common.Commands;

/// <summary>The parameter names the application's commands take.</summary>
public static class AppCommandKeys
{
	public const string Folder = "folder";
	public const string FolderParent = "folderParent";
	public const string FolderName = "folderName";
	public const string From = "from";
	public const string To = "to";
	public const string Cc = "cc";
	public const string Bcc = "bcc";
	public const string Subject = "subject";
	public const string Filter = "filter";
	public const string Account = "account";
	public const string Sender = "sender";
	public const string SettingsSection = "section";
	public const string WindowSize = "size";
	public const string Name = "name";
}
