/*
 * Maps between stored account entities, the account service's types and the contract records
 * handed to the interface, in both directions. Going out, ToSummary and ToSettings read a
 * MailAccountEntity and build display records; the summary also takes reach and watch states.
 * Coming in, ToDraft, ToUpdate and the two test builders turn contract forms into the service's
 * requests. The private ToCore overloads do the field-for-field copies the inbound methods share,
 * and ToContract does the reverse for signatures. Every method is static and keeps no state.
 */
using dorlerex.Core.Common.Auth;
using dorlerex.Core.Common.Sync;
using dorlerex.Core.Features.Accounts;
using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Host.Contract;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using AccountSignature = dorlerex.Core.Features.Accounts.AccountSignature;
using AccountUpdate = dorlerex.Core.Features.Accounts.AccountUpdate;
using ImapServerDraft = dorlerex.Core.Features.Accounts.ImapServerDraft;

namespace dorlerex.Host.Mapping;

/// <summary>Turns account machinery into the shapes the seam carries.</summary>
public static class AccountMapper
{
    /// <summary>One account, with the sentence and the dot the shell paints.</summary>
    public static AccountSummary ToSummary(MailAccountEntity account, AccountReachState reach,
        AccountWatchState watch)
    {
        // EmailHint may be null, so "" is used only to compute initials and hue; the summary
        // itself still carries the raw, possibly null, EmailHint.
        var address = account.EmailHint ?? "";
        return new AccountSummary(
            account.Id, account.DisplayName, account.EmailHint,
            WireNames.Of(account.ProviderType),
            WireNames.Of(reach.Reach),
            AccountReachText.For(reach, watch),
            WireNames.Of(watch.Watch),
            AccountReachText.IsDelayed(reach, watch),
            AccountSummaryText.For(account),
            dorlerex.Core.Common.Mail.SenderNames.Initials(address),
            dorlerex.Core.Common.Mail.SenderNames.Hue(address));
    }
    
    /// <summary>An account's settings, for the settings window.</summary>
    /// <remarks>Servers and signature are per account, and a gmail account has none — that is what
    /// <see cref="AccountService.HasOwnServers"/> notices.</remarks>
    public static AccountSettings ToSettings(MailAccountEntity account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // When HasOwnServers is false the settings carry null rather than a block of empty host
        // and port fields.
        var servers = AccountService.HasOwnServers(account)
            ? new ImapServerSettings(account.IncomingHost, account.IncomingPort, account.IncomingUseSsl,
                account.OutgoingHost, account.OutgoingPort, account.OutgoingUseSsl)
            : null;
        // Unlike the summary, the settings turn a null EmailHint into "". The signature is read
        // through AccountSignature.Of and then copied into its contract shape.
        return new AccountSettings(account.DisplayName, account.EmailHint ?? "", ToContract(AccountSignature.Of(account)),
            servers);
    }
    
    /// <summary>A form taken from the client for a by-hand account.</summary>
    public static ImapAccountDraft ToDraft(ImapAccountDraftContract draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Both Signature and Servers go through ToCore, so a draft missing either throws
        // ArgumentNullException instead of reaching the service.
        return new ImapAccountDraft(draft.DisplayName, ToCore(draft.Signature), ToCore(draft.Servers));
    }
    
    /// <summary>What the settings window saved, as the service takes it.</summary>
    public static AccountUpdate ToUpdate(Contract.AccountUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);

        // Servers is optional in an update, and null is passed on as null. Signature is not
        // optional: ToCore throws if it is missing.
        return new AccountUpdate(update.DisplayName, ToCore(update.Signature), update.Servers is { } servers ? ToCore(servers) : null);
    }
    
    /// <summary>The incoming-server form as the account service's connection test takes it.</summary>
    /// <remarks>
    ///     Editing works on a copy, so a password typed but never saved still ticks the test
    ///     through. A gmail account draws its box shut and sends no password at all, and the
    ///     service then keeps the one on file — what the form would have drawn, in one place.
    /// </remarks>
    public static ConnectionTestRequest ToIncomingTest(Contract.ImapServerDraft servers, MailAccountEntity? account)
    {
        ArgumentNullException.ThrowIfNull(servers);

        // With no account, as when adding one, the test runs with no id and with password auth.
        // Otherwise it uses the account's id and auth type. The password is always taken from the
        // form, never from the entity.
        return new ConnectionTestRequest(
            account?.Id,
            account?.AuthType ?? MailAuthType.Imap,
            servers.Address, servers.IncomingHost, servers.IncomingPort, servers.IncomingUseSsl, servers.Password);
    }

    /// <inheritdoc cref="ToIncomingTest"/>
    public static ConnectionTestRequest ToOutgoingTest(Contract.ImapServerDraft servers, MailAccountEntity? account)
    {
        ArgumentNullException.ThrowIfNull(servers);

        // Mirrors the incoming test; only host, port and SSL switch to the outgoing fields, while
        // address and password are shared.
        return new ConnectionTestRequest(
            account?.Id,
            account?.AuthType ?? MailAuthType.Imap,
            servers.Address, servers.OutgoingHost, servers.OutgoingPort, servers.OutgoingUseSsl, servers.Password);
    }

    /// <summary>A test of a server, as the seam answers it.</summary>
    public static ConnectionTestAnswer ToAnswer(ConnectionTest test) =>
        new(test.Reached, ConnectionTestText.For(test));

    /// <summary>An attempted reauthorisation, as the seam answers it.</summary>
    public static ReauthAnswer ToAnswer(ReauthResult result) =>
        new(result.Outcome == Reauth.Renewed,
            // Success stays silent: the warning the app raised clears on its own when the next
            // sync works, and there is nothing to report here.
            result.Outcome == Reauth.Renewed ? "" : ReauthText.For(result));

    /// <summary>Whether a Google client file is usable, as the seam answers it.</summary>
    public static ClientFileAnswer ToAnswer(GoogleClientSecretCheck check) =>
        new(check.Usable, check.Problem, check.Project, check.ClientId);

    /// <summary>
    /// Text falls back to "", so the contract signature never carries a null text.
    /// </summary>
    public static Contract.AccountSignature ToContract(AccountSignature signature)
    {
        ArgumentNullException.ThrowIfNull(signature);

        return new Contract.AccountSignature(signature.Text ?? "", signature.OnReply, signature.OnForward, signature.ExternalOnly);
    }

    /// <summary>
    /// The inbound copy passes Text unchanged, null included, so this pair is not symmetric.
    /// </summary>
    private static AccountSignature ToCore(Contract.AccountSignature signature)
    {
        ArgumentNullException.ThrowIfNull(signature);

        return new AccountSignature(signature.Text, signature.OnReply, signature.OnForward, signature.ExternalOnly);
    }

    /// <summary>
    /// All eight values are positional. Two hosts or two ports swapped here would still compile, so
    /// the order must follow the ImapServerDraft constructor.
    /// </summary>
    private static ImapServerDraft ToCore(Contract.ImapServerDraft servers)
    {
        ArgumentNullException.ThrowIfNull(servers);

        return new ImapServerDraft(servers.Address, servers.IncomingHost, servers.IncomingPort, servers.IncomingUseSsl,
            servers.OutgoingHost, servers.OutgoingPort, servers.OutgoingUseSsl, servers.Password);
    }
}
