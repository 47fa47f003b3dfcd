namespace dorlerex.Core.Features.Mail.Services;

/// <summary>decides whether the calendar follows a folder: only the inbox carries it along.</summary>
public static class CalendarFollowRule
{
    public static bool Follows(MailFolderRole? role) => role is MailFolderRole.Inbox;
}
