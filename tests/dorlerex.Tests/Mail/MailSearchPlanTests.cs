/*
 * The rule the search list rests on: a typed line is read into a query by its filter words, with
 * dates as midnights and the query written back as the line, and a line with a date nobody can
 * read is refused with a sentence instead.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Search;
using dorlerex.Core.Features.Mail.Services;

public sealed class MailSearchPlanTests
{
    [Fact]
    public void ReadsFilterWordsAndDatesOfATypedLine()
    {
        MailSearchPlan plan = MailSearchPlan.For(
            "from:anna subject:Rechnung since:01.02.2025 before:15.02.2025 miete", [], 3, MailFilter.Unread);

        var run = Assert.IsType<MailSearchPlan.Run>(plan);
        MailSearchQuery query = run.Query;
        Assert.Equal("anna", query.From);
        Assert.Equal("Rechnung", query.Subject);
        Assert.Equal("miete", query.Text);
        Assert.Equal(new DateTime(2025, 2, 1), query.Since!.Value.DateTime);
        Assert.Equal(new DateTime(2025, 2, 15), query.Until!.Value.DateTime);
        Assert.Equal(3, query.AccountId);
        Assert.Equal(MailFilter.Unread, query.Chip);
        Assert.Equal(new MailListScope.Account(3, MailFolderRole.Inbox), query.Scope);
        Assert.Equal("von:anna betreff:Rechnung nach:01.02.2025 vor:15.02.2025 miete", run.Line);
    }

    [Fact]
    public void RefusesALineWithAnUnreadableDate()
    {
        MailSearchPlan plan = MailSearchPlan.For("seit:irgendwann rechnung", [], null, MailFilter.All);

        var refused = Assert.IsType<MailSearchPlan.Refused>(plan);
        Assert.Contains("irgendwann", refused.Sentence);
    }
}
