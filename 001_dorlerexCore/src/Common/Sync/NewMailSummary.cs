/*
 * The new mail one or more sync passes brought in: every message worth ringing for, with the
 * account, folder and UID a tap on the notification opens. Summaries of several passes are joined
 * with Plus; None stands for a pass that brought in nothing new.
 */
namespace dorlerex.Core.Common.Sync;

/// <summary>What arrived that is news.</summary>
/// <param name="Messages">The new messages, in the order they arrived.</param>
public sealed record NewMailSummary(IReadOnlyList<NewMailSummary.Message> Messages)
{
    /// <summary>Nothing new.</summary>
    public static NewMailSummary None { get; } = new([]);

    /// <summary>How many new messages there are.</summary>
    public int Count => Messages.Count;

    /// <summary>This summary's messages followed by <paramref name="other"/>'s.</summary>
    public NewMailSummary Plus(NewMailSummary other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Joining with an empty summary keeps the other one as it is.
        return other.Count == 0 ? this : Count == 0 ? other : new([.. Messages, .. other.Messages]);
    }

    /// <summary>One new message and where it lies.</summary>
    public sealed record Message(int AccountId, int FolderId, long Uid, string? Sender, string? Subject);
}
