/*
 * Derives one password key per account id; for example, 7 gives "imap-password-7".
 */
namespace dorlerex.Core.Common.Auth;

public static class AccountSecrets
{
    public static string PasswordKey(int accountId) => $"imap-password-{accountId}";
}
