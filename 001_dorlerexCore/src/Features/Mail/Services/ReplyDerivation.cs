/*
 * Derives what a reply needs from the newest-first conversation cards. Forward, or a negative
 * selection, fetches only the given placement, which then quotes only itself. Otherwise
 * ConversationReplyRule picks a source index and quote indices. Each needed index is fetched once
 * into a dictionary, and the source and quotes are read back from it.
 */
using MimeKit;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Turns a compose mode and the selected card into the source message and
/// quoted conversation a reply needs.</summary>
public static class ReplyDerivation
{
    /// <summary>Fetches the source message and the quoted messages the reply plan names,
    /// each once.</summary>
    public static async System.Threading.Tasks.Task<DerivedReply> FromAsync(
        ComposeMode mode,
        System.Collections.Generic.IReadOnlyList<ReplyCard> newestFirst, int selected, int placementId,
        System.Collections.Generic.IReadOnlyCollection<string> ownAddresses,
        System.Func<int, System.Threading.CancellationToken, System.Threading.Tasks.Task<MimeMessage>> fetch,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Forward keeps the whole chain on its own: an untracked message is its own source.
        if (mode == ComposeMode.Forward || selected < 0)
        {
            return new DerivedReply(ReplySource.Single(await fetch(placementId, cancellationToken)), placementId);
        }

        // The rule sees only the candidates, so the indices it returns point back into
        // newestFirst.
        var plan = ConversationReplyRule.For(
            [.. System.Linq.Enumerable.Select(newestFirst, card => card.Candidate)], selected, ownAddresses);
        var messages = new System.Collections.Generic.Dictionary<int, MimeMessage>();

        // Append then Distinct fetches the source only once, even when it is also quoted. For
        // example, quotes [0, 1] with source 1 fetch indices 0 and 1. Each fetch is awaited before
        // the next one starts.
        foreach (var index in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Append(plan.QuoteIndices, plan.SourceIndex)))
        {
            messages[index] = await fetch(newestFirst[index].PlacementId, cancellationToken);
        }

        var source = messages[plan.SourceIndex];
        // Quotes keep the plan's order, not the order they were fetched in.
        System.Collections.Generic.IReadOnlyList<MimeMessage> quoted = [.. System.Linq.Enumerable.Select(plan.QuoteIndices, index => messages[index])];
        // The placement id returned is the source card's, not the placementId argument.
        return new DerivedReply(new ReplySource(source, quoted, plan.SourceIsOwn), newestFirst[plan.SourceIndex].PlacementId);
    }
}

/// <summary>The message a reply answers, the conversation above it, and whether the source
/// was your own sent message.</summary>
public sealed record ReplySource(
    MimeMessage Message, System.Collections.Generic.IReadOnlyList<MimeMessage> Quoted, bool IsOwn)
{
    /// <summary>A single message quoting only itself, as forward and untracked paths build.</summary>
    public static ReplySource Single(MimeMessage message) => new(message, [message], false);
}
