using dorlerex.Core.Common.Notifications;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>what is said when an attachment was saved or not.</summary>
/// <remarks>
///     The answer is about the copy, not the attachment. A failed save reads as failed saving, so
///     nothing tells whether the attachment is intact.
/// </remarks>
public static class AttachmentSaveWords
{
    public static string Saved(string name) => $"\"{name}\" wurde gespeichert.";

    public static string Failed(string name, Exception error) =>
        FailureText.Quoting($"\"{name}\" konnte nicht gespeichert werden", error.Message);
}
