/*
 * Chooses the German status line for signing in again from whether a sign-in is running and what
 * its result was.
 */
namespace dorlerex.Core.Features.Accounts.Services;

using dorlerex.Core.Common.Auth;

/// <summary>
/// The line shown while and after signing in to an account again. Kept beside the tester
/// rather than in the panel, so the words stay testable.
/// </summary>
public static class ReauthText
{
    public static string For(ReauthResult? result, bool running = false)
    {
        // A running sign-in wins over any result passed in, and no result gives an empty line.
        if (running)
        {
            return "Anmeldung läuft im Browser...";
        }

        if (result == null)
        {
            return "";
        }

        // Any outcome other than renewed or wrong account falls to the quoted failure text
        // carrying the result's error.
        return result.Outcome switch
        {
            Reauth.Renewed => "Wieder angemeldet.",
            Reauth.WrongAccount => result.SignedInAs is { Length: > 0 } signedInAs
                ? $"Angemeldet als {signedInAs}, also nicht dieses Konto. Es wurde nichts geändert."
                : "Es hat sich ein anderes Konto angemeldet. Es wurde nichts geändert.",
            _ => dorlerex.Core.Common.Notifications.FailureText.Quoting("Anmeldung fehlgeschlagen", result.Error),
        };
    }
}
