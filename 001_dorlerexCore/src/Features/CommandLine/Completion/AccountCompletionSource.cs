/*
 * Builds account completions from the account service on every call, with no caching. Each account
 * becomes a row of inserted word, shown name and detail. For the account kind, a unified entry is
 * placed first. Rows are kept when the typed prefix appears anywhere in the name or detail,
 * ignoring case. An empty prefix keeps them all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using dorlerex.Core.Features.Accounts.Services;
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>
/// Account identifiers, matched on the account's name or address hint.
/// </summary>
/// <param name="accounts">Source of the account list.</param>
/// <param name="kind">Which parameter it serves; account filters add the unified identifier.</param>
public sealed class AccountCompletionSource(AccountService accounts, CommandValueKind kind) : ICompletionSource
{
    /// <summary>The unified inbox identifier, accepted by account filters.</summary>
    public const string Unified = "alle";

    /// <inheritdoc />
    public CommandValueKind Kind { get; } = kind;

    /// <inheritdoc />
    public async Task<IReadOnlyList<CommandCompletion>> GetAsync(string prefix, CancellationToken cancellationToken)
    {
        // Every call reads the full account list, so new or removed accounts show up on the next
        // keystroke.
        var enumerable = await accounts.GetAccountsAsync(cancellationToken);
        // The inserted word is the numeric id in invariant form, so the current culture cannot
        // change its digits. A missing address hint becomes an empty string so the Contains filter
        // below never sees null.
        IEnumerable<(string Word, string Name, string Detail)> rows = enumerable.Select(
            account => (
                account.Id.ToString(CultureInfo.InvariantCulture),
                account.DisplayName,
                account.EmailHint ?? ""));
        // Only the Account kind gets the unified row, and Prepend keeps it at the top. Its detail
        // is empty, so it survives filtering only on an empty prefix or a prefix found in its
        // name, such as "kont".
        if (Kind == CommandValueKind.Account)
            rows = rows.Prepend((Unified, "Alle Konten", ""));

        List<CommandCompletion> result = [];
        // Matching is by substring, not prefix: "mail" keeps any account whose name or hint
        // contains it anywhere. Every row shares the "Navigation" group.
        result.AddRange(rows
            .Where(row => prefix.Length is 0
                || row.Name.Contains(prefix, StringComparison.OrdinalIgnoreCase)
                || row.Detail.Contains(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(row => new CommandCompletion(row.Word, row.Name, row.Detail, "Navigation")));
        return result;
    }
}
