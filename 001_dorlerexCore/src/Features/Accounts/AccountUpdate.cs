namespace dorlerex.Core.Features.Accounts;

// What a person changes about an existing account. The address, the user name
// and any OAuth sign-in make up a different account instead, so they are not
// here.
public sealed record AccountUpdate(
    string DisplayName,
    AccountSignature Signature,
    ImapServerDraft Servers);
