/*
 * Combines the user's conversation preference with the folder role of the list. Callers pass in a
 * preference they have already resolved.
 */
namespace dorlerex.Core.Features.Mail.Services;

using dorlerex.Shared.Data;

/// <summary>Decides whether a list is grouped into conversations: only when the preference is on
/// and the list is not the drafts folder.</summary>
public static class ConversationGroupingRule
{
    public static bool Applies(MailListScope scope, bool preference) => preference && scope.Role != MailFolderRole.Drafts;
}
