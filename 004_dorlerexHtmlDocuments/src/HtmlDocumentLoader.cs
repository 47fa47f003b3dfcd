namespace dorlerex.HtmlDocuments;

using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Html.Dom;
using AngleSharp.Io;

public static class HtmlDocumentLoader
{
    private const string TextIsAlreadyDecoded = "text/html; charset=utf-8";

    public static IConfiguration Configuration { get; } = AngleSharp.Configuration.Default;

    public static Task<IHtmlDocument> LoadAsync(string? html, CancellationToken cancellationToken = default)
    {
        return LoadAsync(html, Configuration, cancellationToken);
    }

    public static async Task<IHtmlDocument> LoadAsync(
        string? html, IConfiguration configuration, CancellationToken cancellationToken = default)
    {
        var context = BrowsingContext.New(configuration);
        return (IHtmlDocument)await context.OpenAsync(request =>
        {
            request.Content(html ?? string.Empty);
            // The text is already a string; it must not be read again to guess
            // a charset.
            request.Header("Content-Type", TextIsAlreadyDecoded);
        }, cancellationToken);
    }

    /// <summary>
    ///     What to hand back to a client.
    /// </summary>
    /// <remarks>
    ///     We start from the <c>&lt;html&gt;</c> element and not the document,
    ///     because AngleSharp would otherwise fill in a <c>DOCTYPE</c> that was
    ///     never in the mail.
    /// </remarks>
    public static string ToHtml(AngleSharp.Dom.IDocument document)
    {
        return document.DocumentElement?.OuterHtml ?? string.Empty;
    }
}
