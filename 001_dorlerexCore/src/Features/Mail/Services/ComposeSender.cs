/*
 * Maps a stored mail account to a sender entry the compose window lists, naming it by address hint
 * or display name and carrying its signature text.
 */
using dorlerex.Core.Features.Accounts;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// One account the window can send from: its number, the address the picker names, and the signature the
/// composer offers a fresh message to use.
/// </summary>
public sealed record ComposeSender(int AccountId, string Address, string Signature)
{
    /// <summary>
    /// The account's address hint, or its display name when it has none.
    /// </summary>
    public static string AddressOf(Shared.Data.Entities.MailAccountEntity account) => account.EmailHint ?? account.DisplayName;

    /// <summary>
    /// An account without signature text offers an empty string, never null.
    /// </summary>
    public static ComposeSender Of(Shared.Data.Entities.MailAccountEntity account) =>
        new(account.Id, AddressOf(account), AccountSignature.Of(account).Text ?? string.Empty);
}
