/*
 * How an account signs in: Imap with a stored password, Google through the Google sign-in. Stored
 * as a number.
 */
namespace dorlerex.Shared.Data;

/// <summary>An account's way of signing in.</summary>
public enum MailAuthType
{
    Imap = 0,
    Google = 1,
}
