/*
 * Holds an account's signature text and its reply, forward and external-only switches, read from
 * the account record and written back to it.
 */
using dorlerex.Shared.Data.Entities;

namespace dorlerex.Core.Features.Accounts;

// The signature a person writes for an account, apart from how it is stored.
public sealed record AccountSignature(
    string? Text,
    bool OnReply,
    bool OnForward,
    bool ExternalOnly)
{
    public const int MaxLength = 4000;

    /// <summary>
    /// The positional Text value is checked here, and the init accessor checks values set through
    /// with, so no instance holds text longer than 4000 characters.
    /// </summary>
    private readonly string? m_text = Checked(Text);

    public string? Text
    {
        get => m_text;
        init => m_text = Checked(value);
    }

    /// <summary>
    /// Takes the defaults that a fresh account record carries.
    /// </summary>
    public static AccountSignature ForNewAccount() => Of(new MailAccountEntity());

    public static AccountSignature Of(MailAccountEntity account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return new(account.Signature, account.SignatureOnReply, account.SignatureOnForward, account.SignatureExternalOnly);
    }

    public void WriteTo(MailAccountEntity account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Blank or whitespace-only text is stored as no signature.
        account.Signature = string.IsNullOrWhiteSpace(Text) ? null : Text;
        account.SignatureOnReply = OnReply;
        account.SignatureOnForward = OnForward;
        account.SignatureExternalOnly = ExternalOnly;
    }

    private static string? Checked(string? text)
    {
        if (text != null && text.Length > MaxLength)
            throw new ArgumentException($"Die Signatur darf höchstens {MaxLength} Zeichen lang sein.", nameof(text));
        return text;
    }
}
