/*
 * Words the banner for blocked content. The count picks singular or plural. The origin list adds
 * nothing when empty, the single origin's name, or the number of servers: count 3 with two origins
 * gives "3 externe Inhalte von 2 Servern".
 */
namespace dorlerex.Core.Features.Mail.Rendering;

/// <summary>
/// The sentence of what could not be loaded, naming its origins.
/// </summary>
public static class RemoteBlockedWords
{
    /// <summary>
    /// "Diese Nachricht möchte N externe Inhalte nachladen. Zum Schutz
    /// Ihrer Privatsphäre wurde das blockiert.", with the origin named
    /// when there is one and counted when there are several.
    /// </summary>
    public static string Said(int count, IReadOnlyList<string> origins)
    {
        var since = origins.Count switch
        {
            0 => "",
            1 => $" von {origins[0]}",
            _ => $" von {origins.Count} Servern",
        };

        var subject = count == 1 ? "einen externen Inhalt" : $"{count} externe Inhalte";

        return
            $"Diese Nachricht möchte {subject}{since} nachladen. " +
            "Zum Schutz Ihrer Privatsphäre wurde das blockiert.";
    }
}
