/*
 * Offers the moves the action service makes for taking back, and takes one back when asked: the
 * one named by its number, or the newest not yet taken back when no number is given. The taking
 * back itself is the delegate handed in, which also answers when there is no move to take back.
 */
namespace dorlerex.Core.Features.Mail.Services;

/// <summary>Which move an undo takes back.</summary>
public sealed class UndoOffers
{
    private readonly TakenBackMoves m_moves;
    private readonly Func<RecentMove?, CancellationToken, Task<string>> m_takeBack;

    public UndoOffers(TakenBackMoves moves, Func<RecentMove?, CancellationToken, Task<string>> takeBack)
    {
        m_moves = moves;
        m_takeBack = takeBack;
    }

    /// <summary>Keeps a move that went through for taking back; null when it cannot be taken back.</summary>
    public RecentMove? Offer(MailMoveOutcome outcome) => m_moves.Remember(outcome);

    /// <summary>
    /// Takes back the move numbered <paramref name="undoId"/>, or the newest unspent one when it is null, and
    /// answers with the sentence the taking back said. A number no kept move has takes back nothing.
    /// </summary>
    public Task<string> TakeBackAsync(int? undoId, CancellationToken cancellationToken = default)
    {
        var move = undoId is { } id ? m_moves.Find(id) : m_moves.Newest();
        return m_takeBack(move, cancellationToken);
    }
}
