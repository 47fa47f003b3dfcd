/*
 * The rule the local search rests on: a query's words become one FTS5 MATCH text, free text over
 * every column and each filter within its own column, the last word of each as a prefix; the
 * server is asked for the days the query names.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Search;
using MailKit.Search;

public sealed class MailSearchQueryTests
{
    [Fact]
    public void MatchAimsEachFilterAtItsColumn()
    {
        var query = new MailSearchQuery("mark cass", "anna", null, "Rechnung", null, null, null, null, MailFilter.All);

        Assert.Equal(
            "(\"mark\" AND \"cass\"*) AND (Sender : (\"anna\"*)) AND (Subject : (\"Rechnung\"*))",
            query.Match());
    }

    [Fact]
    public void MatchIsNullWithoutWords()
    {
        var query = new MailSearchQuery(null, null, null, null, DateTimeOffset.Now, null, null, null, MailFilter.All);

        Assert.Null(query.Match());
    }

    [Fact]
    public void ServerSearchEndsBeforeTheUntilDayOfItsOwnZone()
    {
        var until = new DateTimeOffset(2025, 2, 15, 0, 0, 0, TimeSpan.FromHours(1));
        var query = new MailSearchQuery(null, null, null, null, null, until, null, null, MailFilter.All);

        Assert.Equal(new DateTime(2025, 2, 15), Assert.IsType<DateSearchQuery>(ImapSearchTerms.For(query)).Date);
    }
}
