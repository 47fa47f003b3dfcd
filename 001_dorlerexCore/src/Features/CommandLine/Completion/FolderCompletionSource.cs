/*
 * Completes folders by fetching the account's folder list on every call. The list is turned into
 * addressable folders, and AddressableFolders.Matching keeps the ones that fit the prefix. No
 * result is kept between calls.
 */
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Core.Features.Mail.Services;

namespace dorlerex.Core.Features.CommandLine.Completion;

/// <summary>
/// Completes the account's folders. Enumerated fresh each time: the folder list changes under the editor, so nothing is
/// frozen at startup.
/// </summary>
public sealed class FolderCompletionSource(MailFolderQuery folders) : ICompletionSource
{
    public CommandValueKind Kind => CommandValueKind.Folder;

    public async Task<IReadOnlyList<CommandCompletion>> GetAsync(string prefix, CancellationToken cancellationToken)
    {
        // The fetch is awaited afresh each time with the caller's cancellation token, so a
        // cancelled request stops here before any matching.
        IReadOnlyList<AddressableFolder> all = AddressableFolders.From(await folders.GetFoldersAsync(cancellationToken));

        List<CommandCompletion> candidates = [];
        // A folder without a detail of its own shows "Ordner" instead.
        candidates.AddRange(AddressableFolders.Matching(all, prefix)
            .Select(folder => new CommandCompletion(folder.Value, folder.Label, folder.Detail ?? "Ordner", "Navigation", "IconFolder", null, true, "")));

        return [.. candidates];
    }
}
