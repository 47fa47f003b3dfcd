/*
 * The rule the local search rests on: a query's words become one FTS5 MATCH text, free text over
 * every column and each filter within its own column, the last word of each as a prefix.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Search;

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
}
