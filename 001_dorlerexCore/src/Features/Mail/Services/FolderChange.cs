/*
 * One result per compared aspect of a folder; Unchanged is the zero value.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>What a comparison with what the server has to say settled about one aspect of a folder.</summary>
public enum FolderChange
{
	Unchanged,
	NotAnswered,
	/// <summary>The folder's first ever sync: there is nothing local to compare against.</summary>
	NeverSynced,
	/// <summary>The server offers no modification sequence.</summary>
	NoModSeq,
	/// <summary>The UID validity is different — every UID recorded is meaningless.</summary>
	UidValidity,
	/// <summary>
	/// The remaining values name the aspect that differed: next UID, message count, modification
	/// sequence or unread count.
	/// </summary>
	UidNext,
	Count,
	ModSeq,
	Unread,
}
