/*
 * German status sentences for searching on the server. ServerRow picks one by
 * MailServerSearchState: Running reuses ServerRunning, and Answered words the count, with 0 as
 * nothing further, 1 in the singular and 3 as "3 weitere Treffer vom Server.". Failed offers a
 * retry, and any other state falls back to the label that starts a server search.
 */
namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// The sentences the search shows about asking the server.
/// </summary>
public static class MailSearchWords
{
    public const string ServerRunning = "Auf dem Server wird gesucht...";

    /// <summary>
    /// Shown when the server could not be asked at all.
    /// </summary>
    public const string ServerSearchFailed = "Die Suche auf dem Server ist fehlgeschlagen";

    /// <summary>
    /// The strip's words for a server answer, or what the affordance
    /// reads to ask one.
    /// </summary>
    public static string ServerRow(MailServerSearchState state, int found) =>
        state switch
        {
            MailServerSearchState.Running =>
                ServerRunning,
            MailServerSearchState.Answered =>
                found switch
                {
                    0 => "Der Server hat nichts weiter gefunden.",
                    1 => "Ein weiterer Treffer vom Server.",
                    _ => $"{found} weitere Treffer vom Server.",
                },
            MailServerSearchState.Failed =>
                "Der Server konnte nicht gefragt werden. Nochmal versuchen",
            _ =>
                "Auf dem Server weitersuchen",
        };
}
