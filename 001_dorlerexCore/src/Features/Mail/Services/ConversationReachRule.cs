/*
 * Works out how much mail a conversation reaches from the folder it is opened from, then uses that
 * reach to decide message by message what is shown.
 */
namespace dorlerex.Core.Features.Mail.Services;
/// <summary>Which mail a conversation claims once it is loaded.</summary>
public static class ConversationReachRule
{
/// <summary>
/// All Mail overrides the role; any role not listed falls to ItsOwnAndSent.
/// </summary>
public static ConversationReach Of(MailFolderRole role, bool isAllMail) =>
    isAllMail ? ConversationReach.Everything : role switch
    {
        MailFolderRole.Inbox => ConversationReach.EverythingButTrashAndJunk,
        MailFolderRole.Sent or MailFolderRole.Drafts or MailFolderRole.Junk or MailFolderRole.Trash => ConversationReach.ItsOwn,
        _ => ConversationReach.ItsOwnAndSent,
    };

/// <summary>
/// Ungrouped lists show only same-folder messages; grouped lists follow the reach, so ItsOwnAndSent
/// also shows a Sent message from another folder.
/// </summary>
public static bool Shows(ConversationReach reach, bool grouped, bool isTheSameFolder, bool isSent) =>
    grouped && reach switch
    {
        ConversationReach.Everything or ConversationReach.EverythingButTrashAndJunk => true,
        ConversationReach.ItsOwn => isTheSameFolder,
        _ => isTheSameFolder || isSent,
    } || !grouped && isTheSameFolder;
}
