/*
 * Six special roles plus Folder; Inbox is the zero value.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// A folder's role.
/// </summary>
public enum MailFolderRole
{
	Inbox,
	Sent,
	Drafts,
	Archive,
	Junk,
	Trash,
	Folder,
}
