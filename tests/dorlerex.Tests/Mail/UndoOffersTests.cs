/*
 * The rule undo rests on: with no number given, the newest move not yet taken back is the one
 * taken back, and with none to take back the answer says so. Runs the real offers over the real
 * trail of moves; taking a move back is the service's, which needs nothing else when there is
 * none.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Features.Mail.Services;

public sealed class UndoOffersTests
{
    [Fact]
    public async Task TakeBack_WithoutNumber_TakesTheNewestMove()
    {
        var moves = new TakenBackMoves();
        var taken = new List<RecentMove?>();
        var offers = new UndoOffers(moves, (move, _) =>
        {
            taken.Add(move);
            move?.Spend();
            return Task.FromResult("zurückgelegt");
        });

        var older = offers.Offer(new MailMoveOutcome([new MovedFrom(1, 10, 1)]));
        var newer = offers.Offer(new MailMoveOutcome([new MovedFrom(2, 10, 1)]));

        Assert.Equal("zurückgelegt", await offers.TakeBackAsync(null));
        Assert.Equal("zurückgelegt", await offers.TakeBackAsync(null));
        Assert.Equal([newer, older], taken);
        Assert.Null(offers.Offer(MailMoveOutcome.Nothing));
    }

    [Fact]
    public async Task TakeBack_WithNoMove_SaysThereIsNothing()
    {
        var moves = new TakenBackMoves();
        var offers = new UndoOffers(moves, new MoveUndoService(null!, moves, null!).TakeBackAsync);

        Assert.Equal("Nichts zum Rückgängigmachen.", await offers.TakeBackAsync(null));
        Assert.Equal("Nichts zum Rückgängigmachen.", await offers.TakeBackAsync(3));
    }
}
