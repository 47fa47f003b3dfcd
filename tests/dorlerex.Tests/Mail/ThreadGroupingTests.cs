/*
 * The rule threading rests on: a reply that carries its original's token joins the original's
 * group, and the group leads to the stored thread that token is linked to; a message sharing no
 * token stays apart.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Features.Mail.Services;

public sealed class ThreadGroupingTests
{
    [Fact]
    public void FoldsAReplyIntoItsThread()
    {
        IReadOnlyList<IReadOnlyList<string>> batch =
        [
            ["<original@x>"],
            ["<other@y>"],
            ["<reply@x>", "<original@x>"],
        ];
        var stored = new Dictionary<string, int>(StringComparer.Ordinal) { ["<original@x>"] = 7 };

        IReadOnlyList<ThreadGroup> plan = ThreadGrouping.Plan(batch, stored);

        Assert.Equal(2, plan.Count);
        Assert.Equal([0, 2], plan[0].Members);
        Assert.Equal(["<original@x>", "<reply@x>"], plan[0].Tokens);
        Assert.Equal([7], plan[0].ExistingThreadIds);
        Assert.Equal([1], plan[1].Members);
        Assert.Empty(plan[1].ExistingThreadIds);
    }
}
