/*
 * The sanitising that reading a message rests on: what could run or fetch on its own is dropped,
 * while remote images (a consent matter) and hidden elements are left for their own rules.
 */
namespace dorlerex.Tests.Html;

using dorlerex.HtmlDocuments;

public class HtmlSanitiserTests
{
    [Fact]
    public async Task Clean_DropsScriptAndHandlers_KeepsRemoteImageAndHiddenElement()
    {
        var document = await HtmlDocumentLoader.LoadAsync(
            "<html><body><p onclick=\"steal()\">Hello</p><script>alert(1)</script>" +
            "<a href=\" java\tscript:alert(2)\">link</a>" +
            "<img src=\"https://tracker.example/pixel.png\">" +
            "<div style=\"display:none\" id=\"hidden\">secret</div></body></html>");

        var report = HtmlSanitiser.Clean(document);
        var html = HtmlDocumentLoader.ToHtml(document);

        Assert.Empty(document.QuerySelectorAll("script"));
        Assert.DoesNotContain("onclick", html);
        Assert.Null(document.QuerySelector("a")!.GetAttribute("href"));
        Assert.Equal(1, report.CountOf("script"));
        Assert.Equal(3, report.Total);
        Assert.NotNull(document.QuerySelector("img[src='https://tracker.example/pixel.png']"));
        Assert.NotNull(document.QuerySelector("#hidden"));
        Assert.Equal(["https://tracker.example/pixel.png"], RemoteResources.Find(document).Urls);
    }
}
