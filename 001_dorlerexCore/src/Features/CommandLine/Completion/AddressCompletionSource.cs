/*
 * Turns address book matches into recipient completions. The address is inserted and the person's
 * name is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using dorlerex.Core.Features.Contacts.Completion;
using dorlerex.Core.Features.CommandLine.Registry;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>Recipient completion, so the command bar writes a message as fluently as the mail editor.</summary>
public sealed class AddressCompletionSource(AddressBookSource book) : ICompletionSource
{
    /// <summary>
    /// Caps how many people the address book is asked for on each keystroke.
    /// </summary>
    private const int Take = 12;

    /// <inheritdoc />
    public CommandValueKind Kind => CommandValueKind.Address;

    /// <inheritdoc />
    public async Task<IReadOnlyList<CommandCompletion>> GetAsync(string prefix, CancellationToken cancellationToken)
    {
        // Prefix matching and ordering happen inside the address book, and its order is kept as
        // is.
        var people = await book.MatchingAsync(prefix, Take, cancellationToken);
        List<CommandCompletion> result = [];
        // The address fills both the inserted word and the title, with the name as the display.
        // All rows go to the "Mail" group.
        result.AddRange(people.Select(
            person => new CommandCompletion(person.Address, person.Name, person.Address, "Mail")));
        return result;
    }
}
