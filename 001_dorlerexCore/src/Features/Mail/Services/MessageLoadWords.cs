/*
 * Turns a load failure into the sentence shown to the user. A message that is gone from the server
 * gets a fixed sentence, which callers can test for by equality.
 */
using dorlerex.Core.Common.Notifications;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>
/// The words a failed load is shown as. They live here: the view-model and the
/// reader only receive the sentence, but some of them need to know WHICH failure
/// that sentence is; comparing against <see cref="Missing"/> is how they keep the
/// distinction the same way round.
/// </summary>
public static class MessageLoadWords
{
    public const string Missing = "Diese Nachricht liegt nicht mehr auf dem Server. Bitte aktualisieren (F5).";

    /// <summary>
    /// Any other exception's message is passed to FailureText.Quoting together with a fixed
    /// lead-in.
    /// </summary>
    public static string For(Exception exception) =>
        exception is MailMessageMissingException ? Missing : FailureText.Quoting("Die Nachricht konnte nicht geladen werden", exception.Message);
}
