/*
 * Holds the details for one server login; Password stays null for OAuth2 accounts.
 */
using dorlerex.Shared.Data;

namespace dorlerex.Core.Common.Mail;

public sealed record MailLogin(
    string Host,
    int Port,
    bool UseSsl,
    string Email,
    MailAuthType Auth,
    string? Password);
