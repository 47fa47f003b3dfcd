namespace dorlerex.Core.Features.Accounts.Services;

using dorlerex.Shared.Data;

/// <summary>
/// One proposed server to test: everything the account form currently holds, whether the
/// user typed it or chose it from the list. It is not a saved account. <paramref name="AccountId" />
/// is set only for an existing account, whose saved password is then available to the test.
/// </summary>
public sealed record ConnectionTestRequest(
    int? AccountId,
    MailAuthType Auth,
    string Email,
    string Host,
    int Port,
    bool UseSsl,
    string TypedPassword);
