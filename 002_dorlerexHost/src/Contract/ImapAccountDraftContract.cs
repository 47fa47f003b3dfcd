/*
 * Groups a new account's display name, signature and server draft into one immutable record.
 */
using dorlerex.Core.Model;
using dorlerex.Host.Contract;

namespace dorlerex.Host.Contract;

public sealed record ImapAccountDraftContract(
    string DisplayName,
    AccountSignature Signature,
    ImapServerDraft Servers);
