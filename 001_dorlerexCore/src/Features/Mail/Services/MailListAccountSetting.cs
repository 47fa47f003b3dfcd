/*
 * Stores the list's account under one integer setting, writing null as 0 and reading any value of
 * 0 or below back as null.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// Which account's list the reader opens - the stored id, or null for every account.
/// Zero or less stands for every account.
/// </summary>
public static class MailListAccountSetting
{
    private const int EveryAccount = 0;

    /// <summary>The account the list opens - null for every account.</summary>
    public static int? Read(Common.Settings.ISettingsStore settings)
    {
        int stored = settings.GetInt("mail.list.account", EveryAccount);

        // A stored 7 reads as 7, while a stored 0 or -3 reads as null, meaning every account.
        return stored > EveryAccount ? stored : null;
    }

    /// <summary>Remembers the account the list opens - null, every account.</summary>
    public static void Write(Common.Settings.ISettingsStore settings, int? accountId) =>
        settings.SetInt("mail.list.account", accountId ?? EveryAccount);
}
