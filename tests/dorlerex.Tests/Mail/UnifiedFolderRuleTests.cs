/*
 * The rule the all-accounts sidebar rests on: one unified folder per role the accounts hold, in
 * role order, badged with what that role's folders show together; ordinary folders get none.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Features.Mail.Services;

public sealed class UnifiedFolderRuleTests
{
    [Fact]
    public void OneEntryPerRoleAcrossTwoAccounts()
    {
        MailFolderInfo[] folders =
        [
            new(1, 10, MailFolderRole.Inbox, "INBOX", "INBOX", null, false, Unread: 2, Total: 9),
            new(1, 11, MailFolderRole.Drafts, "Drafts", "Drafts", null, false, Unread: 0, Total: 3),
            new(1, 12, MailFolderRole.Folder, "Projekte", "Projekte", null, false, Unread: 5, Total: 5),
            new(2, 20, MailFolderRole.Trash, "Trash", "Trash", null, false, Unread: 1, Total: 4),
            new(2, 21, MailFolderRole.Inbox, "INBOX", "INBOX", null, false, Unread: 4, Total: 8),
        ];

        List<UnifiedFolderEntry> entries = [.. UnifiedFolderRule.Of(folders)];

        Assert.Equal(
            [
                new UnifiedFolderEntry(MailFolderRole.Inbox, "Posteingang", 6),
                new UnifiedFolderEntry(MailFolderRole.Drafts, "Entwürfe", 3),
                new UnifiedFolderEntry(MailFolderRole.Trash, "Papierkorb", 1),
            ],
            entries);
    }
}
