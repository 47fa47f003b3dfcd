/*
 * Who provides an account. The member names reach the interface, so they are part of its contract.
 */
namespace dorlerex.Shared.Data;

/// <summary>An account's provider.</summary>
public enum MailProviderType
{
    Imap = 0,
    Google = 1,
}
