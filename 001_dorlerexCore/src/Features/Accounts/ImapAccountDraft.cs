/*
 * Display name, signature and server settings entered for an IMAP account.
 */
namespace dorlerex.Core.Features.Accounts;

public sealed record ImapAccountDraft(
    string DisplayName,
    AccountSignature Signature,
    ImapServerDraft Servers);
