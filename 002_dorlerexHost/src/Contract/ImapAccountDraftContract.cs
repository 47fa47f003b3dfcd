/*
 * Groups a new account's display name, signature and server draft into one immutable record.
 */
using dorlerex.Host.Contract;

namespace dorlerex.Host.Contract;

public sealed record ImapAccountDraftContract(
    string DisplayName,
    AccountSignature Signature,
    ImapServerDraft Servers);
