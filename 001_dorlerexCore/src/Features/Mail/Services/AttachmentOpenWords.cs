using dorlerex.Core.Common.Notifications;

namespace dorlerex.Core.Features.Mail.Services;

/// <summary>what the tray is said to have done with an attachment, or nothing where it opened.</summary>
public static class AttachmentOpenWords
{
    public static string? Said(string name, AttachmentOpenOutcome outcome) =>
        outcome switch
        {
            AttachmentOpenOutcome.Opened => null,
            AttachmentOpenOutcome.Refused => $"\"{name}\" ist ein Programm und wird nicht geöffnet. Speichern geht.",
            AttachmentOpenOutcome.NothingSetUp => $"Für \"{name}\" ist nichts eingerichtet. Speichern geht.",
            AttachmentOpenOutcome.Failed failure => FailureText.Quoting($"\"{name}\" konnte nicht geöffnet werden", failure.Error.Message),
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null),
        };
}
